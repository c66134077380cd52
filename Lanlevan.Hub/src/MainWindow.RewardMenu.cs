/*
 * Builds and runs the overlay that binds one style option to a channel reward: a scrim over the
 * widget menu holding a card with the chosen reward's preview on the left and the channel's reward
 * list on the right. OpenRewardMenu builds the card's parts and hands them to a RewardMenu
 * (MainWindow.Rewards.cs), which keeps the state (the chosen id, the reward list, a loaded flag and
 * the previewed id), draws the list and the preview, and swaps the list for its RewardEditor to
 * create or edit a reward. A cached list shows at once while a background fetch refreshes it.
 * CloseRewardMenu undoes what opening set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Microsoft.Web.WebView2.Core;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfColors = System.Windows.Media.Colors;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>
    /// The current argument is the bound reward id or "", and choose receives each new
    /// id. The template is built from the option's reward and a blank draft titled with the
    /// option's label, and is what the create button's editor starts from.
    /// </summary>
    private void OpenRewardMenu(InstalledPack pack, string profile, StyleOption option, string current, Action<string> choose)
    {
        // Closing first keeps to one overlay and one Escape handler, since _rewardMenu holds a
        // single menu.
        CloseRewardMenu();
        var template = RewardDraft.From(Localized(option.Reward), RewardDraft.Blank with { Title = option.Label.Current });

        // Shares the overlay chassis with the setup menu: the scrim spans the menu's own cells.
        var overlay = new Grid { Background = Palette.Get("Scrim") };
        // Copying the widget menu's row, row span, column span and margin makes the scrim cover
        // exactly the menu's area. Math.Max keeps the column span at least one.
        Grid.SetRow(overlay, Grid.GetRow(WidgetMenu));
        Grid.SetRowSpan(overlay, Grid.GetRowSpan(WidgetMenu));
        Grid.SetColumnSpan(overlay, Math.Max(1, Grid.GetColumnSpan(WidgetMenu)));
        overlay.Margin = WidgetMenu.Margin;
        overlay.MouseLeftButtonDown += (_, e) =>
        {
            // Only the scrim itself dismisses; clicks on the card stay with the card.
            if (ReferenceEquals(e.OriginalSource, overlay))
                CloseRewardMenu();
        };

        // These sizes are upper bounds; the SizeChanged handler below shrinks the card to fit.
        var card = new Border
        {
            Width = 860,
            Height = 560,
            CornerRadius = Palette.Corner(12),
            Padding = new Thickness(22, 18, 22, 18),
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Resource references rather than fixed brushes let a theme change recolour the card while
        // it is open.
        card.SetResourceReference(Border.BackgroundProperty, "Inactive");
        card.SetResourceReference(Border.BorderBrushProperty, "Outline");
        overlay.SizeChanged += (_, _) =>
        {
            // Leaves a 24 px margin inside the overlay, capped at the design size and floored at
            // zero: an overlay 700 wide gives a card 676 wide, one 1000 wide gives 860, and one
            // under 24 gives 0.
            card.Width = Math.Min(860, Math.Max(0, overlay.ActualWidth - 24));
            card.Height = Math.Min(560, Math.Max(0, overlay.ActualHeight - 24));
        };
        overlay.Children.Add(card);

        var root = new DockPanel();
        card.Child = root;

        // The title row: the option's label, the x, and what these options are for.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(header, Dock.Top);
        var close = new Button { Style = (Style)FindResource("TitleButton"), VerticalAlignment = VerticalAlignment.Top, ToolTip = Strings.Get("window.close") };
        var closePath = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IconClose"),
            Width = 24,
            Height = 24
        };
        // Binding the icon's fill to the button's Foreground lets the button style's state colours
        // recolour the x.
        closePath.SetBinding(System.Windows.Shapes.Path.FillProperty, new System.Windows.Data.Binding("Foreground") { Source = close });
        close.Content = closePath;
        close.Click += (_, _) =>
        {
            CloseRewardMenu();
        };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = option.Label.Current, FontSize = 20, TextTrimming = TextTrimming.CharacterEllipsis });
        titles.Children.Add(Secondary(string.Format(Strings.Get("reward.menuFor"), pack.Manifest.Name.Current), 12));
        header.Children.Add(titles);
        root.Children.Add(header);

        // The active selection beside the library of the channel's rewards.
        var split = new Grid();
        // A fixed 250 px column for the active selection, an 18 px gutter, and the remaining width
        // for the library.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(split);

        var active = new Border
        {
            CornerRadius = Palette.Corner(10),
            Padding = new Thickness(16),
            BorderThickness = new Thickness(1)
        };
        active.SetResourceReference(Border.BackgroundProperty, "Bg");
        active.SetResourceReference(Border.BorderBrushProperty, "Outline");
        split.Children.Add(active);

        var activeBody = new DockPanel();
        active.Child = activeBody;
        var activeLabel = Secondary(Strings.Get("reward.active"), 12);
        activeLabel.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(activeLabel, Dock.Top);
        activeBody.Children.Add(activeLabel);
        var none = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("reward.none"),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        DockPanel.SetDock(none, Dock.Bottom);
        activeBody.Children.Add(none);
        var editChosen = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("reward.edit"),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        DockPanel.SetDock(editChosen, Dock.Bottom);
        activeBody.Children.Add(editChosen);
        ToolTipService.SetShowOnDisabled(editChosen, true);
        // The preview and its spinner share one grid cell, so the spinner sits over the preview
        // while rewards load.
        var preview = new RewardPreview();
        var previewHost = new Grid();
        preview.Root.VerticalAlignment = VerticalAlignment.Center;
        previewHost.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = preview.Root
        });
        var previewSpinner = Spinner(30);
        previewHost.Children.Add(previewSpinner);
        activeBody.Children.Add(previewHost);

        var library = new DockPanel();
        Grid.SetColumn(library, 2);
        split.Children.Add(library);
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        DockPanel.SetDock(bar, Dock.Top);
        library.Children.Add(bar);
        var barButtons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(barButtons, Dock.Right);
        bar.Children.Add(barButtons);
        var refresh = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("reward.refresh"),
            Margin = new Thickness(0, 0, 8, 0)
        };
        barButtons.Children.Add(refresh);
        var make = new Button
        {
            Style = (Style)FindResource("BtnAccent"),
            Content = Strings.Get("reward.new")
        };
        barButtons.Children.Add(make);

        var heading = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        bar.Children.Add(heading);
        var hint = Secondary("", 12);
        hint.Margin = new Thickness(0, 2, 0, 0);
        DockPanel.SetDock(hint, Dock.Top);
        library.Children.Add(hint);
        var status = Secondary("", 12);
        status.Margin = new Thickness(0, 4, 0, 0);
        DockPanel.SetDock(status, Dock.Top);
        library.Children.Add(status);

        var stack = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        library.Children.Add(stack);
        var body = new StackPanel();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0), Content = body };
        stack.Children.Add(scroll);
        var listSpinner = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        listSpinner.Children.Add(Spinner(36));
        var listLoading = Secondary(Strings.Get("reward.loading"), 12);
        listLoading.Margin = new Thickness(0, 12, 0, 0);
        listLoading.TextAlignment = TextAlignment.Center;
        listSpinner.Children.Add(listLoading);
        stack.Children.Add(listSpinner);

        var rewards = new List<ChannelReward>();
        var loaded = false;

        // A cached list shows at once and is refreshed quietly behind it.
        var cached = _hub.CachedRewards;
        // With a cached list the menu counts as loaded, so the list shows at once; without one the
        // spinner stands in until the fetch ends.
        if (cached != null)
        {
            rewards = cached.ToList();
            loaded = true;
        }
        // The menu holds the state and draws the list, the preview and the editor into the parts
        // built above. With a cached list on show, a failed refresh stays silent (quietly).
        var menu = new RewardMenu
        {
            overlay = overlay, window = this, card = card, pack = pack, profile = profile, option = option,
            choose = choose, chosen = current, template = template, rewards = rewards, loaded = loaded,
            quietly = loaded, status = status, listSpinner = listSpinner, previewSpinner = previewSpinner,
            preview = preview, none = none, editChosen = editChosen, editChosenClick = () => { },
            barButtons = barButtons, refresh = refresh, make = make, heading = heading, hint = hint,
            body = body, scroll = scroll
        };
        editChosen.Click += menu.OnEditChosenClick;
        refresh.Click += menu.OnRefreshClick;
        make.Click += menu.OnMakeClick;
        none.Click += menu.OnNoneClick;
        menu.SetBusy(!loaded);
        menu.ShowList(true);

        ((Panel)WidgetMenu.Parent).Children.Add(overlay);
        // The continuation below and CloseRewardMenu use this field to tell whether this overlay
        // is still the open one.
        _rewardMenu = overlay;
        // PreviewKeyDown tunnels from the window, so Escape reaches the handler before any focused
        // child inside the card.
        PreviewKeyDown += OnRewardMenuKey;
        FadeInUp(card, TimeSpan.Zero, 8, 220);
        // Records whether the pack preview was hidden here, so closing restores only what opening
        // hid.
        _previewHiddenForRewards = PackPreview.Visibility == Visibility.Visible;
        if (_previewHiddenForRewards)
        {
            PackPreview.Visibility = Visibility.Hidden;
        }

        // The continuation runs on the UI context; OnLoaded redraws only while this overlay is
        // still open with its list on show. LoadAsync catches every exception, so reading the
        // result does not throw.
        menu.LoadAsync(menu.quietly).ContinueWith(menu.OnLoaded, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Replaces the element's RenderTransform, then fades opacity from 0 to 1 while sliding it up
    /// from rise px to 0 over ms milliseconds. The card opens 8 px low and rises over 220 ms.
    /// </summary>
    private static void FadeInUp(FrameworkElement element, TimeSpan delay, double rise = 10, double ms = 320)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(ms);
        var shift = new TranslateTransform(0, rise);
        element.RenderTransform = shift;
        element.Opacity = 0;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { BeginTime = delay, EasingFunction = ease });
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(rise, 0, duration) { BeginTime = delay, EasingFunction = ease });
    }

    /// <summary>
    /// A faint full ring under a dashed ring whose single dash forms the turning arc.
    /// </summary>
    private FrameworkElement Spinner(double size)
    {
        var track = new System.Windows.Shapes.Ellipse { Width = size, Height = size, StrokeThickness = 3, Opacity = 0.35 };
        track.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Outline");
        // WPF dash lengths are measured in multiples of StrokeThickness, hence the division by 3,
        // and size - 3 is the diameter of the stroke's centre line. For size 30 this is about 28.3
        // units, so the dash is about 7.9 units, or roughly 24 px of arc.
        var circumference = Math.PI * (size - 3) / 3;
        var arc = new System.Windows.Shapes.Ellipse
        {
            Width = size,
            Height = size,
            StrokeThickness = 3,
            StrokeDashArray = new DoubleCollection { circumference * 0.28, circumference },
            StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        arc.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Text");
        var turn = new RotateTransform();
        arc.RenderTransform = turn;
        var spinner = new Grid
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        spinner.Children.Add(track);
        spinner.Children.Add(arc);
        // Spins only while on screen.
        spinner.IsVisibleChanged += (_, _) =>
        {
            // Passing null removes the animation, so a hidden spinner stops turning; each full
            // turn takes 850 ms.
            turn.BeginAnimation(RotateTransform.AngleProperty, spinner.IsVisible
                ? new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(850)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
        };
        return spinner;
    }

    /// <summary>
    /// Turning off collapses the spinner at once, which also stops its rotation through the
    /// IsVisibleChanged handler in Spinner.
    /// </summary>
    private static void SetSpinner(FrameworkElement spinner, bool on)
    {
        if (!on)
        {
            // Removing the fade animation lets the local Opacity apply again and drops any fade
            // still pending.
            spinner.BeginAnimation(UIElement.OpacityProperty, null);
            spinner.Visibility = Visibility.Collapsed;
            return;
        }
        // Fades in after a short beat, so quick loads never flash it.
        spinner.Opacity = 0;
        spinner.Visibility = Visibility.Visible;
        // Waits 120 ms, then fades in over 200 ms.
        spinner.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { BeginTime = TimeSpan.FromMilliseconds(120) });
    }

    private void OnRewardMenuKey(object sender, KeyEventArgs e)
    {
        // Escape is ignored while the colour popup is open, and does nothing when no reward menu
        // is open.
        if (e.Key != Key.Escape || _rewardMenu == null || ColourPopup.IsOpen)
        {
            return;
        }
        // Marking the key handled stops Escape from routing on to other handlers.
        e.Handled = true;
        CloseRewardMenu();
    }

    private void CloseRewardMenu()
    {
        // Returns early when nothing is open, so repeated calls do nothing.
        if (_rewardMenu == null)
        {
            return;
        }
        ((Panel)_rewardMenu.Parent).Children.Remove(_rewardMenu);
        _rewardMenu = null;
        PreviewKeyDown -= OnRewardMenuKey;
        // The colour popup is closed along with the menu.
        ColourPopup.IsOpen = false;
        // Restores the pack preview only if opening hid it and it is still hidden.
        if (_previewHiddenForRewards && PackPreview.Visibility == Visibility.Hidden)
        {
            PackPreview.Visibility = Visibility.Visible;
        }
        _previewHiddenForRewards = false;
        // Shows the chosen pack again by its id when one is chosen.
        if (ChosenPack is { } pack)
        {
            ShowPack(pack.Id);
        }
    }

    /// <summary>
    /// Creates a tile of the given size and sets its colour and image in one step.
    /// </summary>
    private static Tile RewardTile(double size, string colour, string image)
    {
        var tile = new Tile(size);
        tile.Set(colour, image);
        return tile;
    }
}

/*
 * The small nested types the page animation and the voice option use (a cascade's timing, one
 * animated part, a part's rise, the voice picker's links), and the form pieces of the reward menu
 * and editor (a reward row, a labelled form row, a number box, a switch).
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>What one key button of a setting binds: the window, the pack, profile, option and
    /// action, the button and its label prefix, and the capture callback (kept once made).</summary>
    private sealed partial class KeyBindButton
    {
        public MainWindow owner;
        public InstalledPack pack;
        public string profile;
        public StyleOption option;
        public string action;
        public Button button;
        public string prefix;
        public Action<Chord?, bool> onCapture;
    }

    /// <summary>The timing shared by the parts of one cascade.</summary>
    private struct CascadeTo
    {
        public IEasingFunction ease;
        public TimeSpan each;
    }

    /// <summary>One section of a page coming in, after its delay.</summary>
    private sealed class Part
    {
        public FrameworkElement element;
        public TimeSpan delay;

        /// <summary>Holds <paramref name="from"/> until the delay, then eases to <paramref name="to"/>
        /// over the cascade's step; the animated value is let go at the end.</summary>
        internal DoubleAnimationUsingKeyFrames Animate(double from, double to, ref CascadeTo cascade)
        {
            var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop, Duration = delay + cascade.each };
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            if (delay > TimeSpan.Zero) animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(delay)));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(delay + cascade.each), cascade.ease));
            return animation;
        }
    }

    /// <summary>The lift of one part; the transform is taken off again once the part has arrived.</summary>
    private sealed class Rise
    {
        public Part part;
        public TranslateTransform shift;

        internal void Cleared(object? sender, EventArgs e)
        {
            if (ReferenceEquals(part.element.RenderTransform, shift)) part.element.RenderTransform = Transform.Identity;
        }
    }

    /// <summary>The voice option's picker and its links: where to get more voices, and a refresh
    /// that lists the installed voices again.</summary>
    private sealed class Voices
    {
        public MainWindow window;
        public string current;
        public StyleOption option;
        public OptionSink apply;
        public StackPanel panel;

        /// <summary>Windows' own speech settings, where voices are added.</summary>
        internal void OpenWindows() => window.OpenInBrowser("ms-settings:speech");

        /// <summary>Narrator's settings, where the natural voices are added.</summary>
        internal void OpenEdge() => window.OpenInBrowser("ms-settings:easeofaccess-narrator");

        /// <summary>The RHVoice project, free voices for more languages.</summary>
        internal void OpenRhVoice() => window.OpenInBrowser("https://rhvoice.org/");

        /// <summary>Lists the installed voices again, keeping the one chosen now.</summary>
        internal void Refresh()
        {
            if (panel.Children.Count == 0) return;
            if (panel.Children[0] is FrameworkElement { Tag: string shown }) current = shown;
            panel.Children.RemoveAt(0);
            panel.Children.Insert(0, window.VoicePicker(option, current, apply));
        }
    }

    /// <summary>The editor's delete button: the first click arms it, the second deletes the reward
    /// on Twitch and goes back to the list.</summary>
    private sealed class RewardDeletion
    {
        public RewardEditor editor;
        public Button delete;
        public bool armed;

        internal async void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var menu = editor.menu;
            if (!armed)
            {
                armed = true;
                delete.Content = Lanlevan.Core.Localization.Strings.Get("reward.delete") + "?";
                return;
            }
            delete.IsEnabled = false;
            try
            {
                await menu.window._hub.DeleteWidgetRewardAsync(editor.editing.Id, CancellationToken.None);
                menu.rewards.RemoveAll(r => r.Id == editor.editing.Id);
                if (menu.chosen == editor.editing.Id)
                {
                    menu.chosen = "";
                    menu.choose("");
                }
                menu.status.Text = "";
                menu.ShowList(true);
            }
            catch (Exception ex)
            {
                delete.IsEnabled = true;
                menu.ShowError(ex);
            }
        }
    }

    // ----- reward menu and editor pieces -----

    /// <summary>One channel reward in the menu: its tile, title and cost; a click picks it, and an
    /// app-made reward has an edit button.</summary>
    private UIElement RewardRow(ChannelReward reward, bool chosen, Action pick, Action? edit)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var tile = RewardTile(28, reward.Color, reward.Image);
        tile.Root.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(tile.Root, Dock.Left);
        row.Children.Add(tile.Root);
        if (edit is not null)
        {
            var change = new Button { Style = (Style)FindResource("RowAction"), Content = "✎", ToolTip = Lanlevan.Core.Localization.Strings.Get("reward.edit") };
            change.Click += (_, e) => { e.Handled = true; edit(); };
            DockPanel.SetDock(change, Dock.Right);
            row.Children.Add(change);
        }
        var cost = Secondary("◈ " + Math.Max(0, reward.Cost).ToString("N0", CultureInfo.CurrentCulture), 12);
        cost.VerticalAlignment = VerticalAlignment.Center;
        cost.Margin = new Thickness(8, 0, 8, 0);
        DockPanel.SetDock(cost, Dock.Right);
        row.Children.Add(cost);
        var title = new TextBlock { Text = reward.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        row.Children.Add(title);
        var card = new Border
        {
            Child = row, Padding = new Thickness(8, 6, 8, 6), CornerRadius = Palette.Corner(8), Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1.5),
        };
        card.SetResourceReference(Border.BorderBrushProperty, chosen ? "OutlineChosen" : "Outline");
        card.SetResourceReference(Border.BackgroundProperty, chosen ? "Active" : "Bg");
        Clicks.OnClick(card, (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && source is not Button && Clicks.Within(source, card)) pick();
        });
        return card;
    }

    /// <summary>A labelled row of the reward form: label and hint on the left, the control (and an
    /// optional extra) on the right.</summary>
    private UIElement FormRow(string label, string hint, UIElement control, UIElement? extra)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new StackPanel { Margin = new Thickness(0, 2, 12, 0) };
        var name = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
        name.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        text.Children.Add(name);
        if (hint.Length > 0) text.Children.Add(Secondary(hint, 11));
        grid.Children.Add(text);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        right.Children.Add(control);
        if (extra is not null)
        {
            if (extra is FrameworkElement e) e.Margin = new Thickness(8, 0, 0, 0);
            right.Children.Add(extra);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>A box for a whole number in [min, max]; each valid number is handed on, and leaving
    /// it puts the last valid number back.</summary>
    private TextBox NumberBox(int value, int min, int max, Action<int> changed)
    {
        var box = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture), MinWidth = 90, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        int last = value;
        box.TextChanged += (_, _) =>
        {
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= min && n <= max)
            {
                last = n;
                changed(n);
            }
        };
        box.LostFocus += (_, _) => box.Text = last.ToString(CultureInfo.InvariantCulture);
        return box;
    }

    /// <summary>An on/off switch that hands on each change.</summary>
    private CheckBox Switch(bool on, Action<bool> changed)
    {
        var box = new CheckBox { Style = (Style)FindResource("SwitchBox"), IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }
}

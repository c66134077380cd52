/*
 * Cards of a pack's settings page that stand apart from its options: the keyboard-input consent
 * (InputConsent), one card per permission that needs the streamer's grant, the style chooser of a
 * widget whose look can be changed, and the chosen style's own option cards (PackStyleScope).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>The framed card the consent cards share: text on the left, the switch on the right.</summary>
    private Border ConsentCard(UIElement text, UIElement box)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        return new Border
        {
            Background = (Brush)FindResource("Bg"), BorderBrush = (Brush)FindResource("OutlineChosen"), BorderThickness = new Thickness(1.5),
            CornerRadius = Palette.Corner(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12), Child = grid,
        };
    }

    /// <summary>The pack reads the keyboard: allowed only after the consent prompt, and "always"
    /// (also while the pack is not on screen) only for a pack that sends nothing out.</summary>
    private UIElement InputCard(InstalledPack pack)
    {
        var consent = new InputConsent
        {
            owner = this, pack = pack,
            box = new CheckBox
            {
                Style = (Style)FindResource("SwitchBox"), VerticalAlignment = VerticalAlignment.Center,
                IsChecked = _hub.Config.WidgetPacks.InputAllowed.Contains(pack.Id),
            },
        };
        consent.box.Click += consent.OnAllowChanged;
        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock { Text = Strings.Get("input.consentTitle"), TextWrapping = TextWrapping.Wrap });
        if (PackPermissions.MayInputAlways(pack.Manifest.Uses))
        {
            consent.alwaysText = Secondary(Strings.Get("input.alwaysConsentTitle"), 12);
            consent.always = new CheckBox
            {
                Style = (Style)FindResource("SwitchBox"), Margin = new Thickness(0, 6, 0, 0),
                IsChecked = _hub.Config.WidgetPacks.InputAlways.Contains(pack.Id),
            };
            consent.always.Click += consent.OnAlwaysChanged;
            text.Children.Add(consent.alwaysText);
            text.Children.Add(consent.always);
        }
        consent.ShowAlways();
        return ConsentCard(text, consent.box);
    }

    /// <summary>One permission the pack asks for that needs the streamer's grant: a switch behind
    /// a consent prompt; a change reloads the pack.</summary>
    private UIElement PermissionCard(InstalledPack pack, string grant)
    {
        var box = new CheckBox
        {
            Style = (Style)FindResource("SwitchBox"), VerticalAlignment = VerticalAlignment.Center,
            IsChecked = _hub.IsGranted(pack.Id, grant),
        };
        var what = grant switch
        {
            PackPermissions.NetRead or PackPermissions.NetWrite when pack.Manifest.Hosts.Count > 0 => grant + " (" + string.Join(", ", pack.Manifest.Hosts) + ")",
            PackPermissions.Embed when pack.Manifest.Embeds.Count > 0 => grant + " (" + string.Join(", ", pack.Manifest.Embeds) + ")",
            _ => grant,
        };
        box.Click += (_, _) =>
        {
            var on = box.IsChecked == true;
            if (on && !Alert.Ask(this, Strings.Get("watch.allow"), $"{pack.Manifest.Name.Current}: {what}",
                    Strings.Get("watch.allow"), Strings.Get("alert.no"), AlertKind.Warning))
            {
                box.IsChecked = false;
                return;
            }
            _hub.SetGranted(pack, grant, on);
            _hub.SaveConfig();
            _hub.Packs.ForceReload(pack);
            _hub.PublishPacks();
            if (_packPreviewReady) PackPreview.CoreWebView2?.Reload();
        };
        var text = new TextBlock
        {
            Text = Strings.Get("watch.allow") + ": " + what, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        return ConsentCard(text, box);
    }

    // ----- styles -----

    /// <summary>More looks than the widget's own are installed for this kind.</summary>
    private bool HasOtherStyles(WidgetKind kind) => _hub.Styles.List(kind).Count(style => _hub.Styles.Fits(kind, style)) > 1;

    /// <summary>The style chooser: the looks installed for the widget's kind; picking one shows it
    /// on the page's profile and redraws the page.</summary>
    private UIElement StyleCard(InstalledPack pack, WidgetKind kind)
    {
        var profile = _packProfile;
        var styles = _hub.Styles.List(kind).Where(style => _hub.Styles.Fits(kind, style)).ToList();
        var active = _hub.Styles.Active(kind, profile);
        var box = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var style in styles)
            box.Items.Add(new ComboBoxItem
            {
                Content = style.BuiltIn ? Strings.Get("widgets.ownLook") : style.Manifest.Name.Current,
                Tag = style.Id,
                IsSelected = style.Id == active.Id,
            });
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not ComboBoxItem { Tag: string id } || id == _hub.Styles.Active(kind, profile).Id) return;
            _hub.Styles.Select(kind, id, profile);
            _hub.PublishStyles(true);
            RefreshPackSize(pack);
            Dispatcher.BeginInvoke(() => { if (ChosenPack is { } chosen && chosen.Id == pack.Id) BuildPackSettings(chosen); });
        };
        var stack = new StackPanel();
        var label = SettingLabel(Strings.Get("widgets.styleConfig"), "", false);
        label.Margin = new Thickness(0, 0, 0, 6);
        stack.Children.Add(label);
        stack.Children.Add(box);
        return new Border
        {
            Background = (Brush)FindResource("Bg"), BorderBrush = (Brush)FindResource("Outline"), BorderThickness = new Thickness(1),
            CornerRadius = Palette.Corner(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12), Child = stack,
        };
    }

    /// <summary>The chosen (not built-in) style's own options, one card each, written to the style
    /// for the page's profile.</summary>
    private void AddStyleOptionCards(InstalledPack pack, string? profile, WidgetKind kind)
    {
        var style = _hub.Styles.Active(kind, profile);
        var watched = style.Manifest.Options
            .SelectMany(o => (o.ShowWhen?.Settings.Keys ?? Enumerable.Empty<string>()).Concat(o.ActiveWhen?.Settings.Keys ?? Enumerable.Empty<string>()))
            .ToHashSet();
        var scope = new PackStyleScope { owner = this, kind = kind, style = style, profile = profile, pack = pack, watched = watched };
        var values = _hub.Styles.OptionsFor(kind, style, profile);
        foreach (var option in style.Manifest.Options)
        {
            if (option.Hidden || !values.TryGetValue(option.Key, out var value)) continue;
            var optionScope = new StyleOptionScope { option = option, scope = scope };
            OptionSink apply = scope.Apply;
            UIElement? control = option.Type switch
            {
                "toggle" => ToggleControl(option, value.ValueKind == System.Text.Json.JsonValueKind.True, apply),
                "color" => ColourControl(option, value.GetString() ?? "#FFFFFF", apply),
                "gradient" => GradientControl(option, value, apply),
                "font" => FontControl(option, value.GetString() ?? "Huninn", apply),
                "choice" => ChoiceControl(option, value.GetString() ?? "", apply),
                "dropdown" => DropdownControl(option, value.GetString() ?? "", apply),
                "int" when string.Equals(option.Display, "stepper", StringComparison.OrdinalIgnoreCase) => StepperControl(option, optionScope.Current, apply),
                "int" or "slider" => IntControl(option, value.TryGetInt32(out var n) ? n : option.Min ?? 0, apply),
                "number" => NumberControl(option, optionScope.Current, apply),
                "text" => TextControl(option, value.GetString() ?? "", apply),
                "duration" => DurationControl(option, value.TryGetInt32(out var d) ? d : 0, apply),
                "time" => TimeControl(option, value.GetString() ?? "", apply),
                "cycle" => CycleControl(option, optionScope.Current, apply),
                _ => null,
            };
            if (control is null) continue;
            var stack = new StackPanel();
            var label = SettingLabel(option.Label.Current, option.Hint.Current, option.Experimental);
            label.Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Add(label);
            stack.Children.Add(control);
            PackSettings.Children.Add(new Border
            {
                Background = (Brush)FindResource("Bg"), BorderBrush = (Brush)FindResource("Outline"), BorderThickness = new Thickness(1),
                CornerRadius = Palette.Corner(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12), Child = stack,
            });
        }
    }
}

/*
 * Builds the pieces of a widget pack's settings page and wires their right-click menus.
 * ReadoutControl draws read-only values, and SettingLabel draws the wrapping label that WatchCard
 * and other rows reuse. AttachSettingMenu and AttachCellReset share the ListFieldMark tag and the
 * ParentOf tree walk, so a right click inside a list cell never also opens the card's menu. Both
 * menus read the value through the caller's getter each time they open and write back only through
 * the caller's setter. WatchCard and FoldersCard are consent switches: on change they store the
 * choice through _hub, publish the packs again and refresh what depends on them.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Cursors = System.Windows.Input.Cursors;
using Button = System.Windows.Controls.Button;
using MessageBox = Lanlevan.Core.Ui.Alert;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using RadioButton = System.Windows.Controls.RadioButton;
using System.Runtime.InteropServices;
using TabItem = System.Windows.Controls.TabItem;
using Page = System.Windows.Controls.Page;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>A read-only control for a readout setting: plain wrapped text, or, when the option
    /// is displayed as a status, a row of badges tinted by a leading + or - on each entry.</summary>
    private System.Windows.UIElement ReadoutControl(Widget.Styles.StyleOption option, JsonElement value)
    {
        // The readout Style option drives this as a human label or a comma list of signed badges.
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // Any display other than status, compared without case so "Status" also counts, gives
        // plain text. A null or non-string value shows as empty text.
        if (!string.Equals(option.Display, "status", StringComparison.OrdinalIgnoreCase))
            return new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Text"), TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center };
        var textBrush = (Brush)FindResource("Text");
        // Unsigned badges get the text colour at alpha 31 of 255, about 12%. A text brush that is
        // not a solid colour gives a transparent wash instead.
        var wash = textBrush is SolidColorBrush ws
            ? Color.FromArgb(31, ws.Color.R, ws.Color.G, ws.Color.B) : Colors.Transparent;
        var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Empty entries are dropped and each entry is trimmed, so part[0] below always exists. For
        // example "+Online, -Muted, Idle" gives three parts.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // "+Online" gets StatusGood and the label "Online", "-Muted" gets StatusBad, and
            // "Idle" has no tint and keeps its whole text.
            var tint = part[0] switch { '+' => (Color?)StatusGood, '-' => StatusBad, _ => null };
            var label = tint is null ? part : part[1..].Trim();
            // A lone "+" or "-" leaves an empty label and draws no badge.
            if (label.Length == 0) continue;
            panel.Children.Add(new Border
            {
                CornerRadius = Palette.Corner(6), Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(0, 2, 6, 2),
                Background = Frozen(tint is { } c ? Color.FromArgb(51, c.R, c.G, c.B) : wash),
                Child = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = tint is { } t ? Frozen(t) : textBrush,
                }});
        }
        return panel;
    }
    /// <summary>Right click anywhere on an option's card opens a tray-style menu at the cursor:
    /// a switch for a toggle, a pick list for an option with choices, the pack's bound actions,
    /// an editor shortcut, key binding entries, docking, and a reset when the value differs
    /// from its default (or a fresh random colour for a random colour option).</summary>
    private void AttachSettingMenu(
        Border card, FrameworkElement control, StyleOption declared, Func<JsonElement> current,
        Action<JsonElement> set, Action<string>? change, SettingMenuKeys? keys,
        (Func<bool> value, Action<bool> set)? dock, Func<StyleOption>? live = null)
    {
        // The preview (tunnelling) event reaches the card before any child can handle the right
        // click.
        card.PreviewMouseRightButtonUp += (_, e) =>
        {
            // A text box keeps its own right-click menu where KeepsTextMenu says so, and a list
            // cell handles its own right click.
            var option = live?.Invoke() ?? declared;
            // The walk starts at the hit element and climbs to the card through ParentOf, because
            // the hit may be a non-visual element such as a text run.
            for (var source = e.OriginalSource as DependencyObject; source is not null && source != card; source = ParentOf(source))
            {
                if (source is System.Windows.Controls.Primitives.TextBoxBase && KeepsTextMenu(option))
                    return;
                if (source is FrameworkElement fe && fe.Tag == ListFieldMark)
                    return;
            }
            // The click is marked handled before any entry is known to exist, so a card with
            // nothing to offer still gets no other menu.
            e.Handled = true;
            var menu = new TrayMenu();
            var title = option.Label.Current;
            if (!string.IsNullOrEmpty(title))
                menu.AddHeader(() => title);
            // Only actionable entries set this flag. A title header alone never makes the menu
            // show.
            var editable = false;
            // A pick list needs both a choice type and at least one choice. A choice option with
            // an empty list falls through to the later branches.
            var picks = option.Type is "choice" or "dropdown" or "cycle" && option.Choices.Count > 0;
            if (option.Type == "toggle")
            {
                editable = true;
                menu.AddToggle(() => Strings.Get("setting.menu.on"),
                    () => current().ValueKind == JsonValueKind.True,
                    on =>
                    {
                        // The row's own checkbox is clicked, so its handler does the change.
                        var checkBox = FindInside<CheckBox>(control);
                        // If no checkbox is found, or it already matches the requested state,
                        // nothing happens.
                        if (checkBox is not { } cb || cb.IsChecked == on) return;
                        // Raising ClickEvent by itself does not toggle a checkbox, so the new
                        // state is set first.
                        cb.IsChecked = on;
                        cb.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    });
            }
            else if (picks)
            {
                editable = true;
                menu.AddSubmenu(() => Strings.Get("setting.menu.value"), () =>
                {
                    // The submenu is built when it opens, so it marks whichever choice matches the
                    // value at that moment. A non-string value marks none.
                    var now = current();
                    var chosen = now.ValueKind == JsonValueKind.String ? now.GetString() : null;
                    return option.Choices.Select(c => new TrayMenu.Choice(c.Label.Current, c.Value == chosen,
                        () => set(JsonSerializer.SerializeToElement(c.Value)))).ToList();
                });
            }
            else if (change is not null)
            {
                // A null list from BindActions counts as empty. "next" is skipped, and every other
                // action gets an entry whose label key is "setting.menu." plus the action name.
                foreach (var action in (IReadOnlyList<string>?)Widget.Packs.PackLibrary.BindActions(option) ?? [])
                {
                    if (action == "next")
                        continue;
                    editable = true;
                    menu.AddAction(() => Strings.Get("setting.menu." + action), () => change(action));
                }
            }
            // Edit is offered to every option that is not a pick list and is not one of these
            // types. Toggles already have their switch, and the other types have nothing to type
            // into.
            if (!picks && option.Type is not "toggle" and not "button" and not "link" and not "account" and not "markdown" and not "readout")
            {
                editable = true;
                menu.AddAction(() => Strings.Get("setting.menu.edit"), () => EditControl(control));
            }
            if (keys is not null && keys.Buttons is { Count: > 0 })
            {
                editable = true;
                menu.AddSeparator();
                foreach (var (action, button) in keys.Buttons)
                {
                    // Only "up" and "down" get a "+ " or "− " prefix, so the two bindings of a
                    // pair can be told apart in the list.
                    var prefix = action switch { "up" => "+ ", "down" => "− ", _ => "" };
                    // A null chord means the action is unbound: it shows Bind only. A bound action
                    // shows Rebind with its chord plus an Unbind entry.
                    var chord = keys.Chord(action);
                    menu.AddAction(() => prefix + (chord is null
                        ? Strings.Get("setting.menu.bind")
                        : string.Format(Strings.Get("setting.menu.rebind"), chord)),
                        () => button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)));
                    if (chord is not null)
                        menu.AddAction(() => prefix + string.Format(Strings.Get("setting.menu.unbind"), chord),
                            () => keys.Unbind(action));
                }
            }
            if (dock is { } docking)
            {
                editable = true;
                menu.AddSeparator();
                menu.AddToggle(() => Strings.Get("setting.menu.dock"), docking.value, docking.set);
            }
            // A random colour option always offers a reset, even when its value equals the
            // default. That reset rolls a new colour, and the default-based branch is skipped.
            if (option is { Random: true, Type: "color" })
            {
                editable = true;
                menu.AddSeparator();
                menu.AddAction(() => Strings.Get("setting.menu.reset"),
                    () => set(JsonSerializer.SerializeToElement(Widget.Packs.PackLibrary.RandomColour())));
            }
            else if (option.Type is not ("button" or "link" or "account" or "markdown" or "readout") && option.Default.ValueKind != JsonValueKind.Undefined)
            {
                var now = current();
                // Values are compared by raw JSON text, so 1 and 1.0 count as different. An
                // undefined current value offers no reset.
                if (now.ValueKind != JsonValueKind.Undefined && now.GetRawText() != option.Default.GetRawText())
                {
                    editable = true;
                    menu.AddSeparator();
                    menu.AddAction(() => Strings.Get("setting.menu.reset"), () => set(option.Default));
                }
            }
            // With nothing actionable the menu is never shown, but the click stays handled.
            if (editable)
                menu.ShowAtCursor(true);
        };
    }
    /// <summary>A text box keeps its own right-click menu unless its option is a number or an
    /// int, whose right click goes to the Hub's menu.</summary>
    private static bool KeepsTextMenu(StyleOption option) =>
        option.Type is not ("number" or "int");
    /// <summary>A right click on a list cell offers the same Reset the single rows offer, and only
    /// where it would do something: a declared default that differs from the value, or a fresh
    /// random colour for a random colour field.</summary>
    private void AttachCellReset(FrameworkElement cell, StyleOption field, Func<JsonElement> current, Action<JsonElement> reset)
    {
        // This tag is what makes the card's right-click walk stop and leave the click to this
        // cell.
        cell.Tag = ListFieldMark;
        // A transparent panel hands no hits of its own, so the right click would fall through
        // to the window's menu wherever the cell is empty of its own content - put one back.
        if (cell is Panel panel && panel.Background is null)
            panel.Background = Brushes.Transparent;
        cell.MouseRightButtonUp += (_, e) =>
        {
            // Only the text box check is needed here; the walk stops at the cell, so the
            // ListFieldMark test would always match.
            for (var source = e.OriginalSource as DependencyObject; source is not null && source != cell; source = ParentOf(source))
                if (source is System.Windows.Controls.Primitives.TextBoxBase && KeepsTextMenu(field))
                    return;
            e.Handled = true;
            var random = field is { Random: true, Type: "color" };
            // A non-random field with no default, or with a value already equal to it, shows no
            // menu. The click has already been marked handled.
            if (!random && (field.Default.ValueKind == JsonValueKind.Undefined || current().GetRawText() == field.Default.GetRawText()))
                return;
            var menu = new TrayMenu();
            var title = field.Label.Current;
            if (!string.IsNullOrEmpty(title))
                menu.AddHeader(() => title);
            menu.AddAction(() => Strings.Get("setting.menu.reset"),
                () => reset(random ? JsonSerializer.SerializeToElement(Widget.Packs.PackLibrary.RandomColour())
                                   : field.Default));
            menu.ShowAtCursor(true);
        };
    }
    /// <summary>The visual parent of a visual or 3D visual, the logical parent of anything else,
    /// since VisualTreeHelper.GetParent throws on an element that is not a visual.</summary>
    private static DependencyObject? ParentOf(DependencyObject child) =>
        child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(child)
            : LogicalTreeHelper.GetParent(child);
    /// <summary>
    /// A depth-first, pre-order search that returns the root itself when it matches, or else the
    /// first visual descendant of type T, or null. It walks only the visual tree, so template parts
    /// exist only once templates are applied.
    /// </summary>
    private static T? FindInside<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T t) return t;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindInside<T>(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }
    /// <summary>Opens a row's editor where one exists: its text box with the caret in, its combo
    /// open, its slider focused, its button running its click.</summary>
    private static void EditControl(FrameworkElement control)
    {
        // The first match wins: text box, then combo box, then slider, then button. A row holding
        // both a text box and a button therefore edits its text.
        var edit = FindInside<TextBox>(control);
        if (edit is not null) { edit.Focus(); edit.SelectAll(); return; }
        var combo = FindInside<ComboBox>(control);
        if (combo is not null) { combo.Focus(); combo.IsDropDownOpen = true; return; }
        var slider = FindInside<Slider>(control);
        if (slider is not null) { slider.Focus(); return; }
        var button = FindInside<System.Windows.Controls.Primitives.ButtonBase>(control);
        if (button is not null) { button.Focus(); button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); return; }
        // With no known editor inside, the control itself takes focus.
        control.Focus();
    }
    /// <summary>A label that wraps, for a setting whose name is longer than its column: behind a
    /// checkbox it would push the switch off the card. The hint and note, when given, run under
    /// it small and greyed.</summary>
    private StackPanel SettingLabel(string text, string hint, bool experimental,
        string note = "")
    {
        var stack = new StackPanel();
        var head = new WrapPanel();
        head.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        if (experimental)
        {
            // Only the tag's text and brushes are used. The border shape and the tooltip are built
            // here.
            var tag = TagView.Tinted(Strings.Get("packs.experimental"), "#B48CFF");
            head.Children.Add(new Border
            {
                Background = tag.Background, CornerRadius = Palette.Corner(5),
                Margin = new Thickness(7, 1, 0, 0), Padding = new Thickness(5, 1, 5, 2),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Strings.Get("packs.experimentalTip"),
                Child = new TextBlock { Text = tag.Text, FontSize = 10, Foreground = tag.Foreground },
            });
        }
        stack.Children.Add(head);
        // The hint comes first, then the note. An empty string, including the default note, adds
        // no line.
        foreach (var part in new[] { hint, note })
            if (part.Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = part, FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                });
        return stack;
    }
    /// <summary>The note under an inactive option: the games it waits for, when the rule names
    /// any, or a plain inactive note.</summary>
    private static string InactiveNote(ShowRule rule) =>
        rule.Games is { Count: > 0 } game
            ? string.Format(Strings.Get("packs.inactiveGame"),
                string.Join(" / ", game.Select(Path.GetFileNameWithoutExtension)))
            : Strings.Get("packs.inactive");
    /// <summary>The card turning a declared process watcher on, behind a consent prompt: the
    /// switch lets the pack watch the game process it names, with the watcher's status below
    /// its label.</summary>
    private FrameworkElement WatchCard(InstalledPack pack, string profile, PackWatcher watcher)
    {
        // The switch starts from the stored watch state for this pack and profile.
        var box = new CheckBox
        {
            Style = (Style)FindResource("SwitchBox"),
            IsChecked = _hub.Packs.IsWatching(pack, profile),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Each build replaces this field, so it always points at the status line of the most
        // recently built watch card.
        _watchStatus = new TextBlock { FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        box.Click += (_, _) =>
        {
            // Click fires after the switch has toggled, so IsChecked already holds the new state.
            var on = box.IsChecked == true;
            // Consent is asked only when turning watching on. Turning it off never prompts.
            if (on && !MessageBox.Ask(this, Strings.Get("watch.consentTitle"),
                    string.Format(Strings.Get("watch.consent"), pack.Manifest.Name.Current, watcher.Process),
                    Strings.Get("watch.allow"), Strings.Get("alert.no"), AlertKind.Warning))
            {
                // Declining puts the switch back and changes nothing else.
                box.IsChecked = false;
                return;
            }
            // The choice is stored before the packs are published and visibility is refreshed.
            // Then the watcher is retried when starting, or synced when stopping.
            _hub.Packs.SetWatching(pack, profile, on);
            _hub.PublishPacks(); RefreshPackVisibility();
            if (on) _hub.Watchers.Retry(pack, profile); else _hub.Watchers.Sync();
        };
        // The declared title wins when it is non-empty. Otherwise a generic title is built from
        // the process name.
        var label = watcher.Title.Current is { Length: > 0 } heading
            ? heading : string.Format(Strings.Get("watch.title"), watcher.Process);
        var text = SettingLabel(label, watcher.Hint.Current, watcher.Experimental);
        text.Margin = new Thickness(0, 0, 12, 0);
        // The status line sits under the label and any hint, in the same text column.
        text.Children.Add(_watchStatus);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        Grid.SetColumn(box, 1); grid.Children.Add(box);
        // This runs only after _watchStatus has been assigned above.
        RefreshWatchStatus();
        var card = new Border
        {
            Background = (Brush)FindResource("Bg"), BorderBrush = (Brush)FindResource("OutlineChosen"), BorderThickness = new Thickness(1.5),
            CornerRadius = Palette.Corner(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12),
            ToolTip = Strings.Get("watch.tip"), Child = grid,
        };
        return card;
    }
    /// <summary>A pack folders card: one switch granting the pack the fixed folders it declared,
    /// behind a consent prompt. Switching saves the grant, reloads the pack and refreshes the
    /// preview.</summary>
    private UIElement FoldersCard(InstalledPack pack)
    {
        // The switch shows on whenever any folder grant is stored for the pack.
        var folders = pack.Manifest.Folders;
        var box = new CheckBox
        {
            Style = (Style)FindResource("SwitchBox"),
            IsChecked = _hub.AllowedFolders(pack.Id).Count > 0, VerticalAlignment = VerticalAlignment.Center,
        };
        // Each folder is shown expanded where Expand gives a result, or as declared otherwise. The
        // same list feeds both the consent prompt and the tooltip.
        var list = string.Join("\n", folders.Select(f => Widget.PageFiles.Expand(f) ?? f));
        box.Click += (_, _) =>
        {
            var on = box.IsChecked == true;
            if (on && !MessageBox.Ask(this, Strings.Get("files.consentTitle"),
                    string.Format(Strings.Get("files.consent"), pack.Manifest.Name.Current, list),
                    Strings.Get("watch.allow"), Strings.Get("alert.no"), AlertKind.Warning))
            {
                box.IsChecked = false;
                return;
            }
            // Removing first and then adding replaces any older grant. Turning off leaves no entry
            // at all, and ToList stores a separate list holding the declared folders.
            _hub.Config.WidgetPacks.FoldersAllowed.Remove(pack.Id);
            if (on) _hub.Config.WidgetPacks.FoldersAllowed[pack.Id] = folders.ToList();
            // The grant is saved before the pack is reloaded and published again. The preview
            // reloads only once it is ready, and CoreWebView2 may still be null.
            _hub.SaveConfig();
            _hub.Packs.ForceReload(pack);
            _hub.PublishPacks();
            if (_packPreviewReady) PackPreview.CoreWebView2?.Reload();
        };
        var text = new TextBlock
        {
            Text = Strings.Get("files.title"), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), ToolTip = list,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        Grid.SetColumn(box, 1); grid.Children.Add(box);
        return new Border
        {
            Background = (Brush)FindResource("Bg"), BorderBrush = (Brush)FindResource("OutlineChosen"), BorderThickness = new Thickness(1.5),
            CornerRadius = Palette.Corner(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12), Child = grid,
        };
    }
}

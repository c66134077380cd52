/*
 * Rebuilds a pack's settings panel from its manifest for the profile being viewed, and supplies
 * the hotkey buttons and icons its rows use. BuildPackSettings clears the panel and adds the fixed
 * cards. It then walks the shown options in manifest order, narrowing choices to the active
 * style's limits and making one control per option type. Each card is placed at top level, under
 * the watch card, nested below its folder, or as a cell of an earlier panel. BindButton and Unbind
 * share the window's _binding field, which names the one button capturing a key, and each button
 * keeps its label refresh in its Tag.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanlevan.Core;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>Builds the pack's settings page out of its manifest.</summary>
    private void BuildPackSettings(InstalledPack pack)
    {
        // Held true for the whole rebuild; the finally block clears it even when a control factory
        // throws, so it never stays set.
        _buildingPackSettings = true;
        // Live choice redraws registered by the previous page are dropped before any new control
        // can add its own.
        _liveChoiceRedraws.Clear();
        // The settings page edits the profile you are viewing.
        var profile = _packProfile;
        // Both helpers capture profile once, so every control on this page writes to and reads
        // from the profile the page was built for; valueOf reads the settings afresh on each call,
        // while values below is a snapshot.
        void setValue(string key, JsonElement value, bool save) => SetPackValue(pack, profile, key, value, save);
        JsonElement valueOf(string key) => _hub.Packs.SettingsFor(pack, profile)[key];
        try
        {
            PackSettings.Children.Clear();
            // Snapshot used for each control's initial value; it is reloaded whenever narrowing
            // below writes a corrected value.
            var values = _hub.Packs.SettingsFor(pack, profile);
            _packShownKeys = _hub.Packs.ShownKeys(pack, profile);
            // Set when any option offers the dock switch; at the end it decides whether the dock
            // hint shows.
            var docked = false;
            _watchStatus = null;

            /// The watch card leads, then every watcher-grouped option hangs from it. Cards
            /// carry their own margin, and the panel stacks them with no extra gap.
            FrameworkElement? anchor = null;
            if (pack.Manifest.Watcher is { } watcher)
            {
                PackSettings.Children.Add(anchor = WatchCard(pack, profile, watcher));
            }
            // Index just after the watch card (1 with a watcher, 0 without) and the insertion
            // point for watcher-grouped options. The input, folder and permission cards are
            // appended after this point, so each watcher option is inserted ahead of them and the
            // index then advances: the first such option goes to 1, pushing the input card to 2,
            // and the next goes to 2.
            var firstOption = PackSettings.Children.Count;
            // Last card of the watcher block; only watcher placement sets it, and it gets the
            // wider bottom margin that closes the block.
            Border? lastCard = null;

            /// Depth is the folder's own, so a sibling never lands under a card that is not
            /// its folder.
            var depth = new Dictionary<string, int>();
            // Maps an option key to the last card placed in that option's subtree, so the next
            // child of that option is inserted directly below it; parentOf lets a nested placement
            // walk up to every ancestor.
            var lastInGroup = new Dictionary<string, Border>();
            var parentOf = new Dictionary<string, string>();

            /// A grid row keeps the cards planted on it together.
            var rowOf = new Dictionary<string, (WrapPanel Panel, Border Labelled)>();
            // A fresh fold tracker per build; every card is registered with it while being placed,
            // and Finish runs only after the last card exists.
            _folds = new Folds(this, pack.Id);

            if (pack.Manifest.Uses.Contains("input"))
            {
                PackSettings.Children.Add(InputCard(pack));
            }
            if (pack.Manifest.Folders.Count > 0)
            {
                PackSettings.Children.Add(FoldersCard(pack));
            }
            foreach (var grant in pack.Manifest.Uses.Where(PackPermissions.NeedsGrant.Contains))
            {
                PackSettings.Children.Add(PermissionCard(pack, grant));
            }
            // Stays true unless the active style is not built in, in which case that style's own
            // option cards are appended after the pack's options.
            var ownPage = true;
            var limits = new Dictionary<string, List<string>>();
            if (WidgetKinds.StyleKind(pack) is { } kind)
            {
                if (HasOtherStyles(kind))
                {
                    PackSettings.Children.Add(StyleCard(pack, kind));
                    var installed = _hub.Styles.Active(kind, profile);
                    ownPage = installed.BuiltIn;

                    // The style's provision for this widget: each limit it offers whose
                    // named option exists, used as a list of allowed values.
                    limits = installed.Manifest.Limits;
                }
            }
            // Where is deferred, so each option's visibility is checked when the loop reaches it,
            // after any value an earlier option's narrowing has written.
            var shown = pack.Manifest.Settings.Where(option => _hub.Packs.IsShown(pack, profile, option));
            foreach (var optionIn in shown)
            {
                /// The style's limit applies to the widget it is designed for: a standard
                /// cannot offer a colour set the page cannot carry. A limit naming nothing
                /// the style lets through leaves the option as it was.
                var option = optionIn;
                // Narrowing applies only to options that have choices and whose key the style
                // limits.
                if (limits.TryGetValue(option.Key, out var allowed) && option.Choices.Count > 0)
                {
                    var narrowed = option.Narrowed(allowed);
                    if (narrowed.Choices.Count > 0)
                    {
                        option = narrowed;
                        // A stored value that is not a string, or is not in the allowed list, is
                        // replaced by the first narrowed choice and saved. With allowed values
                        // dark and light and a stored value of neon, the setting becomes the
                        // narrowed list's first choice. values is then reloaded so the control
                        // shows the corrected value.
                        var chosen = values[option.Key];
                        if (chosen.ValueKind != JsonValueKind.String ||
                            !allowed.Contains(chosen.GetString() ?? ""))
                        {
                            _hub.SetPackSetting(pack.Id, profile, option.Key,
                                JsonSerializer.SerializeToElement(narrowed.Choices[0].Value), true);
                            values = _hub.Packs.SettingsFor(pack, profile);
                        }
                    }
                }
                // Checked again with the possibly narrowed option, since the value just written
                // may change what is shown.
                if (!_hub.Packs.IsShown(pack, profile, option))
                {
                    continue;
                }
                var current = values[option.Key];
                // Arms are tried in order, so the stepper case must stay ahead of the general
                // slider or int arm. Controls given valueOf read the live value each time. The
                // others get the snapshot value, with a fallback when it has the wrong kind: white
                // for a colour, the option's Min or 0 for an integer, 0 for a duration. An unknown
                // type yields null and the option is skipped.
                UIElement? control = option.Type switch
                {
                    "toggle" => ToggleControl(option, current.ValueKind == JsonValueKind.True,
                        new OptionSink(setValue)),
                    "duration" => DurationControl(option,
                        current.TryGetInt32(out var d) ? d : 0,
                        new OptionSink(setValue)),
                    "text" => TextControl(option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "color" => ColourControl(option, current.GetString() ?? "#FFFFFF",
                        new OptionSink(setValue)),
                    "gradient" => GradientControl(option, current,
                        new OptionSink(setValue)),
                    "font" => FontControl(option, current.GetString() ?? "Huninn",
                        new OptionSink(setValue)),
                    "choice" => option.Live
                        ? LiveChoiceControl(pack, profile, option, new OptionSink(setValue))
                        : ChoiceControl(option, current.GetString() ?? "",
                            new OptionSink(setValue)),
                    "int" when string.Equals(option.Display, "stepper", StringComparison.OrdinalIgnoreCase) =>
                        StepperControl(option, () => valueOf(option.Key), new OptionSink(setValue)),
                    "slider" or "int" => IntControl(option,
                        current.TryGetInt32(out var i) ? i : option.Min ?? 0,
                        new OptionSink(setValue)),
                    "number" => NumberControl(option, () => valueOf(option.Key),
                        new OptionSink(setValue)),
                    "button" => PressControl(option, () => valueOf(option.Key), new OptionSink(setValue)),
                    "date" => DateControl(option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "time" => TimeControl(option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "list" => ListControl(option, current, new OptionSink(setValue), pack, profile),
                    "dropdown" => DropdownControl(option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "cycle" => CycleControl(option, () => valueOf(option.Key),
                        new OptionSink(setValue)),
                    "file" or "image" or "sound" => FileControl(option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "link" => LinkControl(option),
                    "account" => AccountControl(option),
                    "reward" => RewardControl(pack, profile, option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "voice" => VoiceControl(option, current.GetString() ?? "",
                        new OptionSink(setValue)),
                    "markdown" => MarkdownControl(pack, option),
                    "readout" => ReadoutControl(option, current),
                    _ => null
                };
                if (control is null)
                {
                    continue;
                }
                // An inactive option is still drawn, with a note built from its ActiveWhen
                // condition, and is dimmed.
                var active = _hub.Packs.IsActive(pack, profile, option);
                var label = SettingLabel(option.Label.Current, option.Hint.Current, option.Experimental,
                    active ? "" : InactiveNote(option.ActiveWhen));
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Margin = new Thickness(0, 0, 12, 0);
                var field = (FrameworkElement)control;
                field.VerticalAlignment = VerticalAlignment.Center;
                /// A text area is the row's content, not a control set against the label, so
                /// it fills the row.
                field.HorizontalAlignment = option.Type == "markdown"
                    ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

                // An option whose Group names a panel placed earlier becomes a cell in that panel
                // rather than a card of its own, so it gets no bind buttons, dock switch or menu.
                // A panel that comes later in the manifest is not found here, and the option is
                // placed as a normal card.
                if (option.Group is { } rowMate && rowOf.TryGetValue(rowMate, out var rowOfPanel))
                {
                    var cell = GridCell(option, field, active ? "" : InactiveNote(option.ActiveWhen));
                    if (!active)
                    {
                        cell.Opacity = 0.55;
                    }
                    var cellOption = option;
                    // Resetting a cell writes the value and then rebuilds the whole page.
                    AttachCellReset(cell, cellOption, () => valueOf(cellOption.Key), value =>
                    {
                        SetPackValue(pack, profile, cellOption.Key, value);
                        BuildPackSettings(pack);
                    });
                    rowOfPanel.Panel.Children.Add(cell);
                    // The first cell added reveals both the divider and the wrap panel, which
                    // start collapsed.
                    rowOfPanel.Labelled.Visibility = rowOfPanel.Panel.Visibility = Visibility.Visible;
                    continue;
                }

                /// A fixed-width field stretches up to its width and may shrink down to 140.
                if (control is ComboBox or TextBox or DockPanel &&
                    !double.IsNaN(field.Width))
                {
                    // For example, a text box 300 wide gets MaxWidth 300 and MinWidth 140, then
                    // sizes with the row; one 100 wide gets MinWidth 100, so it never shrinks.
                    field.MaxWidth = field.Width;
                    field.MinWidth = Math.Min(field.Width, 140);
                    field.Width = double.NaN;
                    field.HorizontalAlignment = HorizontalAlignment.Stretch;
                }

                // Right-aligned holder for the bind buttons and dock switch; it is handed to the
                // row and to the fold tracker.
                var trailing = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                var card = new Border
                {
                    Background = (Brush)FindResource("Bg"),
                    BorderBrush = (Brush)FindResource("Outline"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = Palette.Corner(8),
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 0, 6),
                    MinHeight = 46,
                    Child = option.Type == "markdown" ? field
                        : option.Type == "list" ? ListCard(label, field, trailing)
                        : new SettingRow(label, field, trailing)
                };
                /// A panel carries the options grouped under it as cells below its own row;
                /// the divider and the cells show once a cell is added.
                if (option.Display == "panel" && card.Child is SettingRow checkItem)
                {
                    var divider = new Border
                    {
                        Height = 1,
                        Margin = new Thickness(0, 6, 0, 0),
                        Visibility = Visibility.Collapsed
                    };
                    divider.SetResourceReference(Border.BackgroundProperty, "Outline");
                    var subows = new WrapPanel { Margin = new Thickness(-6, 8, -6, 4), Visibility = Visibility.Collapsed };
                    // A WPF element can have only one logical parent, so the row is detached from
                    // the card before it goes into the stack panel.
                    card.Child = null;
                    var panel = new StackPanel();
                    panel.Children.Add(checkItem);
                    panel.Children.Add(divider);
                    panel.Children.Add(subows);
                    card.Child = panel;
                    // Registered under the panel's key; later options naming this key as their
                    // Group land in subows, and the divider is shown alongside them.
                    rowOf[option.Key] = (subows, divider);
                }
                // A section is drawn as a bare heading: no fill or border, and a larger top margin
                // to set it apart from the cards above.
                if (IsSection(option))
                {
                    card.Background = Brushes.Transparent;
                    card.BorderThickness = new Thickness(0);
                    card.Padding = new Thickness(12, 0, 12, 0);
                    card.Margin = new Thickness(0, 14, 0, 6);
                    card.MinHeight = 0;
                }
                // Maps each bind action to its button so the setting menu can read and capture the
                // same bindings.
                var bindButtons = new Dictionary<string, Button>();
                var actions = PackLibrary.BindActions(option);
                if (actions is { Count: > 0 })
                {
                    var bindRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                    foreach (var action in actions)
                    {
                        bindRow.Children.Add(bindButtons[action] = BindButton(pack, profile, option, action));
                    }
                    trailing.Children.Add(bindRow);
                }
                Action<bool>? setDock = null;
                if (PackLibrary.CanDock(option))
                {
                    docked = true;
                    var key = option.Key;
                    var dockHere = _hub.Packs.IsOnDock(pack, profile, key);
                    var dock = new CheckBox
                    {
                        Style = (Style)FindResource("SwitchBox"),
                        Content = new TextBlock { Text = Strings.Get("packs.onDock"), FontSize = 12, Foreground = (Brush)FindResource("TextSecondary") },
                        IsChecked = dockHere,
                        ToolTip = Strings.Get("packs.onDockTip"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(12, 0, 0, 0)
                    };
                    // Stores the dock state for this key, saves the config and tells the app the
                    // setting changed.
                    void applyDock(bool value)
                    {
                        _hub.Packs.SetOnDock(pack, profile, key, value);
                        _hub.SaveConfig();
                        _app.OnPackSettingChanged(pack.Id, key);
                    }
                    // Runs once at build time with the stored state, so the save and notification
                    // happen on every rebuild even when nothing changed.
                    applyDock(dockHere);
                    // Lets the setting menu flip the switch and apply the change together, so the
                    // check box never disagrees with the stored state.
                    setDock = value =>
                    {
                        dock.IsChecked = value;
                        applyDock(value);
                    };
                    dock.Click += (_, _) => applyDock(dock.IsChecked == true);
                    trailing.Children.Add(dock);
                }
                var menuOption = option;
                // Bind keys and dock access are passed only when this option has them; otherwise
                // those menu parts get null.
                AttachSettingMenu(card, field, option,
                    () => valueOf(option.Key), delta => StepOption(pack, profile, option, delta),
                    key => BindOption(pack, profile, option, key),
                    bindButtons.Count == 0 ? null : new SettingMenuKeys(bindButtons,
                        action => _hub.Packs.Binding(pack, profile, option.Key, action),
                        action => Unbind(pack, profile, option, action, bindButtons[action])),
                    setDock is null ? null : (() => _hub.Packs.IsOnDock(pack, profile, option.Key), setDock),
                    () => menuOption);
                if (!active)
                {
                    card.Opacity = 0.55;
                }
                // The fold parent is the owning group only when that owner is not watcher and
                // already has a placed card; otherwise the card is registered at top level.
                _folds.Add(option.Key, card, trailing, option.Group is { } g && g != "watcher"
                    && lastInGroup.ContainsKey(g) ? g : null);
                if (option.Group is { } owner && owner != "watcher" &&
                    lastInGroup.TryGetValue(owner, out var parentTail))
                {
                    // Inserted right after the owner's last descendant. Depth is one more than the
                    // owner's, with 18 of left margin per level: a child of a top-level option
                    // gets 18, a grandchild 36. The owner's depth is always recorded, because
                    // lastInGroup only holds keys already placed.
                    var at = PackSettings.Children.IndexOf(parentTail) + 1;
                    depth[option.Key] = depth[owner] + 1;
                    card.Margin = new Thickness(18 * depth[option.Key], 0, 0, 6);
                    if (card.Child is SettingRow nested)
                    {
                        nested.Indent = card.Margin.Left;
                    }
                    PackSettings.Children.Insert(at, card);
                    // An insertion at or before firstOption sits inside the watcher block, so
                    // firstOption moves down to keep later watcher options after it; if the card
                    // landed just after the block's last card, it becomes the new last card.
                    if (at <= firstOption)
                    {
                        firstOption++;
                        if (parentTail == lastCard)
                        {
                            lastCard = card;
                        }
                    }
                    parentOf[option.Key] = owner;
                    // Every ancestor's tail moves to this card. With A owning B owning C, placing
                    // C sets the tails of B and A to C, so a later child of A goes below C, not
                    // between B and C.
                    for (var m = owner; m is not null; m = parentOf.GetValueOrDefault(m))
                    {
                        lastInGroup[m] = card;
                    }
                }
                else if (option.Group == "watcher" && anchor is not null)
                {
                    // Watcher options sit one level in, at depth 1 with an 18 margin; a watcher
                    // group with no watch card falls through to the top-level branch below.
                    card.Margin = new Thickness(18, 0, 0, 6);
                    if (card.Child is SettingRow inset)
                    {
                        inset.Indent = card.Margin.Left;
                    }
                    PackSettings.Children.Insert(firstOption++, card);
                    lastCard = card;
                    depth[option.Key] = 1;
                }
                else
                {
                    // Options with no group, or whose group has no card placed yet, are appended
                    // at top level with depth 0.
                    PackSettings.Children.Add(card);
                    depth[option.Key] = 0;
                }
                // Every card becomes the tail of its own subtree, so its first child is inserted
                // directly below it.
                lastInGroup[option.Key] = card;
            }
            /// A style that is not built in brings option cards of its own.
            if (!ownPage && WidgetKinds.StyleKind(pack) is { } pageKind)
            {
                AddStyleOptionCards(pack, profile, pageKind);
            }

            _folds.Finish();
            // When a watcher block exists, the watch card and the block's last card get the
            // margins that set the block off from the cards that follow.
            if (lastCard is not null && anchor is not null)
            {
                anchor.Margin = new Thickness(0, 0, 0, 6);
                lastCard.Margin = new Thickness(lastCard.Margin.Left, 0, 0, 12);
            }
            // The empty note appears only when nothing at all was added, the fixed cards included.
            if (PackSettings.Children.Count == 0)
            {
                PackSettings.Children.Add(new TextBlock
                {
                    Text = Strings.Get("packs.noSettings"),
                    Foreground = (Brush)FindResource("TextFootnote")
                });
            }
            PackDockHint.Visibility = docked ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _buildingPackSettings = false;
        }
    }

    private Button BindButton(InstalledPack pack, string profile, StyleOption option, string action)
    {
        // Up and down actions get a plus or minus prefix on the label; any other action has none.
        var prefix = action switch { "up" => "+ ", "down" => "− ", _ => "" };
        // Declared before refreshLabel so the local function can capture it; it is assigned before
        // refreshLabel first runs.
        Button button = null!;
        /// The button reads the same whether the binding was set here or by a menu; making it
        /// the one place that writes its text keeps "unbound" a state a binding can leave.
        void refreshLabel()
        {
            var bound = _hub.Packs.Binding(pack, profile, option.Key, action);
            // Shows the capturing text while this button owns the capture, otherwise the unbound
            // text or the described key; a plus sign in the stored value marks a combination.
            button.Content = _binding == button ? prefix + Strings.Get("packs.capturing")
                : bound is null ? prefix + Strings.Get("bind.none")
                : prefix + (bound.Contains('+')
                    ? LocalizedHotkeys.DescribeCombination(bound)
                    : LocalizedHotkeys.DescribeKey(bound));
        }
        button = new Button
        {
            Style = (Style)FindResource("Btn"),
            FontSize = 11,
            MinWidth = 64,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = Strings.Get("bind.tip")
        };
        refreshLabel();
        // The refresh is kept in Tag so Unbind can update the label without access to this
        // closure.
        button.Tag = (Action)refreshLabel;
        button.PreviewKeyDown += (_, e) =>
        {
            // Keys reach the binding only while this button is the one capturing.
            if (_binding != button)
            {
                return;
            }
            // Marked handled so the key press stops here during capture.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            /// Escape leaves the capture without binding.
            if (key == Key.Escape)
            {
                _hub.Hotkeys.CancelCapture();
                _binding = null;
                refreshLabel();
                return;
            }
            // A key with no name is ignored and capture continues.
            if (!HotkeyNaming.TryName(key, out var part))
            {
                return;
            }
            if (!InputCapture.SingleKeyBinds(key))
            {
                /// A key combines with the modifiers held, always written in one order, so
                /// pressing them in another order cannot make two copies of one binding.
                var held = HotkeyNaming.HeldOrder(
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Windows),
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Control),
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Alt),
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                // When the pressed key's name equals the held prefix without its trailing plus
                // sign, as when a lone modifier is pressed, the name is kept as is rather than
                // repeating the modifier.
                if (part != held.TrimEnd('+'))
                {
                    part = held + part;
                }
            }
            // Capture ends before the binding is stored, and ClearDuplicates runs before saving,
            // so the saved and applied bindings include whatever it changes.
            _hub.Hotkeys.CancelCapture();
            _binding = null;
            _hub.Packs.SetBinding(pack, profile, option.Key, action, part);
            PackHotkeys.ClearDuplicates(pack, profile, option.Key, part, action, _hub.Packs.Binding);
            _hub.SaveConfig();
            _hub.ApplyBindings();
            refreshLabel();
            RefreshBindingsView();
        };
        button.Click += async (_, _) =>
        {
            // A second click on the capturing button cancels the capture.
            if (_binding == button)
            {
                _hub.Hotkeys.CancelCapture();
                _binding = null;
                refreshLabel();
                return;
            }
            _binding = button;
            refreshLabel();
            // Reading lasts up to five seconds; the callback clears the capture state only while
            // the button is still loaded and still capturing, since a rebuild of the page may have
            // replaced it and another button may have taken the capture.
            var keepReading = _hub.CaptureShared(TimeSpan.FromSeconds(5), bound =>
            {
                if (button.IsLoaded)
                {
                    if (_binding == button)
                    {
                        _binding = null;
                    }
                    refreshLabel();
                }
            });
            _hub.Hotkeys.SetCaptureOwner(Handle);
            // Awaiting keeps this handler running until the shared read ends.
            await keepReading;
        };
        return button;
    }

    private void Unbind(InstalledPack pack, string profile, StyleOption option, string action, Button button)
    {
        // A capture in progress on this button is cancelled first, so a later key cannot rebind
        // what is being cleared.
        if (_binding == button)
        {
            _hub.Hotkeys.CancelCapture();
            _binding = null;
        }
        // A null binding marks the action unbound; the label is then refreshed through the action
        // stored in Tag, and a button without one is left as it is.
        _hub.Packs.SetBinding(pack, profile, option.Key, action, null);
        _hub.SaveConfig();
        _hub.ApplyBindings();
        (button.Tag as Action)?.Invoke();
    }

    internal System.Windows.Shapes.Path ButtonIcon(Button owner, string key, double angle, double size)
    {
        // The geometry comes from a resource by key, is drawn in a square of the given size, and
        // is rotated by angle about its centre.
        var icon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(key),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(angle)
        };
        // Fill is bound to the owner's Foreground, so the icon follows the button's colour
        // whenever it changes.
        icon.SetBinding(Shape.FillProperty,
            new System.Windows.Data.Binding("Foreground") { Source = owner });
        return icon;
    }
}

/*
 * Builds the behaviour behind the hub window's pack settings page: each nested class holds the
 * state for one kind of control and writes edits back through the hub. Hotkey buttons take turns
 * capturing a chord, and owner._binding marks the button that is waiting. The field classes parse,
 * clamp and reformat typed values, then pass them to an OptionSink along with a save flag. Style
 * scopes write options into _hub.Styles, publish them, and rebuild the chosen pack's settings when
 * a change can alter which controls appear. Input consent checkboxes ask for confirmation before
 * granting keyboard access, then save the pack id lists in the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    private sealed partial class KeyBindButton
    {
        /// <summary>
        /// Reads the stored chord for this pack, profile, option and action and shows it after
        /// prefix. With no binding, the localized none text is shown in the footnote brush instead
        /// of the normal text brush.
        /// </summary>
        internal void ShowBinding()
        {
            string text = owner._hub.Packs.BindingOf(pack, profile, option.Key, action);
            button.Content = prefix + (text ?? Strings.Get("bind.none"));
            button.Foreground = (Brush)owner.FindResource(text == null ? "TextFootnote" : "Text");
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Marks keys as handled only while this button is the one capturing, so they stop
            // routing onward during a capture.
            e.Handled = owner._binding == button;
        }

        internal void OnClick(object s, RoutedEventArgs ev)
        {
            // Clicking the button that is already waiting does nothing, so its capture isn't
            // restarted.
            if (owner._binding == button)
            {
                return;
            }
            // Only one capture runs at a time, so a capture started by another button is cancelled
            // before this one takes over.
            if (owner._binding != null)
            {
                owner._hub.Hotkeys.CancelCapture();
            }
            // The previous button is swapped out before its Tag action runs, so its ShowBinding
            // restores that button's stored label.
            Button previous = owner._binding;
            owner._binding = button;
            (previous?.Tag as Action)?.Invoke();
            // Tag holds this button's restore action, which is used the same way when a later
            // click on another button takes the capture away.
            button.Tag = new Action(ShowBinding);
            button.Content = prefix + Strings.Get("bind.waiting");
            button.Foreground = (Brush)owner.FindResource("Text");
            // The callback is created once and kept in onCapture, so repeated clicks pass the same
            // delegate instance.
            owner._hub.Hotkeys.Capture(onCapture ??= delegate(Chord c, bool cleared)
            {
                // A callback that arrives after this button lost the capture is ignored, so a
                // cancelled capture can't overwrite the binding.
                if (owner._binding == button)
                {
                    owner._binding = null;
                    // Nothing changes when no chord came and cleared is false. With cleared true
                    // and no chord, c?.ToString() stores null. Saving and applying follow so the
                    // new value is persisted and takes effect.
                    if (c != null || cleared)
                    {
                        owner._hub.Packs.SetBinding(pack, profile, option.Key, action, c?.ToString());
                        owner._hub.SaveConfig();
                        owner._hub.ApplyBindings();
                    }
                    ShowBinding();
                }
            });
        }
    }

    /// <summary>
    /// One clickable header per dock section; index is compared with owner._dockSectionOpen to tell
    /// whether this section's popup is open.
    /// </summary>
    private sealed class DockSectionHeader
    {
        public MainWindow owner;
        public int index;
        public Border header;
        public string kind;

        internal void Highlight(bool on)
        {
            // Keeps the header lit while its own choices popup is open. For example, with index 2,
            // _dockSectionOpen 2 and the popup open, a mouse leave still paints DockHover.
            bool popupOpen = owner._dockSectionOpen == index && owner.DockSlotPopup.IsOpen;
            header.Background = (on || popupOpen) ? DockHover : Brushes.Transparent;
        }

        internal void OnMouseEnter(object sender, MouseEventArgs e)
        {
            Highlight(on: true);
        }

        internal void OnMouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(on: false);
        }

        internal void OnMouseDown(object s, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it reaching parent elements. The highlight is set
            // after opening so it reflects the newly opened popup.
            e.Handled = true;
            owner.OpenDockSectionChoices(header, index, kind);
            Highlight(on: true);
        }
    }

    /// <summary>
    /// Context shared by the option controls of one pack's style: where writes go (kind, style,
    /// profile), which pack to resize, and which keys force a settings rebuild when changed.
    /// </summary>
    private sealed class PackStyleScope
    {
        public MainWindow owner;
        public WidgetKind kind;
        public InstalledStyle style;
        public string profile;
        public InstalledPack pack;
        public HashSet<string> watched;

        internal void Apply(string key, JsonElement value, bool save)
        {
            // While owner._buildingPackSettings is set, changes are dropped, so values raised by
            // controls during that time write nothing.
            if (owner._buildingPackSettings)
            {
                return;
            }
            owner._hub.Styles.SetOption(kind, style, key, value, profile);
            owner._hub.PublishStyles(save);
            owner.RefreshPackSize(pack);
            // Only keys in watched cause a rebuild. The rebuild is queued on the dispatcher so it
            // runs after the current handler returns, and it is skipped if another pack has been
            // chosen by then.
            if (watched.Contains(key))
            {
                owner.Dispatcher.BeginInvoke((Action)delegate
                {
                    InstalledPack chosenPack = owner.ChosenPack;
                    if (chosenPack != null && chosenPack.Id == pack.Id)
                    {
                        owner.BuildPackSettings(chosenPack);
                    }
                });
            }
        }
    }

    private sealed class StyleOptionScope
    {
        public StyleOption option;
        public PackStyleScope scope;

        internal JsonElement Current()
        {
            // Reads through the indexer, whereas MenuOptionScope.Current uses GetValueOrDefault.
            return scope.owner._hub.Styles.OptionsFor(scope.kind, scope.style, scope.profile)[option.Key];
        }

        internal JsonElement CurrentValue()
        {
            return scope.owner._hub.Styles.OptionsFor(scope.kind, scope.style, scope.profile)[option.Key];
        }
    }

    private sealed class MenuOptionScope
    {
        public StyleOption menuOption;
        public StyleOptionScope optionScope;

        internal JsonElement Current()
        {
            // Returns a default JsonElement, whose ValueKind is Undefined, when the key is absent.
            return optionScope.scope.owner._hub.Styles.OptionsFor(optionScope.scope.kind, optionScope.scope.style, optionScope.scope.profile).GetValueOrDefault(menuOption.Key);
        }

        internal void Apply(JsonElement value)
        {
            // Unlike PackStyleScope.Apply, this always saves, ignores the build flag, and rebuilds
            // immediately rather than through the dispatcher, as long as the pack is still the
            // chosen one.
            optionScope.scope.owner._hub.Styles.SetOption(optionScope.scope.kind, optionScope.scope.style, menuOption.Key, value, optionScope.scope.profile);
            optionScope.scope.owner._hub.PublishStyles(true);
            optionScope.scope.owner.RefreshPackSize(optionScope.scope.pack);
            InstalledPack chosenPack = optionScope.scope.owner.ChosenPack;
            if (chosenPack != null && chosenPack.Id == optionScope.scope.pack.Id)
            {
                optionScope.scope.owner.BuildPackSettings(chosenPack);
            }
        }
    }

    /// <summary>
    /// Ties the allow and always checkboxes of one pack to the InputAllowed and InputAlways id
    /// lists in the config.
    /// </summary>
    private sealed class InputConsent
    {
        public CheckBox box;
        public MainWindow owner;
        public InstalledPack pack;
        public CheckBox always;
        public TextBlock alwaysText;

        internal void OnAllowChanged(object sender, RoutedEventArgs e)
        {
            bool isChecked = box.IsChecked == true;
            // Only granting access needs confirmation. Refusing the prompt unchecks the box and
            // returns before the config is touched.
            if (isChecked && !Alert.Ask(owner, Strings.Get("input.consentTitle"), string.Format(Strings.Get("input.consent"), pack.Manifest.Name.Current), Strings.Get("watch.allow"), Strings.Get("alert.no"), AlertKind.Warning))
            {
                box.IsChecked = false;
                return;
            }
            // Removing first and adding only when checked keeps the id listed at most once, and
            // turns unchecking into a plain removal.
            owner._hub.Config.WidgetPacks.InputAllowed.Remove(pack.Id);
            if (isChecked)
            {
                owner._hub.Config.WidgetPacks.InputAllowed.Add(pack.Id);
            }
            owner._hub.SaveConfig();
            // The always controls follow the allow box after every saved change.
            ShowAlways();
        }

        internal void OnAlwaysChanged(object sender, RoutedEventArgs e)
        {
            bool isChecked = always.IsChecked == true;
            // Follows the same confirm, remove, add and save pattern for InputAlways, with its own
            // prompt text.
            if (isChecked && !Alert.Ask(owner, Strings.Get("input.alwaysConsentTitle"), string.Format(Strings.Get("input.alwaysConsent"), pack.Manifest.Name.Current), Strings.Get("watch.allow"), Strings.Get("alert.no"), AlertKind.Warning))
            {
                always.IsChecked = false;
                return;
            }
            owner._hub.Config.WidgetPacks.InputAlways.Remove(pack.Id);
            if (isChecked)
            {
                owner._hub.Config.WidgetPacks.InputAlways.Add(pack.Id);
            }
            owner._hub.SaveConfig();
        }

        internal void ShowAlways()
        {
            // The null checks let this run when the always controls were never created.
            Visibility shown = (box.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
            if (alwaysText != null)
            {
                alwaysText.Visibility = shown;
            }
            if (always != null)
            {
                always.Visibility = shown;
            }
        }
    }

    /// <summary>
    /// Backs a file, image or sound option: picking imports a file and stores the result, resetting
    /// restores the default, and playing previews the current value.
    /// </summary>
    private sealed class FileOptionScope
    {
        public MainWindow owner;
        public StackPanel panel;
        public StyleOption option;
        public OptionSink apply;
        public string current;

        /// <summary>
        /// Appends the styled button to panel in call order and returns it so the caller can attach
        /// a handler.
        /// </summary>
        internal Button AddButton(string text)
        {
            Button button = new Button
            {
                Content = text
            };
            button.Style = (Style)owner.FindResource("Btn");
            button.FontSize = 11.0;
            button.Padding = new Thickness(10.0, 3.0, 10.0, 3.0);
            button.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
            panel.Children.Add(button);
            return button;
        }

        internal async void OnPick(object sender, RoutedEventArgs _)
        {
            // Only type "file" uses the option's own Accept list; "image" uses the image
            // extensions, and every other type uses the sound ones.
            bool broad = option.Type == "image";
            IEnumerable<string> source;
            if (!(option.Type == "file"))
            {
                source = broad ? UserFiles.ImageExtensions : UserFiles.SoundExtensions;
            }
            else
            {
                source = option.Accept;
            }
            // The filter shows the label, then the extensions in parentheses, then the patterns.
            // For ".png" and ".jpg" the pattern part is "*.png;*.jpg".
            string text = string.Join(";", source.Select(e => "*" + e));
            string key = (option.Type == "file") ? "packs.fileFiles" : (broad ? "packs.fileImages" : "packs.fileSounds");
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Strings.Get(key) + " (" + string.Join(", ", source) + ")|" + text,
                CheckFileExists = true
            };
            // A cancelled dialog returns false or null, and both are treated as no choice.
            if (!dialog.ShowDialog(owner).GetValueOrDefault())
            {
                return;
            }
            Button button = (Button)sender;
            // The button stays disabled during the import so a second one can't start, and the
            // finally block re-enables it even after an error.
            button.IsEnabled = false;
            try
            {
                // Size limit in bytes: 300 MiB (314,572,800) for type "file" and 25 MiB
                // (26,214,400) otherwise.
                long max = ((option.Type == "file") ? 300L : 25L) * 1024 * 1024;
                // The import runs on a thread pool thread so the window stays responsive, and
                // await resumes on the UI thread for apply and the rebuild. Any exception is shown
                // as an error alert with its message.
                string data = await Task.Run(() => UserFiles.Import(dialog.FileName, max));
                apply(option.Key, JsonSerializer.SerializeToElement(data), true);
                InstalledPack chosenPack = owner.ChosenPack;
                if (chosenPack != null)
                {
                    owner.BuildPackSettings(chosenPack);
                }
            }
            catch (Exception ex)
            {
                Alert.Show(owner, Strings.Get("packs.fileTitle"), ex.Message, AlertKind.Error);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        internal void OnReset(object _, RoutedEventArgs e)
        {
            // Writes option.Default back and saves it, then rebuilds so the controls show the
            // default.
            apply.Invoke(option.Key, option.Default, true);
            InstalledPack chosenPack = owner.ChosenPack;
            if (chosenPack != null)
            {
                owner.BuildPackSettings(chosenPack);
            }
        }

        internal void OnPlay(object _, RoutedEventArgs e)
        {
            if (current == null)
            {
                return;
            }
            string url;
            // Kept names are served from /files/ on the local widget port. Other values are taken
            // as paths under /w/{pack id}/ of the chosen pack, and nothing plays if no pack is
            // chosen.
            if (!UserFiles.IsKeptName(current))
            {
                InstalledPack chosenPack = owner.ChosenPack;
                url = chosenPack == null ? null : "http://localhost:" + owner._hub.Widget.Port + "/w/" + chosenPack.Id + "/" + current;
            }
            else
            {
                url = "http://localhost:" + owner._hub.Widget.Port + "/files/" + current;
            }
            if (url != null)
            {
                owner.PlaySound(url);
            }
        }
    }

    /// <summary>
    /// Holds the last accepted duration in seconds, which is restored when typed text doesn't
    /// parse.
    /// </summary>
    private sealed class ClockField
    {
        public TextBox box;
        public int seconds;
        public StyleOption option;
        public OptionSink apply;

        internal void Commit()
        {
            int? parsed = ParseClock(box.Text);
            if (!parsed.HasValue)
            {
                box.Text = FormatClock(seconds);
            }
            else
            {
                // A parsed value is clamped to the option's range, reformatted and saved, so the
                // box always shows exactly what was stored.
                seconds = PackLibrary.Clamp(option, parsed.GetValueOrDefault());
                box.Text = FormatClock(seconds);
                apply.Invoke(option.Key, JsonSerializer.SerializeToElement(seconds), true);
            }
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit();
                Keyboard.ClearFocus();
            }
        }
    }

    private sealed class TextField
    {
        public OptionSink apply;
        public StyleOption option;
        public TextBox box;

        internal void Commit()
        {
            // Saves the whole text as a JSON string. It is called on every change as well as on
            // focus loss and Return, so each keystroke is saved.
            apply.Invoke(option.Key, JsonSerializer.SerializeToElement(box.Text), true);
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnChanged(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit();
                Keyboard.ClearFocus();
            }
        }
    }

    private sealed class IntegerField
    {
        public Func<JsonElement> current;
        public StyleOption option;
        public TextBox box;
        public OptionSink apply;
        public MainWindow owner;

        internal int Value()
        {
            // Falls back to option.Min, or 0 when Min is unset, whenever the stored value isn't a
            // 32-bit integer.
            return current().TryGetInt32(out var value) ? value : option.Min.GetValueOrDefault();
        }

        internal void Set(int value)
        {
            // Every edit path ends here: the value is clamped, shown, then saved, so the box and
            // the stored value agree.
            value = PackLibrary.Clamp(option, value);
            box.Text = value.ToString();
            apply.Invoke(option.Key, JsonSerializer.SerializeToElement(value), true);
        }

        internal Button StepButton(string glyph, int by)
        {
            Button button = new Button();
            button.Style = (Style)owner.FindResource("Btn");
            button.Content = glyph;
            button.Width = 34.0;
            button.Padding = new Thickness(0.0, 5.0, 0.0, 5.0);
            button.Margin = new Thickness(0.0);
            button.Click += delegate
            {
                // Steps from the stored value, not the box text, so unsaved typing is replaced.
                // With 5 stored and by set to 1, Set(6) runs and then clamps.
                Set(Value() + by);
            };
            return button;
        }

        internal void Commit()
        {
            // Trimmed text must parse as an integer; otherwise the box is reset to the stored
            // value.
            if (int.TryParse(box.Text.Trim(), out var result))
            {
                Set(result);
            }
            else
            {
                box.Text = Value().ToString();
            }
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit();
                Keyboard.ClearFocus();
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Up and Down step by one and select the text, and handling the key keeps it from
                // moving the caret.
                Set(Value() + ((e.Key == Key.Up) ? 1 : (-1)));
                box.SelectAll();
                e.Handled = true;
            }
        }
    }

    private sealed class NumberField
    {
        public Func<JsonElement> current;
        public StyleOption option;
        public int decimals;
        public CultureInfo culture;
        public TextBox box;
        public OptionSink apply;
        public MainWindow owner;
        public double step;

        internal double Value()
        {
            // Fallback order: the stored number, then a numeric default, then option.Min, then 0.
            return current().TryGetDouble(out var value) ? value : ((option.Default.ValueKind == JsonValueKind.Number) ? option.Default.GetDouble() : option.Min.GetValueOrDefault());
        }

        internal string Format(double value)
        {
            // With decimals set to 2, 3.14159 is shown as "3.14" using culture's separators. The
            // saved value is the clamped double, not the rounded text.
            return value.ToString("F" + decimals, culture);
        }

        internal void Set(double value)
        {
            value = PackLibrary.ClampNumber(option, value);
            box.Text = Format(value);
            apply.Invoke(option.Key, JsonSerializer.SerializeToElement(value), true);
        }

        internal Button StepButton(string glyph, int by)
        {
            Button button = new Button();
            button.Style = (Style)owner.FindResource("Btn");
            button.Content = glyph;
            button.Width = 34.0;
            button.Padding = new Thickness(0.0, 5.0, 0.0, 5.0);
            button.Margin = new Thickness(0.0);
            button.Click += delegate
            {
                // by is multiplied by step, so with step 0.25 and by -1, a value of 1.0 becomes
                // 0.75 before clamping.
                Set(Value() + by * step);
            };
            return button;
        }

        internal void Commit()
        {
            // Commas become dots before parsing with culture. NaN and infinities are rejected, and
            // the box reverts to the formatted stored value.
            if (double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, culture, out var result) && double.IsFinite(result))
            {
                Set(result);
            }
            else
            {
                box.Text = Format(Value());
            }
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit();
                Keyboard.ClearFocus();
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Set(Value() + ((e.Key == Key.Up) ? step : (0.0 - step)));
                box.SelectAll();
                e.Handled = true;
            }
        }
    }

    private sealed class TimeField
    {
        public TextBox box;
        /// <summary>
        /// Last accepted time text, which is restored when input is rejected.
        /// </summary>
        public string shown;
        public OptionSink apply;
        public StyleOption option;

        internal void Commit()
        {
            // Colon input with one or two hour digits and exactly two minute digits is padded, so
            // "9:30" becomes "09:30". Otherwise, three or four digits gathered from anywhere in
            // the text are padded to four and split in the middle: "930" becomes "09:30" and
            // "1:2:3" becomes "01:23". Any other text is checked as typed.
            string text = new string(box.Text.Where(char.IsAsciiDigit).ToArray());
            string input;
            string[] array = box.Text.Contains(':') ? box.Text.Split(':') : null;
            if (array != null && array.Length == 2 && array[0].Length is 1 or 2 && array[1].Length == 2)
            {
                input = array[0].PadLeft(2, '0') + ":" + array[1];
            }
            else if (text.Length is 3 or 4)
            {
                string padded = text.PadLeft(4, '0');
                input = padded.Substring(0, 2) + ":" + padded.Substring(2, padded.Length - 2);
            }
            else
            {
                input = box.Text;
            }
            // Text that fails PackLibrary.IsTime restores shown. Accepted text becomes the new
            // shown value and is saved as a string.
            if (!PackLibrary.IsTime(input))
            {
                box.Text = shown;
                return;
            }
            shown = input;
            box.Text = input;
            apply.Invoke(option.Key, JsonSerializer.SerializeToElement(input), true);
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Commit();
                Keyboard.ClearFocus();
            }
        }
    }

    private sealed partial class ListRows
    {
        public StyleOption option;
        public bool rowIds;
        public OptionSink apply;
        public List<JsonObject> rows;
        public MainWindow owner;
        public InstalledPack pack;
        public string profile;
        public StackPanel host;
        public bool folds;
        public string openKey;
        public int max;
        public Func<int, bool> rowPredicate;
        public Func<int, bool> otherRowPredicate;
        public Func<StyleOption, bool> fieldPredicate;

        /// <summary>
        /// Builds a row holding every field in option.Fields. Each value is copied from `from` when
        /// it is an object whose property passes PackLibrary.Accepts; otherwise the field's default
        /// is used. Only a fresh row, with `from` null, gives a Random colour field a random
        /// colour.
        /// </summary>
        internal JsonObject NewRow(JsonElement? from)
        {
            JsonObject row = new JsonObject();
            foreach (StyleOption item in option.Fields)
            {
                JsonElement value;
                if (from.HasValue && from.GetValueOrDefault().ValueKind == JsonValueKind.Object && from.GetValueOrDefault().TryGetProperty(item.Key, out value) && PackLibrary.Accepts(item, value))
                {
                    // Values are reparsed from raw text so the row owns its own nodes.
                    row[item.Key] = JsonNode.Parse(value.GetRawText());
                }
                else if (!from.HasValue && item != null && item.Random && item.Type == "color")
                {
                    row[item.Key] = PackLibrary.RandomColour();
                }
                else
                {
                    row[item.Key] = JsonNode.Parse(item.Default.GetRawText());
                }
            }
            // With rowIds, an existing string "_row" is kept so per-row keys stay stable, and
            // other rows get a new id.
            if (rowIds)
            {
                JsonElement rowId;
                string id = (from.HasValue && from.GetValueOrDefault().ValueKind == JsonValueKind.Object && from.GetValueOrDefault().TryGetProperty("_row", out rowId) && rowId.ValueKind == JsonValueKind.String) ? rowId.GetString() : PackLibrary.NewRowId();
                row["_row"] = id;
            }
            return row;
        }

        /// <summary>
        /// Rows that have an id get a per-row key. Otherwise all rows share one key, so option
        /// "items" with field "name" gives "items[].name".
        /// </summary>
        internal string FieldKey(JsonObject row, StyleOption field)
        {
            if (rowIds)
            {
                string id = row["_row"]?.GetValue<string>();
                if (id != null)
                {
                    return PackLibrary.RowKey(option.Key, id, field.Key);
                }
            }
            return option.Key + "[]." + field.Key;
        }

        internal JsonObject RowFrom(JsonElement r)
        {
            // Rebuilds a stored row through NewRow, which drops unknown properties and replaces
            // values that aren't accepted with defaults.
            return NewRow(r);
        }

        internal void Save()
        {
            // Each row is deep-cloned because a JsonNode can have only one parent, and the rows
            // list keeps its own nodes. The whole array is then saved as the option value.
            apply.Invoke(option.Key, JsonSerializer.SerializeToElement(new JsonArray(rows.Select(r => r.DeepClone()).ToArray())), true);
        }
    }
}

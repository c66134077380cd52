/*
 * Builds the editor for a pack's list option, where each element of the rows list is a JsonObject
 * shown as one bordered row. RowEditor sets up the row limit, folding and row ids once, then its
 * local RebuildRows clears the host panel and rebuilds every row from the list. Every action edits
 * the list or a row in place, calls RaiseActive and then rebuilds. Which rows are open is kept in
 * _openListRows under keys made of profile, pack id and row index, so every insert, remove or swap
 * also moves those keys to follow the rows they name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

/// <summary>
/// A pack's list option as a list of rows. A folding list shows each row as a
/// header (ordinal, title and glance) that opens to the row's fields.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// A null option never folds; a non-list option always folds; a list option folds only when its
    /// Collapse set holds the given key.
    /// </summary>
    private bool ListFolds(StyleOption? option, string key) =>
        option is not null && (!option.List || option.Collapse.Contains(key));

    /// <summary>The editor for a list option's rows.</summary>
    private void RowEditor(List<System.Text.Json.Nodes.JsonObject> rows, InstalledPack? pack,
            string profile, System.Windows.Controls.StackPanel host,
            StyleOption? option = null, OptionSink? apply = null)
    {
        // The option's ListMax caps the rows, falling back to ListOption.MaxRows; the add button
        // and duplicate are offered only below it.
        int max = option?.ListMax ?? ListOption.MaxRows;
        bool folds = option is not null && ListFolds(option, ListOption.Rows);

        // A fresh id on every row that has none; saved rows keep theirs.
        bool rowIds = option is not null && PackLibrary.HasRowIds(option);
        // Ids are given once per editor, before the first build, so each rebuild sees the same
        // ids.
        if (rowIds)
            PackLibrary.EnsureRowIds(rows);

        // The open set survives a rebuild.
        string openKey = profile + "\n" + (pack?.Id ?? "drawer") + "\n";

        // Each call throws away every row control and makes them again from rows, so the controls
        // always match the list's current order and values; handlers below call it after any
        // change.
        void RebuildRows()
        {
            host.Children.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                // The loop variable is shared by all iterations, so handlers capture this copy;
                // capturing i would make every handler see rows.Count.
                int index = i;
                var row = rows[i];
                // A list that does not fold always shows its fields; a folding one shows them only
                // while its key, such as "Home\nclock\n2" for row 2, is in the open set.
                bool open = !folds || _openListRows.Contains(openKey + index);

                var header = new System.Windows.Controls.DockPanel
                {
                    LastChildFill = true, MinHeight = 44,
                    Background = System.Windows.Media.Brushes.Transparent
                };
                if (folds) header.Cursor = System.Windows.Input.Cursors.Hand;

                // Whole-row actions live on the row's header, on its right.
                var rowActions = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 10, 0)
                };
                // The actions are docked right and added before the lead run, so the lead, added
                // last, fills the space that LastChildFill leaves.
                System.Windows.Controls.DockPanel.SetDock(rowActions, System.Windows.Controls.Dock.Right);

                // The row's switch leads the run: it decides whether the row is on.
                bool on = option.RowSwitch is { } rk ? row[rk]?.GetValue<bool>() ?? true : true;
                string? rowSwitch = option.RowSwitch;
                if (rowSwitch is not null)
                    rowActions.Children.Add(SmallIconButton(on ? "IconVisibility" : "IconHidden", 0,
                        Strings.Get(on ? "list.off" : "list.on"), true, () =>
                    {
                        // The handler writes the inverse of the value captured at build time; the
                        // rebuild that follows captures the new one.
                        row[rowSwitch] = !on;
                        RaiseActive();
                        RebuildRows();
                    }));

                if (option.Duplicate)
                    rowActions.Children.Add(SmallIconButton("IconCopy", 0, Strings.Get("list.duplicate"),
                        rows.Count < max, () =>
                        {
                            // Every open key is taken out first and the indices that were open
                            // remembered. Example: open {1,3}, duplicating row 1 inserts at 2, so
                            // 1 stays 1 and 3 becomes 4, and the copy at 2 starts closed.
                            var before = Enumerable.Range(0, rows.Count)
                                .Where(n => _openListRows.Remove(openKey + n)).ToList();
                            var copy = (System.Text.Json.Nodes.JsonObject)row.DeepClone();
                            // A copy of a tracked row must not share its id.
                            if (rowIds)
                                copy["_row"] = PackLibrary.NewRowId();
                            rows.Insert(index + 1, copy);
                            // Surviving opens shift down with the rows they mean.
                            foreach (int n in before)
                                _openListRows.Add(openKey + (n > index ? n + 1 : n));
                            RaiseActive();
                            RebuildRows();
                        }));

                // Swaps rows a and b and lets the open state go with each row: if a was open, b is
                // open afterwards, and the reverse. Example: row 3 open, moving it up calls
                // MoveRow(2,3) and leaves row 2 open.
                void MoveRow(int a, int b)
                {
                    bool closeDest = _openListRows.Remove(openKey + a);
                    bool closeSrc = _openListRows.Remove(openKey + b);
                    (rows[a], rows[b]) = (rows[b], rows[a]);
                    if (closeDest) _openListRows.Add(openKey + b);
                    if (closeSrc) _openListRows.Add(openKey + a);
                    RaiseActive();
                    RebuildRows();
                }

                // The same IconCollapse shape rotated by -90 or 90 serves as up and down; the
                // first row cannot move up and the last cannot move down.
                rowActions.Children.Add(SmallIconButton("IconCollapse", -90, Strings.Get("list.up"),
                    index > 0, () => MoveRow(index - 1, index)));
                rowActions.Children.Add(SmallIconButton("IconCollapse", 90, Strings.Get("list.down"),
                    index < rows.Count - 1, () => MoveRow(index + 1, index)));
                rowActions.Children.Add(SmallIconButton("IconClose", 0, Strings.Get("list.remove"), true, () =>
                {
                    // Removing works like duplicate in reverse: the removed row's key is dropped
                    // and later indices shift up by one. Example: open {0,2,3}, removing row 2
                    // leaves {0,2}.
                    var kept = Enumerable.Range(0, rows.Count)
                        .Where(n => _openListRows.Remove(openKey + n)).ToList();
                    rows.RemoveAt(index);
                    foreach (int n in kept.Where(n => n != index))
                        _openListRows.Add(openKey + (n > index ? n - 1 : n));
                    RaiseActive();
                    RebuildRows();
                }));
                header.Children.Add(rowActions);

                // The header's leading run: disclosure, ordinal, title and glance.
                var lead = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(12, 0, 0, 0)
                };
                if (folds)
                {
                    // The disclosure glyph is the same icon rotated 90 degrees while the row is
                    // open.
                    var glyph = new System.Windows.Shapes.Path
                    {
                        Data = (System.Windows.Media.Geometry)FindResource("IconCollapse"),
                        Width = 10, Height = 10, Stretch = System.Windows.Media.Stretch.Uniform,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                        RenderTransform = new System.Windows.Media.RotateTransform(open ? 90 : 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new System.Windows.Thickness(0, 0, 10, 0)
                    };
                    glyph.SetResourceReference(System.Windows.Shapes.Path.FillProperty, "TextSecondary");
                    lead.Children.Add(glyph);
                }
                var badge = new System.Windows.Controls.Border
                {
                    MinWidth = 22, Height = 22,
                    CornerRadius = Palette.Corner(11),
                    Padding = new System.Windows.Thickness(6, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 10, 0),
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = (index + 1).ToString(), FontSize = 11,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                };
                badge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Chip");
                ((System.Windows.Controls.TextBlock)badge.Child)
                    .SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
                lead.Children.Add(badge);
                var title = new System.Windows.Controls.TextBlock
                {
                    FontSize = 14, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                };
                title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
                // An empty title template shows no title at all; only the glance follows the
                // badge.
                bool hasTitle = option.RowTitle.Current.Length > 0;
                title.Text = hasTitle ? RowTitle(row) : "";
                if (hasTitle)
                    lead.Children.Add(title);
                // The glance: the collapsed line says what is in the row.
                var glance = new System.Windows.Controls.ContentControl
                {
                    Content = GlanceFor(row),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Focusable = false, IsTabStop = false
                };
                lead.Children.Add(glance);
                header.Children.Add(lead);
                if (folds)
                    header.MouseLeftButtonUp += (_, e) =>
                    {
                        // A click that a child control has already handled, such as an action
                        // button, does not also fold or open the row.
                        if (e.Handled) return;
                        var key = openKey + index;
                        // Remove returning false means the row was closed, so it is opened
                        // instead; the rebuild then draws the new state.
                        if (!_openListRows.Remove(key)) _openListRows.Add(key);
                        RebuildRows();
                    };

                var rowBody = new System.Windows.Controls.StackPanel();
                rowBody.Children.Add(header);
                if (open)
                {
                    var separator = new System.Windows.Controls.Border
                    {
                        Height = 1, Margin = new System.Windows.Thickness(12, 0, 12, 0)
                    };
                    separator.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Outline");
                    rowBody.Children.Add(separator);

                    var body = new System.Windows.Controls.WrapPanel
                    {
                        Margin = new System.Windows.Thickness(6, 8, 6, 10)
                    };
                    // A snapshot of every field's value in this row, read by the showWhen and
                    // activeWhen checks; it is not refreshed on edits, which is why FieldChanged
                    // rebuilds when a gating value changes. Field keys must be unique, as
                    // ToDictionary throws on a repeated key.
                    var storeAll = option.Fields.ToDictionary(f => f.Key, f => RowValue(f));
                    // The switch field is left out because the header's switch button already
                    // edits it.
                    foreach (var field in option.Fields.Where(f => f.Key != option.RowSwitch))
                    {
                        // Same gate as the widget: the rows and the widget show the same fields.
                        if (field.ShowWhen is not null && pack is not null
                            && !_hub.Packs.IsShown(pack, profile, field, storeAll))
                            continue;

                        // Controls given this function read the row's current value each time
                        // rather than the value at build time.
                        System.Text.Json.JsonElement FieldValue() => RowValue(field);

                        void FieldChanged(string _, System.Text.Json.JsonElement v, bool save)
                        {
                            // The element is copied into a fresh JsonNode from its raw text, so
                            // the row holds its own node.
                            row[field.Key] = System.Text.Json.Nodes.JsonNode.Parse(v.GetRawText());
                            // A change passed with save false only updates the row: no
                            // RaiseActive, no title or glance update and no rebuild.
                            if (!save) return;
                            RaiseActive();
                            // `showWhen` and `activeWhen` read this value, so a change that
                            // crosses one is a rebuild.
                            if (pack is not null && option.Fields.Any(f => f.ShowWhen?.Settings.ContainsKey(field.Key) == true
                                        || f.ActiveWhen?.Settings.ContainsKey(field.Key) == true))
                            { RebuildRows(); return; }
                            // The collapsed line tracks the value: its title and, for a
                            // picture or a colour, the glance.
                            if (hasTitle && option.RowTitle.Current.Contains("{" + field.Key + "}", StringComparison.Ordinal))
                                title.Text = RowTitle(row);
                            if (field.Type is "color" or "image")
                                glance.Content = GlanceFor(row);
                        }

                        var value = FieldValue();
                        // button and reward controls get a key from RowFieldKey for this row
                        // instead of the field's own key. An unknown type, or a reward or markdown
                        // field with no pack, yields null, and the check below then adds no cell.
                        var made = field.Type switch
                        {
                            "toggle" => ToggleControl(field, value.ValueKind == System.Text.Json.JsonValueKind.True, FieldChanged),
                            "choice" => ChoiceControl(field, value.GetString() ?? "", FieldChanged),
                            "number" => NumberControl(field, FieldValue, FieldChanged),
                            "button" => RowButton(field, RowFieldKey(row, field), FieldValue, FieldChanged),
                            "text" => TextControl(field, value.GetString() ?? "", FieldChanged),
                            "int" when string.Equals(field.Display, "stepper", StringComparison.OrdinalIgnoreCase)
                                => StepperControl(field, FieldValue, FieldChanged),
                            "int" or "slider" => IntControl(field, value.TryGetInt32(out var n) ? n : field.Min ?? 0,
                                FieldChanged),
                            "color" => ColourControl(field, value.GetString() ?? "#FFFFFF", FieldChanged),
                            "time" => TimeControl(field, value.GetString() ?? "", FieldChanged),
                            "file" or "image" or "sound" => FileControl(field, value.GetString() ?? "", FieldChanged),
                            "date" => DateControl(field, value.GetString() ?? "", FieldChanged),
                            "dropdown" => DropdownControl(field, value.GetString() ?? "", FieldChanged),
                            "gradient" => GradientControl(field, value, FieldChanged),
                            "readout" => ReadoutControl(field, value),
                            "reward" => pack is not null
                                ? RewardControl(pack, profile, field.WithKey(RowFieldKey(row, field)),
                                    value.GetString() ?? "", FieldChanged)
                                : null,
                            "cycle" => CycleControl(field, FieldValue, FieldChanged),
                            "voice" => VoiceControl(field, value.GetString() ?? "", FieldChanged),
                            "duration" => DurationControl(field, value.TryGetInt32(out var ms) ? ms : 0, FieldChanged),
                            "font" => FontControl(field, value.GetString() ?? "Huninn", FieldChanged),
                            "markdown" => pack is not null ? MarkdownControl(pack, field) : null,
                            _ => (System.Windows.UIElement?)null
                        };
                        // Only a FrameworkElement gets a cell; anything else made is left out of
                        // the body.
                        if (made is System.Windows.FrameworkElement cell)
                        {
                            // `activeWhen` in a row: the same evaluation the panel uses,
                            // against this row's values.
                            bool live = field.ActiveWhen is null || pack is null
                                || _hub.Packs.IsActive(pack, profile, field, storeAll);
                            var cellHost = GridCell(field, cell,
                                live ? "" : InactiveNote(field.ActiveWhen));
                            if (!live) cellHost.Opacity = 0.55;
                            var key = field;
                            // A reset writes the value, raises the change and rebuilds the whole
                            // list, so gates and titles that read this field are evaluated again.
                            AttachCellReset(cellHost, key, FieldValue,
                                v =>
                                {
                                    row[key.Key] = System.Text.Json.Nodes.JsonNode.Parse(v.GetRawText());
                                    RaiseActive();
                                    RebuildRows();
                                });
                            body.Children.Add(cellHost);
                        }
                    }
                    rowBody.Children.Add(body);
                }

                // Rounded outer area holding the row and, while open, its fields.
                var outer = new System.Windows.Controls.Border
                {
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = Palette.Corner(8),
                    Margin = new System.Windows.Thickness(0, 0, 0, 8),
                    Child = rowBody
                };
                outer.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Inactive");
                // A row that is open in a folding list gets the hover outline so it stands out
                // from closed rows.
                outer.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty,
                    open && folds ? "OutlineHover" : "Outline");
                // A row the switch turns off stands down, its fields with it.
                if (!on)
                {
                    // Only the lead run and the parts below the header are dimmed; the action
                    // buttons keep full strength so the switch can turn the row back on.
                    lead.Opacity = 0.45;
                    if (rowBody.Children.Count > 1)
                        foreach (var part in rowBody.Children.OfType<System.Windows.UIElement>().Skip(1))
                            part.Opacity = 0.45;
                }
                host.Children.Add(outer);

                // Declared at the end of the loop body, it still reads this iteration's row; a key
                // missing from the row falls back to the field's Default.
                System.Text.Json.JsonElement RowValue(StyleOption f) =>
                    row[f.Key] is { } node
                        ? System.Text.Json.JsonSerializer.SerializeToElement(node, (System.Text.Json.JsonSerializerOptions?)null)
                        : f.Default;
            }

            // The add button disappears at the limit instead of being disabled.
            if (rows.Count < max)
            {
                var add = new System.Windows.Controls.Button
                {
                    Style = (System.Windows.Style)FindResource("Btn"),
                    Content = Strings.Get("packs.listAdd"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    Height = 36
                };
                add.Click += (_, _) =>
                {
                    // A new row comes from RowDefaults(null) and, in a folding list, is opened at
                    // its index rows.Count - 1 so its fields show at once.
                    rows.Add(RowDefaults(null));
                    if (folds) _openListRows.Add(openKey + (rows.Count - 1));
                    RaiseActive();
                    RebuildRows();
                };
                host.Children.Add(add);
            }
        }

        // The rows' own keys and values, and their save (through apply), as the list keeps them.
        var list = new ListRows { option = option!, rowIds = rowIds, apply = apply!, rows = rows };

        // The first build; every later one comes from a handler.
        RebuildRows();

        // Saves the whole list as the option's value.
        void RaiseActive() { if (apply is not null) list.Save(); }

        // A new row: each field at its default (or taken from a stored row).
        System.Text.Json.Nodes.JsonObject RowDefaults(System.Text.Json.JsonElement? from) => list.NewRow(from);

        // The key a button or reward field of one row is told apart by.
        string RowFieldKey(System.Text.Json.Nodes.JsonObject row, StyleOption field) => list.FieldKey(row, field);

        // A button field of a row, pressed under the row's own key.
        System.Windows.UIElement RowButton(StyleOption field, string key, Func<System.Text.Json.JsonElement> value, OptionSink changed) =>
            PressControl(field.WithKey(key), value, changed);

        // The row's title: the option's RowTitle with each {field} replaced by the row's value.
        string RowTitle(System.Text.Json.Nodes.JsonObject row)
        {
            var text = option!.RowTitle.Current;
            foreach (var field in option.Fields)
            {
                var token = "{" + field.Key + "}";
                if (!text.Contains(token, StringComparison.Ordinal)) continue;
                var node = row[field.Key];
                var shown = node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var str) ? str : node?.ToJsonString() ?? "";
                if (field.Type is "choice" or "dropdown" or "cycle" && field.Choices.FirstOrDefault(c => c.Value == shown) is { } choice)
                    shown = choice.Label.Current;
                text = text.Replace(token, shown, StringComparison.Ordinal);
            }
            return text.Trim();
        }

        // The collapsed row's glance: a swatch of its first colour field, or the name of its first picture.
        object? GlanceFor(System.Text.Json.Nodes.JsonObject row)
        {
            foreach (var field in option!.Fields)
            {
                if (row[field.Key] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<string>(out var text) || text.Length == 0) continue;
                if (field.Type == "color" && ParseColour(text) is { } colour)
                    return new System.Windows.Controls.Border
                    {
                        Width = 14, Height = 14, CornerRadius = Palette.Corner(4), Margin = new System.Windows.Thickness(8, 0, 0, 0),
                        Background = new System.Windows.Media.SolidColorBrush(colour),
                    };
                if (field.Type == "image")
                    return Secondary(System.IO.Path.GetFileName(text), 12);
            }
            return null;
        }
    }

    /// <summary>A list option: its rows edited in place (see RowEditor), saved as one array.</summary>
    private System.Windows.UIElement ListControl(StyleOption option, System.Text.Json.JsonElement current, OptionSink apply,
        InstalledPack pack, string? profile)
    {
        var rows = current.ValueKind == System.Text.Json.JsonValueKind.Array
            ? current.EnumerateArray().Where(r => r.ValueKind == System.Text.Json.JsonValueKind.Object)
                .Select(r => (System.Text.Json.Nodes.JsonObject)System.Text.Json.Nodes.JsonNode.Parse(r.GetRawText())!).ToList()
            : new List<System.Text.Json.Nodes.JsonObject>();
        var host = new System.Windows.Controls.StackPanel();
        RowEditor(rows, pack, profile ?? "", host, option, apply);
        return host;
    }

    /// <summary>
    /// One square row control: an icon button with a tooltip in place of a
    /// caption, greyed out when it would do nothing.
    /// </summary>
    private System.Windows.UIElement SmallIconButton(string icon, double angle, string tooltip,
        bool enabled, Action click)
    {
        // The angle rotates the whole button about its centre, which is how one icon serves
        // several directions.
        var button = new System.Windows.Controls.Button
        {
            Style = (System.Windows.Style)FindResource("RowAction"),
            Content = IconShape(icon), MinWidth = 26, Height = 26,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(angle), ToolTip = tooltip
        };
        // The click is wired only when enabled, and IsEnabled greys the button and keeps it from
        // being clicked.
        if (enabled) button.Click += (_, _) => click();
        button.IsEnabled = enabled;
        return button;
    }
}

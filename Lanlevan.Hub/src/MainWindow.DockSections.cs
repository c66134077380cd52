/*
 * Builds the side dock's sections and the chooser popup that changes them, then rebuilds the dock
 * after every change. Each section view is a clickable header above a non-interactive sample of
 * fixed example content. Clicking a header fills the shared DockSlotPopup with one row per kind in
 * HubConfig.DockSectionKinds, plus a remove row when allowed. The popup then records which section
 * is open in _dockSectionOpen. Picks and removals write back through _hub and call
 * BuildDockSections. Every section position is a single int that encodes dock times 100 plus slot.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// An expression-bodied property, so Palette.Get runs on every access and nothing is cached
        /// here.
        /// </summary>
        static Brush DockGrey => Lanlevan.Core.Ui.Palette.Get("DockGrey");
        // Section dots, player dots and event markers. Frozen brushes are
        // read-only and cheap to share.
        static Brush Frozen(System.Windows.Media.Color color)
        {
            // Each call allocates a new brush, so asking twice for the same colour yields two
            // separate frozen instances.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        static Brush DockDim => Lanlevan.Core.Ui.Palette.Get("DockDim");
        static Brush DockHover => Lanlevan.Core.Ui.Palette.Get("DockHover");

        // ----------------------------------------------------------------
        // Dock sections
        //
        // Each section is a header (dot, name, chevron) above a small
        // miniature of what it shows.
        // ----------------------------------------------------------------
        UIElement DockSectionView(string kind, int index)
        {
            // Not hit-testable, so pointer input over the chevron falls through to the header
            // border that owns the click handler.
            var chevron = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(DockSlotChevron),
                Stroke = DockGrey,
                StrokeThickness = 1.5,
                Width = 10,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            // Docked right and added first, so it claims the right edge before the dot (default
            // Dock.Left) and the name are placed.
            DockPanel.SetDock(chevron, Dock.Right);
            var name = new TextBlock
            {
                Text = Strings.Get("dock.section." + kind),
                FontSize = 12,
                Foreground = Lanlevan.Core.Ui.Palette.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // LastChildFill is on by default, so the name, added last, takes whatever width
            // remains and trims with an ellipsis when it is too narrow.
            var row = new DockPanel();
            row.Children.Add(chevron);
            row.Children.Add(DockSectionDot(kind));
            row.Children.Add(name);
            // A Transparent background rather than none makes the whole padded area hit-testable,
            // so clicks between the dot and chevron still register.
            var header = new Border
            {
                Child = row,
                Height = 26,
                Padding = new Thickness(8, 0, 8, 0),
                CornerRadius = Lanlevan.Core.Ui.Palette.Corner(7),
                Margin = new Thickness(4, 4, 4, 2),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = Strings.Get("dock.section." + kind + ".desc")
            };
            header.MouseEnter += (_, _) => { if (_dockSectionOpen == -1) header.Background = DockHover; };
            header.MouseLeave += (_, _) => { if (_dockSectionOpen == -1) header.Background = Brushes.Transparent; };
            // The lambda captures this header, index and kind, so the chooser anchors under this
            // header and knows which slot and current kind it is editing.
            Clicks.OnClick(header, (_, _) => OpenDockSectionChoices(header, index, kind));
            // The sample is display-only; disabling hit testing keeps it from taking clicks or
            // hover.
            var stack = new StackPanel { Margin = new Thickness(4, 0, 4, 4), IsHitTestVisible = false };
            DockSectionSample(stack, kind);
            var block = new DockPanel();
            // Header pinned to the top; the sample stack, added last, fills the space below it.
            DockPanel.SetDock(header, Dock.Top);
            block.Children.Add(header);
            block.Children.Add(stack);
            return block;
        }

        static FrameworkElement DockSectionDot(string kind)
        {
            var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // Any kind not listed falls to the last arm, so an unrecognised kind shows the yellow
            // music dot rather than failing.
            dot.Fill = kind switch
            {
                "history" => Lanlevan.Core.Ui.Palette.Text,
                "controls" => DockGrey,
                "events" => Frozen(Color.FromRgb(169, 112, 255)),
                "chat" => Frozen(Color.FromRgb(63, 185, 80)),
                "moments" => Frozen(Color.FromRgb(99, 227, 214)),
                _ => DockYellow      // music
            };
            return dot;
        }

        void DockSectionSample(Panel into, string kind)
        {
            // Local helpers keep every sample row styled alike; Card wraps a row in the rounded
            // dock card with a 3px top gap between cards.
            Border Card(UIElement child) => new Border
            {
                Background = DockCard,
                CornerRadius = Lanlevan.Core.Ui.Palette.Corner(5),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 3, 0, 0),
                Child = child
            };
            // Falls back to Segoe UI when no UiFont resource is found, or when it is not a
            // FontFamily, because the `as` cast then yields null.
            var font = TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");
            TextBlock Text(string text, Brush brush, double size) => new TextBlock
            {
                Text = text, Foreground = brush, FontSize = size, FontFamily = font,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            switch (kind)
            {
                case "history":
                    // Fixed example entries, not live data; each becomes a card with a 12pt title
                    // over a 10pt detail line.
                    foreach (var (name, detail) in new[] { ("Flip screen → Alex", "viewer_123 · 500"), ("Mute mic → Sam", "Chat vote") })
                    {
                        var entry = new StackPanel();
                        entry.Children.Add(Text(name, Lanlevan.Core.Ui.Palette.Text, 12));
                        entry.Children.Add(Text(detail, DockSub, 10));
                        into.Children.Add(Card(entry));
                    }
                    break;
                case "controls":
                    // Timer — the widget: a bordered readout beside its label.
                    var widget = new DockPanel();
                    var readout = new Border
                    {
                        Width = 64, Height = 22,
                        CornerRadius = Lanlevan.Core.Ui.Palette.Corner(5),
                        Background = Lanlevan.Core.Ui.Palette.Get("DockTimer"),
                        BorderBrush = Lanlevan.Core.Ui.Palette.Get("DockLine"), BorderThickness = new Thickness(1.5),
                        Child = Text("5:00", Lanlevan.Core.Ui.Palette.Text, 12)
                    };
                    ((TextBlock)readout.Child).HorizontalAlignment = HorizontalAlignment.Center;
                    // Readout docked right and added first, so the caption stack fills the left
                    // side beside it.
                    DockPanel.SetDock(readout, Dock.Right);
                    widget.Children.Add(readout);
                    var caption = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    caption.Children.Add(Text("Timer", DockGrey, 9));
                    caption.Children.Add(Text(Strings.Get("dock.sample.timeLeft"), Lanlevan.Core.Ui.Palette.Text, 12));
                    widget.Children.Add(caption);
                    into.Children.Add(Card(widget));
                    break;
                case "events":
                    // Each tuple is an event type, a viewer name and an amount; the type picks the
                    // marker colour and the localized description key.
                    foreach (var (name, what, amount) in new[] { ("follow", "viewer_123", ""), ("gift", "Alex", "5"), ("raid", "Sam", "42") })
                    {
                        var entry = new StackPanel { Orientation = Orientation.Horizontal };
                        var marker = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                        // follow is red and raid green; anything else, here gift, is purple.
                        marker.Fill = name == "follow" ? Frozen(Color.FromRgb(224, 82, 82))
                                    : name == "raid" ? Frozen(Color.FromRgb(63, 185, 80))
                                    : Frozen(Color.FromRgb(169, 112, 255));
                        entry.Children.Add(marker);
                        entry.Children.Add(Text(what + " ", Lanlevan.Core.Ui.Palette.Text, 12));
                        // The localized text is formatted with the amount as {0} and an empty {1},
                        // so "gift" renders its template with "5", while "follow" gets an empty
                        // amount.
                        entry.Children.Add(Text(string.Format(Strings.Get("dock.ev." + name), amount, ""), DockSub, 12));
                        into.Children.Add(Card(entry));
                    }
                    break;
                case "chat":
                    foreach (var (who, color, text) in new[] { ("Alex", Color.FromRgb(30, 144, 255), "hello chat!"),
                                                              ("viewer_123", Color.FromRgb(255, 127, 80), "gg"),
                                                              ("Sam", Color.FromRgb(154, 205, 50), "that was close") })
                    {
                        var entry = new TextBlock { FontSize = 12, FontFamily = font, Margin = new Thickness(4, 2, 0, 0) };
                        entry.Foreground = Lanlevan.Core.Ui.Palette.Text;
                        // Only the name run gets the per-user colour and semibold weight; the
                        // message run inherits the TextBlock's palette text colour.
                        entry.Inlines.Add(new Run(who) { Foreground = Frozen(color), FontWeight = FontWeights.SemiBold });
                        entry.Inlines.Add(new Run(": " + text));
                        into.Children.Add(entry);
                    }
                    break;
                case "moments":
                    foreach (var (what, amount, star) in new[] { ("Clutch 1v3", "30s", false), (Strings.Get("dock.moments.marker") + " 1:12:40", "", true) })
                    {
                        var entry = new StackPanel { Orientation = Orientation.Horizontal };
                        // Star entries are a 7x7 square with small corner radius rotated 45° into
                        // a diamond; others use radius 3.5 on 7x7, which makes a circle.
                        var marker = new Rectangle
                        {
                            Width = 7, Height = 7, Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            RadiusX = star ? 1 : 3.5, RadiusY = star ? 1 : 3.5,
                            Fill = star ? Frozen(Color.FromRgb(227, 179, 65)) : Frozen(Color.FromRgb(99, 227, 214)),
                            LayoutTransform = star ? new RotateTransform(45) : null
                        };
                        entry.Children.Add(marker);
                        entry.Children.Add(Text(what, Lanlevan.Core.Ui.Palette.Text, 12));
                        var card = new StackPanel();
                        card.Children.Add(entry);
                        // The second line appears only when there is an amount, so the marker
                        // entry (empty amount) is a single line.
                        if (amount.Length > 0) card.Children.Add(Text(amount, DockSub, 10));
                        into.Children.Add(Card(card));
                    }
                    break;
                default: // music
                    foreach (var (name, detail) in new[] { ("Alex", "online"), ("Sam", "weak"), ("Max", "offline") })
                    {
                        // Status picks the dot brush: online green, weak yellow, anything else
                        // dim.
                        var dot = detail switch
                        {
                            "online" => Frozen(Color.FromRgb(63, 185, 80)),
                            "weak" => DockYellow,
                            _ => DockDim
                        };
                        var entry = new DockPanel();
                        // The status label reuses the dot brush except offline, which takes its
                        // own DockOffline colour; docked right, it stays at the row's right edge.
                        var label = Text(Strings.Get("dock.player." + detail), detail == "offline" ? Lanlevan.Core.Ui.Palette.Get("DockOffline") : dot, 11);
                        DockPanel.SetDock(label, Dock.Right);
                        entry.Children.Add(label);
                        entry.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = dot, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                        // Added last, the name fills between dot and label; offline players get
                        // grey names.
                        entry.Children.Add(Text(name, detail == "offline" ? DockGrey : Lanlevan.Core.Ui.Palette.Text, 13));
                        into.Children.Add(Card(entry));
                    }
                    break;
            }
        }

        // Built dynamically, so adding a section is one row in HubConfig.DockSectionKinds.
        void OpenDockSectionChoices(Border header, int index, string current)
        {
            // The popup content is rebuilt from scratch on every open, so rows from a previous
            // header never linger.
            DockSlotChoices.Children.Clear();
            foreach (var kind in HubConfig.DockSectionKinds)
            {
                var dot = DockSectionDot(kind);
                dot.VerticalAlignment = VerticalAlignment.Top;
                dot.Margin = new Thickness(3, 6, 0, 0);
                var name = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
                name.Children.Add(new TextBlock { Text = Strings.Get("dock.section." + kind), FontSize = 13, Foreground = Lanlevan.Core.Ui.Palette.Text });
                name.Children.Add(new TextBlock { Text = Strings.Get("dock.section." + kind + ".desc"), FontSize = 11, Foreground = DockGrey, TextWrapping = TextWrapping.Wrap });
                var sectionRow = new DockPanel();
                DockPanel.SetDock(dot, Dock.Left);
                sectionRow.Children.Add(dot);
                sectionRow.Children.Add(name);
                // The current kind is drawn highlighted and outlined, and its hover handlers leave
                // it untouched so the highlight stays fixed.
                var chosen = kind == current;
                var choice = new Border
                {
                    Child = sectionRow,
                    Padding = new Thickness(8, 6, 8, 6), CornerRadius = Lanlevan.Core.Ui.Palette.Corner(8), Cursor = Cursors.Hand,
                    Background = chosen ? (Brush)FindResource("Highlight") : Brushes.Transparent,
                    BorderBrush = chosen ? (Brush)FindResource("OutlineHover") : Brushes.Transparent,
                    BorderThickness = new Thickness(1)
                };
                choice.MouseEnter += (_, _) => { if (!chosen) choice.Background = (Brush)FindResource("Active"); };
                choice.MouseLeave += (_, _) => { if (!chosen) choice.Background = Brushes.Transparent; };
                // Closing the popup runs OnDockSectionPopupClosed, which rebuilds the dock;
                // PickDockSection then applies the change and rebuilds again.
                Clicks.OnClick(choice, (_, _) => { DockSlotPopup.IsOpen = false; PickDockSection(index, kind); });
                DockSlotChoices.Children.Add(choice);
            }
            // Removal is offered for any slot in a dock other than 0, but in dock 0 only while it
            // holds more than one section. For example, index 203 (dock 2) always offers it, while
            // index 0 with dock 0 holding just one section does not, so dock 0 never loses its
            // last section.
            if (index / 100 > 0 || _hub.DockSectionsOf(0).Count > 1)
            {
                DockSlotChoices.Children.Add(new Border { Height = 1, Margin = new Thickness(6, 4, 6, 4), Background = (Brush)FindResource("Outline") });
                var remove = new Border { Padding = new Thickness(8, 6, 8, 6), CornerRadius = Lanlevan.Core.Ui.Palette.Corner(8), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                remove.Child = new TextBlock { Text = Strings.Get("dock.section.remove"), FontSize = 13, Margin = new Thickness(21, 0, 0, 0), Foreground = Frozen(Color.FromRgb(224, 82, 82)) };
                remove.MouseEnter += (_, _) => remove.Background = (Brush)FindResource("Active");
                remove.MouseLeave += (_, _) => remove.Background = Brushes.Transparent;
                Clicks.OnClick(remove, (_, _) => { DockSlotPopup.IsOpen = false; RemoveDockSection(index); });
                DockSlotChoices.Children.Add(remove);
            }

            // Marks which section's chooser is open; OnDockSectionPopupClosed resets it to -1.
            _dockSectionOpen = index;
            // The popup is shared with the slot chooser, so both Closed handlers are detached
            // before this one is attached. That leaves exactly one subscription however many times
            // the popup is reopened, and the slot handler never fires for a section close.
            DockSlotPopup.Closed -= OnDockSlotPopupClosed;
            DockSlotPopup.Closed -= OnDockSectionPopupClosed;
            DockSlotPopup.Closed += OnDockSectionPopupClosed;
            DockSlotPopup.PlacementTarget = header;
            DockSlotPopup.Placement = PlacementMode.Bottom;
            DockSlotPopup.IsOpen = true;
        }

        void OnDockSectionPopupClosed(object sender, EventArgs e)
        {
            // Clears the open marker before the rebuild so the fresh headers are built with no
            // section marked open.
            _dockSectionOpen = -1;
            BuildDockSections();
        }

        // Puts `kind` into slot `at`; if it is already shown elsewhere, the
        // replaced section takes its old place.
        void PickDockSection(int at, string kind)
        {
            // Decodes dock*100 + slot; for example at = 102 gives dock 1, slot 2.
            var dock = at / 100;
            int slot = at % 100;
            var kinds = _hub.DockSectionsOf(dock);
            // Out-of-range slots and picking the kind already in the slot change nothing.
            if (slot < 0 || slot >= kinds.Count || kinds[slot] == kind) return;
            var replaced = kinds[slot];
            // IndexOf returns the first match, so within one dock the swap targets the first place
            // the kind appears.
            int occupied = kinds.IndexOf(kind);
            if (occupied >= 0)
            {
                // Same-dock case: for [chat, music], picking music at slot 0 gives [music, chat].
                kinds[occupied] = replaced;            // the two swap
                kinds[slot] = kind;
                _hub.SetDockSections(dock, kinds);
            }
            else
            {
                // Searches the other docks for the kind; the FirstOrDefault overload with -1 as
                // default yields -1 when no other dock shows it.
                int fromDock = Enumerable.Range(0, _hub.DockCount)
                    .FirstOrDefault(d => d != dock && _hub.DockSectionsOf(d).Contains(kind), -1);
                // The source dock's kinds and sizes are read before the target is written, and
                // those sizes are passed back unchanged when the source is saved.
                var fromKinds = fromDock >= 0 ? _hub.DockSectionsOf(fromDock) : null;
                var fromSizes = fromDock >= 0 ? _hub.DockSizesOf(fromDock) : null;
                kinds[slot] = kind;
                _hub.SetDockSections(dock, kinds);
                if (fromKinds != null)
                {
                    // The kind moves across docks and the replaced section takes its old place.
                    // For example, dock 0 [chat, music] and dock 1 [events], picking events at 1,
                    // end as dock 0 [chat, events] and dock 1 [music]. If no dock showed the kind,
                    // the replaced section simply drops out.
                    fromKinds[fromKinds.IndexOf(kind)] = replaced;
                    _hub.SetDockSections(fromDock, fromKinds, fromSizes);
                }
            }
            BuildDockSections();
        }

        // Fills the slot row, four across.
        void BuildDockSlots()
        {
            // Slots pass through HubConfig.CleanDockSlots first, and index i is passed to
            // DockSlotSpot as the slot's position.
            var shown = HubConfig.CleanDockSlots(_hub.Config.DockSlots);
            // Four fixed equal columns: with two slots, each takes a quarter of the width and the
            // right half stays empty.
            var grid = new UniformGrid { Columns = 4, Rows = 1 };
            for (int i = 0; i < shown.Count; i++)
                grid.Children.Add(DockSlotSpot(shown[i], i));
            // The whole grid is replaced on each call rather than updated in place.
            DockSlotsRow.Child = grid;
        }
    }
}

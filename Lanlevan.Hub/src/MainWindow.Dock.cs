/*
 * Builds the dock's slot spots and the picker that changes what each slot shows. DockSlotSpot
 * draws a clickable spot whose preview comes from DockSlotSample and DockSlotIcon, and a click
 * opens OpenDockSlotChoices for that slot index. The picker fills the shared DockSlotPopup with
 * one card per kind and records the open index in _dockSlotOpen. A card click closes the popup and
 * calls PickDockSlot, which saves the new slot list through the hub and rebuilds the dock. Closing
 * the popup also clears _dockSlotOpen and rebuilds the dock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>
    /// Builds one dock spot for the slot at index, drawn as the given kind. The preview and the
    /// chevron sit in one cell, and a click opens the picker for this index.
    /// </summary>
    private Border DockSlotSpot(string kind, int index)
    {
        var sample = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        DockSlotSample(sample, kind);
        // The chevron starts invisible and ignores hit testing, so hover and clicks always reach
        // the spot's Border beneath it.
        var chevron = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(DockSlotChevron),
            Stroke = DockGrey,
            StrokeThickness = 1.5,
            Width = 10,
            Height = 6,
            Margin = new Thickness(0, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsHitTestVisible = false,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
        };
        // With no rows or columns, both children share one cell, so the right-aligned chevron
        // overlays the end of the sample.
        var content = new Grid();
        content.Children.Add(sample);
        content.Children.Add(chevron);
        // The tooltip uses the same description key as the picker cards, "dock.slot." + kind +
        // ".desc".
        var spot = new Border
        {
            Child = content,
            Height = 26,
            Padding = new Thickness(4, 0, 5, 0),
            CornerRadius = Palette.Corner(6),
            Margin = new Thickness(1, 0, 1, 0),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = Strings.Get("dock.slot." + kind + ".desc"),
        };
        // Hover reveals the chevron: the whole fragment reads as one pressable control.
        spot.MouseEnter += (_, _) => chevron.Opacity = 0.9;
        spot.MouseLeave += (_, _) => chevron.Opacity = 0;
        // The current kind is read from the config when the spot is clicked, not taken from the
        // kind this spot was drawn with.
        Clicks.OnClick(spot, (_, _) => OpenDockSlotChoices(spot, index, _hub.Config.DockSlots[index]));
        return spot;
    }

    /// Draws a slot's sample: live is a dot with its label, an empty slot a '+' box,
    /// the rest an icon with a sample number.
    private void DockSlotSample(Panel into, string kind)
    {
        // TryFindResource returns null when no UiFont resource is found, so Segoe UI is used
        // instead.
        var font = TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");

        if (kind == "live")
        {
            into.Children.Add(new Ellipse
            {
                Width = 9, Height = 9, Fill = DockRed, VerticalAlignment = VerticalAlignment.Center,
            });
            into.Children.Add(DockSlotText(Strings.Get("dock.live"), Palette.Text, false, font));
            return;
        }

        if (kind == "none")
        {
            into.Children.Add(new Border
            {
                Width = 34, Height = 16, CornerRadius = Palette.Corner(4),
                BorderBrush = DockDim, BorderThickness = new(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "+", Foreground = DockDim, FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0),
                },
            });
            return;
        }

        // The numbers are fixed preview values, not live data. Any kind not listed, such as
        // "warnings", falls to the last arm, which draws both icon and number in yellow. For
        // "rate", "12" replaces the {0} in the localized per-minute text.
        var (count, icon, name) = kind switch
        {
            "viewers" => ("1,234", DockGrey, (Brush)Palette.Text),
            "chatters" => ("38", DockGrey, (Brush)Palette.Text),
            "inchat" => ("143", DockGrey, (Brush)Palette.Text),
            "rate" => (Strings.Get("dock.perMinute").Replace("{0}", "12"), DockGrey, (Brush)Palette.Text),
            "follows" => ("5", DockGrey, (Brush)Palette.Text),
            "bots" => ("7", DockGrey, (Brush)Palette.Text),
            _ => ("2", DockYellow, DockYellow),
        };
        into.Children.Add(DockSlotIcon(kind, icon));
        into.Children.Add(DockSlotText(count, name, false, font));
    }

    /// The small icon drawn beside a dock number.
    private static System.Windows.Shapes.Path DockSlotIcon(string kind, Brush brush)
    {
        // Uniform stretch scales the icon geometry into the 14 by 14 box and keeps its
        // proportions.
        return new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(DockSlotIcons[kind]),
            Fill = brush,
            Width = 14,
            Height = 14,
            Stretch = System.Windows.Media.Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
    /// Opens the slot's kind picker: one small card per kind, each with its name and
    /// description, the current kind highlighted.
    private void OpenDockSlotChoices(Border spot, int index, string current)
    {
        // Cards from the previous opening are cleared, so opening the picker again does not add
        // duplicate cards.
        DockSlotChoices.Children.Clear();
        foreach (var kind in HubConfig.DockSlotKinds)
        {
            // The "none" kind gets a blank Border 14 wide, the same width as an icon, so its text
            // lines up with the other cards.
            var icon = kind switch { "live" => (FrameworkElement)new Ellipse
                {
                    Width = 9, Height = 9, Fill = DockRed, Margin = new(2, 0, 3, 0),
                }, "none" => new Border { Width = 14 }, _ => DockSlotIcon(kind, kind == "warnings" ? DockYellow : DockGrey) };
            icon.VerticalAlignment = VerticalAlignment.Top;
            // Keeps each icon's own left and right margins, such as the live dot's 2 and 3, and
            // moves it 3 down to line up with the name line.
            icon.Margin = new Thickness(icon.Margin.Left, 3, icon.Margin.Right, 0);
            var text = new StackPanel { Margin = new(10, 0, 0, 0) };
            text.Children.Add(new TextBlock
            {
                Text = Strings.Get("dock.slot." + kind), FontSize = 13,
                Foreground = (Brush)Palette.Text,
            });
            text.Children.Add(new TextBlock
            {
                Text = Strings.Get("dock.slot." + kind + ".desc"), FontSize = 11, Foreground = DockGrey,
                TextWrapping = TextWrapping.Wrap,
            });
            var row = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(text);
            // The chosen card keeps its highlight, and the hover handlers below leave its
            // background alone.
            var chosen = kind == current;
            var card = new Border
            {
                Child = row, Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = Palette.Corner(8), Cursor = Cursors.Hand,
                Background = chosen ? (Brush)FindResource("Highlight") : Brushes.Transparent,
                BorderBrush = chosen ? (Brush)FindResource("OutlineHover") : Brushes.Transparent,
                BorderThickness = new(1),
            };
            card.MouseEnter += (_, _) => { if (!chosen) card.Background = (Brush)FindResource("Active"); };
            card.MouseLeave += (_, _) => { if (!chosen) card.Background = Brushes.Transparent; };
            Clicks.OnClick(card, (_, _) => { DockSlotPopup.IsOpen = false; PickDockSlot(index, kind); });
            DockSlotChoices.Children.Add(card);
        }
        _dockSlotOpen = index;
        // DockSlotPopup is also used by the section picker. Both Closed handlers are removed
        // before this one is added, so repeated openings never stack handlers and the section
        // handler does not run. Removing a handler that is not attached does nothing.
        DockSlotPopup.Closed -= OnDockSlotPopupClosed;
        DockSlotPopup.Closed -= OnDockSectionPopupClosed;
        DockSlotPopup.Closed += OnDockSlotPopupClosed;
        DockSlotPopup.PlacementTarget = spot;
        // Slots at index 2 and above count as right slots.
        DockSlotPopup.Placement = index >= 2
            // Right slots open below with the picker's right edge flush with the spot's.
            ? System.Windows.Controls.Primitives.PlacementMode.Custom
            // Left slots open plainly below the spot.
            : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // The callback is used only in Custom mode. For example, a spot 120 wide and 26 high with
        // a picker 200 wide gives an offset of (-80, 26), which places the picker just below with
        // both right edges flush.
        DockSlotPopup.CustomPopupPlacementCallback = (popup, target, offset) => [
            new(new(target.Width - popup.Width, target.Height),
                System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal),
        ];
        DockSlotPopup.IsOpen = true;
    }
    // With the picker closed no slot is open any more: the drawer is built again.
    private void OnDockSlotPopupClosed(object? sender, EventArgs e)
    {
        // -1 marks that no slot's picker is open.
        _dockSlotOpen = -1;
        BuildDockSlots();
    }

    private void PickDockSlot(int index, string kind)
    {
        // The swap works on the list returned by CleanDockSlots, and that list is what gets saved.
        var slots = HubConfig.CleanDockSlots(_hub.Config.DockSlots);
        // A kind shows in one slot only: picking one already shown elsewhere swaps the
        // two slots. Empty slots may repeat.
        var slot = kind == "none" ? -1 : slots.IndexOf(kind);
        // For example, with [viewers, rate, follows, none], picking "follows" for index 0 finds it
        // at 2, moves "viewers" there, and gives [follows, rate, viewers, none]. Picking the kind
        // already in this slot finds its own index and leaves the list unchanged.
        if (slot >= 0 && slot != index) slots[slot] = slots[index];
        slots[index] = kind;
        _hub.SetDockSlots(slots);
        BuildDockSlots();
    }

    /// <summary>
    /// A frozen brush is read-only, so it can be shared across elements and threads without change
    /// tracking.
    /// </summary>
    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}

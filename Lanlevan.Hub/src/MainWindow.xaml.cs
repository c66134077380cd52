/*
 * Drives the local API example, the cover detection for the embedded previews, the crash context
 * and the dock editor of the main window. The API box always shows the current port and key and is
 * refilled after a confirmed renewal. After every layout pass of the root panel, each preview is
 * held while a visible sibling layer above it overlaps it, and released otherwise. Crash reports
 * get a text snapshot of the screen built at crash time, and a window message hook marks resize
 * loops for the hang watchdog. Dock edits only change hub state; the hub's DockSectionsChanged
 * event then triggers a full rebuild of the sections and extra dock columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Localization = Lanlevan.Core.Localization;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>
    /// Expression-bodied, so the palette is read again on every access and never cached in a field.
    /// </summary>
    static Brush DockCard => Palette.Get("DockCard");
    static Brush DockSub => Palette.Get("DockSub");

    void ShowApiExample()
    {
        // The URL is built from the current config, so it must be rebuilt after a key renewal or
        // the box keeps the old key.
        ApiExampleBox.Text = $"http://localhost:{_hub.Config.WidgetPort}/api/do?key={_hub.Config.ApiKey}&widget=winloss&setting=wins&action=up";
    }

    void OnApiCopyClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ApiExampleBox.Text);
    }

    void OnApiRenewClick(object sender, RoutedEventArgs e)
    {
        // Declining the confirmation returns early, and the key stays unchanged.
        if (!Alert.Ask(this, Localization.Strings.Get("api.title"), Localization.Strings.Get("api.renewAsk"), Localization.Strings.Get("api.renew"), Localization.Strings.Get("alert.no"), AlertKind.Warning)) return;
        _hub.RenewApiKey();
        ShowApiExample();
    }

    void WatchCovers()
    {
        if (Content is not Panel root) return;
        // LayoutUpdated fires after any layout pass in the window, so both previews are rechecked
        // whenever anything moves, opens or resizes.
        root.LayoutUpdated += (_, _) =>
        {
            Cover(root, PackPreview, PackPreviewHold);
            Cover(root, ScPreview, ScPreviewHold);
        };
    }

    static void Cover(Panel root, FrameworkElement preview, ViewHold hold)
    {
        // While covered, Hold and Apply run on every pass. Once uncovered, only Release with the
        // same CoverReason is called.
        if (Covered(root, preview)) { hold.Hold(CoverReason); hold.Apply(); }
        else hold.Release(CoverReason);
    }

    static bool Covered(Panel root, FrameworkElement preview)
    {
        // A collapsed or zero-size preview shows nothing, so it never counts as covered.
        if (preview.Visibility == Visibility.Collapsed || preview.ActualWidth <= 0 || preview.ActualHeight <= 0)
            return false;
        // Step up to the preview's layer; nothing from a disconnected subtree can ever cover it.
        DependencyObject layer = preview;
        while (layer is not null && VisualTreeHelper.GetParent(layer) != root)
            layer = VisualTreeHelper.GetParent(layer);
        // Layer ends as null when the preview is not under root. An invisible layer means the
        // preview itself is hidden. Both cases count as not covered.
        if (layer is not UIElement front || !front.IsVisible) return false;
        Rect rect;
        // The preview's box in root coordinates, which is compared against each other layer's
        // drawn bounds.
        try { rect = preview.TransformToAncestor(root).TransformBounds(new Rect(preview.RenderSize)); }
        catch (InvalidOperationException) { return false; }   // detached mid-pass
        int frontAt = root.Children.IndexOf(front);
        int frontZ = Panel.GetZIndex(front);
        for (int i = 0; i < root.Children.Count; i++)
        {
            UIElement below = root.Children[i];
            if (below == front || !below.IsVisible || below.Opacity <= 0) continue;
            if (below is not FrameworkElement layerElement) continue;
            int z = Panel.GetZIndex(below);
            // Only siblings drawn above the preview's layer count: a higher ZIndex, or the same
            // ZIndex and a later place in Children. For example, with the layer at index 2 and z
            // 0, a child at index 1 with z 5 counts, a child at index 3 with z 0 counts, and a
            // child at index 1 with z 0 is skipped.
            if (z < frontZ || (z == frontZ && i <= frontAt)) continue;
            // Any overlap counts, even a partial one at the edge.
            if (Bounds(layerElement, root).IntersectsWith(rect)) return true;
        }
        return false;
    }

    // A Panel or Control with a background, or a Border with a background or border brush, covers its whole box;
    // any other element counts as drawn too. A layer that draws nothing itself passes through — only its visible
    // children count.
    static Rect Bounds(FrameworkElement layer, Panel root)
    {
        // Blackout decides whether the element's whole box counts, or only what its children draw.
        bool blackout = layer switch
        {
            Panel p => p.Background is not null,
            Border b => b.Background is not null || b.BorderBrush is not null,
            Control c => c.Background is not null,
            _ => true,
        };
        // A zero-size element contributes nothing, whatever its children are.
        if (layer.ActualWidth <= 0 || layer.ActualHeight <= 0) return Rect.Empty;
        if (blackout)
        {
            try { return layer.TransformToAncestor(root).TransformBounds(new Rect(layer.RenderSize)); }
            catch (InvalidOperationException) { return Rect.Empty; }
        }
        // Union keeps the bounding box, so gaps between children are included. A transparent grid
        // with buttons in two opposite corners counts as covering everything between them. Union
        // of Rect.Empty with a rect gives that rect.
        var merged = Rect.Empty;
        int count = VisualTreeHelper.GetChildrenCount(layer);
        for (int i = 0; i < count; i++)
            if (VisualTreeHelper.GetChild(layer, i) is FrameworkElement child && child.IsVisible && child.Opacity > 0)
                merged.Union(Bounds(child, root));
        return merged;
    }

    void WireCrashContext()
    {
        // A method group, not a string, so the context is built when the crash happens and
        // reflects the screen at that moment.
        CrashReporter.Context = CrashContext;
        // The handle is only there from SourceInitialized — no HwndSource until the window exists.
        SourceInitialized += (_, _) =>
        {
            // The hook is only added when the presentation source is an HwndSource.
            if (PresentationSource.FromVisual(this) is HwndSource source) source.AddHook(SizeMoveHook);
        };
    }

    static IntPtr SizeMoveHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Resizing stays true from entering to leaving the modal size/move loop. The hook returns
        // zero and leaves handled false, so the window still processes every message.
        if (message == WmEnterSizeMove) HangWatchdog.Resizing = true;
        else if (message == WmExitSizeMove) HangWatchdog.Resizing = false;
        return IntPtr.Zero;
    }

    /// <summary>Which tab, what's on top, where the window is — so a crash report says what was on screen,
    /// not only where the process died.</summary>
    string CrashContext()
    {
        int index = Tabs.SelectedIndex;
        // The page name is the Pages entry's second item with "tab." removed. An out-of-range
        // index, such as -1 when nothing is selected, prints as "#-1".
        string page = index >= 0 && index < Pages.Length ? Pages[index].Item2.Replace("tab.", "") : $"#{index}";
        // DpiScaleX is 1.5 at 150 percent scaling, and this prints as "150%" below.
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var previews = new List<string>();
        if (PackPreview.IsVisible) previews.Add("widget");
        if (ScPreview.IsVisible) previews.Add("style");
        // Four lines, for example "tab: widgets", "window: 1280x800 at 125%, Normal, in front",
        // "previews: style" and "style config: closed".
        return $"tab: {page}\n" +
            $"window: {ActualWidth:0}x{ActualHeight:0} at {scale * 100:0}%, {WindowState}{(IsVisible ? "" : ", hidden")}{(IsActive ? ", in front" : "")}\n" +
            $"previews: {(previews.Count == 0 ? "none" : string.Join(", ", previews))}\n" +
            $"style config: {(StyleConfig.Visibility == Visibility.Visible ? "open" : "closed")}";
    }

    // The API example is filled in; the developer group stays hidden.
    void LoadDevTools()
    {
        ShowApiExample();
        DevGroup.Visibility = Visibility.Collapsed;
    }

    void OnWatcherViewClick(object sender, RoutedEventArgs e)
    {
        // The switch opens the watchers' dev view, or closes the one that is open.
        if (WatcherViewBox.IsChecked != true)
        {
            _watcherView?.Close();
            return;
        }
        if (_watcherView is null)
        {
            _watcherView = new Watchers.WatcherViewWindow(_hub) { Owner = this };
            _watcherView.Closed += OnWatcherViewClosed;
        }
        _watcherView.Show();
    }

    void BuildDockMock()
    {
        // The top row, slots and sections are each built into their own host element.
        BuildDockTop();
        BuildDockSlots();
        BuildDockSections();
    }

    void BuildDockTop()
    {
        var row = new DockPanel { LastChildFill = false, VerticalAlignment = VerticalAlignment.Center };
        var marker = new Image { Width = 30, Height = 30, Margin = new Thickness(-1, 0, 5, 0) };
        marker.SetBinding(Image.SourceProperty, Logo.TitleBinding());
        var brand = new TextBlock { FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Foreground = Palette.Text };
        brand.Inlines.Add(new Run("lanlevan"));
        brand.Inlines.Add(new Run(".gg") { Foreground = Palette.Get("BrandDim") });
        // Read once per build. A toggle click flips the hub state and rebuilds the whole row, so
        // the knob side and colour come from a fresh read instead of being updated in place.
        bool armed = _hub.TriggersArmed;
        var knob = new Ellipse { Width = 16, Height = 16, Fill = Palette.Get("SwitchKnob"),
            HorizontalAlignment = armed ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        var knobBorder = new Border { CornerRadius = Palette.Corner(8), Background = armed ? DockGreen : DockSwitchRed, Padding = new Thickness(0), Child = knob };
        var toggle = new Border { Width = 40, Height = 20, CornerRadius = Palette.Corner(10),
            Background = Palette.Get("SwitchTrack"), Padding = new Thickness(2), Margin = new Thickness(18, 0, 0, 0),
            Child = knobBorder, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Localization.Strings.Get("tray.triggers") };
        // Handled keeps the click from reaching the parent elements.
        Clicks.OnClick(toggle, (_, e) => { e.Handled = true; _hub.SetTriggersArmed(!_hub.TriggersArmed); BuildDockTop(); });
        var version = new TextBlock
        {
            Text = "1.8.0",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("IBM Plex Mono, Cascadia Mono, Consolas"),
            Foreground = Palette.Get("DockVersion"),
        };
        // The version docks right and is added first. LastChildFill is false, so the toggle added
        // last keeps its 40px width while the other children dock left in order.
        DockPanel.SetDock(version, Dock.Right);
        row.Children.Add(version);
        row.Children.Add(marker);
        row.Children.Add(brand);
        row.Children.Add(toggle);
        DockTopRow.Child = row;
    }

    void BuildDockSections()
    {
        BuildSectionsGrid(DockSectionsGrid, 0);
        // The add tile is hidden once every section kind is used somewhere across all docks.
        DockSectionAdd.Visibility = UnusedSectionKind() is null ? Visibility.Collapsed : Visibility.Visible;
        DockSectionAddText.Text = Localization.Strings.Get("dock.section.add");
        BuildExtraDocks();
        // Handlers and the hub subscription are attached only on the first build. Later rebuilds
        // would otherwise stack duplicate handlers, and a single hub change would trigger several
        // rebuilds.
        if (_dockSectionsWired) return;
        _dockSectionsWired = true;
        DockSectionAdd.MouseEnter += (_, _) => { DockSectionAdd.Background = DockHover; DockSectionAddText.Foreground = Palette.Text; };
        DockSectionAdd.MouseLeave += (_, _) => { DockSectionAdd.Background = Brushes.Transparent; DockSectionAddText.Foreground = DockGrey; };
        Clicks.OnClick(DockSectionAdd, (_, e) => { e.Handled = true; AddDockSection(0); });
        DockSectionAddText.Foreground = DockGrey;
        // The rebuild is queued on the dispatcher and skipped while DockSlotPopup is open. A
        // change made then only shows at the next rebuild.
        _hub.DockSectionsChanged += () => Dispatcher.BeginInvoke(() => { if (!DockSlotPopup.IsOpen) BuildDockSections(); });
    }

    /// <summary>The first section kind no dock uses yet — each plugin sits once. `null` when all are taken.</summary>
    string? UnusedSectionKind()
    {
        // Kinds from every dock, main and extras, go into one set. A kind in use anywhere is
        // taken.
        var used = Enumerable.Range(0, _hub.DockCount).SelectMany(_hub.DockSectionsOf).ToHashSet();
        // The first kind in DockSectionKinds order that is not in use. FirstOrDefault gives null
        // when all are taken.
        return HubConfig.DockSectionKinds.FirstOrDefault(k => !used.Contains(k));
    }

    /// <summary>Extra docks — each a column with its own address and its own plugin list — live in <c>DocksRow</c>
    /// before the add tile.</summary>
    void BuildExtraDocks()
    {
        // Columns from the previous build are removed first, so rebuilding never duplicates them.
        foreach (var column in _extraDockColumns) DocksRow.Children.Remove(column);
        _extraDockColumns.Clear();
        // DockCount includes the main dock 0, so a count of 3 means two extras and hides the tile.
        DockAddTile.Visibility = _hub.DockCount >= 3 ? Visibility.Collapsed : Visibility.Visible;   // max two extras
        for (int dock = 1; dock < _hub.DockCount; dock++)
        {
            int index = dock;   // the click captures it — the loop variable outlives the iteration
            // The address carries the dock index as a query value. For example, "/dock" becomes
            // "/dock?d=1", and "/dock?a=b" becomes "/dock?a=b&d=2".
            string url = _hub.Widget.DockUrl + (_hub.Widget.DockUrl.Contains('?') ? "&" : "?") + "d=" + index;
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var remove = new Button { Content = "✕", Style = (Style)FindResource("Btn"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(9, 0, 9, 0), ToolTip = Localization.Strings.Get("settings.dockExtraRemove") };
            // The extra dock is removed through the hub by its captured index.
            remove.Click += (_, _) => _hub.RemoveExtraDock(index);
            var copy = new Button { Content = Localization.Strings.Get("widgets.copy"), Style = (Style)FindResource("Btn"), Margin = new Thickness(6, 0, 0, 0) };
            copy.Click += (_, _) => Clipboard.SetText(url);
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(copy, Dock.Right);
            header.Children.Add(remove);
            header.Children.Add(copy);
            header.Children.Add(new TextBox { Text = url, IsReadOnly = true, FontFamily = (System.Windows.Media.FontFamily)FindResource("MonoFont"), VerticalContentAlignment = VerticalAlignment.Center });
            var grid = new Grid();
            BuildSectionsGrid(grid, index);
            // Its own add tile, below the column's sections.
            var addText = new TextBlock { Text = Localization.Strings.Get("dock.section.add"), FontSize = 12, Foreground = DockGrey, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Uses the same global unused check as the main tile, so every column's add tile hides
            // at the same moment.
            var add = new Border { Height = 28, Margin = new Thickness(0, 6, 0, 0), CornerRadius = Palette.Corner(10), BorderBrush = Palette.Get("DockLine"), BorderThickness = new Thickness(1.5), Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = addText, Visibility = UnusedSectionKind() is null ? Visibility.Collapsed : Visibility.Visible };
            add.MouseEnter += (_, _) => { add.Background = DockHover; addText.Foreground = Palette.Text; };
            add.MouseLeave += (_, _) => { add.Background = Brushes.Transparent; addText.Foreground = DockGrey; };
            Clicks.OnClick(add, (_, e) => { e.Handled = true; AddDockSection(index); });
            var column = new StackPanel { Width = 296, Margin = new Thickness(0, 0, 16, 16) };
            column.Children.Add(header);
            column.Children.Add(new Border { Padding = new Thickness(6), CornerRadius = Palette.Corner(12), Background = Palette.Get("DockBg"),
                Child = new StackPanel { Children = { grid, add } } });
            // Inserting before DockAddTile keeps the add tile last in the row.
            DocksRow.Children.Insert(DocksRow.Children.IndexOf(DockAddTile), column);
            _extraDockColumns.Add(column);
        }
    }

    void OnDockAddClick(object sender, MouseButtonEventArgs e) => _hub.AddExtraDock();

    /// <summary>One dock's plugin sections, stacked, with a vertical splitter between neighbours. The grid is
    /// rebuilt on every change; the splitters' own sizes flow back into the shared weights via `SetDockSizes`.</summary>
    void BuildSectionsGrid(Grid grid, int dock)
    {
        var kinds = _hub.DockSectionsOf(dock);
        var sizes = _hub.DockSizesOf(dock);
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        // Up to two sections get 150 each, more get 120; the grid is never shorter than 306.
        int minimum = kinds.Count <= 2 ? 150 : 120;
        // For example, 3 kinds give 3*120+2*6=372. Two kinds give 2*150+6=306. One kind is raised
        // to 306, and no kinds give 0.
        grid.Height = kinds.Count == 0 ? 0 : Math.Max(306, kinds.Count * minimum + (kinds.Count - 1) * 6);
        var rows = new List<RowDefinition>();
        for (int at = 0; at < kinds.Count; at++)
        {
            if (at > 0)
            {
                // A 6px row holds each splitter, so the section at position at sits in grid row
                // 2*at.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                var splitter = new System.Windows.Controls.GridSplitter
                {
                    Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Transparent,
                    ResizeDirection = GridResizeDirection.Rows,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    Cursor = Cursors.SizeNS, Focusable = false,
                };
                // Sizes are saved once a drag ends.
                splitter.DragCompleted += (_, _) => SaveDockSectionSizes(rows, dock);
                // The splitter goes into the 6px row just added.
                Grid.SetRow(splitter, grid.RowDefinitions.Count - 1);
                grid.Children.Add(splitter);
            }
            // Sizes are star weights and must have at least as many entries as kinds. MinHeight 40
            // stops a drag from squeezing a section to nothing.
            var row = new RowDefinition { Height = new GridLength(sizes[at], GridUnitType.Star), MinHeight = 40 };
            rows.Add(row);
            grid.RowDefinitions.Add(row);
            var border = new Border { CornerRadius = Palette.Corner(10), Background = Palette.Get("DockSection"), ClipToBounds = true,
                Child = DockSectionView(kinds[at], dock * 100 + at) };
            Grid.SetRow(border, grid.RowDefinitions.Count - 1);
            grid.Children.Add(border);
        }
    }

    void SaveDockSectionSizes(List<RowDefinition> rows, int dock)
    {
        // The captured rows hold only section rows, not the splitter rows, so the weights line up
        // with kinds.
        var heights = rows.Select(r => r.ActualHeight).ToList();
        double mean = heights.Count > 0 ? heights.Average() : 0;
        // The mean is zero when there are no rows or nothing is laid out yet. Skipping avoids
        // dividing by it.
        if (mean <= 0) return;
        // Weights are scaled so their mean is 1. For example, heights 200 and 100 have a mean of
        // 150 and give 1.333 and 0.667.
        _hub.SetDockSizes(dock, heights.Select(h => Math.Round(h / mean, 3)));
    }

    void AddDockSection(int dock)
    {
        var kinds = _hub.DockSectionsOf(dock);
        var sizes = _hub.DockSizesOf(dock);
        string? kind = UnusedSectionKind();
        if (kind is null) return;
        // The lists read from the hub are extended and handed back through SetDockSections. A
        // weight of 1 equals the mean after normalising.
        kinds.Add(kind);
        sizes.Add(1);
        _hub.SetDockSections(dock, kinds, sizes);
    }

    void RemoveDockSection(int at)
    {
        int dock = at / 100, index = at % 100;
        var kinds = _hub.DockSectionsOf(dock);
        var sizes = _hub.DockSizesOf(dock);
        // The main dock keeps at least one section, while extras may be emptied down to a
        // zero-height grid. Out-of-range positions are ignored.
        if ((dock == 0 && kinds.Count <= 1) || index < 0 || index >= kinds.Count) return;
        kinds.RemoveAt(index);
        sizes.RemoveAt(index);
        _hub.SetDockSections(dock, kinds, sizes);
    }
}

/*
 * Receives watcher debug frames from the hub service, keeps recent passes per watcher slot, and
 * renders the selected pass as a preview image with a canvas of region boxes over it and a column
 * of per-region panels beside it. Frames arrive through OnDebugFrame, are moved onto the window's
 * thread and stored by Add, and ShowAt picks one by index for Render, which drives RenderBoxes and
 * RenderPanels. Dragging a box or confirming a size box writes an override through the hub's
 * watcher service. Every later draw reads regions back through Effective, so overrides and
 * captured geometry meet in one place. The fields _drag, _shown and _panelSignature are shared by
 * these paths and decide what a redraw may replace.
 */
namespace Lanlevan.Hub.Watchers;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WFKeys = System.Windows.Forms.Keys;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;
using Brush = System.Windows.Media.Brush;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Window = System.Windows.Window;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Services;

/// <summary>What the game's watchers see, for whoever is making widgets.
///
/// Every script pass shows what each region was asked for and how it grades, as a still
/// frame with the regions drawn on it in their own colours and the references saved under
/// each. Freezing stops new passes from being kept, and the scrub bar walks back through
/// what has been seen.
///
/// Regions dragged or resized here override the script's own proportions until the hub
/// restarts, and "Copy regions" writes them out.</summary>
internal sealed class WatcherViewWindow : Window
{
    /// <summary>
    /// Canvas elements for one region, kept in _boxes by region name and reused across passes, so a
    /// redraw only changes their position, size and colours.
    /// </summary>
    sealed record RegionBox(Rectangle Box, Rectangle Grip, TextBlock Label);
    /// <summary>
    /// Side-column controls for one captured region; BuildPanels rebuilds them only when the panel
    /// signature changes, and otherwise RenderPanels refreshes them in place.
    /// </summary>
    sealed record RegionPanel(TextBlock Header, TextBlock Geometry, Image Picture,
                              TextBox OutWidth, TextBox OutHeight, ComboBox Target);

    /// <summary>
    /// Passes kept per watcher slot; beyond this Add drops the oldest, so the scrub bar spans at
    /// most indexes 0 to 99.
    /// </summary>
    const int HistoryLength = 100;
    /// <summary>
    /// Side of the square resize handle in canvas units; the handle is centred on the box's
    /// bottom-right corner, so half of it lies outside the box.
    /// </summary>
    const double GripSize = 10;
    static readonly Chord FreezeChord = new(WFKeys.F9, true, false, false, false);

    readonly HubService _hub;
    readonly HotkeyListener _freezeKey;
    /// <summary>
    /// Kept passes per watcher slot, oldest first; each slot name is also added to the watcher
    /// dropdown.
    /// </summary>
    readonly Dictionary<string, List<WatcherDebugFrame>> _history = new();
    /// <summary>Every region a widget has been shown, even between passes, so that
    /// "Copy regions" works while frozen. Kept until the hub restarts.</summary>
    readonly Dictionary<string, Dictionary<string, WatchRegion>> _known = new();
    /// <summary>
    /// Canvas elements per region name; RenderBoxes removes entries whose region is absent from the
    /// pass being drawn.
    /// </summary>
    readonly Dictionary<string, RegionBox> _boxes = new();
    /// <summary>
    /// Panels per region name, so per-pass refreshes and drag updates can reach their controls
    /// without a rebuild.
    /// </summary>
    readonly Dictionary<string, RegionPanel> _panels = new();
    readonly ComboBox _watchers = new() { MinWidth = 200, Height = 30, FontSize = 13, BorderThickness = new(1.5),
                                          Margin = new(0, 0, 8, 0) };
    readonly ToggleButton _pause = new() { Padding = new(10, 3, 10, 3), Margin = new(0, 0, 8, 0) };
    readonly Slider _scrub = new() { Minimum = 0, IsSnapToTickEnabled = true, TickFrequency = 1, Width = 260, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _info = new() { Margin = new(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _moved = new() { Margin = new(12, 0, 12, 6), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    readonly Image _picture = new() { Stretch = Stretch.Fill };
    readonly Canvas _overlay = new() { Background = Brushes.Transparent };
    readonly Grid _stage = new();
    readonly TextBlock _status = new()
    {
        FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap, IsHitTestVisible = false,
        Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 1, Color = Colors.Black },
    };
    readonly StackPanel _regions = new();
    readonly TextBlock _references = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    readonly TextBlock _empty = new() { Text = "Nothing yet. Turn a widget's \"Update from\" switch on in the Widgets tab and open its game.", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The pass currently on screen; drags, size edits, saving and the folder button all act on it
    /// rather than on the newest pass.
    /// </summary>
    WatcherDebugFrame? _shown;
    /// <summary>
    /// True while ShowAt moves the slider itself, so the slider's ValueChanged handler does not
    /// call ShowAt a second time.
    /// </summary>
    bool _scrubbing;
    /// <summary>
    /// Slot, region names and reference lists of the last panel build; a different signature
    /// triggers a rebuild.
    /// </summary>
    string _panelSignature = "";
    /// <summary>What a mouse button-down grabbed and the region's geometry at that moment,
    /// so a drag is measured from where it started rather than accumulated drift.</summary>
    (string Name, bool Resize, Point Start, WatchRegion Original, WatchRegion Current)? _drag;

    public WatcherViewWindow(HubService hub)
    {
        _hub = hub;
        Title = "Lanlevan - what watchers see";
        Width = 1280;
        Height = 780;
        // The theme has to be merged before the FindResource calls below and in SmallButton, which
        // look up its keys.
        Resources.MergedDictionaries.Add(new() { Source = new Uri("pack://application:,,,/Lanlevan.Core;component/Ui/Theme.xaml") });
        Background = (Brush)FindResource("Bg");
        Foreground = (Brush)FindResource("Text");
        _moved.Foreground = (Brush)FindResource("TextSecondary");
        _pause.Content = "Freeze (Ctrl+F9)";
        _pause.Click += (_, _) => SetPaused(_pause.IsChecked == true);
        _scrub.ValueChanged += (_, _) => { if (!_scrubbing) ShowAt((int)_scrub.Value); };
        // Switching watcher jumps to that watcher's newest pass; ShowAt clamps int.MaxValue to the
        // last index.
        _watchers.SelectionChanged += (_, _) => ShowAt(int.MaxValue);

        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new(12, GripSize, 12, GripSize) };
        row.Children.Add(_watchers);
        row.Children.Add(_pause);
        row.Children.Add(_scrub);
        row.Children.Add(_info);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                     Margin = new(12, GripSize, 12, GripSize) };
        actions.Children.Add(SmallButton("Copy regions", CopyRegions));
        actions.Children.Add(SmallButton("Reset regions", ResetRegions));
        actions.Children.Add(SmallButton("Open widget folder", () =>
        {
            // The folder path is quoted so that a path with spaces reaches explorer as one
            // argument; with nothing shown the button does nothing.
            if (_shown is not null) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_shown.Folder}\"") { UseShellExecute = true })?.Dispose();
        }));
        actions.Children.Add(SmallButton("Reload widget", () => _hub.Packs.Rescan()));
        // Both rows share the grid's single cell, so the right-aligned actions sit on the same
        // line as the watcher controls.
        Grid toolbar = new();
        toolbar.Children.Add(row);
        toolbar.Children.Add(actions);

        // Picture, canvas and status are layered in one cell in this order, so the canvas lies
        // over the frame, and the status text, which ignores hit testing, never blocks a drag.
        _stage.Children.Add(_picture);
        _stage.Children.Add(_overlay);
        _stage.Children.Add(_status);
        _overlay.MouseMove += OnDragMove;
        _overlay.MouseLeftButtonUp += (_, _) => EndDrag();
        // Losing capture ends a drag just as releasing the button does, so no drag is left half
        // open.
        _overlay.LostMouseCapture += (_, _) => EndDrag();

        // What the game's watchers see, sized to the game window at the preview size and
        // shrunk to whatever is left rather than scrolled.
        Grid eyes = new() { Margin = new(12, 0, 6, 12) };
        // The stage is sized in preview pixels and the Viewbox only scales it, so canvas
        // coordinates stay in preview pixels at any window size; OnDragMove relies on this when it
        // divides by the stage size.
        eyes.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = _stage });
        eyes.Children.Add(_empty);

        StackPanel side = new() { Margin = new(6, 0, 12, 12) };
        side.Children.Add(_regions);
        side.Children.Add(_references);
        Grid body = new();
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = new(340) });
        body.Children.Add(eyes);
        ScrollViewer panel = new() { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(panel, 1);
        body.Children.Add(panel);

        DockPanel root = new();
        StackPanel top = new();
        top.Children.Add(toolbar);
        top.Children.Add(_moved);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(body);
        Content = root;

        _freezeKey = new(Dispatcher);
        // The hotkey flips the button's state itself, because setting IsChecked in code does not
        // raise Click, and then applies the new state as a click would.
        _freezeKey.Pressed += _ => { _pause.IsChecked = !_pause.IsChecked.GetValueOrDefault(); SetPaused(_pause.IsChecked == true); };
        _freezeKey.SetChords([FreezeChord]);

        _hub.Watchers.DebugFrame += OnDebugFrame;
        _hub.Watchers.Debugging = true;
        // Closing turns debugging off, unsubscribes and disposes the hotkey listener, so the hub
        // stops sending frames to a closed window.
        Closed += (_, _) =>
        {
            _hub.Watchers.Debugging = false;
            _hub.Watchers.DebugFrame -= OnDebugFrame;
            _freezeKey.Dispose();
        };
    }

    Button SmallButton(string text, Action click)
    {
        Button button = new() { Content = text, Style = (Style)FindResource("Btn"), FontSize = 12, Padding = new(10, 3, 10, 3), Margin = new(8, 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    static TextBox SmallBox(string text) => new()
    {
        Text = text, Width = 52, FontSize = 12, Padding = new(6, 3, 6, 3),
        BorderThickness = new(1.5), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// BeginInvoke queues Add onto the window's dispatcher, so Add and every control it touches run
    /// on the window's thread whatever thread raises the event, and frames are handled in the order
    /// they arrive.
    /// </summary>
    void OnDebugFrame(WatcherDebugFrame frame) =>
        Dispatcher.BeginInvoke(() => Add(frame));

    void Add(WatcherDebugFrame frame)
    {
        // The first frame from a slot registers it; the dropdown selects it only when nothing is
        // selected yet, so the first watcher seen becomes the one shown.
        if (!_history.TryGetValue(frame.Slot, out List<WatcherDebugFrame>? frames))
        {
            _history[frame.Slot] = frames = [];
            _watchers.Items.Add(frame.Slot);
            _watchers.SelectedItem ??= frame.Slot;
        }
        // Regions are merged by name before the freeze check, so a frozen view still learns every
        // region for Copy regions; a later region of the same name replaces the earlier one.
        if (!_known.TryGetValue(frame.Slot, out Dictionary<string, WatchRegion>? known))
            _known[frame.Slot] = known = [];
        foreach (WatchRegion region in frame.Regions) known[region.Name] = region;
        // While frozen the pass is neither kept nor drawn, so the scrub bar and the shown frame
        // stay where they are.
        if (_pause.IsChecked == true) return;
        frames.Add(frame);
        // The 101st pass removes index 0, so every kept pass moves down by one index.
        if (frames.Count > HistoryLength) frames.RemoveAt(0);
        // Only passes of the selected watcher redraw, and they jump to the newest, which also
        // moves a scrubbed view back to the end.
        if (_watchers.SelectedItem as string == frame.Slot) ShowAt(int.MaxValue);
    }

    /// <summary>
    /// Freezing needs nothing here because Add checks the button; unfreezing jumps to the newest
    /// kept pass.
    /// </summary>
    void SetPaused(bool paused) { if (!paused) ShowAt(int.MaxValue); }

    string? SelectedSlot => _watchers.SelectedItem as string;
    /// <summary>
    /// An unselected or unknown slot yields a new empty list, which ShowAt treats as nothing to
    /// show.
    /// </summary>
    List<WatcherDebugFrame> Selected => SelectedSlot is { } slot && _history.TryGetValue(slot, out List<WatcherDebugFrame>? frames)
        ? frames : [];

    /// <summary>Shows one of the selected watcher's kept passes, clamped to the
    /// most recent one.</summary>
    void ShowAt(int index)
    {
        List<WatcherDebugFrame> frames = Selected;
        _empty.Visibility = frames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (frames.Count == 0) return;
        // Example: with 5 kept passes, int.MaxValue becomes index 4 and a negative index becomes
        // 0.
        index = Math.Clamp(index, 0, frames.Count - 1);
        _scrubbing = true;
        _scrub.Maximum = frames.Count - 1;
        _scrub.Value = index;
        _scrubbing = false;
        Render(frames[index], index, frames.Count);
    }

    void Render(WatcherDebugFrame shown, int index, int count)
    {
        _shown = shown;
        GameFrame frame = shown.Frame;
        // The frame time is in Unix milliseconds and is shown in local time.
        DateTimeOffset at = DateTimeOffset.FromUnixTimeMilliseconds(frame.At).ToLocalTime();
        _info.Text = $"{shown.WidgetName} · {index + 1}/{count} · {at:HH:mm:ss.fff} · window {frame.WindowWidth}×{frame.WindowHeight}";

        int width = frame.Preview?.Width ?? 640;
        // Without a preview the stage is 640 wide with the window's shape: a 1920×1080 window
        // gives 640*1080/1920 = 360 in integer arithmetic, and both Math.Max calls keep a zero
        // size from reaching the division or the stage.
        int height = frame.Preview?.Height ?? Math.Max(1, 640 * frame.WindowHeight / Math.Max(1, frame.WindowWidth));
        _stage.Width = width;
        _stage.Height = height;
        _picture.Source = frame.Preview is { } preview ? Bitmap(preview) : null;
        _status.Text = shown.Status ?? "";
        // Status text grows with the stage: a height of 360 gives 15, and anything under 288 stays
        // at 12.
        _status.FontSize = Math.Max(12, height / 24.0);
        // The notice follows whether the hub holds overrides for this slot, so it stays visible on
        // every pass after a drag or size edit.
        _moved.Visibility = _hub.Watchers.HasRegionOverrides(shown.Slot) ? Visibility.Visible : Visibility.Collapsed;
        _moved.Text = "Regions changed here are used until the Hub restarts. \"Copy regions\" and paste over REGIONS in the script to keep them; references saved before a change no longer fit.";
        RenderBoxes(shown, width, height);
        RenderPanels(shown);
    }

    void RenderBoxes(WatcherDebugFrame shown, double width, double height)
    {
        // Boxes for regions this pass lacks are taken off the canvas first; the key list is copied
        // because _boxes changes inside the loop.
        HashSet<string> names = shown.Regions.Select(region => region.Name).ToHashSet();
        foreach (string name in _boxes.Keys.Where(name => !names.Contains(name)).ToList())
        {
            RegionBox box = _boxes[name];
            _overlay.Children.Remove(box.Box);
            _overlay.Children.Remove(box.Grip);
            _overlay.Children.Remove(box.Label);
            _boxes.Remove(name);
        }
        foreach (WatchRegion captured in shown.Regions)
        {
            // The dragged box keeps its live geometry from _drag, while every other box uses
            // Effective, which is the override for that region if one exists or else the captured
            // region.
            WatchRegion region = _drag is { } drag && drag.Name == captured.Name
                ? drag.Current : _hub.Watchers.Effective(shown.Slot, captured);
            List<WatcherMark> marks = shown.Marks.Where(mark => mark.Region == region.Name).ToList();
            // A region with marks takes the first mark's colour; one without gets translucent
            // white and, below, a thin dashed outline.
            Brush stroke = marks.Count > 0 ? ParseBrush(marks[0].Color) : new SolidColorBrush(Color.FromArgb(192, 255, 255, 255));

            // Elements are made once per region name; the name is copied to a local so each
            // handler keeps the region it was made for.
            if (!_boxes.TryGetValue(region.Name, out RegionBox? box))
            {
                string name = region.Name;
                Rectangle rectangle = new() { Fill = Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = "Drag to move" };
                Rectangle grip = new() { Width = GripSize, Height = GripSize, Cursor = Cursors.SizeNWSE, ToolTip = "Drag to resize" };
                TextBlock text = new() { Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), Padding = new(3, 0, 3, 0), IsHitTestVisible = false };
                box = new(rectangle, grip, text);
                rectangle.MouseLeftButtonDown += (_, e) => StartDrag(name, false, e);
                grip.MouseLeftButtonDown += (_, e) => StartDrag(name, true, e);
                // Added as rectangle, label, grip so that the grip lies on top and gets its own
                // clicks; the label ignores hit tests and never blocks the box.
                _overlay.Children.Add(rectangle);
                _overlay.Children.Add(text);
                _overlay.Children.Add(grip);
                _boxes[name] = box;
            }
            // Region values are fractions of the game window: X 0.25 on a 640-wide stage puts the
            // box at 160, and sizes are at least 1 so a tiny region stays visible.
            double left = region.X * width, top = region.Y * height;
            box.Box.Width = Math.Max(1, region.Width * width);
            box.Box.Height = Math.Max(1, region.Height * height);
            box.Box.Stroke = stroke;
            box.Box.StrokeThickness = marks.Count > 0 ? 3 : 1;
            box.Box.StrokeDashArray = marks.Count > 0 ? null : [4, 3];
            Canvas.SetLeft(box.Box, left);
            Canvas.SetTop(box.Box, top);
            box.Grip.Fill = stroke;
            Canvas.SetLeft(box.Grip, left + box.Box.Width - GripSize / 2);
            Canvas.SetTop(box.Grip, top + box.Box.Height - GripSize / 2);
            box.Label.Text = marks.Count > 0
                ? $"{region.Name}: {string.Join(", ", marks.Select(mark => mark.Label))}"
                : region.Name;
            box.Label.Foreground = stroke;
            box.Label.FontSize = Math.Max(9, height / 50.0);
            box.Label.FontWeight = marks.Count > 0 ? FontWeights.SemiBold : FontWeights.Normal;
            Canvas.SetLeft(box.Label, left);
            // The label sits one unit below the box, aligned with its left edge.
            Canvas.SetTop(box.Label, top + box.Box.Height + 1);
        }
    }

    void StartDrag(string name, bool resize, MouseButtonEventArgs e)
    {
        // A drag starts only for a region of the shown pass, from its effective geometry, so a
        // region moved earlier is dragged from where it is drawn.
        if (_shown?.Regions.FirstOrDefault(region => region.Name == name) is not { } captured) return;
        WatchRegion original = _hub.Watchers.Effective(_shown.Slot, captured);
        // Start and Original stay fixed for the whole drag; each move is computed from them again,
        // and Current holds the latest result.
        _drag = (name, resize, e.GetPosition(_overlay), original, original);
        // The canvas captures the mouse so moves and the release reach it even outside the box;
        // Handled stops the button-down from going further.
        _overlay.CaptureMouse();
        e.Handled = true;
    }

    void OnDragMove(object sender, MouseEventArgs e)
    {
        if (_drag is not { } drag || _shown is null) return;
        Point now = e.GetPosition(_overlay);
        // Pointer movement as fractions of the stage: 64 units on a 640-wide stage give dx 0.1.
        double dx = (now.X - drag.Start.X) / _stage.Width, dy = (now.Y - drag.Start.Y) / _stage.Height;
        WatchRegion original = drag.Original;
        // A resize keeps the top-left corner fixed, and each side stays between 0.005 and the room
        // left to the window's edge: with X 0.7 and Width 0.2, a drag of +0.2 stops at 0.3.
        double width = Math.Clamp(original.Width + dx, 0.005, 1 - original.X);
        double height = Math.Clamp(original.Height + dy, 0.005, 1 - original.Y);
        // A resize scales the output width with the region width and lets Proportioned derive the
        // height, so OutWidth 100 at Width 0.2 becomes 150 at 0.3; a move keeps the size and
        // clamps X and Y so the whole region stays on the window.
        WatchRegion moved = drag.Resize
            ? Proportioned(original with { Width = width, Height = height },
                           (int)Math.Round(original.OutWidth * width / original.Width), null)
            : original with
            {
                X = Math.Clamp(original.X + dx, 0, 1 - original.Width),
                Y = Math.Clamp(original.Y + dy, 0, 1 - original.Height),
            };
        _drag = drag with { Current = moved };
        // The override is written on every move, so the watcher uses the new geometry at once; the
        // redraw below then takes the dragged box from _drag.
        _hub.Watchers.SetRegionOverride(_shown.Slot, moved);
        RenderBoxes(_shown, _stage.Width, _stage.Height);
        // The panel's geometry line follows the drag from here, because RenderPanels skips the
        // region being dragged.
        if (_panels.TryGetValue(moved.Name, out RegionPanel? panel)) ShowGeometry(panel, moved);
    }

    static void ShowGeometry(RegionPanel panel, WatchRegion region)
    {
        panel.Geometry.Text = Geometry(region);
        // The size boxes are not overwritten while either has focus, so a redraw never replaces
        // what is being typed.
        if (!panel.OutWidth.IsKeyboardFocused && !panel.OutHeight.IsKeyboardFocused)
        {
            panel.OutWidth.Text = region.OutWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            panel.OutHeight.Text = region.OutHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    void EndDrag()
    {
        if (_drag is null) return;
        // _drag is cleared before capture is released, because releasing raises LostMouseCapture,
        // which calls EndDrag again and then returns at once.
        _drag = null;
        if (_overlay.IsMouseCaptured) _overlay.ReleaseMouseCapture();
        // The notice about overrides is shown when the hub holds overrides for the shown slot.
        if (_shown is not null && _hub.Watchers.HasRegionOverrides(_shown.Slot)) _moved.Visibility = Visibility.Visible;
    }

    /// <summary>Sets the output size from one of its sides, keeping the region's shape on
    /// the game window and at most 320 pixels on its longer side.</summary>
    WatchRegion Proportioned(WatchRegion region, int? outWidth, int? outHeight)
    {
        GameFrame? frame = _shown?.Frame;
        // Ratio of the region's width to height in game-window pixels, 16:9 when nothing is shown,
        // with a 1e-6 floor against dividing by zero; 0.2×0.1 of 1920×1080 gives 384/108 ≈ 3.56.
        double ratio = region.Width * (frame?.WindowWidth ?? 16)
                       / Math.Max(1e-6, region.Height * (frame?.WindowHeight ?? 9));
        // When outWidth is null, outHeight must be given; the other side follows from the ratio,
        // so a width of 400 gives a height of about 112.5.
        double width = outWidth ?? outHeight!.Value * ratio, height = width / ratio;
        // The longer side is scaled down to 320 and never up: 400×112.5 scales by 0.8 to 320×90,
        // and each side is at least 1 after rounding.
        double scale = Math.Min(1, 320 / Math.Max(width, height));
        return region with
        {
            OutWidth = Math.Max(1, (int)Math.Round(width * scale)),
            OutHeight = Math.Max(1, (int)Math.Round(height * scale)),
        };
    }

    /// <summary>The region's position and size as fractions of the game window.</summary>
    static string Geometry(WatchRegion region) => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"x {region.X:0.000}  y {region.Y:0.000}  w {region.Width:0.000}  h {region.Height:0.000}");

    void CopyRegions()
    {
        string? slot = SelectedSlot;
        if (slot is null || !_known.TryGetValue(slot, out Dictionary<string, WatchRegion>? known)) return;
        System.Text.StringBuilder text = new("{\n");
        // Every region ever seen for the slot is written, not only the shown pass's, each through
        // Effective so overrides win, in name order.
        foreach (WatchRegion region in known.Values.Select(region => _hub.Watchers.Effective(slot, region)).OrderBy(region => region.Name))
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $"  {region.Name}: {{ x: {region.X:0.000}, y: {region.Y:0.000}, w: {region.Width:0.000}, h: {region.Height:0.000}, width: {region.OutWidth}, height: {region.OutHeight} }},\n");
        text.Append('}');
        Clipboard.SetText(text.ToString());
        _hub.Log.Info($"Copied {known.Count} region(s) of {slot} to the clipboard.");
    }

    void ResetRegions()
    {
        if (SelectedSlot is not { } slot) return;
        // Boxes and panels read geometry through Effective, so they show the script's own regions
        // again the next time a pass is rendered.
        _hub.Watchers.ClearRegionOverrides(slot);
        _moved.Visibility = Visibility.Collapsed;
    }

    void RenderPanels(WatcherDebugFrame shown)
    {
        // A reference whose value is false counts as missing; both lists are sorted by path, so
        // the signature and the dropdown order do not depend on dictionary order.
        List<string> missing = shown.References.Where(reference => !reference.Value).Select(reference => reference.Key).OrderBy(reference => reference).ToList();
        List<string> present = shown.References.Where(reference => reference.Value).Select(reference => reference.Key).OrderBy(reference => reference).ToList();

        // Rebuild only when the script or its references change, keeping whatever is
        // chosen and whatever has been typed, so that a pass does not close a dropdown.
        string signature = shown.Slot + "|" + string.Join(",", shown.Frame.Regions.Keys.OrderBy(key => key))
                           + "|" + string.Join(",", missing) + "|" + string.Join(",", present);
        // While a dropdown is open or a size box has focus, no rebuild happens; a later pass with
        // the changed signature rebuilds once the controls are free.
        bool busy = _panels.Values.Any(panel => panel.Target.IsDropDownOpen || panel.OutWidth.IsKeyboardFocused || panel.OutHeight.IsKeyboardFocused);
        if (signature != _panelSignature && !busy)
        {
            _panelSignature = signature;
            BuildPanels(shown, missing, present);
        }
        // Refresh what changes on every pass in the panels that are being left alone.
        foreach ((string name, RegionImage image) in shown.Frame.Regions)
        {
            // Captured images without a panel, as happens while a rebuild is held back, are
            // skipped until the next build.
            if (!_panels.TryGetValue(name, out RegionPanel? panel)) continue;
            List<string> marks = shown.Marks.Where(mark => mark.Region == name).Select(mark => mark.Label).ToList();
            panel.Header.Text = marks.Count > 0 ? $"{name}  ·  {string.Join(", ", marks)}" : name;
            panel.Picture.Source = Bitmap(image);
            // Small captures are shown three times larger, up to 320: 64 pixels wide shows at 192,
            // and 200 wide at 320.
            panel.Picture.Width = Math.Min(320, image.Width * 3);
            // While this region is dragged, OnDragMove keeps its geometry line up to date instead.
            if (shown.Regions.FirstOrDefault(region => region.Name == name) is { } watched && _drag?.Name != name)
                ShowGeometry(panel, _hub.Watchers.Effective(shown.Slot, watched));
        }

        _references.Text = shown.References.Count == 0
            ? "The script asked for no reference images."
            : "References:\n"
              + string.Join("\n", shown.References.OrderBy(reference => reference.Key)
                                                  .Select(reference => (reference.Value ? "✓ " : "✗ ") + reference.Key));
        // The reference list is dimmed while any reference is missing.
        _references.Foreground = (Brush)FindResource(missing.Count > 0 ? "TextSecondary" : "Text");
    }

    void BuildPanels(WatcherDebugFrame shown, List<string> missing, List<string> present)
    {
        // Remembered before the panels go, so that pressing save twice saves twice
        // instead of falling back to the first reference on the list.
        Dictionary<string, string?> chosen = _panels.ToDictionary(panel => panel.Key, panel => panel.Value.Target.SelectedItem as string);
        _regions.Children.Clear();
        _panels.Clear();
        foreach (string name in shown.Frame.Regions.Keys.OrderBy(key => key))
        {
            // Null when a captured image has no region of that name in the pass; its size boxes
            // then start empty and Apply does nothing for it.
            WatchRegion? watched = shown.Regions.FirstOrDefault(region => region.Name == name);
            TextBlock header = new() { FontSize = 13, Margin = new(0, 12, 0, 2), TextWrapping = TextWrapping.Wrap };
            TextBlock geometry = new() { FontSize = 11, Foreground = (Brush)FindResource("TextSecondary"), Margin = new(0, 0, 0, 4) };
            Image picture = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            // Nearest-neighbour scaling keeps enlarged capture pixels sharp instead of blurred.
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.NearestNeighbor);

            TextBox outWidth = SmallBox(watched?.OutWidth.ToString() ?? "");
            TextBox outHeight = SmallBox(watched?.OutHeight.ToString() ?? "");

            // Confirming or leaving a size box fits the other one to the region's shape,
            // taking the width when both were changed.
            void Apply()
            {
                // Apply reads the pass shown when it runs, not the pass the panel was built from.
                WatchRegion? current = _shown?.Regions.FirstOrDefault(region => region.Name == name);
                // Text that does not parse in either box leaves everything unchanged.
                if (current is null || !int.TryParse(outWidth.Text, out int widthTyped)
                                    || !int.TryParse(outHeight.Text, out int heightTyped)) return;
                WatchRegion effective = _hub.Watchers.Effective(_shown!.Slot, current);
                // Only a box that differs from the effective size counts as changed, and the width
                // wins: effective 120×40 typed as 150×40 gives wantWidth 150, and Proportioned
                // sets the height from the region's shape.
                int? wantWidth = widthTyped != effective.OutWidth ? widthTyped : null;
                int? wantHeight = wantWidth is not null ? (int?)null
                                  : heightTyped != effective.OutHeight ? heightTyped : null;
                // When neither side changed nothing is written, which also makes the second call,
                // after Enter and then loss of focus, do nothing.
                WatchRegion? corrected = wantWidth is null && wantHeight is null ? null
                                         : Proportioned(effective, wantWidth, wantHeight);
                if (corrected is null) return;
                _hub.Watchers.SetRegionOverride(_shown!.Slot, corrected);
                // Both boxes show the fitted result, which can differ from what was typed once the
                // 320 cap applies.
                outWidth.Text = corrected.OutWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
                outHeight.Text = corrected.OutHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _moved.Visibility = Visibility.Visible;
            }
            foreach (TextBox box in new[] { outWidth, outHeight })
            {
                box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
                box.LostKeyboardFocus += (_, _) => Apply();
            }
            StackPanel sizeRow = new() { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
            sizeRow.Children.Add(new TextBlock { Text = "Size", FontSize = 12, Width = 40, VerticalAlignment = VerticalAlignment.Center });
            sizeRow.Children.Add(outWidth);
            sizeRow.Children.Add(new TextBlock { Text = "×", FontSize = 12, Margin = new(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            sizeRow.Children.Add(outHeight);

            ComboBox target = new() { Width = 210, Height = 30, FontSize = 12, BorderThickness = new(1.5), VerticalAlignment = VerticalAlignment.Center };
            // Missing references come before present ones; when the script requested none, the
            // list offers ref/<region>.png.
            foreach (string reference in missing.Concat(present).DefaultIfEmpty($"ref/{name}.png"))
                target.Items.Add(reference);
            // The previous choice is kept if it is still offered; otherwise the first item is
            // chosen.
            target.SelectedItem = chosen.GetValueOrDefault(name) is { } kept && target.Items.Contains(kept) ? kept : target.Items[0];

            Button save = SmallButton("Save", () =>
            {
                // Saves the capture from the pass shown at the moment of the click.
                if (_shown is not null && _shown.Frame.Regions.TryGetValue(name, out RegionImage? image)
                    && target.SelectedItem as string is { } relative) SaveReference(_shown.Folder, relative, image);
            });
            StackPanel referenceRow = new() { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
            referenceRow.Children.Add(target);
            referenceRow.Children.Add(save);

            _regions.Children.Add(header);
            _regions.Children.Add(geometry);
            _regions.Children.Add(picture);
            _regions.Children.Add(sizeRow);
            _regions.Children.Add(referenceRow);
            _panels[name] = new(header, geometry, picture, outWidth, outHeight, target);
        }
    }

    void SaveReference(string folder, string relative, RegionImage image)
    {
        // Only PNGs under the widget's own folder - never somewhere an author did not mean.
        string root = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
        // Forward slashes are mapped to the platform separator and GetFullPath resolves any ..
        // segments, so ref/../../x.png resolves outside the root and is refused below.
        string path = Path.GetFullPath(Path.Combine(root, relative.Trim().Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            Alert.Show(this, "Save reference", "A reference is a .png inside the widget's folder, such as ref/victory.png.", AlertKind.Error);
            return;
        }
        // Creates any subfolders in the path, such as ref, before writing; File.Create replaces an
        // existing file of that name.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (FileStream stream = System.IO.File.Create(path))
        {
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(Bitmap(image)));
            encoder.Save(stream);
        }
        _hub.Log.Info($"Saved {relative} ({image.Width}×{image.Height}) for {Path.GetFileName(folder)}.");
        _hub.Packs.Rescan();
    }

    /// <summary>The capture's pixels as a frozen picture, with red and blue swapped into
    /// the order the picture is made in.</summary>
    static BitmapSource Bitmap(RegionImage image)
    {
        // The buffer is cloned so the swap below leaves the capture's own pixels untouched, since
        // later renders and saves convert the same capture again.
        byte[] bgra = (byte[])image.Pixels.Clone();
        // Steps four bytes per pixel, and the stride of width*4 treats the rows as tightly packed
        // four-byte pixels.
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        BitmapSource result = BitmapSource.Create(image.Width, image.Height, 96, 96,
                                                  System.Windows.Media.PixelFormats.Bgra32, null, bgra,
                                                  image.Width * 4);
        // Frozen, the bitmap is read-only and can be shared by more than one Image.
        result.Freeze();
        return result;
    }

    static Brush ParseBrush(string hex)
    {
        // A colour the parser rejects falls back to lime green, so the redraw still completes.
        return ImageMath.TryParseColor(hex, out byte red, out byte green, out byte blue)
            ? new SolidColorBrush(Color.FromRgb(red, green, blue))
            : Brushes.LimeGreen;
    }
}

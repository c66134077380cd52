/*
 * The overlay's layout editor: one dimmed window over all the monitors, with a frame for each
 * placed widget. A frame is dragged by its body to move it and by its corners to resize it; its ×
 * asks for its removal, and the Done button asks for the editor to close. Bounds are desktop
 * pixels throughout; the window turns them into its own units with its DPI scale. During a drag
 * Moving reports every step and Committed the end; Update re-lays the frames from the owner's
 * placements but leaves the one under the pointer alone.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;

namespace Lanlevan.Hub.Overlay;

internal sealed class OverlayEditor : IDisposable
{
    /// <summary>What the editor says: how to use it, that it has no frames, and the close button.</summary>
    public sealed record Texts(string Hint, string Empty, string Done);

    /// <summary>One placed widget: its id, its name and where it is, in desktop pixels.</summary>
    public sealed record Frame(string Id, string Name, Rectangle Bounds);

    public event Action<Frame>? Moving;
    public event Action<Frame>? Committed;
    public event Action<string>? RemoveRequested;
    public event Action? DoneRequested;

    /// <summary>Smallest frame a resize leaves, as the stage places windows.</summary>
    private const int SmallestWidth = 80, SmallestHeight = 60;
    /// <summary>Side of a corner handle, in window units.</summary>
    private const double Handle = 14;

    private readonly Window _window;
    private readonly Canvas _canvas = new();
    private readonly TextBlock _empty;
    /// <summary>The desktop area the window covers: the union of the screens.</summary>
    private readonly Rectangle _desk;
    private readonly Dictionary<string, (Frame Frame, Border Box)> _frames = [];
    private readonly nint _handle;

    // The drag in progress: which corner (or the body), where the pointer and frame started.
    private (int Dx, int Dy, int Dw, int Dh) _grip;
    private System.Windows.Point _pressedAt;
    private Rectangle _startBounds;

    public OverlayEditor(IReadOnlyList<OverlayScreen> screens, List<Frame> frames, Texts texts, bool topmost, bool takeFocus)
    {
        _desk = screens.Select(s => s.Bounds).Aggregate(Rectangle.Union);
        var primary = screens.FirstOrDefault(s => s.Primary) ?? screens[0];

        var done = new Button { Content = texts.Done, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(12, 0, 0, 0) };
        done.Click += (_, _) => DoneRequested?.Invoke();
        _empty = new TextBlock { Text = texts.Empty, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0) };
        var bar = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock { Text = texts.Hint, Foreground = Brushes.White, FontSize = 15, VerticalAlignment = VerticalAlignment.Center }, done },
                },
                _empty,
            },
        };
        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x24)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 10, 16, 10),
            Child = bar,
        };
        _canvas.Children.Add(panel);
        Panel.SetZIndex(panel, 1);

        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = topmost,
            ShowActivated = takeFocus,
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)),
            Content = _canvas,
            Left = 0, Top = 0, Width = 1, Height = 1,
        };
        _window.Show();
        _handle = new WindowInteropHelper(_window).Handle;
        // Placed in desktop pixels, whatever the window's own units.
        SetWindowPos(_handle, 0, _desk.Left, _desk.Top, _desk.Width, _desk.Height, SwpNoZOrder | SwpNoActivate);

        // The hint sits near the top of the primary screen, centred.
        panel.Loaded += (_, _) =>
        {
            Canvas.SetLeft(panel, Units(primary.Left - _desk.Left + primary.Width / 2) - panel.ActualWidth / 2);
            Canvas.SetTop(panel, Units(primary.Top - _desk.Top + 24));
        };
        Update(frames);
    }

    /// <summary>The frame being dragged, or null.</summary>
    public string? DraggingId { get; private set; }

    /// <summary>The window's units per desktop pixel.</summary>
    private double Scale => VisualTreeHelper.GetDpi(_window).DpiScaleX;
    private double Units(int pixels) => pixels / Scale;

    /// <summary>Shows these frames: new ones are added, gone ones removed, the rest moved.</summary>
    public void Update(List<Frame> frames)
    {
        foreach (var id in _frames.Keys.Except(frames.Select(f => f.Id)).ToList())
        {
            _canvas.Children.Remove(_frames[id].Box);
            _frames.Remove(id);
        }
        foreach (var frame in frames)
        {
            if (frame.Id == DraggingId) continue;
            if (!_frames.TryGetValue(frame.Id, out var shown))
                shown = (frame, MakeBox(frame));
            _frames[frame.Id] = (frame, shown.Box);
            ((TextBlock)((Grid)shown.Box.Child).Children[0]).Text = frame.Name;
            Lay(shown.Box, frame.Bounds);
        }
        _empty.Visibility = frames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Puts the editor back on top of other topmost windows.</summary>
    public void Raise() => SetWindowPos(_handle, -1, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);

    public void Dispose() => _window.Close();

    private void Lay(Border box, Rectangle bounds)
    {
        Canvas.SetLeft(box, Units(bounds.Left - _desk.Left));
        Canvas.SetTop(box, Units(bounds.Top - _desk.Top));
        box.Width = Units(bounds.Width);
        box.Height = Units(bounds.Height);
    }

    /// <summary>A frame: its name, a × to remove it, four corner handles, and the body to drag.</summary>
    private Border MakeBox(Frame frame)
    {
        var accent = new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50));
        var grid = new Grid();
        grid.Children.Add(new TextBlock
        {
            Foreground = Brushes.White, FontSize = 14, Margin = new Thickness(10, 8, 32, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var remove = new Button
        {
            Content = "×", Width = 24, Height = 24, Margin = new Thickness(0, 4, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        };
        remove.Click += (_, _) => RemoveRequested?.Invoke(frame.Id);
        grid.Children.Add(remove);

        var box = new Border
        {
            BorderBrush = accent,
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0x3F, 0xB9, 0x50)),
            Cursor = Cursors.SizeAll,
            Child = grid,
        };
        // The grip says how each pointer step changes left, top, width and height.
        Grip(box, box, (1, 1, 0, 0));
        foreach (var (h, v, grip, cursor) in new[]
        {
            (HorizontalAlignment.Left, VerticalAlignment.Top, (1, 1, -1, -1), Cursors.SizeNWSE),
            (HorizontalAlignment.Right, VerticalAlignment.Top, (0, 1, 1, -1), Cursors.SizeNESW),
            (HorizontalAlignment.Left, VerticalAlignment.Bottom, (1, 0, -1, 1), Cursors.SizeNESW),
            (HorizontalAlignment.Right, VerticalAlignment.Bottom, (0, 0, 1, 1), Cursors.SizeNWSE),
        })
        {
            // The top-right corner is the ×; its handle sits just inside it.
            var corner = new Border
            {
                Width = Handle, Height = Handle, Background = accent, Cursor = cursor,
                HorizontalAlignment = h, VerticalAlignment = v,
                Margin = h == HorizontalAlignment.Right && v == VerticalAlignment.Top ? new Thickness(0, 0, 30, 0) : new Thickness(0),
            };
            Grip(corner, box, grip);
            grid.Children.Add(corner);
        }
        _canvas.Children.Add(box);
        return box;

        void Grip(FrameworkElement handle, Border owner, (int, int, int, int) how)
        {
            handle.MouseLeftButtonDown += (_, e) =>
            {
                if (e.Handled) return;
                e.Handled = true;
                _grip = how;
                _pressedAt = handle.PointToScreen(e.GetPosition(handle));
                _startBounds = _frames[frame.Id].Frame.Bounds;
                DraggingId = frame.Id;
                handle.CaptureMouse();
            };
            handle.MouseMove += (_, e) =>
            {
                if (DraggingId != frame.Id || !handle.IsMouseCaptured) return;
                var now = handle.PointToScreen(e.GetPosition(handle));
                var moved = Drag((int)(now.X - _pressedAt.X), (int)(now.Y - _pressedAt.Y));
                _frames[frame.Id] = (moved, owner);
                Lay(owner, moved.Bounds);
                Moving?.Invoke(moved);
            };
            handle.MouseLeftButtonUp += (_, e) =>
            {
                if (DraggingId != frame.Id) return;
                e.Handled = true;
                handle.ReleaseMouseCapture();
                DraggingId = null;
                Committed?.Invoke(_frames[frame.Id].Frame);
            };
        }

        Frame Drag(int dx, int dy)
        {
            var (gx, gy, gw, gh) = _grip;
            var b = _startBounds;
            int width = Math.Max(SmallestWidth, b.Width + gw * dx);
            int height = Math.Max(SmallestHeight, b.Height + gh * dy);
            // A corner on the left or top moves that edge: the far edge stays put.
            int left = gw < 0 ? b.Right - width : b.Left + (gw == 0 ? gx * dx : 0);
            int top = gh < 0 ? b.Bottom - height : b.Top + (gh == 0 ? gy * dy : 0);
            return frame with { Name = _frames[frame.Id].Frame.Name, Bounds = new Rectangle(left, top, width, height) };
        }
    }

    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoZOrder = 0x4, SwpNoActivate = 0x10;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
}

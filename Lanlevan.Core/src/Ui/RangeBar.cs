/*
 * Draws a track, the chosen stretch between Start and End, an optional playhead line and two
 * handles, all centred on one horizontal line. A left press picks the nearer handle, captures the
 * mouse and moves it; each move rounds the value to one decimal, keeps MinimumGap between the
 * handles and raises HandleMoved. HandleReleased is raised once per drag, whether the button comes
 * up or capture is lost.
 */
namespace Lanlevan.Core.Ui;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// A two handle range selection slider.
/// </summary>
public sealed class RangeBar : FrameworkElement {
    /// <summary>
    /// Handle size.
    /// </summary>
    private const double HandleWidth = 10.0;
    private const double HandleHeight = 22.0;

    /// <summary>
    /// Bar thickness.
    /// </summary>
    private const double TrackHeight = 4.0;

    /// <summary>
    /// The vertical centre everything is drawn around.
    /// </summary>
    private const double Middle = 13.0;

    /// <summary>
    /// The handle being dragged: true for the start, false for the end, null when idle.
    /// </summary>
    private bool? _dragging;

    /// <summary>
    /// Every property uses AffectsRender, so any change, including one made by a drag, redraws the
    /// bar.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RangeBar),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StartProperty =
        DependencyProperty.Register(nameof(Start), typeof(double), typeof(RangeBar),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EndProperty =
        DependencyProperty.Register(nameof(End), typeof(double), typeof(RangeBar),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));


    /// <summary>
    /// Defaults to -1, so no playhead is drawn until zero or more is set.
    /// </summary>
    public static readonly DependencyProperty PlayheadProperty =
        DependencyProperty.Register(nameof(Playhead), typeof(double), typeof(RangeBar),
            new FrameworkPropertyMetadata(-1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A fixed soft red, so the playhead stands out on the track.
    /// </summary>
    private static readonly Brush PlayheadBrush = Frozen(Color.FromRgb(229, 75, 75));

    private static Brush TrackBrush => Palette.Get("Track");
    private static Brush FillBrush => Palette.Text;
    private static Brush ChosenBrush => Palette.Get("TrackChosen");

    /// <summary>
    /// The Maximum we can reach.
    /// </summary>
    public double Maximum {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// Where the chosen range starts.
    /// </summary>
    public double Start {
        get => (double)GetValue(StartProperty);
        set => SetValue(StartProperty, value);
    }

    /// <summary>
    /// Where the chosen range ends.
    /// </summary>
    public double End {
        get => (double)GetValue(EndProperty);
        set => SetValue(EndProperty, value);
    }

    /// <summary>
    /// Where the playhead is drawn; a negative value hides it.
    /// </summary>
    public double Playhead {
        get => (double)GetValue(PlayheadProperty);
        set => SetValue(PlayheadProperty, value);
    }

    /// <summary>
    /// Raised after a drag has moved a handle; true for the start handle.
    /// </summary>
    public event Action<bool>? HandleMoved;

    /// <summary>
    /// Raised when a drag ends; true for the start handle.
    /// </summary>
    public event Action<bool>? HandleReleased;

    /// <summary>
    /// The smallest distance kept between start and end.
    /// </summary>
    public double MinimumGap { get; set; } = 0.1;
    private static Brush Frozen(Color color) {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Creates the bar.
    /// </summary>
    public RangeBar() {
        // A height of twice Middle, 26, centres the drawing vertically.
        Height = Middle * 2;
        Cursor = Cursors.Hand;
        Focusable = false;
    }

    /// <summary>
    /// The width the handle centres can travel.
    /// </summary>
    private double Usable => Math.Max(1.0, ActualWidth - HandleWidth);

    /// <summary>
    /// Maps a value to its x position on the bar.
    /// </summary>
    private double X(double value) => 5 + Math.Clamp(value / Math.Max(Maximum, 0.000001), 0.0, 1.0) * Usable;

    /// <summary>
    /// Maps an x position on the bar back to a value.
    /// </summary>
    private double ValueAt(double x) => Math.Clamp((x - 5) / Usable, 0.0, 1.0) * Maximum;


    /// <summary>
    /// The handle closer to the pointer takes the press and moves there.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        var position = e.GetPosition(this).X;
        var start = Math.Abs(position - X(Start));
        var end = Math.Abs(position - X(End));
        // When both distances differ by less than half a unit, as with overlapping handles, a
        // pointer left of the start handle takes start and any other takes end, so overlapped
        // handles can still be pulled apart.
        _dragging = Math.Abs(start - end) < 0.5 ? position < X(Start) : start < end;
        // Capture keeps moves and the release arriving after the pointer leaves the bar; the
        // immediate Move makes a click jump the handle to the pointer.
        CaptureMouse();
        Move(position);
        e.Handled = true;
    }
    /// <summary>
    /// Moves the dragged handle with the pointer.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        if (_dragging != null && e.LeftButton == MouseButtonState.Pressed) Move(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (_dragging is not {} dragging) return;
        // Cleared before releasing capture, because ReleaseMouseCapture raises LostMouseCapture,
        // which would otherwise report the release a second time.
        _dragging = null;
        ReleaseMouseCapture();
        HandleReleased?.Invoke(dragging);
    }

    /// <summary>
    /// This may have come off by something else taking the mouse away.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) {
        if (_dragging is not {} dragging) return;
        _dragging = null;
        HandleReleased?.Invoke(dragging);
    }

    private void Move(double x) {
        if (_dragging is not {} dragging) return;
        // Example: ActualWidth 210 and Maximum 20 give Usable 200, so x 55 maps to (55 - 5) / 200
        // * 20 = 5.0, and X(5) maps back to 55; the offset 5 is half the handle width.
        var value = Math.Round(ValueAt(x), 1);
        // With Start 2 and gap 0.1, dragging End to 1.3 leaves it at 2.1. Math.Max and Math.Min
        // keep each lower bound at or below its upper one, since Math.Clamp throws otherwise.
        if (dragging) Start = Math.Clamp(value, 0, Math.Max(0, End - MinimumGap));
        else End = Math.Clamp(value, Math.Min(Maximum, Start + MinimumGap), Maximum);
        // Raised even when rounding left the value unchanged.
        HandleMoved?.Invoke(dragging);
    }

    protected override void OnRender(DrawingContext dc) {
        // A transparent fill makes the whole area hit-testable, so presses beside or between the
        // handles arrive too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var left = HandleWidth / 2;
        // width is the last possible handle centre, so the track runs from the first handle centre
        // to the last.
        var width = left + Usable;
        var startX = X(Start);
        var endX = X(End);

        // The whole run in the track colour, then the kept stretch over it.
        dc.DrawRoundedRectangle(TrackBrush, null, new Rect(left, Middle - TrackHeight / 2, width - left, TrackHeight), TrackHeight / 2, TrackHeight / 2);
        // Drawn 6 high over the 4-high track; its width stays at zero or more if End lies left of
        // Start.
        dc.DrawRoundedRectangle(ChosenBrush, null,
            new Rect(startX, Middle - 3, Math.Max(0, endX - startX), 6), 3, 3);

        if (Playhead >= 0) {
            var playheadX = X(Playhead);
            dc.DrawRectangle(PlayheadBrush, null, new Rect(playheadX - 1, Middle - 9, 2, 18));
        }

        // Handles are drawn last so they sit over the track, the chosen stretch and the playhead.
        foreach (var cx in new[] { startX, endX })
            dc.DrawRoundedRectangle(FillBrush, null, new Rect(cx - HandleWidth / 2, Middle - HandleHeight / 2, HandleWidth, HandleHeight), 3, 3);
    }
}

/*
 * Draws a track with a round thumb and optional ticked, labelled checkpoints, and turns mouse and
 * arrow-key input into a new Value. Fraction and ValueAt map values to track positions, linear or
 * logarithmic, and X, MoveTo, the key handler and OnRender all build on them. Each drag move
 * raises ValueChanged, while Committed fires only on release or after an arrow key. Round and
 * Format are plain properties, so changing them does not trigger a redraw.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

/// <summary>A slider whose thumb reaches every value: drag it anywhere and it rests on the nearest
/// checkpoint when you're within range (hold Shift to place it exactly). Arrow keys step checkpoint
/// to checkpoint. Leave <c>Checkpoints</c> unset for a plain slider whose values pass through
/// <c>Round</c>.</summary>
public sealed class MagnetSlider : FrameworkElement
{
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(MagnetSlider),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(MagnetSlider),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The change callback raises ValueChanged for every change, whether it comes from dragging,
    /// keys or a binding, and it is the only place that event fires.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(MagnetSlider),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((MagnetSlider) d).ValueChanged?.Invoke(d, EventArgs.Empty)));

    public static readonly DependencyProperty LogarithmicProperty =
        DependencyProperty.Register(nameof(Logarithmic), typeof(bool), typeof(MagnetSlider),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CheckpointsProperty =
        DependencyProperty.Register(nameof(Checkpoints), typeof(DoubleCollection), typeof(MagnetSlider),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// These are layout sizes in device-independent pixels. The thumb is inset by ThumbRadius at
    /// both ends, and labels sit at LabelY, below the ticks.
    /// </summary>
    private const double SnapPixels = 9, ThumbRadius = 8, TrackHeight = 4, TrackY = 10, LabelY = 24;

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool Logarithmic { get => (bool)GetValue(LogarithmicProperty); set => SetValue(LogarithmicProperty, value); }
    public DoubleCollection? Checkpoints { get => (DoubleCollection?)GetValue(CheckpointsProperty); set => SetValue(CheckpointsProperty, value); }
    /// <summary>
    /// Round applies only to free positions from dragging or fine key steps, and checkpoint values
    /// are used exactly as given.
    /// </summary>
    public Func<double, double>? Round { get; set; }
    public Func<double, string>? Format { get; set; }

    public event EventHandler? ValueChanged;
    public event EventHandler? Committed;

    public MagnetSlider()
    {
        Focusable = true;
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;
    }

    /// <summary>
    /// This is the track length between the two extreme thumb centres. Keeping it at least 1 stops
    /// MoveTo dividing by zero or a negative width on a control narrower than the thumb.
    /// </summary>
    private double Usable => Math.Max(1, ActualWidth - ThumbRadius * 2);

    /// <summary>
    /// Maps a value to 0..1 along the track. With range 1..100 and Logarithmic on, 10 gives
    /// log(10)/log(100) = 0.5, while the linear mapping gives 9/99 ≈ 0.09. The log branch needs
    /// Minimum &gt; 0, and an empty or inverted range maps every value to 0.
    /// </summary>
    private double Fraction(double value)
    {
        var lo = Minimum;
        var hi = Maximum;
        if (hi <= lo) return 0;
        value = Math.Clamp(value, lo, hi);
        if (Logarithmic && lo > 0) return Math.Log(value / lo) / Math.Log(hi / lo);
        return (value - lo) / (hi - lo);
    }

    /// <summary>
    /// This is the inverse of Fraction: on the 1..100 log range, 0.5 gives 1·100^0.5 = 10. Pointer
    /// positions past the track ends are clamped first, so the result stays within
    /// Minimum..Maximum.
    /// </summary>
    private double ValueAt(double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        if (Logarithmic && Minimum > 0) return Minimum * Math.Pow(Maximum / Minimum, fraction);
        return Minimum + (Maximum - Minimum) * fraction;
    }

    /// <summary>
    /// On a control 216 wide, Usable is 200, so value 10 on the 1..100 log range sits at 8 +
    /// 0.5·200 = 108.
    /// </summary>
    private double X(double value) => ThumbRadius + Fraction(value) * Usable;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // Capture keeps move and release events arriving after the pointer leaves the control, and
        // IsMouseCaptured is what marks a drag as active in the other two handlers.
        CaptureMouse();
        MoveTo(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) MoveTo(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        ReleaseMouseCapture();
        Committed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void MoveTo(double x)
    {
        var raw = ValueAt((x - ThumbRadius) / Usable);
        var checkpoints = Checkpoints;
        if (checkpoints is { Count: > 0 } && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Distance is measured in pixels rather than value units, so the SnapPixels range is
            // the same width at both ends of a logarithmic scale.
            var nearest = checkpoints.MinBy(p => Math.Abs(X(p) - x));
            // A snapped checkpoint bypasses Round. Outside the snap range, or with Shift held, the
            // raw value is rounded and clamped instead.
            if (Math.Abs(X(nearest) - x) <= SnapPixels) { Value = nearest; return; }
        }
        Value = Math.Clamp(Round?.Invoke(raw) ?? raw, Minimum, Maximum);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keys other than the four arrows are left unhandled, so they keep their normal routing.
        var direction = e.Key switch { Key.Left or Key.Down => -1, Key.Right or Key.Up => 1, _ => 0 };
        if (direction == 0) return;
        var points = Checkpoints?.OrderBy(p => p).ToList() ?? [];
        if (points.Count > 0 && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Moves to the nearest checkpoint strictly beyond the current value, with a 1e-9
            // tolerance so a value already on a checkpoint is not chosen again. Past the last
            // checkpoint it goes to Maximum, and below the first to Minimum.
            Value = direction > 0
                ? points.Where(p => p > Value + 1e-9).DefaultIfEmpty(Maximum).First()
                : points.Where(p => p < Value - 1e-9).DefaultIfEmpty(Minimum).Last();
        }
        else
        {
            // Without checkpoints, or with Shift held, it tries growing steps of 1/200 of the
            // track, up to half of it, until Round yields a different value. If none does, Value
            // is unchanged but Committed still fires.
            var fraction = Fraction(Value);
            for (var step = 1; step <= 100; step++)
            {
                var raw = ValueAt(fraction + direction * step / 200.0);
                raw = Math.Clamp(Round?.Invoke(raw) ?? raw, Minimum, Maximum);
                if (Math.Abs(raw - Value) > 1e-9) { Value = raw; break; }
            }
        }
        Committed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Takes all offered width, or 200 when unconstrained. A height of 40 leaves room for ticks and
    /// labels, and 22 fits only the track and thumb.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width;
        return new Size(width, Checkpoints is { Count: > 0 } ? 40 : 22);
    }

    private static Brush TrackBrush => Palette.Get("Track");
    private static Brush FillBrush => Palette.Text;
    private static Brush TickBrush => Palette.Get("TrackTick");
    private static Brush LabelBrush => Palette.Get("TrackLabel");
    private static Brush LabelOnBrush => Palette.Text;

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize)); // keep the whole control hit-testable

        var left = ThumbRadius; var right = ThumbRadius + Usable; var thumb = X(Value);
        dc.DrawRoundedRectangle(TrackBrush, null, new Rect(left, TrackY - TrackHeight / 2, right - left, TrackHeight), 2, 2);
        dc.DrawRoundedRectangle(FillBrush, null, new Rect(left, TrackY - TrackHeight / 2, Math.Max(0, thumb - left), TrackHeight), 2, 2);

        var checkpoints = Checkpoints;
        if (checkpoints is { Count: > 0 })
        {
            var typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double nextAllowed = double.NegativeInfinity, stop = double.PositiveInfinity;
            var points = checkpoints.OrderBy(p => p).ToList();
            FormattedText Label(double point, bool on) => new(Format?.Invoke(point) ?? point.ToString(), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, TrackY, on ? LabelOnBrush : LabelBrush, dpi);
            if (points.Count > 1)
            {
                var last = Label(points[^1], false);
                // With more than one checkpoint, the left edge of the highest label becomes the
                // right limit for every other label, so no intermediate label can overlap it.
                stop = Math.Clamp(X(points[^1]) - last.Width / 2, 0, Math.Max(0, ActualWidth - last.Width));
            }
            for (var index = 0; index < points.Count; index++)
            {
                var point = points[index];
                var x = X(point);
                var on = Math.Abs(point - Value) < 1e-9;
                dc.DrawRectangle(point <= Value ? FillBrush : TickBrush, null, new Rect(Math.Round(x) - 1, 14, 2, 5));
                var label = Label(point, on);
                var labelX = Math.Clamp(x - label.Width / 2, 0, Math.Max(0, ActualWidth - label.Width));
                // Always draw the highest value; skip intermediates that would collide.
                if (index == points.Count - 1 || (labelX >= nextAllowed + 4 && labelX + label.Width <= stop - 4))
                {
                    dc.DrawText(label, new Point(labelX, LabelY));
                    // Labels are placed left to right, so the right edge of the last drawn label
                    // is the bound that the next one must clear by 4 pixels.
                    nextAllowed = labelX + label.Width;
                }
            }
        }

        dc.DrawEllipse(FillBrush, null, new Point(thumb, TrackY), ThumbRadius - 1, ThumbRadius - 1);
        if (IsKeyboardFocused) dc.DrawEllipse(null, new Pen(TickBrush, 1.5), new Point(thumb, TrackY), ThumbRadius + 1.5, ThumbRadius + 1.5);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) => InvalidateVisual();
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) => InvalidateVisual();
}

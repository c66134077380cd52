/*
 * Draws a hover-aware pill for one platform's link status and animates every change to it. Show
 * stores a status and calls Paint, which asks Look for a wording and three colours for the current
 * status and hover state, fades the shared brushes toward those colours and hands the wording to
 * Say. Say swaps two stacked text blocks, so the old wording slides out while the new one slides
 * in. At the same time it glides the canvas width, which Fit and Wide size to the wider of the
 * resting and hover wordings. Mouse, enable, visibility and theme events re-enter Paint, Fit or
 * Squeeze.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;

using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;
using Shapes = System.Windows.Shapes;

using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Lanlevan.Hub.Platforms;

/// <summary>
/// A pill standing for one platform's connection: the platform's name before anyone has acted,
/// the code or "linking" while a sign-in is pending, the account once linked.
/// What happens on click is the owner's to say; the button only carries the mark, the colour and
/// the wording.
/// </summary>
public sealed class PlatformButton : Button
{
    /// <summary>
    /// These status colours are fixed; the theme-dependent ones are read from the palette further
    /// down.
    /// </summary>
    private static readonly Color Green = Color.FromRgb(63, 185, 80);
    private static readonly Color Yellow = Color.FromRgb(227, 179, 65);
    private static readonly Color Red = Color.FromRgb(224, 82, 82);
    /// <summary>
    /// One duration for every fade, slide and width glide, so colour and wording changes finish
    /// together.
    /// </summary>
    private static readonly TimeSpan Blend = TimeSpan.FromMilliseconds(160);
    private static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    // Each platform's mark as path data, with its brand colour.
    private static readonly Dictionary<string, (string Path, Color Ink)> Marks = new()
    {
        ["twitch"] = ("M4 2 2.5 6v14h5v3h3l3-3h4l5-5V2H4zm16 12-3 3h-5l-3 3v-3H5V4h15v10zM16 7h2v5h-2zm-5 0h2v5h-2z",
            Color.FromRgb(0x91, 0x46, 0xFF)),
        ["youtube"] = ("M23 7.2a3 3 0 0 0-2.1-2.1C19 4.6 12 4.6 12 4.6s-7 0-8.9.5A3 3 0 0 0 1 7.2 31 31 0 0 0 .6 12 31 31 0 0 0 1 16.8a3 3 0 0 0 2.1 2.1c1.9.5 8.9.5 8.9.5s7 0 8.9-.5a3 3 0 0 0 2.1-2.1 31 31 0 0 0 .4-4.8 31 31 0 0 0-.4-4.8zM9.8 15.1l5.8-3.1-5.8-3.1z",
            Color.FromRgb(0xFF, 0x00, 0x33)),
        ["kick"] = ("M3 3h6v5h2V6h2V4h2V3h6v6h-2v2h-2v2h2v2h2v6h-6v-1h-2v-2h-2v-2H9v5H3z",
            Color.FromRgb(0x53, 0xFC, 0x18)),
    };

    /// <summary>
    /// Builds a standalone mark for use outside a button; platform must be a key of Marks, or the
    /// dictionary indexer throws KeyNotFoundException.
    /// </summary>
    public static Shapes.Path Mark(string platform, double size)
    {
        var mark = Marks[platform];
        var ink = new SolidColorBrush(mark.Ink);
        // Frozen because this brush is never animated, unlike the button's own brushes.
        ink.Freeze();

        return new Shapes.Path
        {
            Data = Geometry.Parse(mark.Path),
            Fill = ink, Width = size, Height = size,
            Stretch = Stretch.Uniform,
        };
    }

    /// <summary>Replaces the brand mark with whatever the owner sent — a path, and optionally a
    /// different colour; without one it takes the theme's text colour.</summary>
    public void SetMark(string path, string colour)
    {
        // _mark is null when the constructor was given a picture, so a picture is never replaced
        // by a path.
        if (_mark is null || string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            _mark.Data = Geometry.Parse(path);
            // The colour is resolved once here; an unparsable or non-colour result falls back to
            // the current theme text colour.
            _mark.Fill = new SolidColorBrush(string.IsNullOrWhiteSpace(colour)
                ? White
                : ColorConverter.ConvertFromString(colour) is Color c ? c : White);
        }
        catch (Exception exception) when (exception is FormatException
                                               or InvalidOperationException or NotSupportedException)
        {
            // Geometry.Parse or the colour conversion failed; if only the colour failed, the path
            // set just above is cleared too.
            _mark.Data = null;   // a bad path should read as no mark, not as an error in the button
        }
    }

    // Read live: they follow the theme.
    private static Color Fill => Palette.ColorOf("ButtonFill");
    private static Color FillHover => Palette.ColorOf("ButtonFillHover");
    private static Color RedFill => Palette.ColorOf("DangerFill");
    private static Color Faint => Palette.ColorOf("ButtonText");
    private static Color White => Palette.ColorOf("Text");

    /// <summary>
    /// The face and both text blocks hold these three brushes, and Fade animates their colour in
    /// place, so the brushes are never swapped.
    /// </summary>
    private readonly SolidColorBrush _fill = new(Fill);
    private readonly SolidColorBrush _outline = new(Fill);
    private readonly SolidColorBrush _ink = new(White);
    /// <summary>
    /// _word is the visible wording and _spare the outgoing one; Say swaps the two references on
    /// every change.
    /// </summary>
    private TextBlock _word;
    private TextBlock _spare;
    /// <summary>
    /// A Canvas reports no desired size from its children, so its Width and Height are always set
    /// by hand in Fit and Say.
    /// </summary>
    private readonly Canvas _box;
    private readonly ScaleTransform _press = new();
    private Shapes.Path _mark;
    /// <summary>
    /// Stays null until Show is first called; Paint and Wide treat null as nothing to show yet.
    /// </summary>
    private PlatformStatus _status;

    // Each width glide gets a number; a glide overtaken by a later one does not settle the box
    // when it completes.
    private int _glides;
    /// <summary>
    /// _glides equal to _settled means no width glide is still running.
    /// </summary>
    private int _settled;

    // Kept off screen: measures the width a wording will need in the word's face.
    private readonly TextBlock _ruler = new()
    {
        FontSize = 15, FontWeight = FontWeights.SemiBold, MaxWidth = 220,
    };

    /// <summary>When set, this wording takes over while hovering a linked platform instead of
    /// "Unlink".</summary>
    public string LinkedHover { get; set; }

    /// <summary>
    /// If platform has no entry in Marks and no picture is given, the mark stays empty but still
    /// takes its 22-pixel slot and margin.
    /// </summary>
    public PlatformButton(string platform, ImageSource picture = null)
    {
        Cursor = Cursors.Hand;
        FocusVisualStyle = null;
        Height = 46;
        MinWidth = 200;

        _word = Word();
        _spare = Word();
        _spare.Opacity = 0;
        _box = new Canvas { Children = { _word, _spare }, ClipToBounds = false, VerticalAlignment = VerticalAlignment.Center };

        // A picture, when given, takes the mark's place.
        FrameworkElement first = picture is not null
            ? new Image { Source = picture, Width = 28, Height = 28 }
            : _mark = new Shapes.Path { Width = 22, Height = 22, Stretch = Stretch.Uniform };

        if (picture is null && Marks.TryGetValue(platform, out var mark))
        {
            _mark.Data = Geometry.Parse(mark.Path);
            _mark.Fill = new SolidColorBrush(mark.Ink);
        }

        first.Margin = new Thickness(0, 0, 10, 0);
        first.VerticalAlignment = VerticalAlignment.Center;

        Border face = new()
        {
            CornerRadius = Palette.Corner(8),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(14, 0, 14, 0),
            Background = _fill, BorderBrush = _outline,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _press,
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { first, _box } },
        };

        // A bare ContentPresenter replaces the default Button chrome, so only the face border is
        // drawn.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        Content = face;

        MouseEnter += (_, _) => Paint();
        // Restoring the scale on leave covers a press whose release happens outside the button.
        MouseLeave += (_, _) => { Paint(); Squeeze(1.0, 160); };
        IsEnabledChanged += (_, _) => Paint();
        PreviewMouseLeftButtonDown += (_, _) => Squeeze(0.97, 70);
        PreviewMouseLeftButtonUp += (_, _) => Squeeze(1.0, 160);

        // Measured again on becoming visible: a width taken while hidden may be off.
        Loaded += (_, _) => Fit();
        IsVisibleChanged += (_, _) => { if (IsVisible) Fit(); };

        // Subscribing on load and unsubscribing on unload keeps one Paint handler per load.
        Loaded += (_, _) => Palette.Changed += Paint;
        Unloaded += (_, _) => Palette.Changed -= Paint;
    }

    /// <summary>
    /// Sized to the wider of the resting and the hovered wording, so that hovering does not make
    /// the width jump. The height follows the text line.
    /// </summary>
    private void Fit()
    {
        // A running or held width animation outranks the local value, so it is cleared first or
        // the new Width would not show.
        _box.BeginAnimation(WidthProperty, null);
        _box.Width = Wide();

        _word.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _box.Height = Math.Ceiling(_word.DesiredSize.Height);
    }

    private double Wide()
    {
        // Before any status is known, only the current text is measured.
        if (_status is not { } status)
            return WidthOf(_word);

        var rest = Look(status, false);
        var hover = Look(status, true);
        // For example, a resting account name of 118 and a hover "Unlink" of 64 give a box of 118,
        // so hovering keeps the width.
        return Math.Max(WidthOf(rest.Text), WidthOf(hover.Text));
    }

    private TextBlock Word() => new()
    {
        FontSize = 15, FontWeight = FontWeights.SemiBold,
        Foreground = _ink,
        // Past this width the wording is shortened with an ellipsis rather than wrapped.
        MaxWidth = 220,
        TextTrimming = TextTrimming.CharacterEllipsis,
        RenderTransform = new TranslateTransform(),
    };

    /// <summary>Tells the button the platform's current status and repaints it.</summary>
    public void Show(PlatformStatus status)
    {
        _status = status;
        Paint();
    }

    private void Paint()
    {
        if (_status is not { } status)
            return;

        // Hover counts only while enabled, so a disabled button always shows its resting look.
        var look = Look(status, IsMouseOver && IsEnabled);
        var (text, ink, outline, fill) = look;

        Fade(_fill, fill);
        Fade(_outline, outline);
        Fade(_ink, ink);
        Say(text);
    }

    /// <summary>What the button says now, and the colours under it. Not yet linked it shows the
    /// platform, or a suggested wording, and offers the link; while linking it shows the code and
    /// offers to cancel. Once linked it shows the account and offers the unlink, or the owner's
    /// own hover wording.</summary>
    private (string Text, Color Ink, Color Outline, Color Fill) Look(PlatformStatus s, bool hover)
    {
        // Order matters: Linking is checked before Linked, hover cases before resting ones, and
        // Reconnect is reached only for linked statuses.
        switch (s)
        {
            case { State: PlatformState.Linking } when hover:
                return (Strings.Get("platform.btn.cancel"), Red, Red, RedFill);
            case { State: PlatformState.Linking }:
                // A null Code falls back to the localised linking wording.
                return (s.Code ?? Strings.Get("platform.btn.linking"), Faint, Fill, Fill);

            case { Linked: false } when hover:
                return (Strings.Get("platform.btn.link"), White, Faint, FillHover);

            case { Linked: false } when s.Suggested is { } wording:
                return (wording, Yellow, Yellow, Fill);

            case { Linked: false }:
                return (s.Name, White, Fill, Fill);

            case { Reconnect: true }:
                return (Strings.Get("platform.btn.reconnect"), Yellow, Yellow, hover ? FillHover : Fill);

            // The owner's LinkedHover is shown in place of the red unlink offer, with the green
            // outline kept.
            case { } when hover && LinkedHover is { } linked:
                return (linked, White, Green, FillHover);

            case { } when hover:
                return (Strings.Get("platform.btn.unlink"), Red, Red, RedFill);

            default:
                // A null Account falls back to the platform name.
                return (s.Account ?? s.Name, White, Green, Fill);
        }
    }

    /// <summary>
    /// A new wording slides up into place while the old one leaves above it, and the width glides
    /// to what the new wording needs instead of jumping.
    /// </summary>
    private void Say(string text)
    {
        // Paint calls Say on every hover or theme change, often with unchanged text.
        if (_word.Text == text)
        {
            // Refit only when no glide is still pending and the width is off.
            if (IsLoaded && _glides == _settled && Math.Abs(_box.Width - Wide()) >= 0.5)
                Fit();

            return;
        }

        // The first wording, or any wording set before load, appears without animation; the Loaded
        // handler fits it later.
        if (_word.Text.Length == 0 || !IsLoaded)
        {
            _word.Text = text;
            if (IsLoaded)
                Fit();

            return;
        }

        // NaN means the box was never fitted, so the current word is measured; otherwise
        // ActualWidth is the width shown now, mid-glide included.
        var from = double.IsNaN(_box.Width) ? WidthOf(_word) : _box.ActualWidth;

        (_word, _spare) = (_spare, _word);
        _word.Text = text;

        // _spare leaves upward, _word arrives from beneath.
        Slide(_spare, 0, -8, 1, 0);
        Slide(_word, 8, 0, 0, 1);

        // Wide uses the new status, so the target covers the hover wording as well.
        var to = Wide();
        if (Math.Abs(to - from) < 0.5)
        {
            // Bumping the counter also makes any earlier glide's Completed handler find a
            // different turn and do nothing.
            _settled = ++_glides;
            _box.BeginAnimation(WidthProperty, null);
            _box.Width = to;
            return;
        }

        // For example, a width of 118 going to 64 animates from 118 to 64 over 160 ms, easing out.
        var glide = new DoubleAnimation(from, to, Blend) { EasingFunction = Ease };
        var turn = ++_glides;
        glide.Completed += (_, _) =>
        {
            if (turn != _glides) return;     // overtaken by a later wording; it settles there
            _spare.Text = "";
            // The final width is set before the animation is cleared, so the box does not snap
            // back to an older local width.
            _box.Width = to;
            _box.BeginAnimation(WidthProperty, null);
            _settled = turn;
        };
        _box.BeginAnimation(WidthProperty, glide);
    }

    private double WidthOf(string text)
    {
        // The ruler copies the word's inherited font family, so both measure the same glyphs.
        _ruler.FontFamily = _word.FontFamily;
        _ruler.Text = text;
        return WidthOf(_ruler);
    }

    private static double WidthOf(TextBlock block)
    {
        // Measuring against infinity gives the natural width, which MaxWidth caps at 220; rounding
        // up avoids clipping a fractional pixel.
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(block.DesiredSize.Width);
    }

    private static void Slide(TextBlock block, double fromY, double toY, double fromOpacity, double toOpacity)
    {
        // Offsets are in pixels: Say passes 0 to -8 for the leaving word and 8 to 0 for the
        // arriving one, with opacity crossing from 1 to 0 and back.
        block.BeginAnimation(OpacityProperty, new DoubleAnimation(fromOpacity, toOpacity, Blend) { EasingFunction = Ease });
        ((TranslateTransform)block.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(fromY, toY, Blend) { EasingFunction = Ease });
    }

    private static void Fade(SolidColorBrush brush, Color to) =>
        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(to, Blend) { EasingFunction = Ease });

    private void Squeeze(double to, int ms)
    {
        // One animation drives both axes, scaling about the centre set by RenderTransformOrigin; a
        // press goes to 0.97 in 70 ms and a release back to 1 in 160 ms.
        var glide = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease };
        _press.BeginAnimation(ScaleTransform.ScaleXProperty, glide);
        _press.BeginAnimation(ScaleTransform.ScaleYProperty, glide);
    }
}

/*
 * Builds the immutable value a tag widget paints: its text, a foreground and a background brush,
 * and an optional icon. The three factories choose those brushes (gold with the premium mark,
 * palette grey, or a caller's colour over a faint wash of itself), and every brush or image they
 * create is frozen, so one tag can be shared across threads.
 */
using System.Windows.Media;
using Ui = Lanlevan.Core.Ui;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// One rendered tag — that's it: paint the string, no logic. Which string and what colour is the caller's
/// decision, so adding a kind of tag never touches the widget.
/// </summary>
public sealed record TagView(string Text, Brush Foreground, Brush Background)
{
    /// <summary>
    /// Loaded once, on the first call to Premium. A load failure leaves the icon null, and the
    /// premium tag still shows its text.
    /// </summary>
    private static readonly Lazy<ImageSource?> PremiumMark = new(() =>
    {
        try { var image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/premium-mark.png")); image.Freeze(); return image; }
        catch (Exception) { return null; }
    });

    /// <summary>An optional mark drawn with the text.</summary>
    public ImageSource? Icon { get; init; }

    /// <summary>The premium tag — gold text and a gold wash.</summary>
    public static TagView Premium(string text) => new(text, Ui.Gold.Brush, Frozen(Color.FromArgb(46, 251, 205, 101))) { Icon = PremiumMark.Value };

    private static Brush GreyText => Ui.Palette.TextSecondary;
    private static Brush GreyWash => Ui.Palette.Get("Chip");

    /// <summary>A tag with no colour of its own — language, size, download count.</summary>
    public static TagView Plain(string text) => new(text, GreyText, GreyWash);

    /// <summary>
    /// A tag tinted by <paramref name="hex"/>. Blank or unreadable falls back to a plain grey tag: a colour we can't
    /// parse is no reason to lose the tag.
    /// </summary>
    public static TagView Tinted(string text, string? hex)
    {
        if (hex is not null && Parse(hex) is Color colour)
        {
            // The text takes the colour itself, and the background takes the same red, green and
            // blue at alpha 46, so the wash always matches the text's hue.
            return new(text, Frozen(colour), Frozen(Color.FromArgb(46, colour.R, colour.G, colour.B)));
        }
        return Plain(text);
    }

    private static Color? Parse(string hex)
    {
        // ColorConverter reads named colours as well as hex forms and throws FormatException on
        // anything else, which becomes null here so Tinted falls back to Plain.
        try { return ColorConverter.ConvertFromString(hex) as Color?; }
        catch (FormatException) { return null; }
    }

    private static Brush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}

/*
 * Dragging a widget's address from the Hub onto OBS. OBS makes a browser source of a web address
 * dropped on it and reads its name and size from the address's layer-name, layer-width and
 * layer-height query parameters, so Start adds those and hands the address over as a URL and as
 * text. Pressed and Released remember where the button went down; ShouldStart says when the
 * pointer has moved far enough from there for the press to be a drag rather than a click.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Lanlevan.Hub.Obs;

/// <summary>A drag of a widget onto OBS, started from a button that is also clicked.</summary>
public static class ObsDrag
{
    /// <summary>Where the left button went down, per element, until it comes up or a drag starts.</summary>
    private static readonly Dictionary<UIElement, Point> Down = new();

    /// <summary>The left button went down on <paramref name="element"/>.</summary>
    public static void Pressed(UIElement element, MouseButtonEventArgs e) => Down[element] = e.GetPosition(element);

    /// <summary>The left button came up: no drag from this press.</summary>
    public static void Released(UIElement element) => Down.Remove(element);

    /// <summary>True once, when the pointer has moved beyond the system's drag distance with the button held.</summary>
    public static bool ShouldStart(UIElement element, MouseEventArgs e)
    {
        if (!Down.TryGetValue(element, out var from)) return false;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            Down.Remove(element);
            return false;
        }
        var at = e.GetPosition(element);
        if (Math.Abs(at.X - from.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - from.Y) < SystemParameters.MinimumVerticalDragDistance) return false;
        Down.Remove(element);
        return true;
    }

    /// <summary>Drags <paramref name="url"/> as a browser source named <paramref name="name"/>, <paramref name="width"/> by <paramref name="height"/>.</summary>
    public static void Start(DependencyObject source, string url, string name, int width, int height)
    {
        var address = url + (url.Contains('?') ? "&" : "?")
                      + "layer-name=" + Uri.EscapeDataString(name)
                      + "&layer-width=" + width + "&layer-height=" + height;
        var data = new DataObject();
        // The address as a URL, in the Unicode and the ANSI form, and as plain text.
        data.SetData("UniformResourceLocatorW", new MemoryStream(Encoding.Unicode.GetBytes(address + "\0")));
        data.SetData("UniformResourceLocator", new MemoryStream(Encoding.ASCII.GetBytes(address + "\0")));
        data.SetData(DataFormats.UnicodeText, address);
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Link);
    }
}

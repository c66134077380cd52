/*
 * A click for elements that are not buttons (cards, chips, headers): the left button pressed and
 * let go on the same element. Leaving the element between the two cancels it, as on a button.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanlevan.Hub;

public static class Clicks
{
    /// <summary>
    /// Calls <paramref name="handler"/> with the release's event arguments (ClickCount, Handled,
    /// OriginalSource) when a press on the element is let go over it.
    /// </summary>
    public static void OnClick(UIElement element, MouseButtonEventHandler handler)
    {
        var pressed = false;
        element.MouseLeftButtonDown += (_, _) => pressed = true;
        element.MouseLeave += (_, _) => pressed = false;
        element.MouseLeftButtonUp += (sender, e) =>
        {
            if (!pressed) return;
            pressed = false;
            handler(sender, e);
        };
    }

    /// <summary>Whether <paramref name="source"/> is <paramref name="root"/> or lies inside it.</summary>
    public static bool Within(DependencyObject source, UIElement root)
    {
        for (DependencyObject? at = source; at is not null;
             at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (ReferenceEquals(at, root)) return true;
        return false;
    }
}

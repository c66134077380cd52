/*
 * Lights an element up as the pointer comes near it: its opacity goes from a resting value to a lit
 * one as the pointer moves within a radius of the element's centre, easing there over a short time.
 * Used for small hints such as a search box's magnifier.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Lanlevan.Core;

/// <summary>Pointer-proximity highlight of one element.</summary>
public static class ElementToLight
{
    /// <summary>From now on <paramref name="element"/> rests at <paramref name="rest"/> opacity and reaches
    /// <paramref name="lit"/> with the pointer on its centre, fading linearly out to <paramref name="radius"/>
    /// pixels; each change eases over <paramref name="seconds"/>.</summary>
    public static void Watch(FrameworkElement element, double rest, double lit, double seconds, double radius)
    {
        element.Opacity = rest;
        double shown = rest;
        Window? window = null;

        void OnMove(object sender, MouseEventArgs e)
        {
            if (!element.IsVisible) return;
            var at = e.GetPosition(element);
            double dx = at.X - element.ActualWidth / 2, dy = at.Y - element.ActualHeight / 2;
            double near = Math.Max(0, 1 - Math.Sqrt(dx * dx + dy * dy) / radius);
            double target = rest + (lit - rest) * near;
            if (Math.Abs(target - shown) < 0.02) return;
            shown = target;
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(target, TimeSpan.FromSeconds(seconds)));
        }

        element.Loaded += (_, _) =>
        {
            window = Window.GetWindow(element);
            if (window is not null) window.PreviewMouseMove += OnMove;
        };
        element.Unloaded += (_, _) =>
        {
            if (window is not null) window.PreviewMouseMove -= OnMove;
            window = null;
        };
    }
}

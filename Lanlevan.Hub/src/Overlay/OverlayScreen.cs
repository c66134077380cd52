/*
 * Describes one monitor in desktop coordinates, and Bounds turns its Left, Top, Width and Height
 * into a Rectangle.
 */
using System.Drawing;

namespace Lanlevan.Hub.Overlay;

/// <summary>
/// A monitor: where it starts on the whole desktop, its size, and whether it is the primary one.
/// </summary>
internal sealed record OverlayScreen(string Name, int Left, int Top, int Width, int Height, bool Primary) {
    public Rectangle Bounds => new(Left, Top, Width, Height);

}

/*
 * The overlay places each widget from the fractions kept in the settings onto the monitor they
 * were taken from, or onto the primary one when that monitor is gone, and always wholly on it.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using Lanlevan.Hub.Overlay;

namespace Lanlevan.Tests;

public class OverlayTests
{
    [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "Place")]
    private static extern Rectangle Place(OverlayStage? _, OverlayPlacement item, IReadOnlyList<OverlayScreen> screens);

    private static readonly OverlayScreen[] Screens =
    [
        new("\\\\.\\DISPLAY1", 0, 0, 2560, 1440, true),
        new("\\\\.\\DISPLAY2", 2560, 0, 1920, 1080, false),
    ];

    [Theory]
    [InlineData("\\\\.\\DISPLAY2", 0.5, 0.5, 0.25, 0.25, 3520, 540, 480, 270)]   // on its own monitor
    [InlineData("\\\\.\\DISPLAY2", 0.9, 0.9, 0.25, 0.25, 4000, 810, 480, 270)]   // slid back to sit wholly on it
    [InlineData("\\\\.\\DISPLAY9", 0.5, 0.5, 0.25, 0.25, 1280, 720, 640, 360)]   // monitor gone: the primary
    [InlineData("\\\\.\\DISPLAY1", 0, 0, 0.01, 2, 0, 0, 80, 1440)]              // at least 80×60, at most the screen
    public void Place_TurnsFractionsIntoAWindowOnTheScreen(string monitor, double x, double y, double w, double h,
        int left, int top, int width, int height)
    {
        var item = new OverlayPlacement("id", "name", "http://localhost/", monitor, x, y, w, h, 100, 100);
        Assert.Equal(new Rectangle(left, top, width, height), Place(null, item, Screens));
    }
}

using System.Collections.Generic;

namespace Lanlevan.Hub.Watchers;

/// <summary>One game's window at one moment: when it was taken, the window's size, the image of
/// each watched region by name, and an optional preview.</summary>
public sealed record GameFrame(
    long At,
    int WindowWidth, int WindowHeight,
    IReadOnlyDictionary<string, RegionImage> Regions,
    RegionImage? Preview = null);

/// <summary>A named part of a game's window, given by X, Y, Width and Height, and the size
/// (OutWidth, OutHeight) its image is taken at.</summary>
public sealed record WatchRegion(string Name, double X, double Y, double Width, double Height, int OutWidth, int OutHeight);

/// <summary>One region's pixels with their width and height.</summary>
public sealed record RegionImage(int Width, int Height, byte[] Pixels);

namespace Lanlevan.Hub.Overlay;

// The fractions carry the change; pixels would mean something else on any screen
// but the one the drag happened on.
internal sealed record OverlayMove(string Id, string Monitor, double X, double Y, double Width, double Height);

/*
 * Holds one part's placement as an anchor pair, offsets and scale. Clean turns any incoming
 * placement into a bounded copy, so that SameAs, which compares exactly, sees equal values for
 * places that differ only past the rounding.
 */
namespace Lanlevan.Hub.Widget.Packs;

/// <summary>
/// Where one Part sits and how big it is: the anchor it hugs and how far from it.
/// </summary>
public sealed class PartPlace
{
    public const double MinScale = 0.6;
    public const double MaxScale = 2.0;

    public string H { get; set; } = "l";
    public string V { get; set; } = "t";

    /// <summary>Fraction of width from the anchored edge, -1..1.</summary>
    public double X { get; set; }

    /// <summary>Fraction of height from the anchored edge, -1..1.</summary>
    public double Y { get; set; }

    /// <summary>Scale, MinScale..MaxScale, default 1.</summary>
    public double S { get; set; } = 1.0;

    /// <summary>Null when an anchor is unknown or a number is not finite; otherwise a clamped, rounded copy.</summary>
    public static PartPlace? Clean(PartPlace? place)
    {
        // Finite checks come first because Math.Clamp passes NaN through unchanged; anchors are
        // matched case-sensitively, so "L" is rejected.
        if (place is null ||
            place.H is not ("l" or "c" or "r") ||
            place.V is not ("t" or "c" or "b") ||
            !double.IsFinite(place.X) || !double.IsFinite(place.Y) || !double.IsFinite(place.S))
        {
            return null;
        }

        // Example: X 0.1234567 becomes 0.12346, X 3 becomes 1, S 2.5 becomes 2.
        return new PartPlace
        {
            H = place.H,
            V = place.V,
            X = Math.Round(Math.Clamp(place.X, -1.0, 1.0), 5),
            Y = Math.Round(Math.Clamp(place.Y, -1.0, 1.0), 5),
            S = Math.Round(Math.Clamp(place.S, MinScale, MaxScale), 3),
        };
    }

    public bool SameAs(PartPlace other) => H == other.H && V == other.V &&
                                            X == other.X && Y == other.Y && S == other.S;
}

namespace Lanlevan.Hub.Platforms;

/// <summary>
/// Money a viewer gave, in any shape a platform hands us. <paramref name="Amount"/> is a normalized
/// major-unit value; <paramref name="Currency"/> is a display code (<c>USD</c>, <c>JPY</c>, <c>SAT</c>,
/// <c>BITS</c>); <paramref name="Display"/> is the already-formatted string to show on the chip.
/// </summary>
public sealed record LiveTip(decimal Amount, string Currency, string Display);

namespace Lanlevan.Core.Voting;

/// <summary>
/// One active effect on one viewer, as both docks and the presence
/// icon show it: the standing strip and the momentary popup render
/// from the same list. <paramref name="EffectId"/> names the effect's
/// id (the rest is considered text), <paramref name="LabelKey"/> its
/// catalogue key (the poll's name, or the clock's stock caption).
/// Multiple hits of one effect arrive as separate instances, each with
/// its own timer.
/// </summary>
public sealed record StatusEffect(
    string EffectId,
    string LabelKey,
    // Whole seconds left — the number the chip and the popup show.
    int SecondsRemaining,
    // Fraction of the effect's duration left, for the depletion
    // outline; stacking instances each spend their own.
    double Fraction,
    // Counting from the first, in arrival order — the popup's
    // "#2/2" marker for second and later hits; untouched by
    // expiries, since an instance's identity is the hit, not
    // the order in which expiry events happen to land.
    int Instance,
    // The instance's full remaining time at the moment the event
    // was formed — the denominator of the popup's remaining-time
    // bar, which renders as Fraction × this. One snapshot instant,
    // like Fraction: counted down against the clients' own clocks
    // between events, like every other countdown here.
    double TotalSeconds);

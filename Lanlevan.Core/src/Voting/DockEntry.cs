namespace Lanlevan.Core.Voting;

/// <summary>
/// One row ("strip") of the dock: an effect name — a special-bundle
/// key (effectname_calmed, or one of the four for a
/// neighbourhood rush) or a clock's stock caption (effectname_rapid,
/// effectname_flipped, effectname_jammed), already localized by
/// whoever built the entry — and who its freshest targeting was
/// keyed to.
///
/// <para>
/// <paramref name="Targets"/> is the label left of the row's icon
/// strip: who the freshest article was personally keyed to — the
/// per-target dock's basket, or a scoreboard slot's own poll when
/// one won a poll vote. It is EMPTY for an untargeted clock.
/// </para>
/// </summary>
public sealed record DockEntry(
    // The effect's own dock label (effectname_calmed, …) — a catalogue
    // key, like Source and By. The icon is EffectLibrary's glyph for
    // this effect, looked up from the same key.
    string EffectKey,
    string Targets,
    // Who triggered it, already a considered display string: a poll's
    // ("by poll" — by_poll), a clock's stock caption ("Rapid Fire" —
    // Label), or a plain permission's ("by mods" — by_mods).
    string Source,
    // WHOSE token the strip renders — the original triggerer:
    // name_and_initials/short_display — a nickname leads, the
    // initials follow — for a poll,
    // EMPTY for a plain permission's (Source already reads "by
    // mods", muted — Protest, or the fifth-tier Destroy) and for a
    // clock's catching effect (that one's icon whirls in place).
    string By,
    // The number behind the icon row ("x8") — how many it takes
    // down at once; the icon alone wouldn't say, and one that
    // collapses nothing ("x1", a landed solo hit) isn't shown.
    int Amount,
    // The catch's id — one entry per catch, so the rising edge a
    // catching effect keys on ("this effect just reached its
    // threshold") reads as an Id the overlay newly sees.
    long Id,
    // How the strip's count reads: "ok" for anything that delivers or
    // a real running toll ("x8" / "x3"), "muted" for Protest's tally
    // while the sandstorm still holds ("Wow, soooo mean x1"), and
    // "crossed" for an interrupted count ("x3/8") rendered crossed
    // out and grey — Calm breaking a rush, or a Mars Attacks two-party
    // stomp. The bundle it picks sits beside the shared key on the
    // strip and carries its own icon colour too: the "pink" bundle's
    // hearts for ok, the "pink_grey" bundle's for crossed.
    string Delivery = "ok",
    // When the protest group's escalation window opened (.NET ticks),
    // for the strip's countdown bar: the first catch starts it and
    // every later one extends it, so it always shows the time left
    // on the touch that ticks the denominator next. 0 for anything
    // without a window — calm, solo targeted effects. Compared end
    // minus now across the pair, like every uptime on the overlay.
    long Since = 0,
    // The length of that window in seconds — the overlay renders
    // total minus elapsed from this number rather than assuming it —
    // so the bar's width reads off the pair alone, with no
    // cross-load calibration.
    double Window = 0);

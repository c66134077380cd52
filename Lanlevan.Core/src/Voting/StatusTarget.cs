using System.Collections.Generic;

namespace Lanlevan.Core.Voting;

/// <summary>
/// One scoreboard-occupying viewer with effects — a scoreboard slot
/// (which the clock's headers carry, for the click) or, with Slot 0,
/// a presence-only viewer (presences carry it) — and exactly its
/// active effects, oldest-list order as the overlay sends it. Sweep
/// events cover every visible viewer, not just scoreboard slots, and
/// a listener avatar has a box to show on — the TrackedUser cue
/// picture and colour, no bar and no score, just a mouse guard.
/// Colour and icon version are what the icon renderer needs to show
/// this specific user and rebuild the picture the moment their own
/// art lands.
/// </summary>
public sealed record StatusTarget(
    int Slot,
    string Name,
    string Colour,
    long IconVersion,
    IReadOnlyList<StatusEffect> Effects);

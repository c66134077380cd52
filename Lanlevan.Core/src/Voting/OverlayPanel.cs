/*
 * Immutable positional records forming one snapshot of the overlay panel: DockState is the root,
 * holding required flags, point counts and history, and optionally nesting the other records along
 * with untyped event, chat, moment and dock lists.
 */
using System.Collections.Generic;

namespace Lanlevan.Core.Voting;

public sealed record DockClip(string State, string Text, string Url);

public sealed record DockPlayer(string Name, string Colour, string State);

/// <summary>
/// Only the first six values are required; the rest have defaults, so readers must handle null
/// lists and null sub-records.
/// </summary>
public sealed record DockState(bool Armed, bool Voting, bool Rewards, long PointsTotal,
                               long PointsSession, IReadOnlyList<DockEntry> History,
                               double Scale = 1.0, DockClip? Clip = null, DockRelay? Relay = null,
                               bool Premium = false, DockStream? Stream = null,
                               IReadOnlyList<string>? Slots = null,
                               IReadOnlyList<string>? Sections = null,
                               IReadOnlyList<object>? Events = null,
                               IReadOnlyList<object>? Chat = null,
                               IReadOnlyList<DockPlayer>? Players = null,
                               IReadOnlyList<double>? SectionSizes = null,
                               bool Light = false,
                               DockLook? Look = null,
                               IReadOnlyList<object>? Moments = null,
                               IReadOnlyList<object>? Docks = null)
{
    /// <summary>
    /// Shared starting state with every flag off, zero points, a shared empty array for history,
    /// Scale 1.0 and all optional parts null.
    /// </summary>
    public static DockState Empty { get; } = new(false, false, false, 0, 0, System.Array.Empty<DockEntry>());
}

/// <summary>
/// Generated record equality compares Colors and the lists by their own Equals, not by their
/// contents.
/// </summary>
public sealed record DockLook(
    System.Collections.Generic.IReadOnlyDictionary<string, string> Colors,
    double Round, string Font, string FontUrl, string Background);

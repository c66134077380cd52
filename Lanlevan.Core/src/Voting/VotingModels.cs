/*
 * Immutable records for the streamer dock: DockStream carries the live flag, viewers, Since and
 * warnings, with optional DockBots and DockChat tallies nested inside.
 */
using System.Collections.Generic;

namespace Lanlevan.Core.Voting;

public sealed record DockRelay(string Level, string Text);

public sealed record DockWarning(string Level, string Key, string? Name = null, string? Detail = null);

public sealed record DockStream(
    bool Live, int Viewers, long Since,
    IReadOnlyList<DockWarning> Warnings,
    DockBots? Bots = null,
    DockChat? Chat = null);

public sealed record DockChat(
    int Chatters,
    int PerMinute,
    int InChat,
    int Follows);

/// <summary>
/// Empty and Shared default to zero, so callers may omit them.
/// </summary>
public sealed record DockBots(
    int Count, int New, int Batch, int Follow, int Spam, int InChat,
    int Empty = 0, int Shared = 0);

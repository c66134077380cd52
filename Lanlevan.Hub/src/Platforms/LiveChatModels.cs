using System;
using System.Collections.Generic;

namespace Lanlevan.Hub.Platforms;

/// <summary>
/// A person visiting a platform's live chat — the unified shape every connector hands the Hub, so a
/// `@login` resolver can find the same person whether they came from Twitch, YouTube or Kick. Platform
/// user ids differ (a Twitch numeric id vs a YouTube channel id vs a Kick slug); <see cref="Login"/> is the
/// @-handle and the thing two platforms have in common. Broadcaster / mod / VIP / member flags and
/// <see cref="Badges"/> ride along from the chat metadata.
/// </summary>
public sealed record LiveViewer(
    string Platform,
    string Id,
    string Login,
    string Name,
    string? Color = null,
    string? Avatar = null,
    bool Broadcaster = false,
    bool Mod = false,
    bool Vip = false,
    bool Member = false,
    IReadOnlyList<LiveBadge>? Badges = null)
{
    /// <summary>Stable cross-platform identity, e.g. <c>twitch:123</c> or <c>youtube:UCabc</c>.</summary>
    public string Key => $"{Platform}:{Id}";
}

/// <summary>A platform chat badge the viewer wears (subscriber, verified, moderator, …).</summary>
public sealed record LiveBadge(string Id, string? Url = null, string? Title = null);

/// <summary>
/// One slice of a chat message, already decomposed so the overlay needs no platform knowledge:
/// <c>text</c> is plain text, <c>emote</c> is a custom emote/sticker (has a <see cref="Url"/> image),
/// <c>cheer</c> is a Twitch <c>cheerNNN</c> run, <c>mention</c> is an @handle.
/// <see cref="Id"/> is the per-occurrence emote id.
/// </summary>
public sealed record LivePart(string Type, string Text, string? Url = null, string? Id = null, string? Color = null);

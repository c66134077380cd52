/*
 * Models one received chat message with its raw tags, and uses those tags to tell whether it came
 * from another channel.
 */
using System.Text.Json;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Twitch;

/// <summary>
/// Tags may be null, and FromOtherChannel then returns false rather than throwing.
/// </summary>
public sealed record ChatMessage(
    string UserId,
    string UserName,
    string Text,
    IReadOnlyDictionary<string, string>? Tags = null,
    string Login = "",
    bool Action = false)
{
    /// <summary>
    /// True when the message names a <c>source-room-id</c> tag and that room differs from
    /// its <c>room-id</c> tag, i.e. the message was shared from another channel's chat.
    /// </summary>
    public bool FromOtherChannel =>
        Tags?.GetValueOrDefault("source-room-id") is { Length: > 0 } source
        && Tags.GetValueOrDefault("room-id") is { Length: > 0 } room
        && source != room;
}

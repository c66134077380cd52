using System.Text.Json;

namespace Lanlevan.Hub.Platforms;

/// A notice about the stream itself, not somebody's chat message.
public sealed record LiveNotice(
    string Type,
    string Text,
    int Count = 0,
    int Reward = 0,
    string? Title = null,
    string? Color = null,
    string? Tier = null,
    string? Icon = null,
    string? Recipient = null,
    bool Anonymous = false);

/// The message is an answer to somebody else's.
public sealed record LiveReply(string Id, string Name, string? Login, string Text);

/// A chat message from a live stream.
public sealed record LiveChatMessage(
    string Platform,
    string Id,
    LiveViewer User,
    string Text,
    IReadOnlyList<LivePart> Parts,
    LiveTip? Tip,
    long At,
    bool First = false,
    JsonElement? Raw = null,
    bool Highlighted = false,
    LiveNotice? Notice = null,
    bool Action = false,
    // The message being answered, when there is one.
    LiveReply? Reply = null,
    string? Effect = null,
    string? Animation = null);

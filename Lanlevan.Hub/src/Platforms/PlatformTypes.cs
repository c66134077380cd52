/*
 * Immutable value-compared records passed between platform code, where RemovedChat joins a
 * LiveChatMessage to the LiveChatRemoval that removed it.
 */
namespace Lanlevan.Hub.Platforms;

public sealed record LiveChatRemoval(string Platform, string Type, string MessageId, string UserId, int? Seconds = null);

/// <summary>
/// Holds the message and its removal notice together with the time At, so each removed entry keeps
/// its removal details.
/// </summary>
public sealed record RemovedChat(LiveChatMessage Message, LiveChatRemoval Removal, long At);

/// <summary>
/// Engagement event reported by a platform, with viewer and tip details.
/// </summary>
public sealed record LiveEvent(
    string Platform,
    string Type,
    LiveViewer User,
    LiveTip? Tip = null,
    int Count = 0,
    string? Tier = null,
    string? Message = null,
    long At = 0,
    System.Text.Json.JsonElement? Raw = null);

/// <summary>
/// Account, Live and Detail have no defaults, so every construction must pass them, even as null.
/// </summary>
public sealed record PlatformStatus(
    string Id,
    string Name,
    PlatformState State,
    string? Account,
    bool? Live,
    string? Detail,
    // Reason code and remediation hint for a troublesome connection; both are kept out of JSON output.
    [property: System.Text.Json.Serialization.JsonIgnore] string? Code = null,
    bool Reconnect = false,
    [property: System.Text.Json.Serialization.JsonIgnore] string? Suggested = null)
{
    /// <summary>
    /// True for every State except the enum's default (zero) value.
    /// </summary>
    public bool Linked => State != default;
}

/*
 * What the Hub asks of Twitch when it signs in, and who owns the app. ScopeList is every scope
 * a Helix call, an EventSub subscription or the chat client of the Hub needs; a sign-in that was
 * granted fewer shows as lacking scopes. IsOwner tells the app owner's own redemptions apart,
 * which are refunded and skip cooldowns.
 */
namespace Lanlevan.Hub.Twitch;

public static class TwitchApp
{
    /// <summary>The scopes requested at sign-in, in the order Twitch's consent page lists them.</summary>
    public static IReadOnlyList<string> ScopeList { get; } =
    [
        // Rewards and their redemptions, and the EventSub redemption events.
        "channel:read:redemptions",
        "channel:manage:redemptions",
        // Clips, from the live stream and from the VOD, and stream markers.
        "clips:edit",
        "channel:manage:clips",
        "channel:manage:broadcast",
        // Chat: sending, the chat notification events, the pinned message and the IRC read.
        "user:write:chat",
        "user:read:chat",
        "chat:read",
        "moderator:read:chat_messages",
        // Moderation from the dock and from widgets.
        "moderator:manage:chat_messages",
        "moderator:manage:banned_users",
        "moderator:manage:automod",
        "moderator:read:blocked_terms",
        "channel:manage:vips",
        // Polls, predictions and the audience numbers of the session feed.
        "channel:read:polls",
        "channel:read:predictions",
        "moderator:read:followers",
        "moderator:read:chatters",
        "channel:read:subscriptions",
    ];

    /// <summary>
    /// The app owner's Twitch login, the name the relay's owner commands run under
    /// (HubService.RunRelayOwnerCommandAsync).
    /// </summary>
    private const string Owner = "deforce__";

    /// <summary>Whether <paramref name="login"/> is the app owner's; Twitch logins compare without case.</summary>
    public static bool IsOwner(string? login) =>
        string.Equals(login?.Trim(), Owner, StringComparison.OrdinalIgnoreCase);
}

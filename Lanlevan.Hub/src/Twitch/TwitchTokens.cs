/*
 * The Twitch sign-in as it is kept in twitch.json in the data folder: the access and refresh
 * tokens, when the access token runs out, whose they are and which Twitch app they were issued
 * to. IsLegacy is not stored; the auth service sets it when the tokens belong to another app
 * than the one configured now.
 */
using System.Text.Json.Serialization;

namespace Lanlevan.Hub.Twitch;

public sealed record TwitchTokens
{
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>The signed-in user's login; "" before the first validation.</summary>
    public string Login { get; init; } = "";
    /// <summary>Twitch's id for the signed-in user; "" before the first validation.</summary>
    public string UserId { get; init; } = "";
    /// <summary>The client id of the Twitch app the tokens were issued to.</summary>
    public string ClientId { get; init; } = "";

    /// <summary>Whether there is a sign-in at all, checked or not.</summary>
    [JsonIgnore] public bool HasTokens => AccessToken.Length > 0;

    /// <summary>Issued to another Twitch app than the configured one (an older registration).</summary>
    [JsonIgnore] public bool IsLegacy { get; init; }
}

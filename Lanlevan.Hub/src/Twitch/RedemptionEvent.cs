/*
 * One channel-point redemption as EventSub delivers it, and the two ways the Hub settles one.
 * From reads the event object of a channel.channel_points_custom_reward_redemption.add
 * notification; missing fields read as empty text and a zero cost.
 */
using System.Text.Json;

namespace Lanlevan.Hub.Twitch;

/// <summary>How a redemption is settled on Twitch: kept, or cancelled so the points go back.</summary>
public enum RedemptionStatus
{
    Fulfilled,
    /// <summary>Twitch calls it CANCELED; it returns the viewer's points.</summary>
    Cancelled,
}

/// <summary>A viewer's redemption of one of the channel's custom rewards.</summary>
public sealed record RedemptionEvent(
    string Id,
    string BroadcasterUserId,
    string UserName,
    string UserLogin,
    string UserInput,
    RedemptionEvent.RewardInfo Reward)
{
    /// <summary>The reward as it stood when it was redeemed.</summary>
    public sealed record RewardInfo(string Id, string Title, int Cost);

    /// <summary>Reads the <c>event</c> object of a redemption notification.</summary>
    public static RedemptionEvent From(JsonElement e)
    {
        var reward = e.TryGetProperty("reward", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
        return new RedemptionEvent(
            Text(e, "id"), Text(e, "broadcaster_user_id"), Text(e, "user_name"), Text(e, "user_login"),
            Text(e, "user_input"),
            new RewardInfo(Text(reward, "id"), Text(reward, "title"),
                reward.ValueKind == JsonValueKind.Object && reward.TryGetProperty("cost", out var c)
                && c.TryGetInt32(out var cost) ? cost : 0));
    }

    private static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}

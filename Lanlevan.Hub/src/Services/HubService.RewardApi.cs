// The widget- and plugin-facing side of channel point rewards: the API calls
// widgets and plugins make, and `SaveWidgetRewardAsync`.
//
// Every change checks `CanChange` before any request goes out to Twitch, so a
// widget or a plugin can never alter a reward that is not a widget's own.
using System.Windows;
using System.Text.Json;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService
{
    /// <summary>
    /// Changes one setting of the reward a widget setting names, from the dock.
    /// <paramref name="value"/> is the JSON value sent.
    /// </summary>
    public async Task SetRewardFieldAsync(string widgetId, string? profile,
        string settingKey, string field, JsonElement value)
    {
        // The reward id comes from the widget's own setting for the given profile. A missing pack,
        // a missing key or a value that is not a JSON string all give null, and the call then ends
        // quietly on the next line.
        var rewardId = Packs.Find(widgetId) is { } pack
                       && Packs.SettingsFor(pack, profile).TryGetValue(settingKey, out var v)
                       && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
        if (string.IsNullOrEmpty(rewardId)) return;
        try
        {
            // The cached list is tried first, and the channel's rewards are only fetched when
            // there is no cache or the id is not in it. A reward that is not found, or not marked
            // Editable, is left alone without an error.
            var shown = CachedRewards?.FirstOrDefault(r => r.Id == rewardId)
                        ?? (await ChannelRewardsAsync()).FirstOrDefault(r => r.Id == rewardId);
            if (shown is null || !shown.Editable) return;
            // Only the one named changes; every other setting is saved as it stands.
            var draft = RewardDraft.Of(shown);
            // Values are kept in range before saving. A cost of 0 or -5 becomes 1. A cooldown of
            // -10 becomes 0, and one above MaxRewardCooldown is cut down to it. Negative limits
            // become 0. "enabled" is true only for a JSON true, so the string "true" turns the
            // reward off. An unknown field leaves the draft as it was, but it is still saved.
            draft = field switch
            {
                "enabled" => draft with { Enabled = value.ValueKind == JsonValueKind.True },
                "cost" => draft with { Cost = Math.Max(1, Int(value)) },
                "cooldown" => draft with { Cooldown = Math.Clamp(Int(value), 0, MaxRewardCooldown) },
                "maxPerStream" => draft with { MaxPerStream = Math.Max(0, Int(value)) },
                "maxPerUser" => draft with { MaxPerUser = Math.Max(0, Int(value)) },
                _ => draft
            };
            // Going through SaveWidgetRewardAsync means the draft check, the ownership check and
            // the cache update all apply to dock changes too. Anything it throws is only logged
            // here.
            await SaveWidgetRewardAsync(widgetId, rewardId, draft, CancellationToken.None);
        }
        catch (Exception e) { Log.Warn("Could not change the reward from the dock: " + e.Message); }
        finally
        {
            // Refreshed either way, so a save Twitch refused does not leave the
            // dock showing a change that never happened.
            Widget.Refresh();
        }
    }

    /// <summary>
    /// Saves a reward that belongs to a widget: a fresh one when
    /// <paramref name="rewardId"/> is null, the one named otherwise. A reward
    /// it may not change is refused.
    /// </summary>
    public async Task<ChannelReward> SaveWidgetRewardAsync(string widgetId, string? rewardId, RewardDraft draft,
        CancellationToken ct)
    {
        // Read once, so every check and the request itself use the same broadcaster id.
        var broadcaster = BroadcasterId;
        if (string.IsNullOrEmpty(broadcaster)) throw new InvalidOperationException("not-connected");
        // The checks run in this order so that nothing reaches Twitch for a hub that is not
        // connected, an invalid draft, or a reward this side may not change. A null rewardId means
        // a new reward, so it skips the ownership check.
        if (draft.Problem() is { } problem) throw new ArgumentException(problem);
        if (rewardId is not null && !CanChange(rewardId)) throw new ArgumentException("not-widget-reward");

        var (reward, error) = await _helix.SaveCustomRewardAsync(broadcaster, rewardId, draft.Body(), ct);
        // A null reward means Twitch refused. Its error code becomes a message key the caller can
        // show. Any other code is passed on as it stands, and no code at all gives the generic
        // failure key.
        if (reward is null)
            throw new ArgumentException(error switch
            {
                "CREATE_CUSTOM_REWARD_DUPLICATE_REWARD" or "UPDATE_CUSTOM_REWARD_DUPLICATE_REWARD" => "reward.err.duplicate",
                "CREATE_CUSTOM_REWARD_TOO_MANY_REWARDS" => "reward.err.tooMany",
                "Forbidden" => "reward.err.forbidden",
                { } e => e,
                null => "reward.err.failed"
            });
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // On an update, the reward keeps the owner already recorded for it, so changing a
            // reward never moves it to the calling widget. A new reward, or one not yet in the
            // map, belongs to widgetId.
            Config.WidgetPacks.Rewards[reward.Id] = rewardId is not null
                && Config.WidgetPacks.Rewards.TryGetValue(rewardId, out var owner)
                ? owner
                : widgetId;
            SaveConfigSoon();
        });
        Log.Info(rewardId is null
            ? $"Made the reward \"{reward.Title}\" ({reward.Cost} pts) for the widget \"{Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId}\"."
            : $"Changed the widget reward \"{reward.Title}\".");
        Widget.Refresh();
        // Kept by the cache the dock and the API read, so they show the change
        // without waiting for the list Twitch keeps to be asked again.
        var saved = View(reward, manageable: true);
        if (CachedRewards is { } shown)
        {
            // An id already in the cache is replaced where it stands. A new reward goes first in
            // the list. With no cache at all, nothing is built here.
            CachedRewards = shown.Any(r => r.Id == saved.Id)
                ? shown.Select(r => r.Id == saved.Id ? saved : r).ToList()
                : [saved, ..shown];
            CachedRewardsAt = default;
        }
        // The caller gets the same editable view the cache now holds.
        return saved;
    }

    /// <summary>Deletes one of a widget's rewards; a reward it may not change
    /// is refused.</summary>
    public async Task DeleteWidgetRewardAsync(string rewardId, CancellationToken ct)
    {
        var broadcaster = BroadcasterId;
        if (string.IsNullOrEmpty(broadcaster)) throw new InvalidOperationException("not-connected");
        // Same order as saving: connection first, then ownership, and only then the request.
        if (!CanChange(rewardId)) throw new ArgumentException("not-widget-reward");
        if (!await _helix.DeleteCustomRewardAsync(broadcaster, rewardId, ct))
            throw new ArgumentException("reward.err.failed");
        // The owner entry is removed only after Twitch confirms the delete, so a failed delete
        // keeps the widget's claim on the reward.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Config.WidgetPacks.Rewards.Remove(rewardId);
            SaveConfigSoon();
        });
        if (CachedRewards is { } shown)
        {
            // A cached list that never held the reward comes out with the same contents.
            CachedRewards = shown.Where(r => r.Id != rewardId).ToList();
            CachedRewardsAt = default;
        }
        Log.Info("Deleted a widget reward.");
    }

    /// <summary>The API calls about a reward that a plugin or a widget makes.</summary>
    private async Task<object?> RewardCallAsync(string widgetId, string name, JsonElement args)
    {
        // widgetId is used only by "rewards.create", as the new reward's owner, and by
        // "rewards.update", as the owner when none is recorded. The other calls act on the ids
        // passed in args.
        switch (name)
        {
            case "rewards.list":
                return await ChannelRewardsAsync();
            case "rewards.create":
                // A new reward starts from the blank draft with the call's arguments laid over it.
                return await SaveWidgetRewardAsync(widgetId, null,
                    RewardDraft.From(args, RewardDraft.Blank), CancellationToken.None);
            case "rewards.update":
            {
                var rewardId = Text(args, "id") ?? throw new ArgumentException("Which reward? Pass { id }.");
                if (!Config.WidgetPacks.Rewards.ContainsKey(rewardId)) throw new ArgumentException("not-widget-reward");
                // The reward must be in the ownership map before it is fetched. The draft then
                // starts from its current settings, with the call's arguments laid over them.
                var shown = (await ChannelRewardsAsync())
                    .FirstOrDefault(r => r.Id == rewardId) ?? throw new ArgumentException("no-such-reward");
                return await SaveWidgetRewardAsync(widgetId, rewardId,
                    RewardDraft.From(args, RewardDraft.Of(shown)), CancellationToken.None);
            }
            case "rewards.delete":
            {
                var rewardId = Text(args, "id") ?? throw new ArgumentException("Which reward? Pass { id }.");
                if (!Config.WidgetPacks.Rewards.ContainsKey(rewardId)) throw new ArgumentException("not-widget-reward");
                await DeleteWidgetRewardAsync(rewardId, CancellationToken.None);
                return new { deleted = true };
            }
            case "rewards.settle":
            {
                var rewardId = Text(args, "reward") ?? throw new ArgumentException("Pass { reward, redemption, refund }.");
                var redemptionId = Text(args, "redemption") ?? throw new ArgumentException("Pass { reward, redemption, refund }.");
                if (!Config.WidgetPacks.Rewards.ContainsKey(rewardId)) throw new ArgumentException("not-widget-reward");
                // Only a JSON true refunds. The redemption is then marked Cancelled, while any
                // other value or a missing field marks it Fulfilled.
                var refund = args.TryGetProperty("refund", out var r) && r.ValueKind == JsonValueKind.True;
                return new { settled = await _helix.UpdateRedemptionStatusAsync(BroadcasterId, rewardId,
                    redemptionId, refund ? RedemptionStatus.Cancelled : RedemptionStatus.Fulfilled) };
            }
            default:
                // An unknown call name is refused, and the name is echoed in the message.
                throw new ArgumentException("There is no call \"" + name + "\".");
        }
    }
}

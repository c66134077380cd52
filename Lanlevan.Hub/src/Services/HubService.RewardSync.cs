/*
 * Wires channel-point redemptions to effects and keeps the channel's custom rewards in line with
 * the effect catalogue. Once an EventSub session is ready, it subscribes to redemptions and widget
 * events, rescans and syncs rewards, and then reads rewards for the dock. Each redemption goes to
 * a widget pack, to the input-targeted handler, or through the activation pipeline, and a delivery
 * receipt decides whether points are added or refunded. Reward sync deletes excluded, orphaned or
 * surplus own rewards, creates missing ones within the fifty-reward cap, patches only the fields
 * that differ, and records each reward in the plan. Shared state keeps these parts apart:
 * _twitchLive gates syncing, _rewardSync serialises it, _syncDelay debounces requests, and
 * _rescanning with _lastRewardScan throttles rescans.
 */
using System.Net.Sockets;

using Microsoft.Win32;
using Vortice.DXGI;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using System.Windows.Threading;

using Lanlevan.Core.Effects;

using Lanlevan.Core.Localization;


using Lanlevan.Hub;
using Lanlevan.Hub.Activation;

using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Rewards;
using Lanlevan.Hub.Twitch;

using Lanlevan.Core.Voting;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Overlay;
using Path = System.IO.Path;


namespace Lanlevan.Hub.Services;

/// <summary>
/// The running app: the activation pipeline, the roster, Twitch and the widget.
/// </summary>
public sealed partial class HubService : IAsyncDisposable
{
    // Subscribe to each on its own, so Twitch cannot refuse
    // the whole batch because one of them is not one this account grants.
    private async Task SubscribeForWidgetsAsync(string sessionId, CancellationToken ct)
    {
        // Collects the types whose subscription threw, so one warning names them all once the loop
        // finishes.
        var failed = new List<string>();
        foreach (var (type, version, cost) in WidgetSubscriptions)
        {
            // The third tuple item picks the condition's shape. For "moderator" the broadcaster is
            // sent as both broadcaster and moderator, for "to" only to_broadcaster_user_id is
            // sent, for "User" the broadcaster is also the reading user, and any other value gets a
            // plain broadcaster_user_id.
            object condition = cost switch
            {
                "moderator" => new { broadcaster_user_id = BroadcasterId, moderator_user_id = BroadcasterId },
                "to"        => new { to_broadcaster_user_id = BroadcasterId },
                "User"      => new { broadcaster_user_id = BroadcasterId, user_id = BroadcasterId },
                _           => new { broadcaster_user_id = BroadcasterId },
            };

            // Cancellation is rethrown so a stop aborts the loop. Any other failure only records
            // the type, and the next subscription is still attempted.
            try
            {
                await _helix.CreateEventSubSubscriptionAsync(type, version, condition, sessionId, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                failed.Add(type);
            }
        }

        // The warning is logged only when at least one subscription was refused.
        if (failed.Count > 0)
            Log.Warn($"Widgets will not hear about {string.Join(", ", failed)}: Twitch refused " +
                     $"them. Sign out and connect again to grant " +
                     $"what they need.");
    }

    /// <summary>
    /// Whatever needs Helix is switched on here, once the account is known.
    /// </summary>
    private async Task OnSessionReadyAsync(string sessionId, CancellationToken ct)
    {
        // Unlike the widget subscriptions, this call has no try. If it fails, the exception
        // reaches the caller and nothing below runs.
        await _helix.CreateEventSubSubscriptionAsync(
            "channel.channel_points_custom_reward_redemption.add", "1",
            new { broadcaster_user_id = BroadcasterId }, sessionId, ct);

        Log.Info($"Listening for channel point redemptions on {BroadcasterLogin}.");

        await SubscribeForWidgetsAsync(sessionId, ct);
        RefreshBlockedTermsAsync(TimeSpan.Zero);
        // Rescanning is throttled, so if a scan ran within the last thirty seconds this returns
        // without reading Twitch.
        await RescanRewardsAsync("connected", ct);

        // Rewards first, then the dock: the dock asks Twitch which
        // rewards the channel has.
        _twitchLive = true;
        // This runs only after _twitchLive is set, because SyncRewardsAsync returns at once while
        // that flag is false.
        await SyncRewardsAsync(ct);

        // The dock is only read when some dock entry contains '#'. A failure here is logged rather
        // than thrown, while cancellation still passes through.
        if (Config.WidgetPacks.Dock.Any(e => e.Contains('#')))
        {
            try
            {
                await ChannelRewardsAsync(ct);
                Widget.Refresh();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn($"Could not read the rewards for the dock: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The channel's rewards, re-read from Twitch rather than trusted from memory.
    /// Throttled, and at most one at a time - a burst of sessions opening is one
    /// refresh, not twelve.
    /// </summary>
    private async Task RescanRewardsAsync(string why, CancellationToken ct)
    {
        // Example: a scan started twenty seconds ago makes this call return, and one started
        // thirty-one seconds ago lets it through.
        if (DateTimeOffset.UtcNow - _lastRewardScan < TimeSpan.FromSeconds(30))
            return;
        // Exchange writes 1 and returns the old value, and a 1 means another rescan holds the
        // flag. This call then leaves without clearing it.
        if (Interlocked.Exchange(ref _rescanning, 1) == 1)
            return;

        try
        {
            // The timestamp is taken before scanning, so a failed scan still opens a new
            // thirty-second window.
            _lastRewardScan = DateTimeOffset.UtcNow;
            await ScanRewardsAsync(ct);
            Log.Info($"   ↳ reward list refreshed ({why}).");
        }
        catch (Exception ex)
        {
            // Every exception is logged here and not rethrown, cancellation included.
            Log.Warn($"Could not refresh the reward list: {ex.Message}");
        }
        finally
        {
            // The flag is cleared in finally so a failed scan cannot block every later rescan.
            Interlocked.Exchange(ref _rescanning, 0);
        }
    }

    /// <summary>
    /// Whether this system can stand behind an effect's name.
    /// </summary>

    private bool Resolves(string id) =>
        EffectCatalog.Resolves(id, Config.DisabledEffectIds, Config.AllowInputInjection);
    /// <summary>
    /// Routing order matters here. Widget rewards come first, then input-targeted plan entries,
    /// then unknown rewards, then mapped effects. Anything that fires nothing falls through to the
    /// refund checks at the end.
    /// </summary>
    private void OnRedemptionReceived(RedemptionEvent redemption)
    {
        Log.Event($"{redemption.UserName} redeemed \"{redemption.Reward.Title}\" ({redemption.Reward.Cost} pts)");

        // One of the widgets' rewards.
        if (Config.WidgetPacks.Rewards.TryGetValue(redemption.Reward.Id, out var widgetPack))
        {
            // Widget rewards stop here: no plan lookup, no firing and no refund.
            Log.Info($"   ↳ for the widget \"{Packs.Find(widgetPack)?.Manifest.Name.Current ?? widgetPack}\".");
            return;
        }

        var entry = Plan.FindByRewardId(redemption.Reward.Id);

        // A reward the user took into the plan, whose effect wants a name.
        if (entry is { TargetFromInput: true })
        {
            // This is started without awaiting, and the return keeps the refund logic below from
            // also applying to it.
            HandleLanlevanRedemptionAsync(redemption, entry);
            return;
        }

        // The retry runs in the background while this method goes on to the refund checks with
        // entry still null. There, Manageable is not true, so no refund is made.
        if (entry == null)
        {
            Log.Warn($"   ↳ reward not in the plan yet - refreshing the list.");
            // Asked again of Twitch - a reward lanlevan made this session may be
            // in the plan now without their dashboard knowing.

            _ = RetryAfterRescanAsync(redemption);
        }
        else if (!Resolves(entry.EffectId))
            Log.Warn($"   ↳ no punishment mapped to this reward yet.");
        else if (!entry.Enabled)
            Log.Info($"   ↳ mapping is switched off.");
        else
        {
            // Kept, so the points follow what actually happened rather than what
            // was expected of it.
            var receipt = new DeliveryReceipt();
            // A non-empty result means the pipeline started something, and settlement then decides
            // the points. An empty result falls through to the refund path, as if the reward were
            // unmapped.
            if (Pipeline.FireMapping(entry.EffectId, entry.Target,
                    ActivationSource.ChannelPoints, redemption.UserName, redemption.Reward.Cost,
                    receipt).Count > 0)
            {
                _ = SettleMappedRedemptionAsync(redemption, entry, receipt);
                return;
            }
        }

        // A refund is attempted only when refunds are on for this effect or everywhere, or when
        // the redeemer is the owner. With a null entry, RefundsAlways is true only under
        // RefundEverything.
        if (!RefundsAlways(entry?.EffectId) && !TwitchApp.IsOwner(redemption.UserLogin))
            return;

        // Only entries marked Manageable, which the sync sets for rewards this app owns, can be
        // refunded. A null entry fails this check too.
        if (entry?.Manageable != true)
        {
            // _refundWarned limits the warning to once for the life of this instance.
            if (!_refundWarned)
            {
                _refundWarned = true;
                Log.Warn("Refunds are switched on, but Twitch only allows them for rewards this app " +
                         "created - and rewards you make in the dashboard are not among them. " +
                         "Nothing will be refunded.");
            }
            return;
        }

        // Fire-and-forget is possible here because RefundAsync catches and logs its own errors.
        _ = RefundAsync(redemption);
    }

    /// <summary>
    /// A reward nothing was mapped to. Asked again of Twitch first - one lanlevan
    /// made this session may be in the plan now without anyone having been told.
    /// </summary>
    private async Task RetryAfterRescanAsync(RedemptionEvent redemption)
    {
        // The rescan may return at once if it is throttled or already running, and then the lookup
        // below uses the plan as it stands.
        await RescanRewardsAsync("unrecognised reward", CancellationToken.None);

        var entry = Plan.FindByRewardId(redemption.Reward.Id);
        // A reward that is still unknown is dropped silently, with no refund.
        if (entry == null)
            return;
        if (!Resolves(entry.EffectId) || !entry.Enabled)
            Log.Info($"   ↳ \"{redemption.Reward.Title}\" is known now, but nothing is mapped to it yet.");
        else
        {
            var receipt = new DeliveryReceipt();
            // This fires the same way as the main path, but when nothing fires no refund is
            // attempted here.
            if (Pipeline.FireMapping(entry.EffectId, entry.Target, ActivationSource.ChannelPoints,
                    redemption.UserName, redemption.Reward.Cost, receipt).Count > 0)
                await SettleMappedRedemptionAsync(redemption, entry, receipt);

            return;
        }
    }

    /// <summary>
    /// How the receipt's deliveries read, after a tick has let anything
    /// that was about to cancel do so - see <see cref="DeliveryReceipt.SealAsync"/>.
    /// </summary>
    private static async Task<bool> ReachedAnyoneAsync(DeliveryReceipt receipt)
    {
        // Awaiting an empty callback at Background priority lets higher-priority dispatcher work
        // already queued run first. It needs Application.Current to be set.
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        return await receipt.SealAsync();
    }

    /// <summary>
    /// What a mapped punishment's reward owes back once the delivery is
    /// known, and what it is owed for one that never came to anything.
    /// </summary>
    private async Task SettleMappedRedemptionAsync(RedemptionEvent redemption, RewardPlanEntry entry,
        DeliveryReceipt receipt)
    {
        // reached is false when the delivery never came to anything.
        var reached = await ReachedAnyoneAsync(receipt);
        var owner = TwitchApp.IsOwner(redemption.UserLogin);

        // A press that changed nothing is not something to pay for - whatever
        // that thing's settings, or whether someone turned refunds on for it.
        if (reached && !owner)
            AddPoints(redemption.Reward.Cost);

        // Example: a non-owner reached with refunds off gains points and stops here. The owner, or
        // an effect with refunds on, goes on to a refund even after reaching someone.
        if (reached && !RefundsAlways(entry.EffectId) && !owner)
            return;

        // Twitch refunds only rewards this app owns. An unmanageable reward that was reached ends
        // quietly, and the warning is only for one that never arrived.
        if (!entry.Manageable)
        {
            if (!reached)
                Log.Warn($"   ↳ it never arrived, but Twitch only lets this app refund rewards it " +
                         $"created - {redemption.UserName}'s {redemption.Reward.Cost} pts were not returned.");
            return;
        }

        // Only manageable rewards that were not reached, were redeemed by the owner, or have
        // refunds on get here.
        await RefundAsync(redemption);
    }

    /// <summary>
    /// Whether this punishment's points come back for any reason: the user
    /// turned refunds on everywhere, or turned them on for this one.
    /// </summary>
    private bool RefundsAlways(string? effectId) =>
        Config.RefundEverything
        || effectId is not null && Config.RefundedRewards.Contains(effectId);
    private async Task RefundAsync(RedemptionEvent redemption)
    {
        try
        {
            // Setting the redemption to Cancelled is what returns the points. The success line is
            // logged only when the call returns true.
            if (await _helix.UpdateRedemptionStatusAsync(
                    redemption.BroadcasterUserId, redemption.Reward.Id, redemption.Id,
                    RedemptionStatus.Cancelled, CancellationToken.None))
                Log.Info($"   ↳ refunded {redemption.Reward.Cost} pts to {redemption.UserName}.");
        }
        catch (Exception ex)
        {
            Log.Error("Refund failed", ex);
        }
    }

    /// <summary>
    /// Asks for a sync two seconds from now; a newer request replaces an older one.
    /// </summary>
    private void RequestRewardSync()
    {
        // Nothing is queued before the session is live or when reward mode is DoNothing.
        if (!_twitchLive || Config.RewardMode == RewardAutoMode.DoNothing)
            return;
        // Cancelling the previous delay makes its continuation see IsCanceled and skip its sync.
        // Example: three requests inside two seconds give one sync two seconds after the last.
        _syncDelay?.Cancel();
        var delay = _syncDelay = new CancellationTokenSource();
        // The continuation runs on the thread pool, and the sync it starts is not awaited.
        _ = Task.Delay(TimeSpan.FromSeconds(2), delay.Token).ContinueWith(
            t =>
        {   
            if (!t.IsCanceled) _ = SyncRewardsAsync(CancellationToken.None); }, TaskScheduler.Default);
    }

    /// <summary>
    /// Brings the channel's rewards in line with the wanted effects. AutoManage also deletes and
    /// enables or disables rewards, while other modes only create and update them. The semaphore
    /// keeps this to one run at a time.
    /// </summary>
    public async Task SyncRewardsAsync(CancellationToken ct)
    {
        if (Config.RewardMode == RewardAutoMode.DoNothing || !_twitchLive)
            return;
        var broadcasterId = BroadcasterId;
        if (string.IsNullOrEmpty(broadcasterId))
            return;

        // Never two syncs at once - snapshot, created IDs and plan writes below
        // all assume they are alone. A burst of redeems on a fresh channel
        // otherwise turns one sync into fifty create calls.
        if (!await _rewardSync.WaitAsync(0, ct))
        {
            // One already running against a possibly-outdated snapshot: ask for
            // another pass once it finishes, rather than dropping the edits.
            RequestRewardSync();
            // A busy sync leads to a new delayed request rather than silently dropping this one.
            return;
        }

        try
        {
            // all holds every reward on the channel and is what the fifty cap counts. own holds
            // only those this app can manage, keyed by id with ordinal comparison.
            var all = (await _helix.GetAllCustomRewardsAsync(broadcasterId, ct)).ToList();   // the reward cap, across everything
            var own = (await _helix.GetOwnCustomRewardsAsync(broadcasterId, ct))
                      .ToDictionary(r => r.Id, StringComparer.Ordinal);

            var manage   = Config.RewardMode == RewardAutoMode.AutoManage;
            // When the channel-points trigger is off, every reward counts as disabled, and in
            // AutoManage it is created or set that way.
            var firing   = IsTriggerOn(ActivationSource.ChannelPoints);
            var prompt   = RewardPrompt();
            var created  = 0;

            // The deletion steps run only in AutoManage.
            if (manage)
            {
                // 1. The exclusion list has priority over everything else:
                //    anything lanlevan made that is there gets deleted.
                var excluded = EffectCatalog.All
                    .Where(effect => Config.ExcludedFromRewards.Contains(effect.Id))
                    .Select(effect => FindReward(effect, own))
                    .OfType<HelixClient.CustomReward>()
                    .ToList();
                // DeleteRewardsAsync also removes from all, own and the plan, so the room counted
                // later already reflects these deletions.
                var removed = await DeleteRewardsAsync(broadcasterId, excluded, all, own, ct);
                if (removed > 0) Log.Info($"Deleted {removed} reward(s) for effects excluded from rewards.");

                // 2. Rewards whose effect no longer exists.
                var orphans = Plan.Entries
                    .Where(e => e.TargetFromInput && e.RewardId != null && own.ContainsKey(e.RewardId)
                                && !EffectCatalog.IsSelector(e.EffectId) && !EffectCatalog.Exists(e.EffectId))
                    .Select(e => own[e.RewardId!])
                    .ToList();
                // Selectors are spared, so only entries whose effect id neither exists nor is a
                // selector are deleted.
                removed = await DeleteRewardsAsync(broadcasterId, orphans, all, own, ct);
                if (removed > 0) Log.Info($"Deleted {removed} reward(s) for effects that no longer exist.");
            }

            // 3. Make sure every wanted effect has - and keeps - its reward.
            //    Settings are written only where they differ from Twitch's.
            var missing = EffectCatalog.All
                .Where(effect => Wanted(effect) && FindReward(effect, own) == null)
                .ToList();

            // Own rewards no effect is tied to are what gets deleted to make room -
            // widget rewards excepted.
            if (manage && missing.Count > 50 - all.Count)
            {
                // These are the ids still matched to some catalogue effect. Every other own reward
                // that is not a widget reward is surplus.
                var kept = EffectCatalog.All.Select(effect => FindReward(effect, own)?.Id).OfType<string>().ToHashSet(StringComparer.Ordinal);
                var redundant = own.Values.Where(reward => !kept.Contains(reward.Id)
                                                           && !Config.WidgetPacks.Rewards.ContainsKey(reward.Id))
                    .ToList();
                // Deleting the surplus frees room before missing is compared with the cap again
                // below.
                var deleted = await DeleteRewardsAsync(broadcasterId, redundant, all, own, ct);
                if (deleted > 0)
                    Log.Info($"No room for new rewards: deleted {deleted} old lanlevan reward(s) to make some.");
            }

            // Twitch allows fifty per channel.
            var room = 50 - all.Count;
            // Creation is all or nothing. Example: with 46 rewards and 5 missing, room is 4, so
            // none are created, though existing ones are still updated. room can be negative,
            // which is why the message clamps it.
            var createMissing = missing.Count <= room;
            if (!createMissing)
                Log.Warn($"Twitch allows 50 rewards per channel. lanlevan needs {missing.Count} more, " +
                         $"and there is room for {Math.Max(0, room)} - so none were added. " +
                         $"Delete {missing.Count - Math.Max(0, room)} reward(s) in the Twitch dashboard, or exclude effects from rewards.");

            // Every effect is visited, wanted or not, so existing rewards keep their settings and
            // plan ties even when they are not wanted.
            foreach (var effect in EffectCatalog.All)
            {
                var wanted   = Wanted(effect);
                // A zero cost makes creation fall back to SuggestedCost and leaves an existing
                // reward's cost as it is.
                var cost     = Config.EffectCosts.GetValueOrDefault(effect.Id);          // 0 = none set
                var cooldown = TwitchCooldownFor(effect);
                var colour   = EffectCatalog.RewardColour(EffectCatalog.GroupOf(effect));

                // The plan entry tied to this effect's lanlevan-owned reward, if any.
                var entry  = Plan.Entries.FirstOrDefault(e =>
                    e.TargetFromInput && e.EffectId == effect.Id && e.RewardId != null && own.ContainsKey(e.RewardId));
                var reward = FindReward(effect, own);
                var title  = RewardTitle(effect);
                // A reward is disabled when it is not wanted or when channel points are not
                // firing.
                var disabled = !firing || !wanted;

                if (reward == null)
                {
                    // Missing rewards are created only when wanted and when all the missing ones
                    // fit.
                    if (!wanted || !createMissing)
                        continue;

                    // A reward with this name is already on the channel but is
                    // not one lanlevan owns. Adding another would be rejected, so
                    // lanlevan says what is going on instead of letting every sync
                    // fail the same way.
                    if (all.Any(r => string.Equals(r.Title, title, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The title is compared with every reward on the channel, ignoring case,
                        // because Twitch refuses a second reward with the same name.
                        Log.Warn($"A reward called \"{title}\" already exists on the channel and was " +
                                 "not made by lanlevan, so lanlevan cannot add its own. Rename or delete " +
                                 "that one.");
                        continue;
                    }

                    // The reward is created disabled only in AutoManage and only when disabled
                    // holds, and otherwise it is enabled.
                    var newReward = await _helix.CreateCustomRewardAsync(
                        broadcasterId, title,
                        cost > 0 ? cost : effect.SuggestedCost, prompt, colour,
                        cooldown, manage && disabled, ct);
                    // A null result skips the effect, so no plan entry is written for it.
                    if (newReward == null)
                        continue;
                    reward = newReward;
                    created++;
                }
                else
                {
                    // Only the settings that actually differ.
                    var changes = new Dictionary<string, object?>();
                    if (reward.Title != title)
                        changes["title"] = title;
                    if (reward.Prompt != prompt)
                        changes["prompt"] = prompt;
                    if (cost > 0 && reward.Cost != cost)
                        changes["cost"] = cost;
                    if (!string.Equals(reward.BackgroundColor, colour, StringComparison.OrdinalIgnoreCase))
                        changes["background_color"] = colour;
                    // Only where the reward is managed: a reward lanlevan does not manage is
                    // left how it stands.
                    if (manage && reward.IsEnabled == disabled)
                        changes["is_enabled"] = !disabled;
                    // A zero means what it says: that an effect is not rate-limited by Twitch.
                    if (reward.CooldownSeconds != cooldown)
                    {
                        // When the cooldown is zero only the flag is switched off, and
                        // global_cooldown_seconds is sent only for a positive value.
                        changes["is_global_cooldown_enabled"] = cooldown > 0;
                        if (cooldown > 0)
                            changes["global_cooldown_seconds"] = cooldown;
                    }
                    // In AutoManage a paused reward is always unpaused.
                    if (manage && reward.IsPaused)
                        changes["is_paused"] = false;

                    // No request is sent when nothing differs.
                    if (changes.Count > 0)
                    {
                        var updated = await _helix.UpdateCustomRewardAsync(broadcasterId, reward.Id, changes, ct);
                        // When the update returns null the old reward object is kept, so the plan
                        // records the values from before the update.
                        reward = updated ?? reward;
                    }
                }

                // The lanlevan-owned reward this effect is tied to, so its input is
                // found on any later redemption.
                if (entry == null)
                {
                    // An existing entry for this reward id is reused, even one that was not
                    // input-targeted, and the Contains check stops it from being added twice.
                    entry = Plan.FindByRewardId(reward.Id) ?? new RewardPlanEntry();
                    if (!Plan.Entries.Contains(entry))
                        Plan.Entries.Add(entry);
                }
                // The entry is overwritten from the reward. Manageable is set true because every
                // reward here came from own or was just created.
                entry.RewardId        = reward.Id;
                entry.EffectId        = effect.Id;
                entry.TargetFromInput = true;
                entry.Title           = reward.Title;
                entry.Cost            = reward.Cost;
                entry.Manageable      = true;
                entry.EnabledOnTwitch = reward.IsEnabled;
                entry.PausedOnTwitch  = reward.IsPaused;
            }

            // The plan is saved and RewardsChanged raised on every successful run, even when
            // nothing changed.
            SavePlan();
            RewardsChanged?.Invoke();

            if (created > 0)
                Log.Info($"Created {created} reward(s) on the channel.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other errors are logged, cancellation propagates, and finally always releases the
            // semaphore.
            Log.Warn($"Could not sync rewards: {ex.Message}");
        }
        finally { _rewardSync.Release(); }
    }

    /// <summary>
    /// Deletes the rewards that are there and nothing else: lanlevan's own ones (not
    /// the channel's), dropping whatever would be left tied to them.
    /// </summary>
    private async Task<int> DeleteRewardsAsync(string broadcasterId,
        IEnumerable<HelixClient.CustomReward> rewards,
        List<HelixClient.CustomReward> all,
        Dictionary<string, HelixClient.CustomReward> own,
        CancellationToken ct)
    {
        // The input is copied first so that removing from own during the loop cannot disturb a
        // lazy query built over it.
        var removed = 0;
        foreach (var reward in rewards.ToList())
        {
            // Rewards the app does not own are skipped, never deleted.
            if (!own.ContainsKey(reward.Id))
                continue;
            // Only a confirmed deletion drops the reward from own, all and the plan, which keeps
            // the caller's room count and later lookups correct.
            if (await _helix.DeleteCustomRewardAsync(broadcasterId, reward.Id, ct))
            {
                own.Remove(reward.Id);
                all.RemoveAll(r => r.Id == reward.Id);
                Plan.Entries.RemoveAll(e => e.RewardId == reward.Id);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// An effect is wanted unless it is disabled, excluded from rewards, or injects input while
    /// input injection is off.
    /// </summary>
    private bool Wanted(EffectDefinition effect) =>
        !Config.DisabledEffectIds.Contains(effect.Id)
        && !Config.ExcludedFromRewards.Contains(effect.Id)
        && (!effect.InjectsInput || Config.AllowInputInjection);

    /// <summary>
    /// The plan entry tied to an owned reward is tried first. Failing that, an owned reward whose
    /// title matches the effect's name in any available language is used.
    /// </summary>
    private HelixClient.CustomReward? FindReward(EffectDefinition effect,
        IReadOnlyDictionary<string, HelixClient.CustomReward> own)
    {
        var entry = Plan.Entries.FirstOrDefault(e =>
            e.TargetFromInput && e.EffectId == effect.Id && e.RewardId != null && own.ContainsKey(e.RewardId));
        if (entry == null)
            // lanlevan's own rewards are always named in one of its languages - found
            // in any of them, so changing the app's own doesn't orphan them.
            return own.Values.FirstOrDefault(r => TitlesFor(effect).Contains(r.Title));
        // The ContainsKey check in the lookup above ensures this index exists.
        return own[entry.RewardId!];
    }

    private static string RewardTitle(EffectDefinition effect)
    {
        // Titles are cut to 45 characters, so a 50-character name keeps its first 45.
        var title = effect.DisplayName;
        return title.Length > 45 ? title[..45] : title;
    }

    private static HashSet<string> TitlesFor(EffectDefinition effect) =>
        Strings.Available.Select(effect.NameIn).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Builds the list as "number name" pairs, with the primary slot always first and then each
    /// enabled slot.
    /// </summary>
    private string RewardPrompt()
    {
        // Targets by number - a reward's prompt is capped at two hundred
        // characters.
        var players = new[] { (TargetSlot.Streamer, Roster.NameFor(TargetSlot.Streamer)) }
            .Concat(Roster.Slots.Where(s => s.Enabled)
                                .Select(s => (s.Slot, Roster.NameFor(s.Slot))))
            .Select(p => $"{(int)p.Item1} {p.Item2}");
        var text = string.Format(Strings.Get("reward.prompt"), string.Join(", ", players));
        // When the full prompt is longer than PromptLimit, the short localised prompt is used
        // instead.
        return text.Length <= PromptLimit ? text : Strings.Get("reward.promptShort");
    }

    /// <summary>Who a digit in a redeem's text names.</summary>
    private TargetSlot ParseTarget(string input) => FindPlayer(input) ?? TargetSlot.None;
}

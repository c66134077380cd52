/*
 * Queues paid tips from the donation feeds, holds each one until every effect it bought has cooled
 * down, fires the effects through Pipeline grouped by target, and then reports the tip as done to
 * the account unless it is a test. A 500 ms timer re-runs the queue, and a 3 s timer restarts the
 * donations listener when it is needed and has finished. Both timers share state with window calls
 * through the _paidQueue lock, which also guards the cooldown stamps in _donationLastRun. Tips
 * that ran are kept newest first so their alerts can be replayed, and test tips take the same path
 * as real ones. Chat slash commands are mapped to Helix calls and return an error key or the
 * call's result.
 */
using System.Text.Json.Nodes;
using System.Threading;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Widget;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>
    /// Raised after any change to the queue or to the recent list, including from the queue timer's
    /// thread.
    /// </summary>
    public event Action? DonationsChanged;
    /// <summary>What is woken, oldest first - for the window to show and to skip.</summary>
    public IReadOnlyList<PaidTip> PaidQueue { get { lock (_paidQueue) return [.. _paidQueue]; } }
    /// <summary>What ran, newest first, for the window to replay from.</summary>
    public IReadOnlyList<RecentTip> RecentTips { get { lock (_recentTips) return [.. _recentTips]; } }
    /// <summary>How many effects can be bought by streamer-tip now - the built-ins not switched off and the enabled effects of loaded packages - for the status line and the effects tab.</summary>
    public int DonationEffectsSold => BuildDonationMenu()["effects"]!.AsArray().Count;
    /// <summary>The squad online that a squad effect would reach - FriendSlots, linked.</summary>
    public int SquadOnline => Targets.OnlineSlots().Count(s => s is not TargetSlot.Streamer);

    async Task<string?> SlashCommandAsync(string text, CancellationToken ct)
    {
        // Dropping empty entries means doubled spaces never produce empty words.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = words[0].ToLowerInvariant();
        if (command == "/me")
            return await _helix.PostChatMessageAsync(BroadcasterId, text, null, ct);
        if (command is not ("/ban" or "/unban" or "/timeout" or "/untimeout"))
            return "unknown-command";
        if (words.Length < 2)
            return "command-needs-user";
        // Stripping a leading '@' lets "@name" and "name" resolve the same way.
        var login = words[1].TrimStart('@');
        var profile = await _helix.GetProfilesAsync([login], ct);
        if (profile is null || !profile.TryGetValue(login, out var user))
            return "no-such-user";
        // A ban passes a null duration, and its reason is every word after the login.
        if (command == "/ban")
            return await _helix.BanAsync(BroadcasterId, user.Id, null,
                string.Join(' ', words.Skip(2)), ct);
        if (command == "/timeout")
        {
            // `/timeout foo` - ten minutes, the modal Twitch also defaults to
            var seconds = words.Length > 2 ? DurationSeconds(words[2]) : 600;
            if (seconds is null)
                return "bad-duration";
            // The reason starts after the duration word. With only a login given, Skip(3) yields
            // an empty reason.
            return await _helix.BanAsync(BroadcasterId, user.Id, seconds,
                string.Join(' ', words.Skip(3)), ct);
        }
        // Both /unban and /untimeout end here.
        return await _helix.UnbanAsync(BroadcasterId, user.Id, ct);
    }

    /// <summary>A bare number is seconds; `30s`, `10m`, `2h`, `1d` say theirs. Out of range is no answer.</summary>
    static int? DurationSeconds(string text)
    {
        if (text.Length == 0) return null;
        // An unknown last character gives unit 0, which means the whole text is read as a bare
        // number of seconds.
        var unit = char.ToLowerInvariant(text[^1]) switch
        {
            's' => 1, 'm' => 60, 'h' => 3600, 'd' => 86400, 'w' => 604800, _ => 0
        };
        var digits = unit == 0 ? text : text[..^1];
        if (unit == 0) unit = 1;
        // The product is taken as a long so the cap check cannot overflow, and the cap is
        // 1,209,600 seconds (14 days). "2h" gives 7200, "1w" gives 604800, "15d" gives 1,296,000
        // and so is null, and "0" is null.
        return int.TryParse(digits, out var n) && n > 0 && (long)n * unit <= 1_209_600 ? n * unit : null;
    }

    // --- donations: streamer-tips buy the page's effects and run them ------------------------
    void WireDonationQueue() { _queueTimer = new Timer(_ => RunQueue(), null, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(500)); }

    /// <summary>
    /// Needs both the master arming and the donations trigger.
    /// </summary>
    bool DonationsTake() => TriggersArmed && Config.Triggers.Donations;

    /// <summary>Every effect has its own period on the page.</summary>
    public int DonationCooldownFor(EffectDefinition effect)
        => Config.EffectDonationCooldowns.TryGetValue(effect.Id, out var seconds) ? seconds : Config.DefaultDonationCooldown;

    /// <summary>Empty falls back to the default again.</summary>
    public void SetDonationCooldown(EffectDefinition effect, int? seconds)
    {
        // Clamped to 0..MaxDonationCooldown. When Remove finds no override there is nothing to
        // save.
        if (seconds is { } s) Config.EffectDonationCooldowns[effect.Id] = Math.Clamp(s, 0, MaxDonationCooldown);
        else if (!Config.EffectDonationCooldowns.Remove(effect.Id)) return; // already the default
        SaveConfig();
    }

    public void SetDonationSquad(EffectDefinition effect, bool squad)
    {
        // The effect is listed as streamer-only exactly when squad is false.
        SetListed(Config.DonationStreamerOnly, effect.Id, !squad);
        SaveConfig();
    }

    /// <summary>A paid tip's selection, checked against what the hub has and has switched on - never run wholesale.</summary>
    void QueueDonationEffects(string id, string donor, string display, decimal amount, IReadOnlyList<(string Id, TargetSlot Target)> bought, bool test)
    {
        // A second arrival of the same id returns before queuing and before Done, so only the
        // first arrival settles the tip.
        lock (_donationEffectsRun)
            if (!_donationEffectsRun.Add(id)) return; // the two donations feeds may fire for the same tip

        // the page reads the same lists, so this only turns away what a just-saved setting beat the buyer to
        var effects = bought.Select(b => (Effect: EffectCatalog.Find(b.Id), b.Target))
            .Where(b => b.Effect != null && !Config.ExcludedFromDonations.Contains(b.Effect.Id))
            .Select(b => (b.Effect!, b.Target)).ToList();
        if (effects.Count < bought.Count)
            Log.Warn($"Donations: {bought.Count - effects.Count} of the effects tip {id} bought are gone or excluded now - not run.");
        // A tip with nothing left to run, or arriving while triggers are off, is still settled
        // through Done rather than queued.
        if (effects.Count == 0 || !DonationsTake())
        {
            if (effects.Count > 0) Log.Warn($"Donations: the effects tip {id} bought did not run (triggers off).");
            Done(id, test);
            return;
        }
        lock (_paidQueue)
            _paidQueue.Add(new PaidTip(id, donor, display, (int)Math.Round(amount, MidpointRounding.AwayFromZero), effects, test));
        DonationsChanged?.Invoke();
        // Runs at once, so a tip with no cooling effects does not wait for the next timer tick.
        RunQueue();
    }

    void RunQueue()
    {
        // Checked on every tick, so turning triggers off clears whatever is still waiting.
        if (!DonationsTake()) { DropQueue(); return; } // triggers went off with a tip still in its separation
        while (true)
        {
            var now = DateTime.UtcNow;
            PaidTip? tip;
            lock (_paidQueue)
            {
                // a tip whose effects are still cooling down waits its turn - the ones behind it run first
                tip = _paidQueue.FirstOrDefault(tip => tip.Effects.All(e => CooledDown(e.Effect, now)));
                if (tip is null) break;
                // Removed under the lock before running outside it, so RunPaidNow or SkipPaid
                // cannot take the same tip too.
                _paidQueue.Remove(tip);
                // Stamped before the lock is left, so no other run judges these effects cooled.
                foreach (var entry in tip.Effects) _donationLastRun[entry.Effect.Id] = now;
            }
            RunTip(tip);
        }
    }

    /// <summary>
    /// An effect that never ran counts as cooled. The cooldown is read at call time: with 30 s and
    /// a last run at 12:00:00, the effect is free from 12:00:30, and lowering the setting releases
    /// waiting tips on the next tick.
    /// </summary>
    bool CooledDown(EffectDefinition effect, DateTime now)
        => !_donationLastRun.TryGetValue(effect.Id, out var last) || now >= last.AddSeconds(DonationCooldownFor(effect));

    /// <summary>Run one queued streamer-tip's effects now, out of turn. No-op once taken - it just ran or was skipped.</summary>
    public void RunPaidNow(string id)
    {
        // Neither cooldowns nor DonationsTake are checked here, but RunTip still stamps the
        // effects as run.
        PaidTip? tip;
        lock (_paidQueue)
        {
            tip = _paidQueue.FirstOrDefault(t => t.Id == id);
            if (tip is null) return;
            _paidQueue.Remove(tip);
        }
        RunTip(tip);
    }

    /// <summary>Drop a tip's queued effects without running them - done, so the delivery is never retried.</summary>
    public void SkipPaid(string id)
    {
        PaidTip? tip;
        lock (_paidQueue)
        {
            tip = _paidQueue.FirstOrDefault(t => t.Id == id);
            if (tip is null) return;
            _paidQueue.Remove(tip);
        }
        // A skipped tip stamps no cooldowns, so the tips behind it are not delayed by it.
        Log.Info($"Donations: skipped the effects of {tip.Display} from {tip.DonorText}.");
        Done(tip.Id, tip.Test);
        DonationsChanged?.Invoke();
    }

    /// <summary>Triggers went off: the queue is stale overlays, not owed ones. Acknowledged done - no retry, no run.</summary>
    void DropQueue()
    {
        List<PaidTip> dropped;
        lock (_paidQueue)
        {
            // The queue is copied and cleared under the lock, and Done is called outside it.
            dropped = [.. _paidQueue];
            _paidQueue.Clear();
        }
        if (dropped.Count == 0) return;
        Log.Warn($"Donations: triggers went off - {dropped.Count} queued tip(s) dropped without their effects.");
        foreach (var tip in dropped) Done(tip.Id, tip.Test);
        DonationsChanged?.Invoke();
    }

    /// <summary>Fire one paid tip's effects, one Fire per distinct target, and start their cooldowns.</summary>
    void RunTip(PaidTip tip)
    {
        // One timestamp serves every effect of the tip.
        var now = DateTime.UtcNow;
        var anyFired = false;
        // one Fire per distinct target
        foreach (var group in tip.Effects.Select(e => (e.Effect, Target: EffectiveTarget(e.Effect, e.Target))).GroupBy(e => e.Target))
        {
            // input-injecting effects first in the group
            var effects = group.Select(e => e.Effect).OrderBy(e => e.InjectsInput ? 0 : 1).ToList();
            var fired = Pipeline.Fire(effects, group.Key, ActivationSource.Donation, tip.DonorText, tip.Amount, null, null, false);
            anyFired |= fired.Count > 0;
        }
        // Taken under _paidQueue because RunQueue reads these stamps inside that lock. The stamps
        // are set even when nothing fired.
        lock (_paidQueue)
            foreach (var entry in tip.Effects) _donationLastRun[entry.Effect.Id] = now;
        if (!anyFired) Log.Warn($"Donations: the effects tip {tip.Id} bought did not run (triggers off, or switched off since).");
        Done(tip.Id, tip.Test);
        DonationsChanged?.Invoke();
    }

    void Done(string id, bool test)
    {
        // Test tips are never reported. The call is not awaited, so its result is not observed
        // here.
        if (!test) _ = Account.DonationEffectsDoneAsync(id);
    }

    /// <summary>Remember what ran, for the alert to be replayed from - same id replaces, the list caps at ten.</summary>
    void RememberDonation(string id, string donor, string display, IReadOnlyList<(string Id, TargetSlot Target)> effects, JsonObject alert)
    {
        lock (_recentTips)
        {
            // The list stays newest first. Removing the old entry before inserting keeps one entry
            // per id, and RemoveRange trims it back to ten.
            _recentTips.RemoveAll(t => t.Id == id);
            _recentTips.Insert(0, new RecentTip(id, donor, display, effects, alert));
            if (_recentTips.Count > 10) _recentTips.RemoveRange(10, _recentTips.Count - 10);
        }
        DonationsChanged?.Invoke();
    }

    /// <summary>Re-broadcast a tip whose alert was missed, under a fresh replay id.</summary>
    public void ReplayDonationAlert(string id)
    {
        RecentTip? tip;
        lock (_recentTips) tip = _recentTips.FirstOrDefault(t => t.Id == id);
        // The stored alert is deep-cloned so it keeps its own id. An unknown id, or an alert that
        // does not clone to an object, returns quietly.
        if (tip?.Alert.DeepClone() is not JsonObject copy) return;
        // Ticks make every replay a distinct event id, even when the same tip is replayed twice.
        copy["id"] = $"replay-{id}-{DateTime.UtcNow.Ticks}";
        copy["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Widget.SendEvent(DonationsFeed, copy);
        Log.Info($"Donations: replayed the alert of {tip.Display} from {tip.DonorText}.");
    }

    /// <summary>A donation that never happened, for a random one of the effects sold now - alerted and queued as a real one would be.</summary>
    public void SendTestDonation()
    {
        // Id and price come from the menu as built now, so only effects currently on sale are
        // picked.
        var allowed = BuildDonationMenu()["effects"]!.AsArray().Select(e => (Id: e!["id"]!.GetValue<string>(), Cents: e["priceCents"]!.GetValue<int>())).ToList();
        // With nothing on sale, a bare 500-cent (5.00 EUR) alert goes out with no effect attached.
        var (id, cents) = allowed.Count > 0 ? allowed[Random.Shared.Next(allowed.Count)] : (null, 500);
        var amount = cents / 100m;
        var display = Money(amount, "EUR");
        // The counter plus ticks gives a unique id, which is also the dedupe key in
        // QueueDonationEffects.
        var sequence = $"test-{Interlocked.Increment(ref _testCount)}-{DateTime.UtcNow.Ticks}";
        var effect = id is null ? null : EffectCatalog.Find(id); // null: the alert goes out bare
        var donor = Strings.Get("donations.testDonor"); // created once - the alert and the queue must name the same person
        var effects = new JsonArray();
        if (effect is not null) effects.Add(effect.DisplayName);
        var body = new JsonObject
        {
            ["type"] = "donation", ["id"] = sequence, ["name"] = donor,
            ["message"] = Strings.Get("donations.testMessage"),
            ["amount"] = amount, ["currency"] = "EUR", ["display"] = display,
            ["tokens"] = null, ["effects"] = effects, ["test"] = true,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        Widget.SendEvent(DonationsFeed, body);
        Log.Info("Donations: test tip of " + display + (effect is null ? "" : " for \"" + effect.DisplayName + "\"") + ".");
        RememberDonation(sequence, donor, display, effect is null ? [] : [(effect.DisplayName, TargetSlot.Streamer)], body);
        // through the picker's own queue, so a picked test tip runs as the feature does
        if (effect is not null)
            QueueDonationEffects(sequence, donor, display, amount, [(effect.Id, TargetSlot.Streamer)], true);
    }

    // --- donations: alerts (tokens + purchased effects) --------------------------------------

    /// <summary>What the donations tab lets the streamer copy to the page they publish the buy widget on.</summary>
    public string? DonationPageUrl { get; private set; }

    public bool DonationsTokensOnly { get; private set; }

    /// <summary>The feed's channel state, as the donations tab words it.</summary>
    public string DonationsState => _donationsState;

    void WireDonationsFeed()
    {
        SetDonationsState("connecting");
        Widget.DonationShownReceived += id =>
        {
            // Only GUID-shaped ids are reported, so "test-…" and "replay-…" ids never reach the
            // account.
            if (Guid.TryParse(id, out _)) _ = Account.DonationShownAsync(id);
        };
        _donationsTimer = new Timer(_ => CheckDonations(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        // The one-argument Timer constructor starts unarmed, so this timer fires only once it is
        // rescheduled with Change.
        _menuTimer = new Timer(_ => _ = SendDonationMenuAsync(false));
        Account.Changed += () =>
        {
            lock (_donationsGate)
            {
                // Cancels the running listener and clears the retry wait so the next check
                // restarts at once. Clearing _menuSent forgets the last sent menu.
                _donationsRun?.Cancel();
                _donationsRetryAt = DateTime.MinValue;
                _menuSent = null;
            }
        };
        TriggersArmedChanged += _ => ScheduleDonationMenu();
        CustomEffectsChanged += ScheduleDonationMenu;
        Targets.Changed += ScheduleDonationMenu;
        // the queue cools tips down under their CURRENT cooldown: a lowered cooldown must release what it already waits on
        WireDonationQueue();
    }

    /// <summary>Is there anything worth buying for? Excluded effects and free ones have nothing to buy.</summary>
    bool SellsEffects()
        => Config.EffectDonationPrices.Any(p => p.Value > 0 && !Config.ExcludedFromDonations.Contains(p.Key));

    /// <summary>
    /// Runs every 3 s on the donations timer and starts at most one listener at a time.
    /// </summary>
    void CheckDonations()
    {
        CancellationToken ct;
        lock (_donationsGate)
        {
            // no donations widget open, and unlinked or with nothing sellable left: it stands down at once
            if (!Widget.AnyPageUses("donations") && (!Account.IsLinked || !SellsEffects()))
            {
                _donationsRun?.Cancel(); _donationsRetryAt = DateTime.MinValue; return;
            }
            if (_donationsTask is { IsCompleted: false } || DateTime.UtcNow < _donationsRetryAt) return;
            // Reached only once the previous listener has completed, so its source can be disposed
            // before it is replaced.
            _donationsRun?.Dispose();
            _donationsRun = new CancellationTokenSource();
            ct = _donationsRun.Token;
            _donationsTask = Task.Run(() => ListenForDonationsAsync(ct));
        }
    }
}

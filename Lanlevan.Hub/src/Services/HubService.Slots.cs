/*
 * Serves as the hub's central service. It turns what a viewer typed into a target slot, settles a
 * channel-point redemption, starts and stops chat, edits companion slots and their pairing codes,
 * tears down every service, keeps recent voice lines, and builds a state report. A redemption
 * moves through a cooldown check, Pipeline.Fire and ReachedAnyoneAsync, then a Helix status
 * update, where Cancelled gives the points back. Every slot edit ends with SaveRoster so the
 * roster on disk matches memory.
 */
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Rewards;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Elevated;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Media;
using Lanlevan.Hub.Obs;
using Lanlevan.Hub.Overlay;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Voting;
using Lanlevan.Hub.Watchers;
using Lanlevan.Hub.Widget;
using System.Windows.Threading;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>
    /// Resolves what a viewer typed to a target slot: a slot number, a name
    /// matched exactly, or a name start of at least two characters that
    /// fits only one slot.
    /// </summary>
    private TargetSlot? FindPlayer(string input)
    {
        // Strips leading @, # or № markers and the spaces around them, so "@ Alice" becomes
        // "Alice".
        var player = input.Trim().TrimStart('@', '#', '№').Trim();
        // The streamer is always in the pool under Player, so a name typed for the streamer always
        // has something to match.
        var pool = new List<(TargetSlot slot, string name)>
        {
            (TargetSlot.Streamer, Roster.NameFor(TargetSlot.Streamer)),
        };
        // Disabled slots are left out, so neither their number nor their name can be targeted.
        pool.AddRange(Roster.Slots.Where(s => s.Enabled)
                                  .Select(s => (s.Slot, Roster.NameFor(s.Slot))));
        // The login becomes a second name for the streamer, so both the roster name and the login
        // resolve to the streamer.
        if (!string.IsNullOrWhiteSpace(_auth.Tokens.Login))
            pool.Add((TargetSlot.Streamer, _auth.Tokens.Login));

        // A number counts only if some pool entry has that slot value; otherwise it is tried below
        // as a name.
        if (int.TryParse(player, out var n) && pool.Any(p => (int)p.slot == n))
            return (TargetSlot)n;

        // An exact match beats any prefix match; if several match, the first in pool order wins,
        // so the streamer comes first.
        var exact = pool.Where(p => p.name.Equals(player, StringComparison.OrdinalIgnoreCase))
                        .ToList();
        if (exact.Count > 0) return exact[0].slot;

        // Distinct stops Player from counting twice when its roster name and login share the
        // prefix. Input of one character never prefix-matches. If "al" fits "Alice" and "Alan" in
        // two slots, the count is two and the result is null.
        var starting = player.Length >= 2
            ? pool.Where(p => p.name.StartsWith(player, StringComparison.OrdinalIgnoreCase))
                  .Select(p => p.slot)
                  .Distinct().ToList()
            : new();
        return starting.Count == 1 ? starting[0] : null;
    }

    // ------------------------------------------------------------------
    //  Handling one redemption.
    // ------------------------------------------------------------------
    private async Task HandleLanlevanRedemptionAsync(RedemptionEvent redemption, RewardPlanEntry entry)
    {
        var effect = EffectCatalog.Find(entry.EffectId);
        TargetSlot target = ParseTarget(redemption.UserInput);

        var receipt = new DeliveryReceipt();

        // Cooldown before firing, so a second redemption started alongside
        // can't slip past the gap being checked. A failed firing gives the
        // time back in full, or this effect would stay off until the
        // cooldown ran out on an attempt that never happened.
        DateTimeOffset? previous = null;
        // The owner never touches a cooldown, and a missing effect skips it too.
        bool cooling = false;
        bool owner = TwitchApp.IsOwner(redemption.UserLogin);
        if (effect is not null && !owner && !TryStartCooldown(effect, out var left, out previous))
        {
            cooling = true;
            Log.Info($"   ↳ \"{effect.DisplayName}\" is cooling down for {left}s more.");
        }

        // An effect is fired only when it exists, is not cooling down and is not excluded from
        // rewards; a non-empty result means at least one target was dispatched.
        var reachedAnyone = !(effect is null || cooling)
                            && !Config.ExcludedFromRewards.Contains(effect.Id)
            ? Pipeline.Fire(effect, target, ActivationSource.ChannelPoints,
                             redemption.UserName, redemption.Reward.Cost, receipt, null, false).Count > 0
            : false;
        // A dispatch alone is not delivery; the receipt is checked before the points are kept.
        if (reachedAnyone) reachedAnyone = await ReachedAnyoneAsync(receipt);

        // The cooldown is undone only when this redemption started it, and previous is handed back
        // so the prior time is restored.
        if (!reachedAnyone && !cooling && !owner && effect is not null) UndoCooldown(effect, previous);

        // Points are kept only on delivery, for an effect that does not always refund, from
        // someone other than the owner. Owner redemptions are therefore always cancelled.
        var keep = reachedAnyone && !RefundsAlways(entry.EffectId) && !owner;
        if (keep) AddPoints(redemption.Reward.Cost);

        try
        {
            // The refund is logged only when the Cancelled update reports success; an exception
            // goes to the catch and leaves the redemption unsettled.
            if (await _helix.UpdateRedemptionStatusAsync(
                    redemption.BroadcasterUserId, redemption.Reward.Id, redemption.Id,
                    keep ? RedemptionStatus.Fulfilled : RedemptionStatus.Cancelled) && !keep)
            {
                Log.Info($"   ↳ refunded {redemption.Reward.Cost} pts to {redemption.UserName}.");
            }
        }
        catch (Exception ex) { Log.Error("Could not settle the redemption", ex); }
    }

    /// <summary>
    /// Connects to the channel's chat. Needs a Twitch login for the channel.
    /// </summary>
    public void StartChat()
    {
        // Without a login there is no channel to join, so nothing is saved or started.
        if (string.IsNullOrWhiteSpace(_auth.Tokens.Login))
        {
            Log.Warn("Set a chat channel, or connect to Twitch so the hub can use your own.");
            return;
        }
        // Config is saved before connecting, so chat starts from the stored settings.
        SaveConfig();
        Chat.Start();
    }

    public async Task StopChatAsync()
    {
        await Chat.StopAsync();
        // Running polls are cancelled along with chat.
        Polls.Cancel();
        Log.Info("Chat disconnected.");
    }

    /// <summary>
    /// Fires an effect by hand, as the streamer, at no cost and without
    /// asking for consent.
    /// </summary>
    public void FireManually(EffectDefinition effect, TargetSlot target)
        => Pipeline.Fire(effect, target, ActivationSource.Manual, "you", 0, null, null, true);

    public CompanionSlot? AddSlot()
    {
        // Null means every slot is taken, and the roster stays unchanged.
        var slot = Roster.AddSlot();
        if (slot is null)
        {
            Log.Warn("All companion slots are taken.");
            return null;
        }
        SaveRoster();
        Log.Info($"Added {slot.Name} with pairing code {slot.PairingCode}.");
        return slot;
    }

    public void RemoveSlot(CompanionSlot slot)
    {
        // Servers is told the slot's companion is gone before the slot leaves the roster.
        Servers.CompanionGone((int)slot.Slot);
        Roster.Slots.Remove(slot);
        SaveRoster();
        Log.Info($"Removed {slot.Name}.");
    }

    public void RegenerateCode(CompanionSlot slot)
    {
        Servers.CompanionGone((int)slot.Slot);
        // A new eight-character code is issued, and the slot is marked offline until a companion
        // comes online again.
        slot.PairingCode = SlotRoster.GenerateCode(8);
        slot.IsOnline = false;
        SaveRoster();
        Log.Info($"New code for {slot.Name}: {slot.PairingCode}");
    }

    public async ValueTask DisposeAsync()
    {
        // Timers stop first so none tick while the services they drive are disposed; chat and
        // EventSub go last.
        _statusTicker.Stop();
        _elevationTimer?.Dispose();
        _sessionTimer?.Dispose();
        if (Profile is not null) Profile.Dispose();
        _pcTimer?.Dispose();
        _faceitTimer?.Dispose();
        _donationsTimer?.Dispose();
        _menuTimer?.Dispose();
        _donationsRun?.Cancel();
        _pinTimer?.Dispose();
        PcFeeds?.Dispose();
        Games?.Dispose();
        await Relay.DisposeAsync();
        Engine.Dispose();
        EffectsMirror.Dispose();
        Helper.Dispose();
        Polls.Dispose();
        Watchers.Dispose();
        Hotkeys.Dispose();
        Overlay.Dispose();
        Media.Dispose();
        ObsQuality.Dispose();
        Voice.Dispose();
        Moments.Dispose();
        await Widget.DisposeAsync();
        await Platforms.StopAllAsync();
        await Chat.DisposeAsync();
        await _eventSub.DisposeAsync();
    }

    // ------------------------------------------------------------------
    //  What the voice heard, newest first.
    // ------------------------------------------------------------------
    private void NoteHeard(HeardLine line)
    {
        // Only final lines with text are kept; partial and blank results are dropped.
        if (!line.IsFinal || line.Text.Trim().Length == 0) return;
        // Other code reading _heard must take the same lock. The newest line goes to the front and
        // the oldest are dropped past 50.
        lock (_heard)
        {
            _heard.AddFirst((DateTimeOffset.Now, line));
            while (_heard.Count > 50) _heard.RemoveLast();
        }
    }

    /// <summary>
    /// Everything the hub can see - its own state, read on the GUI thread,
    /// and the relay measurements - so a bug report needs only the one
    /// copy-paste. Cut short past <see cref="MaxStateChars"/>.
    /// </summary>
    public async Task<string> StateReportAsync()
    {
        var text = new StringBuilder();

        // The state belongs to the GUI thread; a hung GUI gives up after
        // ten seconds instead of holding the report.
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no application or already on the GUI thread, the state is built directly;
            // otherwise WaitAsync throws a TimeoutException after ten seconds, and the catch
            // records it.
            text.Append(dispatcher is null || dispatcher.CheckAccess()
                ? BuildState()
                : await dispatcher.InvokeAsync<string>(BuildState).Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        catch (Exception ex)
        {
            // A failure leaves a headed note with the reason, and the relay section still runs.
            text.AppendLine().AppendLine("== Hub state ==")
                .AppendLine($"  (could not be read: {ex.Message})");
        }

        try
        {
            text.Append(await PingsAsync());
        }
        catch (Exception ex)
        {
            text.AppendLine().AppendLine("== Relays ==")
                .AppendLine($"  (could not be measured: {ex.Message})");
        }

        // The text is cut at MaxStateChars characters, and the added marker makes the result a
        // little longer than that limit.
        return text.Length <= MaxStateChars
            ? text.ToString()
            : text.ToString(0, MaxStateChars) + Environment.NewLine + "  (cut short)" + Environment.NewLine;
    }
}

/*
 * Ties Twitch sign-in, reward syncing and stream status to the effect engine, and keeps the dock
 * page current. Activations are moved onto the UI thread. Each one is fanned out to the streamer's
 * own engine or to guests over the relay, recorded in history and tracked per target, so
 * PublishEffectStatus can report countdowns. Per-effect durations, costs, cooldowns and stream
 * flags live in Config, and only overrides are stored. Most changes end in SaveConfig and then
 * PublishDock, which rebuilds the whole DockState from shared fields like _history, _clip,
 * _relayHealth and _session. The sub-minute cooldown lockout is shared between redemption threads
 * and is guarded by _cooldownGate.
 */
using System.IO;
using System.Windows;

using Lanlevan.Core.Accounts;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Rewards;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Voting;

using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Targeting;
using Lanlevan.Hub.Themes;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Services;

/// <summary>Ties the Twitch events to the effect engine and to the PCs that actually experience them.</summary>
public sealed partial class HubService : IAsyncDisposable
{
    public void SetPackLayout(InstalledPack pack, string profile, IReadOnlyDictionary<string, PartPlace>? layout)
    {
        // Republishes only when Packs reports that the layout actually changed, so setting the
        // same layout again neither refreshes the widget nor rewrites the config file.
        if (Packs.SetLayout(pack, profile, layout)) PublishPacks();
    }

    public void PublishPacks()
    {
        // The widget is refreshed before the config is written, so the pages pick up the change
        // even if saving then fails.
        Widget.Refresh();
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }

    /// <summary>Re-sends the dock, so a page just made premium — which would grow to more panes — is not
    /// handed the smaller grid made when it was still free.</summary>
    public void RefreshDock() => PublishDock();

    private void PublishDock()
    {
        // Runs before the Widget null check, so the feeds are published even when there is no
        // widget to send the dock to.
        PublishLanlevanFeeds();
        if (Widget is null) return;
        // Page 0 travels in the main DockSectionsOf(0) and DockSizesOf(0) arguments, so this list
        // holds only pages 1 to DockCount-1; with DockCount 1 it is empty.
        var docks = Enumerable.Range(1, DockCount - 1)
            .Select(d => new { sections = DockSectionsOf(d), sizes = DockSizesOf(d) })
            .ToList();
        // DockScale is clamped, so 2.5 is sent as 2.0 and 0.8 as 1.0. Events, chat, players and
        // moments are sent as null when the page does not show them, and chat is also null without
        // Platforms.
        Widget.BroadcastDock(new DockState(
            TriggersArmed,
            Config.Triggers.Voting,
            Config.Triggers.ChannelPoints,
            Config.PointsSpentTotal,
            PointsSession,
            _history.ToList(),
            Math.Clamp(Config.DockScale, 1.0, 2.0),
            _clip, _relayHealth, Account.Info?.Premium == true, StreamStatus(),
            HubConfig.CleanDockSlots(Config.DockSlots),
            DockSectionsOf(0),
            DockShows("events") ? DockEventsNow() : null,
            DockShows("chat") && Platforms is not null ? DockChatNow() : null,
            DockShows("players") ? DockPlayers() : null,
            DockSizesOf(0),
            Config.Theme == AppTheme.Light,
            Look: AppSkins.DockLook(),
            Moments: DockShows("moments") ? Moments.ForDock() : null,
            Docks: docks.Select(d => (object)d).ToList()));
    }

    private List<object> DockEventsNow()
    {
        // The copy is taken under the list's own lock, so the dock receives a snapshot rather than
        // the live list.
        lock (_dockEvents) return _dockEvents.ToList();
    }

    /// <summary>The streamer's own stream, in one place: whether any platform is live, the viewers of the
    /// live platforms, and a warning for every platform that failed, is connecting, is reconnecting or
    /// needs to be linked again.</summary>
    private DockStream? StreamStatus()
    {
        if (Platforms is null) return null;
        var platforms = Platforms.Statuses();
        var warnings = new List<DockWarning>();
        foreach (var p in platforms)
        {
            // The checks run in order: Error first, then Connecting, then a linked platform
            // wanting a reconnect. Each platform therefore adds at most one warning.
            if (p.State == PlatformState.Error)
                warnings.Add(new DockWarning("bad", "dock.warn.error", p.Name, p.Detail));
            else if (p.State == PlatformState.Connecting)
                warnings.Add(new DockWarning("warn", "dock.warn.connecting", p.Name));
            else if (p.Linked && p.Reconnect)
                warnings.Add(new DockWarning("warn", "dock.warn.reconnect", p.Name));
        }
        // A Twitch account is linked but the EventSub link behind channel-point redemptions is down:
        // say the redemption path is dead too — it's the part viewers notice first.
        if (TwitchAccount != null && !_twitchLive) warnings.Add(new DockWarning("bad", "dock.warn.events"));
        // Each relink check is a delegate evaluated now, so the warning follows the current state
        // rather than the state when it was registered.
        foreach (var (platform, wanted) in _relinkWanted)
            if (wanted()) warnings.Add(new DockWarning("bad", "dock.warn.relink", platform));
        // Live is true when the session says so or any platform reports Live == true; a null Live
        // counts as not live.
        var live = _session.Live || platforms.Any(s => s.Live == true);
        // Viewers only count on the platforms that are actually live.
        var viewers = SessionPlatforms(_session).Where(p => p.Live).Sum(p => p.Viewers);
        // The start time is sent only while the session is live and is 0 otherwise.
        return new DockStream(live, viewers, _session.Live ? _session.StartedAt : 0, warnings, _bots?.Snapshot, _bots?.Chat);
    }

    private void PublishRelayHealth()
    {
        var h = Relay.Health();
        var health = new DockRelay(h.Level.ToString().ToLowerInvariant(), h.Text);
        // An unchanged health line neither republishes the dock nor raises RelayHealthChanged, so
        // repeated polls stay quiet.
        if (health == _relayHealth) return;
        _relayHealth = health;
        PublishDock();
        RelayHealthChanged?.Invoke();
    }

    /// <summary>Raised when the relay's health line changes, so the tray tooltip stays current.</summary>
    public event Action? RelayHealthChanged;

    /// <summary>The tray's warning light: true while the relay's health is unstable or bad.</summary>
    public bool RelayShaky { get => _relayHealth?.Level is "unstable" or "bad"; }

    private void OnClipStatus(ClipStatus status)
    {
        // Busy maps to "working". Otherwise a missing Url means "failed" and a present one means
        // "ready".
        var clip = new DockClip(status.Busy ? "working" : status.Url is null ? "failed" : "ready", status.Text, status.Url);
        _clip = clip;
        PublishDock();
        // A busy status stays on the dock until the next status replaces it; only finished ones
        // expire.
        if (status.Busy) return;
        // Clears a finished status after one minute. The ReferenceEquals check leaves a newer clip
        // status alone, even if this timer fires after it arrived.
        _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(
            _ => { Application.Current?.Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_clip, clip)) { _clip = null; PublishDock(); } }); },
            TaskScheduler.Default);
    }

    private int ViewerCount()
    {
        var now = DateTimeOffset.UtcNow;
        // Asks Helix at most once a minute and only while the Twitch event link is up. Setting
        // _viewersAt first keeps overlapping calls from starting a second fetch.
        if (now - _viewersAt > TimeSpan.FromMinutes(1) && _twitchLive)
        {
            _viewersAt = now;
            var broadcaster = BroadcasterId!;
            // The fetch is fire-and-forget, so this call returns the previous count and the new
            // value shows on a later call.
            _ = Task.Run(async () => _viewers = await _helix.GetViewerCountAsync(broadcaster));
        }
        return _viewers;
    }

    public void StartRelay()
    {
        // Config is saved before the relay starts, so the relay starts from what is on disk.
        SaveConfig();
        Relay.Start();
    }

    /// <summary>Starts the relay and waits — up to atMost — until it is connected.</summary>
    public async Task StartRelayAsync(TimeSpan atMost)
    {
        // Continuations run asynchronously, so the awaiting code does not resume inline inside the
        // relay's event handler.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only a change to connected completes the wait; a disconnect is ignored.
        void Note(bool yes) { if (yes) connected.TrySetResult(); }
        Relay.ConnectionStateChanged += Note;
        try
        {
            Relay.Start();
            // An already connected relay skips the wait. A timeout returns normally, so callers
            // must check IsConnected themselves.
            if (!Relay.IsConnected) await Task.WhenAny(connected.Task, Task.Delay(atMost));
        }
        finally
        {
            // The handler is removed even if Start throws, so later state changes do not touch a
            // finished completion source.
            Relay.ConnectionStateChanged -= Note;
        }
    }

    /// <summary>Stops the relay and waits for it to finish.</summary>
    public async Task StopRelayAsync() => await Relay.StopAsync();
    /// <summary>How long an effect actually runs — the duration set for it on the Rules tab, or its default.</summary>
    public TimeSpan DurationFor(EffectDefinition effect)
    {
        // A missing, zero or negative entry falls back to the effect's default duration.
        var v = Config.EffectDurations.GetValueOrDefault(effect.Id, 0);
        return v > 0 ? TimeSpan.FromSeconds(v) : effect.DefaultDuration;
    }

    /// <summary>
    /// An explicit choice wins; otherwise an effect is on stream unless it is listed in
    /// OffStreamByDefault.
    /// </summary>
    public bool EffectOnStream(string effectId) =>
        Config.EffectsOnStream.TryGetValue(effectId, out var on) ? on : !OffStreamByDefault.Contains(effectId);

    /// <summary>Marks an effect for stream use or off it; only a choice that differs from its default is stored.</summary>
    public void SetEffectOnStream(EffectDefinition effect, bool on)
    {
        // A choice equal to the default removes the entry, so EffectsOnStream holds only the
        // effects that differ.
        if (on == !OffStreamByDefault.Contains(effect.Id)) Config.EffectsOnStream.Remove(effect.Id);
        else Config.EffectsOnStream[effect.Id] = on;
        SaveConfig();
    }
    /// <summary>What this effect costs in Channel Points. A cost the streamer set on the Rules tab wins;
    /// failing that, the first reward mapped to it keeps whatever price the streamer already chose,
    /// and otherwise the effect's suggested cost.</summary>
    public int CostFor(EffectDefinition effect)
    {
        // A Rules-tab cost counts only if positive. Next comes the first plan entry that takes its
        // target from input, maps to this effect and has a positive cost. The suggested cost is
        // the last fallback.
        if (Config.EffectCosts.TryGetValue(effect.Id, out var t) && t > 0) return t;
        return Plan.Entries.FirstOrDefault(e =>
            e.TargetFromInput && e.EffectId == effect.Id && e.Cost > 0)?.Cost ?? effect.SuggestedCost;
    }

    public void SetCost(EffectDefinition effect, int cost)
    {
        // Stores the cost clamped to 1..MaxRewardCost, so 0 or a negative value becomes 1.
        Config.EffectCosts[effect.Id] = Math.Clamp(cost, 1, MaxRewardCost);
        SaveConfig();
    }

    /// <summary>What this effect locks out after firing: the streamer's own choice on the Rules tab wins,
    /// then the default the Rules tab keeps for every effect. Zero means no lockout.</summary>
    public int CooldownFor(EffectDefinition effect) =>
        Config.EffectCooldowns.TryGetValue(effect.Id, out var v) ? v : Config.DefaultRewardCooldown;

    /// <summary>Stores this effect's own lockout, or — with no value — returns it to following the
    /// default.</summary>
    public void SetCooldown(EffectDefinition effect, int? seconds)
    {
        // A value is clamped to 0..MaxRewardCooldown, where 0 means no lockout. Null removes the
        // override, so DefaultRewardCooldown applies again.
        if (seconds is int v) Config.EffectCooldowns[effect.Id] = Math.Clamp(v, 0, MaxRewardCooldown);
        else Config.EffectCooldowns.Remove(effect.Id);
        SaveConfig();
    }

    /// <summary>The cooldown worth reporting to Twitch's API. Twitch has no custom cooldown under a
    /// minute, so a shorter one is reported as none.</summary>
    private int TwitchCooldownFor(EffectDefinition effect)
    {
        var v = CooldownFor(effect);
        // Any cooldown below TwitchCooldownMinimum is reported as 0. Such spans are the only ones
        // TryStartCooldown enforces locally.
        return v >= TwitchCooldownMinimum ? v : 0;
    }

    /// <summary>Claims this effect's lockout. False while it is still running: `secondsLeft` is how long is
    /// left, for the viewer's refund message. A claim cannot simply check and answer — two redemptions
    /// landing together would both pay out, which is the whole failure the lockout has to prevent.</summary>
    private bool TryStartCooldown(EffectDefinition effect, out int secondsLeft, out DateTimeOffset? previous)
    {
        secondsLeft = 0;
        previous = null;
        var span = CooldownFor(effect);
        // Zero means no lockout. Spans at or above TwitchCooldownMinimum are the ones
        // TwitchCooldownFor reports to Twitch, so they are not tracked here either.
        if (span <= 0 || span >= TwitchCooldownMinimum) return true;
        lock (_cooldownGate)
        {
            var now = DateTimeOffset.UtcNow;
            // With no earlier redemption recorded the claim succeeds and previous stays null.
            if (_lastRedeemed.TryGetValue(effect.Id, out var at))
            {
                var left = at.AddSeconds(span) - now;
                if (left > TimeSpan.Zero)
                {
                    // Rounds up: with a 30-second span and 10.4 seconds gone, 19.6 seconds are
                    // left and the viewer is told 20.
                    secondsLeft = (int)Math.Ceiling(left.TotalSeconds);
                    return false;
                }
                // The expired earlier time is kept, so UndoCooldown can put it back if this run
                // fails.
                previous = at;
            }
            // The claim is written inside the same lock as the check, so a second redemption
            // arriving at once sees it and is refused.
            _lastRedeemed[effect.Id] = now;
            return true;
        }
    }

    /// <summary>Gives a claimed lockout back when the effect never ran, so its refund leaves the reward
    /// free for whoever redeems next instead of locked for a punishment that never happened.</summary>
    private void UndoCooldown(EffectDefinition effect, DateTimeOffset? previous)
    {
        lock (_cooldownGate)
        {
            // Restores the earlier claim time, or removes the entry when there was none. The
            // reward then ends as unlocked as it was before the failed claim.
            if (previous is DateTimeOffset at) _lastRedeemed[effect.Id] = at;
            else _lastRedeemed.Remove(effect.Id);
        }
    }

    /// <summary>Adds or removes an id in a per-page subset list.</summary>
    public static void SetListed(List<string> list, string id, bool listed)
    {
        // Removing first keeps the id listed at most once; a re-listed id moves to the end.
        list.Remove(id);
        if (listed) list.Add(id);
    }

    /// <summary>Sets how long this effect runs — a positive number of seconds, or back to its default.</summary>
    public void SetDuration(EffectDefinition effect, int seconds)
    {
        // Zero, negative or default-equal values clear the override. The default is truncated to
        // whole seconds for this comparison, so a 7.5-second default matches 7.
        if (seconds <= 0 || seconds == (int)effect.DefaultDuration.TotalSeconds)
            Config.EffectDurations.Remove(effect.Id);
        else
            Config.EffectDurations[effect.Id] = seconds;
        SaveConfig();
    }

    private void OnActivated(ActivationEvent activation)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Re-posts itself onto the UI thread, so _effectTargets, history and the dock are touched
        // only there.
        if (dispatcher is not null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => OnActivated(activation)); return; }

        var duration = activation.Duration ?? DurationFor(activation.Effect);
        foreach (var slot in activation.Targets)
        {
            if (!_effectTargets.TryGetValue(slot, out var running)) _effectTargets[slot] = running = new(StringComparer.Ordinal);
            // Re-firing an effect already tracked on a slot bumps its instance number. This
            // changes the status signature even when the countdown reads the same.
            var instance = running.TryGetValue(activation.Effect.Id, out var existing) ? existing.Instance + 1 : 1;
            // Instant effects are shown for InstantDisplayTime. Math.Max(1, …) keeps Total at one
            // second or more, which the progress division later relies on.
            var total = duration > TimeSpan.Zero ? duration : InstantDisplayTime;
            running[activation.Effect.Id] = new(Math.Max(1, total.TotalSeconds), DateTimeOffset.UtcNow, instance);
        }

        // One task per target, in target order. Local runs and refusals are already completed;
        // only relay sends can still be pending.
        var work = new List<Task<bool>>();
        foreach (var slot in activation.Targets)
        {
            // Targets refused by CanRun are logged with a reason that depends on StreamerOnly and
            // counted as failed.
            if (!Targets.CanRun(activation.Effect, slot))
            {
                Log.Warn(activation.Effect.StreamerOnly
                    ? $"   ↳ \"{activation.Effect.DisplayName}\" only plays on your own PC: its file is missing or over {64L} MB."
                    : $"   ↳ \"{activation.Effect.DisplayName}\" can't reach {Roster.NameFor(slot)}: their Splash or the server is too old to receive files.");
                work.Add(Task.FromResult(false));
            }
            else if (slot == TargetSlot.Streamer)
            {
                // The streamer's own PC runs the effect through Engine at once and counts as a
                // success.
                Engine.Run(activation.Effect, duration);
                work.Add(Task.FromResult(true));
            }
            else if (!Targets.IsOnline(slot))
            {
                Log.Warn($"   ↳ {Roster.NameFor(slot)} is offline.");
                work.Add(Task.FromResult(false));
            }
            else
            {
                // Guests who are online receive the effect over the relay; its task answers
                // whether they ran it.
                work.Add(Relay.RunEffectAsync(slot, activation.Effect, duration));
            }
        }

        // The history entry stays pending while any target is still working, and is settled once every
        // target has answered.
        var appliedImmediately = work.Any(w => !w.IsCompleted);
        // appliedImmediately is true when some target has not answered yet; it decides how the
        // history entry is settled.
        var historyId = AddHistory(activation, appliedImmediately);
        var outcomes = Task.WhenAll(work);
        // The receipt, when present, gets a task that turns true if at least one target ran the
        // effect.
        activation.Receipt?.Add(outcomes.ContinueWith(_ => _.Result.Any(r => r),
            TaskScheduler.Default));
        // With every task already complete, outcomes.Result does not block. Any failed target then
        // settles the entry false right away.
        if (appliedImmediately) SettleHistoryAsync(historyId, outcomes);
        else if (!outcomes.Result.All(r => r)) SettleHistory(historyId, false);

        PublishDock();
        PublishEffectStatus();
    }

    /// <summary>Once every running target has answered, so a dead outbound link surfaces as success=false
    /// on the history entry instead of spinning "running" forever.</summary>
    private async Task SettleHistoryAsync(long historyId, Task<bool[]> outcomes)
    {
        // Awaited off the UI thread; SettleHistory is posted back to the dispatcher like every
        // other history change.
        var results = await outcomes;
        var ok = results.All(r => r);
        Application.Current.Dispatcher.BeginInvoke(() => { SettleHistory(historyId, ok); });
    }

    /// <summary>Publishes the effects running on each target, dropping finished ones and those of PCs that
    /// went offline; only sends when the snapshot actually changes.</summary>
    private void PublishEffectStatus()
    {
        // The engine's live remaining seconds for the streamer's effects, keyed by effect id.
        var localLive = Engine.ActiveSnapshot().ToDictionary(e => e.id, e => e.remaining);
        var targets = new List<StatusTarget>();
        foreach (var slot in TargetSlotExtensions.AllConcreteSlots)
        {
            if (!_effectTargets.TryGetValue(slot, out var running)) continue;
            var isStreamer = slot == TargetSlot.Streamer;
            // Records on an offline guest are discarded, so the guest drops out of the status
            // until it fires again.
            if (!isStreamer && !Targets.IsOnline(slot)) { running.Clear(); continue; }
            var now = DateTimeOffset.UtcNow;
            var active = new List<StatusEffect>();
            foreach (var (effectId, record) in running.ToList())
            {
                EffectDefinition? def = EffectCatalog.Find(effectId);
                // An id missing from the catalog gives a null comparison, which counts as false,
                // so the effect is treated as having a duration.
                var durationless = def?.DefaultDuration <= TimeSpan.Zero;
                int remaining;
                // Guest and durationless effects count down from their recorded start. Streamer
                // effects use the engine's own remaining time.
                if (!isStreamer || durationless)
                {
                    remaining = (int)Math.Ceiling(record.Total - (now - record.At).TotalSeconds);
                }
                else if (localLive.TryGetValue(effectId, out var liveRemaining)) remaining = liveRemaining;
                else if (now - record.At > TimeSpan.FromSeconds(2)) { running.Remove(effectId); continue; }
                else continue;
                // Expired records are removed here, so the dictionary shrinks as effects end.
                if (remaining <= 0) { running.Remove(effectId); continue; }
                var duration = durationless ? 0.0 : record.Total;
                // Progress is the share of time left: Total 30 with 12 seconds gone gives 18/30 =
                // 0.6, clamped to 0..1.
                var progress = Math.Clamp((record.Total - (now - record.At).TotalSeconds) / record.Total, 0, 1);
                active.Add(new StatusEffect(effectId, def?.NameKey ?? effectId, remaining, progress, record.Instance, duration));
            }
            if (active.Count == 0) continue;
            targets.Add(new StatusTarget((int)slot, Roster.NameFor(slot), Roster.ColourFor(slot), IconVersionFor(slot),
                active.OrderBy(e => e.EffectId, StringComparer.Ordinal).ToList()));
        }

        // The signature covers names, colours, icon versions and whole seconds, but not progress.
        // It therefore changes at most once a second per effect.
        var signature = string.Join("|", targets.Select(t =>
            $"{t.Slot}:{t.Name}:{t.Colour}:{t.IconVersion}:" +
            string.Join(",", t.Effects.Select(e => $"{e.EffectId}#{e.Instance}={e.SecondsRemaining}"))));
        if (signature == _lastStatusSignature) return;
        _lastStatusSignature = signature;

        Widget.BroadcastEffects(targets);
        Widget.SetFeed("effects-running", targets);
    }

    public long IconVersionFor(TargetSlot slot)
    {
        var p = Roster.IconPathFor(slot);
        // The icon file's last-write ticks serve as its version, 0 when the path is empty or the
        // file is gone. Rewriting the icon changes the status signature.
        return string.IsNullOrWhiteSpace(p) || !File.Exists(p) ? 0 : File.GetLastWriteTimeUtc(p).Ticks;
    }

    /// <summary>The main "Connect" flow: reuse stored tokens if they're still valid — no browser at all;
    /// only when there's nothing valid to restore does it open the browser for the OAuth consent.</summary>
    public async Task ConnectAsync(CancellationToken ct, bool openBrowser = true)
    {
        // Stored tokens are tried first; the consent flow runs only when nothing could be
        // restored.
        if (await TryConnectAsync(ct)) return;

        _twitchPlatform.SetLinking(true);
        // The linking flag is cleared even if authorization throws or is cancelled.
        try { await _auth.AuthorizeAsync(ct, openBrowser); }
        finally { _twitchPlatform.SetLinking(false); }
        // A new channel means a new chat identity — restarting the chat client picks the new
        // tokens up; the event link restarts with FinishConnectAsync.
        await Chat.StopAsync();
        // Chat restarts on the new tokens before the event link starts in FinishConnectAsync.
        StartChat();
        await FinishConnectAsync(ct);
    }

    /// <summary>Reconnects from stored tokens without ever opening a browser — false when there's
    /// nothing valid to restore.</summary>
    public async Task<bool> TryConnectAsync(CancellationToken ct)
    {
        SaveConfig();
        if (!await _auth.TryRestoreSessionAsync(ct)) return false;
        await FinishConnectAsync(ct);
        return true;
    }

    private async Task FinishConnectAsync(CancellationToken ct)
    {
        // Relies on BroadcasterId being set once a session is restored or authorized.
        var owned = await _helix.GetOwnCustomRewardsAsync(BroadcasterId!, ct);
        Log.Info(owned.Count == 0
            ? "No rewards owned by this app yet - run a sync from the Rewards tab."
            : $"{owned.Count} reward(s) owned by this app.");

        // The event link starts only after the owned-rewards lookup, so a failing Helix call
        // leaves it stopped.
        _eventSub.Start();
        _twitchPlatform.NotifyChanged();
    }

    public async Task DisconnectAsync()
    {
        await _eventSub.StopAsync();
        Log.Info("Disconnected from Twitch.");
    }

    /// <summary>Signs out: stops the live links, ends the chat session and deletes the stored Twitch
    /// tokens. Nothing continues under the old account — only a fresh connect signs in again.</summary>
    public async Task SignOutAsync()
    {
        // The event link stops first, then chat, and only then are the tokens deleted and
        // listeners told.
        await DisconnectAsync();
        await Chat.StopAsync();
        _auth.SignOut();
        _twitchPlatform.NotifyChanged();
        Log.Info("Signed out. Stored Twitch tokens deleted.");
    }

    public async Task<int> ScanRewardsAsync(CancellationToken ct)
    {
        // Without a broadcaster id it logs a warning and returns 0 before any Helix call.
        if (string.IsNullOrEmpty(BroadcasterId)) { Log.Warn("Connect to Twitch before scanning rewards."); return 0; }

        var live = await _helix.GetAllCustomRewardsAsync(BroadcasterId, ct);
        TwitchPlatform.SetRewards(live.Select(r => (r.Id, r.Title, r.Cost)));
        // Ids of the rewards this app owns; only those are marked Manageable.
        var owned = (await _helix.GetOwnCustomRewardsAsync(BroadcasterId, ct)).Select(reward => reward.Id).ToHashSet(StringComparer.Ordinal);
        // The existing plan indexed by reward id. Entries without a RewardId, or whose reward is
        // gone from the channel, are left out of the rebuilt plan.
        var plan = Plan.Entries.Where(entry => entry.RewardId is not null).ToDictionary(entry => entry.RewardId!, StringComparer.Ordinal);
        var updated = new List<RewardPlanEntry>();
        foreach (var reward in live)
        {
            // A known reward keeps its plan entry and effect mapping; title, cost and Twitch flags
            // are overwritten from the live data.
            var entry = plan.GetValueOrDefault(reward.Id) ?? new RewardPlanEntry { RewardId = reward.Id };
            entry.Title = reward.Title;
            entry.Cost = reward.Cost;
            entry.Manageable = owned.Contains(reward.Id);
            entry.EnabledOnTwitch = reward.IsEnabled;
            entry.PausedOnTwitch = reward.IsPaused;
            updated.Add(entry);
        }
        // The plan is replaced in one assignment, sorted by title without regard to case.
        Plan.Entries = [.. updated.OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)];
        SavePlan();
        // Rewards with no effect mapped are counted only for the log line.
        var unmapped = Plan.Entries.Count(entry => string.IsNullOrEmpty(entry.EffectId));
        Log.Info($"{Plan.Entries.Count} reward(s) on the channel" +
                 (unmapped == 0 ? "." : $", {unmapped} not yet mapped to a punishment."));
        // Listeners are told after the plan is saved, so what they read matches the file.
        RewardsChanged?.Invoke();
        return Plan.Entries.Count;
    }
}

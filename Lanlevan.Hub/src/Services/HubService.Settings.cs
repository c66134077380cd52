/*
 * Holds the hub's services and settings in one partial class that windows bind to, and sends each
 * chord from the global hotkey listener to the clip, marker, fast-edit, overlay or widget-pack
 * option action it matches. Settings are written through SaveConfig, which pushes engine options
 * into the running engine and then republishes rewards and the dock, or through SaveConfigSoon,
 * which folds rapid edits into one delayed write on the UI dispatcher. The master switch
 * TriggersArmed and the per-source switches in Config.Triggers decide, through IsTriggerOn,
 * whether a non-manual activation may act. Panic and the dock commands both change that master
 * switch. Activations go into a history list of at most 50 entries, newest first, and the relay
 * later settles each entry as delivered or failed. Dock layouts keep sections and sizes as
 * parallel lists, and the extra docks are stored at index dock minus one.
 */
using System.Windows;
using System.Windows.Threading;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Voting;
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
using Lanlevan.Hub.Targeting;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Voting;
using Lanlevan.Hub.Watchers;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Services;

/// <summary>
/// The app. One object that owns every service a window needs, so the
/// controls bind to properties instead of reimplementing logic. All state
/// the UI reads is either a plain value or an ObservableCollection.
/// </summary>
public sealed partial class HubService : IAsyncDisposable
{
    public EffectsMirror? EffectsMirror { get; }
    public OverlayService Overlay { get; }
    public event Action? RewardsChanged;
    public AppLog Log { get; }
    public HubConfig Config { get; }
    /// <summary>
    /// Only this class can replace the plan, because the setter is private; SavePlan writes
    /// whatever the plan holds at that moment.
    /// </summary>
    public RewardPlan Plan { get; private set; }
    public SlotRoster Roster { get; }
    public TargetRegistry Targets { get; }
    public ActivationPipeline Pipeline { get; }
    public EffectEngine Engine { get; }
    public HelperClient Helper { get; }
    public ChatClient Chat { get; }

    /// <summary>
    /// The other platforms, read as an extra viewer list. Empty when none of
    /// them are connected, so Twitch-only stays exactly as it was.
    /// </summary>
    public PlatformHub Platforms { get; }

    /// <summary>
    /// Everything about polls and predictions: counts, progress, the vote
    /// decisions. The chat client only reads it; it never lives there.
    /// </summary>
    public PollService Polls { get; }

    /// <summary>
    /// What puts the pack behind an OBS browser source. The port it is on
    /// changes from run to run, so settings and binds read it from here.
    /// </summary>
    public WidgetServer Widget { get; }

    /// <summary>
    /// Keeps the OBS side of the widget quality setting in step with the hub.
    /// </summary>
    public ObsQualitySync ObsQuality { get; }

    /// <summary>
    /// The canvas size an installed pack is drawn at under a profile: its own,
    /// or that of the style chosen for it, with the style's options merged in.
    /// </summary>
    public (int width, int height) WidgetSize(InstalledPack pack, string? profile)
    {
        // Starts from the pack's own options for this profile. When a non-built-in style is active
        // for the pack's widget kind, that style's options replace these key by key before sizing.
        var options = Packs.SettingsFor(pack, profile);
        // A widget pack's size follows the style the streamer chose for it:
        // that is the size it is drawn at.
        if (WidgetKinds.StyleKind(pack) is { } widget &&
            Styles.Active(widget, profile) is { BuiltIn: false } style)
        {
            // This is a new dictionary, so overwriting keys with style values leaves the options
            // returned by Packs unchanged.
            var merged = new Dictionary<string, System.Text.Json.JsonElement>(options);
            // Style values win on a shared key: a pack width of 800 and a style width of 1280 give
            // 1280.
            foreach (var (key, value) in Styles.OptionsFor(widget, style, profile)) merged[key] = value;
            return WidgetSizes.For(style, merged);
        }

        // Packs without a style kind, or whose active style is built in, are sized from the pack
        // and its own options.
        return WidgetSizes.For(pack, options);
    }

    /// <summary>
    /// The size of the widget page at a URL served by lanlevan's own widget server,
    /// or null for anything that is not one.
    /// </summary>
    private (int width, int height)? WidgetSizeOfPage(string url)
    {
        // Only absolute loopback URLs on the widget server's current port, with a path starting
        // with /w/, qualify. Anything else returns null, including a widget URL left over from an
        // earlier run's port.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            !uri.IsLoopback || uri.Port != Widget.Port ||
            !uri.AbsolutePath.StartsWith("/w/", StringComparison.OrdinalIgnoreCase)) return null;
        // The rest of the path becomes a pack id and an optional profile: /w/mypack/night/ gives
        // [mypack, night] once the slashes are trimmed.
        var parts = uri.AbsolutePath["/w/".Length..].Trim('/').Split('/');
        // A path with three or more segments is some other page, so it returns null.
        if (parts.Length is < 1 or > 2) return null;
        // Invoke runs the pack and style lookups on the UI dispatcher and blocks this caller until
        // they return.
        return Application.Current.Dispatcher.Invoke(() =>
        {
            // Each segment is unescaped, so ids and profile names that contain escaped characters
            // still match.
            var pack = Packs.Find(Uri.UnescapeDataString(parts[0]));
            if (pack is null) return ((int, int)?)null;
            var profile = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : null;
            // A profile the pack does not have makes the whole URL unknown; it does not fall back
            // to the pack's default size.
            if (profile is not null && !Packs.HasProfile(pack, profile)) return ((int, int)?)null;
            return WidgetSize(pack, profile);
        });
    }

    /// <summary>The out-of-the-box look library every team style builds on.</summary>
    public StyleLibrary Styles { get; }

    /// <summary>The library of installed widget packs and their per-profile options.</summary>
    public PackLibrary Packs { get; }

    public StreamProfile Profile { get; private set; }

    public WatcherService Watchers { get; }

    public HotkeyListener Hotkeys { get; }
    public MediaService Media { get; }

    /// <summary>
    /// Rebuilds the global binding list from the hub settings and any installed widget packs.
    /// Must be called after a config write that may have changed either set of chords.
    /// </summary>
    public void ApplyBindings()
    {
        // Pack chords are collected first, then the hub's keys. Any chord string that fails to
        // parse is skipped without affecting the rest of the list.
        var chords = new List<Chord>();
        foreach (var (binding, _, _) in Packs.Bindings())
            if (HotkeyListener.TryParse(binding.Chord, out var c)) chords.Add(c);
        if (HotkeyListener.TryParse(Config.Voice.ClipHotkey, out var clip)) chords.Add(clip);
        if (HotkeyListener.TryParse(Config.Voice.MarkerHotkey, out var marker)) chords.Add(marker);
        if (HotkeyListener.TryParse(Config.Voice.FastEditHotkey, out var fastEdit)) chords.Add(fastEdit);
        // The overlay's edit and toggle chords are registered only while the overlay is enabled.
        if (Config.Overlay.Enabled)
        {
            if (HotkeyListener.TryParse(Config.Overlay.EditHotkey, out var edit)) chords.Add(edit);
            if (HotkeyListener.TryParse(Config.Overlay.ToggleHotkey, out var toggle)) chords.Add(toggle);
        }
        // The list can hold the same chord twice when a pack binding and a hub key coincide;
        // OnHotkey then runs every action that matches the one press.
        Hotkeys.SetChords(chords);
    }
    /// <summary>
    /// The window in front belongs to a process running as administrator while
    /// the admin games helper is not connected: lanlevan's key presses do not land
    /// there. Raised once per program name.
    /// </summary>
    public event Action<string /* exe */, bool /* lanlevan runs as administrator yet */>? ElevatedAppInFront;

    private void CheckForegroundElevation()
    {
        try
        {
            // Returns early when the helper is connected, admin games are on their way, the
            // foreground is not elevated, the exe is in NotGames, or the exe was already reported.
            // The HashSet Add both tests and records the exe, so the warning goes out once per
            // program name.
            if (Helper.IsConnected || AdminGamesOnTheirWay ||
                !Lanlevan.Core.Interop.Elevation.ForegroundIsAboveUs(out var exe) ||
                NotGames.Contains(exe) || !_elevatedSeen.Add(exe)) return;
            // The text depends on whether lanlevan is set to run as administrator. If it is, the
            // helper has to be restarted; if not, the setting has to be turned on.
            var asAdmin = Config.RunAsAdministrator;
            Log.Warn(asAdmin
                ? $"{exe} runs as administrator and the admin games helper is not running, so lanlevan's keys do not reach it. Turn \"Work with admin games\" off and on again in Settings."
                : $"{exe} runs as administrator: lanlevan's keys do not reach it and bound keys are not seen while it is in front. Turn on \"Work with admin games\" in Settings to fix this.");
            // Listeners receive the exe name and the same administrator flag, so they can show the
            // matching advice.
            ElevatedAppInFront?.Invoke(exe, asAdmin);
        }
        catch (Exception e) { Log.Warn($"Could not check the window in front for elevation: {e.Message}"); }
    }

    /// <summary>
    /// Every global chord the user bound lands here. One listener, one message
    /// pump, for keyboard and mouse alike.
    /// </summary>
    private void OnHotkey(Chord chord)
    {
        // Every configured chord string is parsed again on each press, so matching always uses the
        // current settings. A clip press counts only when strictly more than ClipKeyCooldown has
        // passed since the last accepted one.
        if (HotkeyListener.TryParse(Config.Voice.ClipHotkey, out var clipKey) && clipKey == chord &&
            DateTimeOffset.UtcNow - _lastClipKey > ClipKeyCooldown)
        {
            // The time is stored only for accepted presses, so pressing repeatedly during the
            // cooldown does not extend it.
            _lastClipKey = DateTimeOffset.UtcNow;
            Log.Info($"Clip key {chord} pressed.");
            // Clip runs directly on the calling thread with the press time, whereas the marker
            // below is queued to the UI dispatcher.
            Moments.Clip(DateTimeOffset.UtcNow, $"clip key {chord}");
        }

        // The marker shares ClipKeyCooldown but keeps its own last-press time, so a clip and a
        // marker can fire back to back.
        if (HotkeyListener.TryParse(Config.Voice.MarkerHotkey, out var markerKey) && markerKey == chord &&
            DateTimeOffset.UtcNow - _lastMarkerKey > ClipKeyCooldown)
        {
            _lastMarkerKey = DateTimeOffset.UtcNow;
            Log.Info($"Marker key {chord} pressed.");
            // BeginInvoke queues the marker on the UI thread without waiting for it, so this
            // handler returns straight away.
            Application.Current.Dispatcher.BeginInvoke(() =>
                Moments.Marker($"marker key {chord}"));
        }

        // Fast edit and both overlay keys have no cooldown: every matching press acts.
        if (HotkeyListener.TryParse(Config.Voice.FastEditHotkey, out var fastEditKey) && fastEditKey == chord)
            Moments.FastEdit();

        // These are matched even while the overlay is disabled. ApplyBindings does not register
        // them then, so they arrive only when a pack binding uses the same chord.
        if (HotkeyListener.TryParse(Config.Overlay.EditHotkey, out var editKey) && editKey == chord)
            Overlay.ToggleEditing();

        if (HotkeyListener.TryParse(Config.Overlay.ToggleHotkey, out var visKey) && visKey == chord)
            Overlay.ToggleVisible();

        // Every pack binding on this chord applies, across all packs and profiles. ValueAfter
        // gives the option's next value for the binding's action, and a null value means this
        // binding does nothing.
        foreach (var (binding, pack, profile) in Packs.Bindings())
        {
            if (!HotkeyListener.TryParse(binding.Chord, out var c) || c != chord) continue;
            // The new value is saved immediately through the same setter a typed edit uses.
            var value = Packs.ValueAfter(pack, profile, binding.Key, binding.Action);

            // The option's own setter, exactly as if the streamer had typed the value
            // into the widget page.
            if (value is { } v) SetPackSetting(pack.Id, profile, binding.Key, v, save: true);
        }
    }

    /// <summary>
    /// A pack option's value changed: from a bound key here, or from a page
    /// that puts its options above the players. Handlers update their windows
    /// in place so neither one's model is overwritten by a save.
    /// </summary>
    public event Action<string, string?, string>? PackSettingChanged;

    public RelayService Relay { get; }
    public event Action<bool>? ConnectionStateChanged;
    public event Action<bool>? ChatStateChanged;
    /// <summary>True when the Lanlevan relay is up, false when it drops. The widget notice rides it.</summary>
    public event Action<bool>? RelayStateChanged;
    public event Action<(int Position, int Size)?>? RelayQueueChanged;
    public event Action<bool>? RelayRestingChanged;
    public event Action<RelayAccess>? RelayAccessChanged;
    /// <summary>
    /// The signed-in broadcaster's login, or null before the first sign-in.
    /// </summary>
    public string? BroadcasterLogin => string.IsNullOrEmpty(_auth.Tokens.Login) ? null : _auth.Tokens.Login;

    /// <summary>
    /// Twitch's own user id for the signed-in broadcaster.
    /// </summary>
    private string BroadcasterId => _auth.Tokens.UserId;

    /// <summary>
    /// Debounces config writes. Each call restarts a three-second timer, so only the last call of a
    /// burst writes: slider moves at 0 s, 1 s and 2 s produce one write at 5 s.
    /// </summary>
    public void SaveConfigSoon()
    {
        // Values edited rapidly (the master volume by dragging its slider) all
        // persist as one write instead of rewriting the file on every change.
        if (_saveSoon is null)
        {
            // The timer is created on first use and bound to the application's dispatcher, so Tick
            // runs on the UI thread.
            _saveSoon = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(3),
            };
            _saveSoon.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once per burst; a DispatcherTimer left
                // running would write every three seconds.
                _saveSoon.Stop();
                // This path only writes the file and schedules the upload. Unlike SaveConfig, it
                // does not push engine options, sync rewards or publish the dock.
                JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
                ScheduleSettingsUpload();
            };
        }
        // Stop followed by Start restarts the full interval, even if the timer was already
        // counting down.
        _saveSoon.Stop();
        _saveSoon.Start();
    }

    public void SaveConfig()
    {
        // Engine-facing settings are pushed into the running engine before the write, so effects
        // started after this call use the new monitor, injection and microphone choices.
        Engine.MonitorIndex = Config.PunishmentMonitorIndex;
        if (EffectsMirror is not null) EffectsMirror.Enabled = Config.EffectsObsLayer;
        Engine.AllowInjection = Config.AllowInputInjection;
        Engine.ReplacedMicrophone = Config.SoundEffectMicrophone;
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        // Whatever the active profile is showing must also be the one on disk,
        // or the next switch back would show an older version of it.
        CaptureActivePreset();
        // After the file is written, the change fans out in order: the Helix client, reward sync,
        // the dock, the settings upload and the donation menu.
        _helix.UpdateConfig(Config);
        RequestRewardSync();
        PublishDock();
        ScheduleSettingsUpload();
        ScheduleDonationMenu();
    }

    public VoiceListener Voice { get; }
    public ClipService Clips { get; }
    public MomentService Moments { get; }
    public bool IsListening => Voice.IsListening;

    /// <summary>
    /// Deletes a downloaded speech model and applies the fallback's state, so
    /// the page stops offering to listen for something that is gone.
    /// </summary>
    public async Task DeleteModelAsync(SpeechModel model)
    {
        // Stopping and deleting run on a pool thread so the UI thread never waits on the file
        // deletion. The recogniser is stopped first so it is not running on the model being
        // deleted.
        await Task.Run(() =>
        {
            Voice.Stop();
            SpeechModels.Delete(model);
            Log.Info($"Deleted the speech model {model.Name}.");
        });
        // ApplyVoiceAsync restarts listening only when the configured engine and language still
        // have an installed model, so deleting the model in use leaves voice stopped.
        await ApplyVoiceAsync();
    }
    /// <summary>
    /// The web account: who signed in, against which server, and the token the
    /// relay's HTTP endpoints answer to. Absent under the fallback login - the
    /// widget feeds still work, the conveniences do not, and the wizard asks.
    /// </summary>
    public SiteAccount? Account { get; }

    /// <summary>
    /// Which relay the broadcaster's lanlevan talks to, and why: the LAN one when
    /// it answers on this network, the web one otherwise. Made once at start-up
    /// and never changed during a session - a session lives on one relay.
    /// </summary>
    public ServerChoice Servers { get; }
    /// <summary>
    /// Whether the signed-in broadcaster may clip: the separate grant kept
    /// false until it is needed - clips:edit can publish a channel's clips so
    /// anyone may watch them, and a viewer who declines the re-authorisation
    /// must keep the rest.
    /// </summary>
    public bool CanClip
    {
        get
        {
            // Without a Twitch account this reports true, and an empty granted-scope list also
            // counts as allowed. Otherwise clips:edit, channel:manage:clips and user:write:chat
            // must all be granted.
            if (TwitchAccount is null) return true;
            return _auth.GrantedScopes.Count == 0 ||
                   (_auth.GrantedScopes.Contains("clips:edit") &&
                    _auth.GrantedScopes.Contains("channel:manage:clips") &&
                    _auth.GrantedScopes.Contains("user:write:chat"));
        }
    }

    /// <summary>True when Twitch granted some scopes but not all those lanlevan asks for.</summary>
    private bool TwitchLacksScopes =>
        _auth.GrantedScopes.Count > 0 &&
        TwitchApp.ScopeList.Any(s => !_auth.GrantedScopes.Contains(s));

    /// <summary>Applies the current settings to the running recogniser, or stops it when voice is off.</summary>
    public Task ApplyVoiceAsync() => Task.Run(() =>
    {
        // ShownLanguage, not Language: English-only models ignore a remembered Dutch.
        var voice = Config.Voice;
        // The model is looked up by engine and ShownLanguage. If it is missing or voice commands
        // are off, the recogniser is stopped instead of started.
        bool usableModel = SpeechModels.For(voice.Engine, voice.ShownLanguage).IsInstalled;
        if (!Config.VoiceCommandsEnabled || !usableModel)
        {
            Voice.Stop();
            return;
        }
        // The recogniser gets the main microphone, the language and engine, and both the clip and
        // marker phrase lists.
        Voice.Start(Config.MainMicrophoneId, voice.ShownLanguage,
            Config.Voice.ClipPhrases, Config.Voice.Engine, Config.Voice.MarkerPhrases);
    });

    public void SavePlan() => JsonStore.Save(LanlevanPaths.HubRewardPlanFile, Plan);
    public void SaveRoster()
    {
        // The roster file is written before the relay republish, so the relay recomputes its
        // composites from the saved roster.
        JsonStore.Save(LanlevanPaths.HubSlotsFile, Roster);
        // React rows, votes and renames live in the roster and are served live, but the panel's
        // sandbox origin has no localStorage, so its local copy goes out too. The derived
        // name and colour lists already rode the slot_names/slot_colours composite, which
        // the relay recomputes from this roster in RepublishAsync, so an auto-placement
        // display change still reaches a remote panel's cached bundle.
        Relay.RepublishAsync();
        // Rewards are resynced and the lanlevan feeds republished as well, so roster changes reach
        // those too.
        RequestRewardSync();
        PublishLanlevanFeeds();
    }

    /// <summary>
    /// Whether lanlevan acts on things by design - reactions on, triggers or dock
    /// switches. The widget page shows its notice and dims while it is false;
    /// test buttons stay live.
    /// </summary>
    public bool TriggersArmed { get; private set; }

    /// <summary>Raised on every actual change, also the dock and tray switches.</summary>
    public event Action<bool>? TriggersArmedChanged;

    /// <summary>
    /// An unchanged value returns at once. The log line, the event, the reward sync and the dock
    /// publish happen only on a real flip.
    /// </summary>
    public void SetTriggersArmed(bool armed)
    {
        if (TriggersArmed == armed) return;
        TriggersArmed = armed;
        Log.Info(armed ? "Triggers switched on." : "Triggers switched off - nothing will fire.");
        TriggersArmedChanged?.Invoke(armed);
        RequestRewardSync();
        PublishDock();
    }

    /// <summary>Stops everything running, here and on the companions, and switches lanlevan off - the widget page's Panic.</summary>
    public void Panic()
    {
        // Effects are stopped before disarming, so Panic halts running effects even when triggers
        // were already off and SetTriggersArmed does nothing.
        Engine.StopAll();
        _ = Relay.StopAllAsync();
        SetTriggersArmed(false);
    }

    /// <summary>
    /// The one answer to "may lanlevan act on a <paramref name="source"/>": a manual
    /// activation always may; everything else needs the master switch, and then
    /// the per-source switch where there is one.
    /// </summary>
    public bool IsTriggerOn(ActivationSource source)
    {
        // Manual short-circuits before the master switch. For every other source, TriggersArmed
        // must be true and the switch expression then decides. With triggers armed and Donations
        // off, ChannelPoints follows its own switch, Donation gives false and Owner gives true.
        // TipPlugin follows the Donations switch; unlisted sources are always refused.
        return source == ActivationSource.Manual || TriggersArmed && source switch
        {
            ActivationSource.ChannelPoints => Config.Triggers.ChannelPoints,
            ActivationSource.ChatVote => Config.Triggers.Voting,
            ActivationSource.Donation => Config.Triggers.Donations,
            ActivationSource.TipPlugin => Config.Triggers.Donations,
            // An owner's own command fires what it names: the per-source switches
            // do not ask. The master switch still answers.
            ActivationSource.Owner => true,
            // Widget shortcuts are direct activations, as deliberate as the
            // owner's own, so the per-source switches do not ask. The master
            // switch still answers.
            ActivationSource.Widget => true,
            _ => false,
        };
    }

    /// <summary>Starts a vote now, switching voting on first when it is off.</summary>
    public bool StartVoteNow()
    {
        // While a blocker applies (triggers disarmed or chat disconnected), this returns false and
        // leaves settings untouched.
        if (VoteBlocker() is not null) return false;
        // Voting is switched on, saved and announced before the poll starts, so listeners see the
        // switch on while the vote runs.
        if (!Config.Triggers.Voting)
        {
            Config.Triggers.Voting = true;
            SaveConfig();
            TriggerSettingsChanged?.Invoke();
        }
        Polls.Start();
        return true;
    }

    /// <summary>Cancels a running vote and switches voting off.</summary>
    public void CancelVote()
    {
        // The poll is cancelled whatever the switch says. Settings are written and announced only
        // if voting was actually on.
        Polls.Cancel();
        if (!Config.Triggers.Voting) return;
        Config.Triggers.Voting = false;
        SaveConfig();
        TriggerSettingsChanged?.Invoke();
    }

    /// <summary>The text key saying why a vote cannot start now, or null when it can.</summary>
    public string? VoteBlocker()
    {
        // The master switch is checked first, so with triggers off and chat down the reason given
        // is the master switch.
        if (!TriggersArmed) return "vote.blocked.master";
        return Chat.IsConnected ? null : "vote.chatDisconnected";
    }

    public event Action? TriggerSettingsChanged;

    /// <summary>
    /// Flips one of the page's switches: "armed", "voting", "rewards", "donations".
    /// Unknown names do nothing.
    /// </summary>
    public void SetTriggerSwitch(string which, bool on) => OnDockCommand(which, on);

    /// <summary>
    /// "armed" goes through SetTriggersArmed and returns, because it is not a config field. The
    /// per-source switches are written to Config and then share one save and one
    /// TriggerSettingsChanged. Unknown commands return without saving.
    /// </summary>
    private void OnDockCommand(string command, bool on)
    {
        switch (command)
        {
            case "armed":
                SetTriggersArmed(on);
                return;
            case "voting":
                Config.Triggers.Voting = on;
                break;
            case "rewards":
                Config.Triggers.ChannelPoints = on;
                break;
            // The donations switch is matched against the DonationsFeed constant, not a literal.
            case DonationsFeed:
                Config.Triggers.Donations = on;
                break;
            default:
                return;
        }
        SaveConfig();
        TriggerSettingsChanged?.Invoke();
    }

    public long PointsSession { get; private set; }

    /// <summary>Adds points just spent to the session and all-time counts and republishes the dock.</summary>
    private void AddPoints(int points)
    {
        // Zero or negative amounts are ignored, so both counts only grow.
        if (points <= 0) return;
        // The counters, the file write and the dock publish all run on the UI thread, which is the
        // only place this class changes PointsSession.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            PointsSession += points;
            Config.PointsSpentTotal += points;
            JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
            PublishDock();
        });
    }

    /// <summary>Pending until the relay says otherwise, recent at once the way the old page showed it at completion.</summary>
    private long AddHistory(ActivationEvent activation, bool pending)
    {
        // Target names are joined in the activation's order: targets named A and B give "A, B".
        var who = string.Join(", ", activation.Targets.Select(Roster.NameFor));
        // The source becomes a fixed string, and any source not listed, including TipPlugin, is
        // recorded as Manual.
        var who2 = activation.Source switch
        {
            ActivationSource.ChannelPoints => "ChannelPoints",
            ActivationSource.ChatVote => "ChatVote",
            ActivationSource.Owner => "Owner",
            ActivationSource.Widget => "Widget",
            ActivationSource.Donation => "Donation",
            _ => "Manual",
        };
        // The instigator travels only when Twitch said who spent the points or
        // won the vote: a manual or test firing must land in history as it was.
        var who3 = activation.Source is ActivationSource.ChannelPoints or
            ActivationSource.ChatVote or ActivationSource.Donation or ActivationSource.TipPlugin
            ? activation.Instigator
            : "";
        // Each entry takes the next id from _historyId, a Unix time in milliseconds and the
        // relay's delivery window in seconds. The same id is returned so SettleHistory can find
        // the entry later.
        InsertHistory(new DockEntry(
            activation.Effect.NameKey, who, who2, who3,
            activation.Amount,
            Id: ++_historyId, Delivery: pending ? "pending" : "ok",
            Since: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Window: RelayService.DeliveryWindow.TotalSeconds));
        return _historyId;
    }

    private void InsertHistory(DockEntry entry)
    {
        // New entries go in at index 0. Past 50 entries the tail is cut, so adding to a full list
        // drops the entry pushed to index 50.
        _history.Insert(0, entry);
        if (_history.Count > 50) _history.RemoveRange(50, _history.Count - 50);
    }

    /// <summary>The relay's answer for a play: marks its history entry delivered or failed.</summary>
    private void SettleHistory(long id, bool delivered)
    {
        // An id that has already fallen out of the 50 kept entries is ignored, and the dock is not
        // republished.
        var i = _history.FindIndex(e => e.Id == id);
        if (i < 0) return;
        // Entries are replaced with a copy that changes only Delivery; every other field stays as
        // recorded.
        _history[i] = _history[i] with { Delivery = delivered ? "ok" : "failed" };
        PublishDock();
    }

    /// <summary>Stores the pages in the order they cycle and writes the file; the dock updates at once.</summary>
    public void SetDockSlots(IEnumerable<string> slots)
    {
        // HubConfig cleans the slots before they are stored, and the dock is published before the
        // file is written.
        Config.DockSlots = HubConfig.CleanDockSlots(slots);
        PublishDock();
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }

    /// <summary>
    /// Stores the main dock's sections and their proportional sizes, publishes
    /// at once, and writes the file. Either argument may be null for "unchanged".
    /// </summary>
    public void SetDockSections(IEnumerable<string>? sections, IEnumerable<double>? sizes = null) =>
        SetDockSections(0, sections, sizes);

    /// <summary>Docks are numbered 0 = main, then the extras in order.</summary>
    public int DockCount => 1 + Math.Min(2, Config.ExtraDockSections.Count);

    /// <summary>A dock's stored section sizes, equal where none were dragged.</summary>
    public List<double> DockSizesOf(int dock) => HubConfig.CleanDockSectionSizes(
        dock == 0 ? Config.DockSectionSizes
        : dock - 1 < Config.ExtraDockSizes.Count ? Config.ExtraDockSizes[dock - 1] : null,
        DockSectionsOf(dock).Count);

    /// <summary>Stores one dock's sizes and publishes at once - a divider being dragged.</summary>
    public void SetDockSizes(int dock, IEnumerable<double> sizes)
    {
        // Dock numbers outside 0..DockCount-1 are ignored. The dock's current sections are passed
        // back unchanged, so only the sizes change.
        if (dock >= 0 && dock < DockCount) SetDockSections(dock, DockSectionsOf(dock), sizes);
    }

    /// <summary>Stores one dock's sections and sizes, growing the extras to the dock's number.</summary>
    private void StoreDock(int dock, List<string> sections, List<double> sizes)
    {
        // Dock 0 writes the main dock's own fields. Extra docks are stored at index dock minus
        // one.
        if (dock == 0) { Config.DockSections = sections; Config.DockSectionSizes = sizes; return; }
        while (Config.ExtraDockSizes.Count < Config.ExtraDockSections.Count) Config.ExtraDockSizes.Add([]);
        // ExtraDockSections must already hold an entry at dock minus one. The loop above only
        // grows the sizes list to the same length, so both can be indexed together.
        Config.ExtraDockSections[dock - 1] = sections;
        Config.ExtraDockSizes[dock - 1] = sizes;
    }

    /// <summary>Adds an extra dock, up to two, showing the first section no dock shows yet, or nothing.</summary>
    public void AddExtraDock()
    {
        // At most two extras are allowed: when DockCount is 3, this returns without changing
        // anything.
        if (DockCount - 1 >= 2) return;
        // Collects every section shown on any dock, so the new dock takes the first kind in
        // DockSectionKinds that no dock shows yet.
        var used = Enumerable.Range(0, DockCount).SelectMany(DockSectionsOf).ToHashSet();
        var kind = HubConfig.DockSectionKinds.FirstOrDefault(k => !used.Contains(k));
        // The current extras' sizes are read through DockSizesOf before the rebuild, so they come
        // back fitted to their section counts.
        var dock1Sizes = Enumerable.Range(1, DockCount - 1).Select(DockSizesOf).ToList();
        // Both lists are rebuilt to exactly the existing extras plus the new one, which keeps them
        // parallel. With only the main dock, Take(0) leaves no extras, so the lists become
        // [[kind]] and [[1]]. When no kind is unused, the new dock starts empty.
        Config.ExtraDockSections = [..Config.ExtraDockSections.Take(DockCount - 1), kind is null ? [] : [kind]];
        Config.ExtraDockSizes = [..dock1Sizes, kind is null ? [] : new List<double> { 1 }];
        PublishDock();
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        DockSectionsChanged?.Invoke();
    }

    /// <summary>Removes one of the extra docks, down to the single main one when none is left.</summary>
    public void RemoveExtraDock(int dock)
    {
        // Dock 0 and any number past the last dock are ignored, so the main dock can never be
        // removed.
        if (dock < 1 || dock >= DockCount) return;
        Config.ExtraDockSections.RemoveAt(dock - 1);
        // The sizes are parallel to the sections: dropping one without the other
        // would point every later dock's dragged proportions at the wrong row.
        if (dock - 1 < Config.ExtraDockSizes.Count) Config.ExtraDockSizes.RemoveAt(dock - 1);
        PublishDock();
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        DockSectionsChanged?.Invoke();
    }

    public event Action? DockSectionsChanged;

    /// <summary>Whether the dock shows this section in any of its rows.</summary>
    private bool DockShows(string kind) => Enumerable.Range(0, DockCount).Any(d => DockSectionsOf(d).Contains(kind));

    /// <summary>
    /// The player buttons for the dock, one per slot in seat order, each carrying
    /// its colour. "disabled" in the roster, "offline" not in the game right
    /// now, "weak" connected but the relay socket shaky - the page shows the
    /// first that applies, and only "online" is lit.
    /// </summary>
    private List<DockPlayer> DockPlayers()
    {
        // RelayShaky is read once, so every player in the list is judged against the same value.
        var shaky = RelayShaky;
        // Slots are ordered by their numeric value. States are tested in the order disabled,
        // offline, weak, so a disabled slot that is online still shows as disabled.
        return Roster.Slots.OrderBy(s => (int)s.Slot).Select(slot => new DockPlayer(
            Roster.NameFor(slot.Slot), Roster.ColourFor(slot.Slot),
            !slot.Enabled ? "disabled"
            : !Targets.IsOnline(slot.Slot) ? "offline"
            : shaky ? "weak" : "online"))
            .ToList();
    }

    /// <summary>Percent, 0..200: past 100 amplifies. Saves the file only when asked to.</summary>
    public void SetMasterVolume(int percent, bool save)
    {
        // The percent is clamped to 0..200, and the sound effects master is then set as a
        // fraction: 80 gives 0.8.
        Config.MasterVolume = Math.Clamp(percent, 0, 200);
        Lanlevan.Core.Effects.Runtime.SoundEffects.Master = Config.MasterVolume / 100.0;
        // The widget is refreshed on every call, but the file is written only when save is true,
        // so a drag can pass false until it ends.
        Widget.Refresh();
        if (save) JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }

    public void SetWidgetQuality(int quality)
    {
        // The value is clamped to 0..3. An unchanged value returns before any write or refresh.
        quality = Math.Clamp(quality, 0, 3);
        if (quality == Config.WidgetQuality) return;
        Config.WidgetQuality = quality;
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        // Both halves act at once: the OBS side now, the widget side with the
        // refresh below.
        ObsQuality.Kick();
        Widget.Refresh();
    }

    public void SetDockScale(double scale, bool save)
    {
        // The scale is rounded to two decimals and then clamped to 1..2: 1.237 becomes 1.24 and
        // 2.5 becomes 2.
        Config.DockScale = Math.Clamp(Math.Round(scale, 2), 1, 2);
        PublishDock();
        if (save) JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }

    public void PublishStyles(bool save)
    {
        // Sources decide the look and which sections exist; the panel shows
        // whatever is published the next time the broadcaster opens it.
        Widget.Refresh();
        // Nothing here changes Config. The refresh publishes the current styles, and save only
        // controls whether the file is written too.
        if (save) JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }

    /// <summary>
    /// Sets one option of an installed widget pack. The page fires this as the
    /// streamer types, so it saves the file on its own - but without persisting
    /// the edit would be lost the next time an editable control redrew from the
    /// file. The keyboard path may pass save: false and ride the config's next
    /// write instead.
    /// </summary>
    public void SetPackSetting(string id, string? profile, string key, System.Text.Json.JsonElement value, bool save = true,
        bool force = false)
    {
        // A key with a '#' in it addresses a reward field, not an option.
        if (key.IndexOf('#') is > 0 and var colon)
        {
            // The key is split at its first '#': "reward#cost" gives "reward" and "cost". A '#' at
            // index 0 fails the > 0 test, so that key is handled as a plain option. This path
            // returns here, so save and force play no part in it.
            SetRewardFieldAsync(id, profile, key[..colon], key[(colon + 1)..], value);
            return;
        }

        var pack = Packs.Find(id);
        // An unknown pack id does nothing and writes nothing.
        if (pack is null) return;
        // The refresh and the change event happen only when Set reports a change. The event names
        // the owning option's key when OwnerAt finds one, and otherwise the key itself.
        if (Packs.Set(pack, profile, key, value, force))
        {
            Widget.Refresh();
            PackSettingChanged?.Invoke(id, profile, PackLibrary.OwnerAt(pack, key)?.Key ?? key);
        }
        // When save is true the file is written even if Set reported no change.
        if (save) JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }
}

/*
 * The hub's start: the constructor that loads the settings, plan and roster, creates every
 * service the other parts of HubService use and wires their events to the handlers those parts
 * declare, and the private state those parts keep. Dock sections are read and stored per dock
 * here too: dock 0 is the main dock, 1 and 2 the extras.
 */
using System.Collections.Concurrent;
using System.Windows.Threading;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Rewards;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Elevated;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Media;
using Lanlevan.Hub.Obs;
using Lanlevan.Hub.Overlay;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Presets;
using Lanlevan.Hub.Targeting;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Voting;
using Lanlevan.Hub.Watchers;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService
{
    /// <summary>
    /// Loads the settings, plan and roster, creates every service and wires them together. Effects
    /// and presets are prepared before the engine starts; the widget server starts last, once its
    /// feeds are set.
    /// </summary>
    public HubService(AppLog log)
    {
        Log = log;
        var ui = System.Windows.Application.Current.Dispatcher;
        Config = JsonStore.Load<HubConfig>(LanlevanPaths.HubConfigFile);
        // "Start armed": the triggers are on from the start when the streamer chose so.
        TriggersArmed = Config.EffectsStartWithApp;
        Plan = JsonStore.Load<RewardPlan>(LanlevanPaths.HubRewardPlanFile);
        Roster = JsonStore.Load<SlotRoster>(LanlevanPaths.HubSlotsFile);
        Targets = new TargetRegistry(Roster);
        Account = new SiteAccount(log, () => Servers.Current.HttpBase);
        Servers = new ServerChoice(log, () => Config, () => Account.Info?.Premium == true);
        LinkPreviews.Ask = Account.LinkPreviewAsync;
        PrepareEffects();
        Engine = new EffectEngine(log);
        EffectsMirror = new EffectsMirror(log);

        Packs = new PackLibrary(() => Config, () => Account.Info?.Premium == true);
        Styles = new StyleLibrary(() => Config, id => Packs.Find(id));
        Widget = new WidgetServer(log, () => Strings.Current, Styles, Packs, slot => Roster.IconPathFor((TargetSlot)slot));

        _auth = new TwitchAuthService(log, () => Config.TwitchClientId);
        _auth.AuthorizationPending += (uri, code) => TwitchAuthorizationPending?.Invoke(uri, code);
        _helix = new HelixClient(log, _auth);
        _eventSub = new EventSubClient(log);
        _eventSub.SessionReady += OnSessionReadyAsync;
        _eventSub.RedemptionReceived += OnRedemptionReceived;
        _eventSub.ConnectionChanged += up =>
        {
            if (!up) _twitchLive = false;
            ConnectionStateChanged?.Invoke(up);
        };
        Chat = new ChatClient(log, () => _auth.Tokens.Login);
        Chat.StateChanged += up => ChatStateChanged?.Invoke(up);

        Helper = new HelperClient(log);
        if (Config.RunAsAdministrator) _ = Helper.StartAsync();
        Hotkeys = new HotkeyListener(ui);
        Hotkeys.Pressed += OnHotkey;
        Pipeline = new ActivationPipeline(log, Targets, Roster, () => Config, IsTriggerOn);
        Relay = new RelayService(log, Servers, () => Config, Roster, Targets, RunRelayOwnerCommandAsync, () => Account.Token);
        Relay.ConnectionStateChanged += up => RelayStateChanged?.Invoke(up);
        Relay.QueueChanged += place => RelayQueueChanged?.Invoke(place);
        Relay.RestingChanged += resting => RelayRestingChanged?.Invoke(resting);
        Relay.AccessChanged += access => RelayAccessChanged?.Invoke(access);
        Account.Changed += () => _ = Relay.RepublishAsync();
        Pipeline.Activated += PublishActivation;
        _ownerCommands = new OwnerCommandRunner(log, Pipeline, Engine.StopAll, () => TriggersArmed, FindPlayer, Roster.NameFor, NoteOwnerCommand);

        Platforms = new PlatformHub();
        _twitchPlatform = new TwitchPlatform(() => TwitchAccount, () => Chat.IsConnected, () => (_session.Live, _session.Viewers),
            () => _auth.Tokens.IsLegacy, ct => ConnectAsync(ct), SignOutAsync);
        Chat.MessageReceived += _twitchPlatform.Receive;
        Chat.ModerationReceived += _twitchPlatform.Remove;
        Chat.StateChanged += _ => _twitchPlatform.NotifyChanged();
        Platforms.Add(_twitchPlatform);
        var youTube = new YouTubePlatform(log, () => Config, SaveConfig);
        var kick = new KickPlatform(log, () => Config, SaveConfig);
        Platforms.Add(youTube);
        Platforms.Add(kick);
        // The tip services the account names raise their tips as events of the room.
        new DonateXListener(log, Account, Platforms.Raise).Start();
        new DonationAlertsListener(log, Account, Platforms.Raise).Start();
        new StreamElementsListener(log, Account, Platforms.Raise).Start();

        Polls = new PollService(log, Chat, Roster, Targets, Pipeline, () => Config, () => _session.Live, ViewerCount);
        Overlay = new OverlayService(() => Config, Widget, Packs, log, SaveConfig, ui);
        Clips = new ClipService(log, _helix, () => Config, () => BroadcasterId, () => CanClip);
        Clips.StatusChanged += OnClipStatus;
        Moments = new MomentService(log, Clips, _helix, () => Config, () => BroadcasterId, ui);
        Watchers = new WatcherService(log, Packs, () => Config, ui,
            (id, profile, key, value) => SetPackSetting(id, profile, key, value, true), SaveConfigSoon);
        Media = new MediaService(log, Widget.ArtworkPath);
        Voice = new VoiceListener(log);
        Voice.Heard += NoteHeard;
        Voice.ClipRequested += (_, at, heard) => Moments.Clip(at, $"voice \"{heard}\"");
        Voice.MarkerRequested += (_, _, heard) => ui.BeginInvoke(() => Moments.Marker($"voice \"{heard}\""));
        ObsQuality = new ObsQualitySync(() => WidgetSizes.QualityScale(Config.WidgetQuality), WidgetSizeOfPage, log);
        Profile = new StreamProfile(log, () => (_session.Live, _session.Game), () => Packs.LastCatalog is { } catalog
            ? catalog.Widgets.Concat(catalog.Premium).SelectMany(e => e.Recommend?.Apps ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : []);
        Chat.MessageReceived += _ => Profile.ChatMessage();
        // Chat counts and the bot count for the dock; the chat list is read only once signed in to Twitch.
        _bots = new BotWatch(Platforms, ct => string.IsNullOrEmpty(BroadcasterId)
                ? Task.FromResult<IReadOnlyList<BotWatch.Chatter>?>(null) : _helix.GetChattersAsync(BroadcasterId, ct),
            () => _session.Live ? _session.StartedAt : long.MaxValue);
        _bots.Changed += PublishDock;

        // What the dock and the pages ask of the hub arrives on the server's threads; it is done on
        // the UI thread, where the settings live.
        Widget.Media = Media;
        Media.Watched = () => Widget.AnyPageUses("media");
        Widget.DesignSize = WidgetSize;
        Widget.Prompts = Watchers.DockPrompts;
        Widget.Panels = Watchers.DockPanels;
        Watchers.PromptsChanged += PublishDock;
        Moments.Changed += () => { if (DockShows("moments")) PublishDock(); };
        Widget.CommandReceived += (command, on) => ui.BeginInvoke(() => OnDockCommand(command, on));
        Widget.DockSizesReceived += (dock, sizes) => ui.BeginInvoke(() => SetDockSizes(dock, sizes));
        Widget.PackCommandReceived += (id, profile, key, value) => ui.BeginInvoke(() => SetPackSetting(id, profile, key, value, true));
        Widget.PromptReceived += (id, profile, prompt, value) => ui.BeginInvoke(() => Watchers.OnPrompt(id, profile, prompt, value));
        Widget.PanelReceived += (id, profile, panel) => ui.BeginInvoke(() => Watchers.OnPanelPress(id, profile, panel));
        Widget.MomentReceived += (id, action, seconds, title) => ui.BeginInvoke(() =>
        {
            switch (action)
            {
                case "open": Moments.Open(id); break;
                case "delete": Moments.Delete(id); break;
                case "dismiss": Moments.Dismiss(id); break;
                case "clear": Moments.ClearDone(); break;
                default:
                    if (title is not null) Moments.Rename(id, title);
                    if (seconds is { } length) Moments.SetLength(id, length);
                    break;
            }
        });

        WireAutoMod();
        WireModLog();
        WireDockChat();
        WireWidgetLanlevan();
        WireWidgetFeeds();
        WireSiteData();
        WireDonationsFeed();
        WireLegacyFaceitFeeds();
        WatchPremiumWidgets();
        WireChannelSync(youTube, kick);
        SeedBundledWidgets();

        // Once a second the relay's health and the running effects' countdowns are republished.
        _statusTicker = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            PublishRelayHealth();
            PublishEffectStatus();
            // The media sessions are read only while a page shows them.
            Media.SetWanted(Widget.AnyPageUses("media"));
        }, ui);
        _elevationTimer = new System.Threading.Timer(_ => CheckForegroundElevation(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        _vipTimer = new System.Threading.Timer(_ => ui.BeginInvoke(TakeDueVips), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        // The watchers follow the packs: started for the packs that watch, stopped for the rest.
        Packs.Changed += () => ui.BeginInvoke(Watchers.Sync);

        SaveConfig();
        ApplyBindings();
        Widget.Start(Config.WidgetPort);
        // The keeper waits for this process to end and then holds the dock's port while the Hub is closed.
        DockKeeper.Arrange(Config.KeepDockReady, log);
        Watchers.Sync();
        Overlay.Apply();
    }

    /// <summary>Takes away the timed VIPs that ran out, once a minute.</summary>
    private readonly System.Threading.Timer _vipTimer;

    /// <summary>
    /// Reads one chord pressed anywhere for a key binding, for at most <paramref name="timeout"/>:
    /// <paramref name="done"/> gets it in its stored form, or null when it was cancelled, cleared or
    /// not pressed in time. The task ends with the read.
    /// </summary>
    public async Task CaptureShared(TimeSpan timeout, Action<string?> done)
    {
        var read = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Hotkeys.Capture((chord, _) => read.TrySetResult(chord?.ToString()));
        if (await Task.WhenAny(read.Task, Task.Delay(timeout)) != read.Task) Hotkeys.CancelCapture();
        done(read.Task.IsCompleted ? read.Task.Result : null);
    }

    /// <summary>A window changed a pack's setting itself (a dock switch): the listeners hear of it.</summary>
    public void OnPackSettingChanged(string id, string key) => PackSettingChanged?.Invoke(id, null, key);

    // ---- State the other parts keep ----

    private readonly List<HeldMessage> _held = [];
    private IReadOnlyList<HelixClient.BlockedTerm> _blockedTerms = [];
    private readonly HashSet<string> _elevatedSeen = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastClipKey, _lastMarkerKey;
    private readonly List<DockEntry> _history = [];
    private readonly List<object> _dockEvents = [];
    private StreamSession _session = new(false, 0, "", "", 0, 0);
    private readonly object _sessionGate = new();
    /// <summary>Platforms whose link must be made again, each with the check that says so now.</summary>
    private readonly List<(string Platform, Func<bool> Wanted)> _relinkWanted = [];
    private DateTimeOffset _viewersAt;
    private readonly object _cooldownGate = new();
    private readonly Dictionary<string, DateTimeOffset> _lastRedeemed = new(StringComparer.Ordinal);
    private readonly Dictionary<TargetSlot, Dictionary<string, RunningEffect>> _effectTargets = [];
    private string? _lastStatusSignature;
    private readonly SemaphoreSlim _rewardSync = new(1, 1);
    private DateTimeOffset _lastRewardScan;
    private readonly LinkedList<(DateTimeOffset at, HeardLine heard)> _heard = new();
    private readonly List<PaidTip> _paidQueue = [];
    private readonly List<RecentTip> _recentTips = [];
    private readonly HashSet<string> _donationEffectsRun = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _donationLastRun = new(StringComparer.Ordinal);
    private string _donationsState = "off";
    private readonly object _donationsGate = new();
    private DateTime _donationsRetryAt = DateTime.MinValue;
    private readonly Dictionary<string, Queue<long>> _moderationCalls = new(StringComparer.Ordinal);
    private readonly List<ModAction> _modActions = [];
    private IReadOnlyList<LanlevanPreset> _lanlevanPresets = [];
    private readonly ConcurrentDictionary<string, SiteEntry> _site = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Queue<long>> _chatSends = new(StringComparer.Ordinal);
    private string? _lastEffectsFeed, _lastLogFeed, _lastTriggersFeed;
    private int _menuFailLogged = -1;
    private readonly Dictionary<string, (DateTime Last, int Refreshing)> _legacyFaceit = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The streamer's presets; PreparePresets loads them before any preset method runs.</summary>
    public PresetStore Presets { get; private set; } = new();

    /// <summary>A dock's sections: known kinds only, each once. A fresh list the caller may change.</summary>
    public List<string> DockSectionsOf(int dock)
    {
        var stored = dock == 0 ? Config.DockSections
            : dock - 1 < Config.ExtraDockSections.Count ? Config.ExtraDockSections[dock - 1] : null;
        return (stored ?? []).Where(HubConfig.DockSectionKinds.Contains).Distinct().ToList();
    }

    /// <summary>
    /// Stores one dock's sections and sizes, publishes at once, writes the file and tells the
    /// windows. A null argument keeps what the dock has.
    /// </summary>
    public void SetDockSections(int dock, IEnumerable<string>? sections, IEnumerable<double>? sizes = null)
    {
        if (dock < 0 || dock >= DockCount) return;
        var kinds = (sections ?? DockSectionsOf(dock)).Where(HubConfig.DockSectionKinds.Contains).Distinct().ToList();
        StoreDock(dock, kinds, HubConfig.CleanDockSectionSizes(sizes?.ToList() ?? DockSizesOf(dock), kinds.Count));
        PublishDock();
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        DockSectionsChanged?.Invoke();
    }
}

/*
 * The Hub's settings, saved as Hub.json in the data folder (JsonStore.Load<HubConfig> at start,
 * HubService.SaveConfig after changes). Every property has the default a fresh install starts
 * with, so a missing or partial file loads whole. Enums are stored as their numbers (App and
 * DockKeeper peek Theme as one). The static helpers clean the dock layout lists before they are
 * shown or stored.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Ui;

namespace Lanlevan.Hub.Configuration;

public sealed class HubConfig
{
    // ---- Start-up, window and look ----

    /// <summary>Set once the setup walkthrough has been finished.</summary>
    public bool SetupCompleted { get; set; }

    /// <summary>Set once the guided tour has been offered.</summary>
    public bool TourOffered { get; set; }

    /// <summary>Set once the settings saved with the account have been looked for.</summary>
    public bool SettingsSyncChecked { get; set; }

    public AppTheme Theme { get; set; } = AppTheme.Dark;

    /// <summary>The id of the installed theme skin; empty for the plain palette.</summary>
    public string ThemeSkin { get; set; } = "";

    /// <summary>"#RRGGBB" to recolour the skin with, or empty for its own colours.</summary>
    public string AccentColor { get; set; } = "";

    /// <summary>How the tab pages come in; an unknown name falls back to "cascade".</summary>
    public string TabAnimation { get; set; } = "cascade";

    public bool CloseToTray { get; set; }

    /// <summary>Triggers start armed when the Hub starts.</summary>
    public bool EffectsStartWithApp { get; set; }

    /// <summary>Start the elevated helper so effects reach games that run as administrator.</summary>
    public bool RunAsAdministrator { get; set; }

    // ---- Effects on this PC ----

    public bool StreamerEffectsEnabled { get; set; }

    /// <summary>Effects that post input (keys, mouse) may run; off leaves them out everywhere.</summary>
    public bool AllowInputInjection { get; set; } = true;

    /// <summary>The monitor the screen effects run on.</summary>
    public int PunishmentMonitorIndex { get; set; }

    /// <summary>The effects layer is handed to OBS as its own source.</summary>
    public bool EffectsObsLayer { get; set; }

    /// <summary>The microphone the sound effects replace; empty for the system default.</summary>
    public string SoundEffectMicrophone { get; set; } = "";

    /// <summary>The microphone voice commands listen to; empty for the system default.</summary>
    public string MainMicrophoneId { get; set; } = "";

    /// <summary>Percent, 0..200: past 100 amplifies.</summary>
    public int MasterVolume { get; set; } = 100;

    public List<CustomEffect> CustomEffects { get; set; } = [];

    public List<string> DisabledEffectIds { get; set; } = [];

    /// <summary>The built-ins already met, so a new one gets its default once; null before the first run.</summary>
    public List<string>? KnownEffectIds { get; set; }

    // ---- Per-effect settings (effect id → value) ----

    public Dictionary<string, int> EffectDurations { get; set; } = [];
    public Dictionary<string, int> EffectCosts { get; set; } = [];
    public Dictionary<string, int> EffectCooldowns { get; set; } = [];
    public Dictionary<string, int> EffectDonationCooldowns { get; set; } = [];
    public Dictionary<string, decimal> EffectDonationPrices { get; set; } = [];

    /// <summary>Only the effects whose on-stream choice differs from their default.</summary>
    public Dictionary<string, bool> EffectsOnStream { get; set; } = [];

    public List<string> ExcludedFromRewards { get; set; } = [];
    public List<string> ExcludedFromDonations { get; set; } = [];
    public List<string> ExcludedFromVoting { get; set; } = [];

    /// <summary>Effects a tip may only aim at the streamer.</summary>
    public List<string> DonationStreamerOnly { get; set; } = [];

    /// <summary>Rewards whose redemptions are refunded.</summary>
    public List<string> RefundedRewards { get; set; } = [];

    public bool RefundEverything { get; set; }

    /// <summary>Seconds, for effects without their own cooldown.</summary>
    public int DefaultRewardCooldown { get; set; }

    /// <summary>Seconds, for effects without their own donation cooldown.</summary>
    public int DefaultDonationCooldown { get; set; }

    // ---- Triggers ----

    public TriggerSettings Triggers { get; set; } = new();
    public RewardAutoMode RewardMode { get; set; } = RewardAutoMode.AutoManage;
    public VotingSettings Voting { get; set; } = new();
    public long PointsSpentTotal { get; set; }
    public List<TimedVip> TimedVips { get; set; } = [];

    // ---- Voice, overlay, platforms ----

    public bool VoiceCommandsEnabled { get; set; }
    public VoiceSettings Voice { get; set; } = new();
    public OverlaySettings Overlay { get; set; } = new();
    public PlatformSettings Platforms { get; set; } = new();

    /// <summary>Whether the game watchers may take frames from OBS; null until asked.</summary>
    public bool? WatchersUseObs { get; set; }

    // ---- Widgets and the dock ----

    /// <summary>The local port the widget pages are served on.</summary>
    public int WidgetPort { get; set; } = 4747;

    /// <summary>0..3: the render scale of the widgets (half, 1×, 2×, 3×).</summary>
    public int WidgetQuality { get; set; } = 1;

    /// <summary>1..2: the zoom of the dock page.</summary>
    public double DockScale { get; set; } = 1;

    /// <summary>Keep serving the dock while the Hub is closed.</summary>
    public bool KeepDockReady { get; set; } = true;

    /// <summary>The key of the local widget API; made on first use.</summary>
    public string? ApiKey { get; set; }

    /// <summary>The four spots of the dock's status row, left to right.</summary>
    public List<string> DockSlots { get; set; } = ["live", "viewers", "bots", "warnings"];

    /// <summary>The main dock's sections, top to bottom, and their proportional sizes.</summary>
    public List<string> DockSections { get; set; } = ["history", "controls"];
    public List<double> DockSectionSizes { get; set; } = [];

    /// <summary>Up to two extra docks: their sections and sizes, parallel lists.</summary>
    public List<List<string>> ExtraDockSections { get; set; } = [];
    public List<List<double>> ExtraDockSizes { get; set; } = [];

    public WidgetPackSettings WidgetPacks { get; set; } = new();
    public List<string> FavouriteStyles { get; set; } = [];

    /// <summary>The looks picked before per-widget styles; carried into WidgetPacks.Styles once.</summary>
    public WidgetStyleChoice PollStyle { get; set; } = new();
    public WidgetStyleChoice HistoryStyle { get; set; } = new();

    // ---- Relay ----

    /// <summary>The relay server picked by hand; empty for automatic.</summary>
    public string ServerId { get; set; } = "";

    /// <summary>The last companion build seen in each slot.</summary>
    public Dictionary<int, string> CompanionVersions { get; set; } = [];

    // ---- Dock layout rules ----

    /// <summary>What a status spot can show; "none" leaves the spot empty.</summary>
    public static IReadOnlyList<string> DockSlotKinds { get; } =
        ["live", "viewers", "bots", "chatters", "inchat", "rate", "follows", "warnings", "none"];

    /// <summary>The sections a dock can hold, each at most once across all docks.</summary>
    public static IReadOnlyList<string> DockSectionKinds { get; } =
        ["history", "controls", "events", "chat", "players", "moments"];

    /// <summary>The number of spots in the status row.</summary>
    public const int DockSlotCount = 4;

    /// <summary>
    /// Exactly four spots: unknown kinds and repeats of a kind become "none" (empty spots may
    /// repeat), a longer list is cut and a shorter one filled with "none".
    /// </summary>
    public static List<string> CleanDockSlots(IEnumerable<string>? slots)
    {
        var clean = new List<string>(DockSlotCount);
        foreach (var slot in slots ?? [])
        {
            if (clean.Count == DockSlotCount) break;
            clean.Add(DockSlotKinds.Contains(slot) && (slot == "none" || !clean.Contains(slot)) ? slot : "none");
        }
        while (clean.Count < DockSlotCount) clean.Add("none");
        return clean;
    }

    /// <summary>
    /// One size per section: a missing, zero, negative or non-finite size counts as 1, and the
    /// weights are scaled so their mean is 1 (to three places), so an added section at 1 takes an
    /// even share.
    /// </summary>
    public static List<double> CleanDockSectionSizes(List<double>? sizes, int count)
    {
        var clean = Enumerable.Range(0, Math.Max(0, count))
            .Select(i => sizes is not null && i < sizes.Count && sizes[i] > 0 && double.IsFinite(sizes[i]) ? sizes[i] : 1)
            .ToList();
        if (clean.Count == 0) return clean;
        var mean = clean.Average();
        return clean.Select(s => Math.Round(s / mean, 3)).ToList();
    }

    /// <summary>The key that holds this Hub's room on the relay; made when the relay service is built.</summary>
    public string RoomKey { get; set; } = "";

    /// <summary>
    /// The client id of the Twitch application the Hub signs in with (dev.twitch.tv, a public
    /// client with the device code flow); empty until set, and Twitch sign-in cannot start without it.
    /// </summary>
    public string TwitchClientId { get; set; } = "";

    // ---- The main window's place (saved by the window, read when it opens) ----

    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}

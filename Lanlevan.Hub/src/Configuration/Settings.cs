/*
 * The parts of HubConfig that group several settings: the trigger switches, voting, voice,
 * the in-game overlay, the platforms' own fields, the widget packs' choices, timed VIPs and
 * the chosen widget looks. Each starts with the values a fresh install has.
 */
using System.Text.Json;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Watchers;

namespace Lanlevan.Hub.Configuration;

/// <summary>What channel-point rewards the Hub looks after on Twitch.</summary>
public enum RewardAutoMode
{
    /// <summary>The Hub leaves the channel's rewards alone.</summary>
    DoNothing,
    /// <summary>Rewards are created, then left to the streamer.</summary>
    CreateOnly,
    /// <summary>Rewards are created, kept in step and paused off stream.</summary>
    AutoManage,
}

/// <summary>The per-source switches under the master arm.</summary>
public sealed class TriggerSettings
{
    public bool ChannelPoints { get; set; } = true;
    public bool Voting { get; set; }
    public bool Donations { get; set; }
}

/// <summary>How the second vote of a poll picks who gets the effect.</summary>
public enum VoteTargetMode
{
    /// <summary>Chat votes on the target too.</summary>
    Poll,
    /// <summary>Everyone gets it.</summary>
    All,
    /// <summary>A random player gets it.</summary>
    Random,
}

public sealed class VotingSettings
{
    /// <summary>Seconds from one poll to the next; at least 10.</summary>
    public int IntervalSeconds { get; set; } = 60;

    /// <summary>Effects offered per poll, 2..9.</summary>
    public int OptionCount { get; set; } = 4;

    public VoteTargetMode TargetMode { get; set; } = VoteTargetMode.Poll;

    /// <summary>The effects polls may offer; empty offers the whole catalogue.</summary>
    public List<string> EnabledEffectIds { get; set; } = [];
}

public sealed class VoiceSettings
{
    public SpeechEngine Engine { get; set; } = SpeechEngine.Whisper;

    /// <summary>The language spoken on stream, which picks the speech model.</summary>
    public Language ShownLanguage { get; set; } = Language.English;

    public List<string> ClipPhrases { get; set; } = ["clip that"];
    public List<string> MarkerPhrases { get; set; } = ["mark it"];

    /// <summary>Chords as text; empty for none.</summary>
    public string ClipHotkey { get; set; } = "";
    public string MarkerHotkey { get; set; } = "";
    public string FastEditHotkey { get; set; } = "";

    /// <summary>Clip length, 5..60 s.</summary>
    public double ClipSeconds { get; set; } = 30;

    /// <summary>How long a moment stays open for a quick edit, 3..30 s.</summary>
    public double EditSeconds { get; set; } = 10;

    /// <summary>Cut clips from the VOD at the exact moment instead of live.</summary>
    public bool ExactClips { get; set; }

    public bool ClipsToChat { get; set; }
    public bool WebhookEnabled { get; set; }
    public string WebhookUrl { get; set; } = "";
}

/// <summary>Widgets shown over the game on this PC.</summary>
public sealed class OverlaySettings
{
    public bool Enabled { get; set; }

    /// <summary>Whether screen captures (OBS, recordings) see the overlay.</summary>
    public bool VisibleInCaptures { get; set; }

    public string EditHotkey { get; set; } = "";
    public string ToggleHotkey { get; set; } = "";
    public List<OverlayItem> Items { get; set; } = [];
}

/// <summary>One widget on the overlay; position and size are fractions of its monitor.</summary>
public sealed class OverlayItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>A pack id, or a built-in page starting with '@' ("@poll", "@history").</summary>
    public string Widget { get; set; } = "";
    public string? Profile { get; set; }

    /// <summary>The monitor's device name; empty for the primary one.</summary>
    public string Monitor { get; set; } = "";

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>Percent, 20..100.</summary>
    public int Opacity { get; set; } = 100;

    /// <summary>Percent, 50..200.</summary>
    public int Zoom { get; set; } = 100;
}

/// <summary>What the platforms other than Twitch keep between runs.</summary>
public sealed class PlatformSettings
{
    public string YouTubeChannel { get; set; } = "";
    public string YouTubeChannelId { get; set; } = "";
    public string YouTubeName { get; set; } = "";

    /// <summary>Secret; never uploaded with the account's saved settings.</summary>
    public string? KickFeedToken { get; set; }

    /// <summary>The linked Kick channel: its id, the name shown and its slug (empty when unlinked).</summary>
    public string KickChannelId { get; set; } = "";
    public string KickName { get; set; } = "";
    public string KickLogin { get; set; } = "";
}

/// <summary>The streamer's choices about widget packs, keyed by pack id or slot ("pack/profile").</summary>
public sealed class WidgetPackSettings
{
    /// <summary>Pack settings shown on the dock.</summary>
    public List<string> Dock { get; set; } = [];

    /// <summary>Reward id → the widget that owns it.</summary>
    public Dictionary<string, string> Rewards { get; set; } = [];

    /// <summary>Permissions granted per pack.</summary>
    public Dictionary<string, List<string>> Granted { get; set; } = [];
    public Dictionary<string, List<string>> HostsAllowed { get; set; } = [];
    public Dictionary<string, List<string>> EmbedsAllowed { get; set; } = [];
    public Dictionary<string, List<string>> FoldersAllowed { get; set; } = [];

    /// <summary>Packs allowed keyboard input, and those allowed it without asking each time.</summary>
    public List<string> InputAllowed { get; set; } = [];
    public List<string> InputAlways { get; set; } = [];

    /// <summary>Bundled packs already installed once.</summary>
    public List<string> Seeded { get; set; } = [];

    /// <summary>The start (Unix ms) of the last stream seen; 0 before any.</summary>
    public long LastStreamStart { get; set; }

    /// <summary>The look chosen per widget slot.</summary>
    public Dictionary<string, WidgetStyleChoice> Styles { get; set; } = [];

    /// <summary>The library's order and its direction.</summary>
    public string Sort { get; set; } = "recommended";
    public bool SortDescending { get; set; }

    public List<string> Starred { get; set; } = [];
    public List<string> Folded { get; set; } = [];

    /// <summary>Game watchers' questions still waiting for an answer, per slot.</summary>
    public Dictionary<string, List<WatcherAsk>> WatcherAsks { get; set; } = [];

    /// <summary>Game watchers' own saved state (JSON text), per slot.</summary>
    public Dictionary<string, string> WatcherState { get; set; } = [];

    /// <summary>Setting values the streamer changed, per slot and key; a key not here has its default.</summary>
    public Dictionary<string, Dictionary<string, JsonElement>> Values { get; set; } = [];

    /// <summary>When each of those was last changed (Unix ms), per slot and key.</summary>
    public Dictionary<string, Dictionary<string, long>> Changed { get; set; } = [];

    /// <summary>The named profiles of each pack, in the order they were made.</summary>
    public Dictionary<string, List<string>> Profiles { get; set; } = [];

    /// <summary>Keys bound to settings, per slot.</summary>
    public Dictionary<string, List<Widget.Packs.PackBinding>> Bindings { get; set; } = [];

    /// <summary>Slots whose game watcher the streamer switched on.</summary>
    public List<string> Watching { get; set; } = [];

    /// <summary>Where the streamer moved each part, per slot and part id.</summary>
    public Dictionary<string, Dictionary<string, Widget.Packs.PartPlace>> Layouts { get; set; } = [];
}

/// <summary>A VIP badge the Hub granted for a time and takes back when it runs out.</summary>
public sealed class TimedVip
{
    public string User { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Unix ms.</summary>
    public long Until { get; set; }

    /// <summary>The widget that granted it.</summary>
    public string? Widget { get; set; }
}

/// <summary>A widget's chosen look and its options, per style id.</summary>
public sealed class WidgetStyleChoice
{
    public string StyleId { get; set; } = "default";
    public Dictionary<string, Dictionary<string, JsonElement>> Options { get; set; } = [];
}

/*
 * The hub's start: the constructor that loads the settings, plan and roster, creates every
 * service the other parts of HubService use and wires their events to the handlers those parts
 * declare, and the private state those parts keep. Dock sections are read and stored per dock
 * here too: dock 0 is the main dock, 1 and 2 the extras.
 */
using System.Collections.Concurrent;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Presets;
using Lanlevan.Hub.Voice;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService
{
    // ---- State the other parts keep ----

    private readonly List<HeldMessage> _held = [];
    private IReadOnlyList<BlockedTerm> _blockedTerms = [];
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

/*
 * Describes each channel-point reward's mapping and its Twitch-side state as a bindable row, and
 * collects the rows into a plan that can be searched by effect and target or by reward id. An
 * entry's derived properties (state text, live text, brush, dimming, display names) are computed
 * on each read from the stored fields. The EffectId and Enabled setters raise change notifications
 * for the derived properties that read them, so bound lists refresh. JSON skips every derived
 * property, so only the stored fields are saved.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Core.Rewards;

/// <summary>
/// One channel point reward and what it does.
///
/// An entry is either one concrete effect, or one of the selector rows
/// (<see cref="EffectCatalog.RandomId"/> or <see cref="EffectCatalog.TagPrefix"/>).
/// </summary>
public sealed class RewardPlanEntry : INotifyPropertyChanged
{
    private bool _enabled = true;
    private string _effectId = "";

    /// <summary>
    /// What the viewer asked for, e.g. "Shuffle keyboard".
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>The effect id this title maps to, or a selector sigil.</summary>
    public string EffectId
    {
        get => _effectId;
        set
        {
            // An assignment of the same value returns early, so it raises no notifications.
            if (_effectId == value)
            {
                return;
            }
            _effectId = value;
            Raise();
            // Dimmed, the state text, the live text, the brush and the display name all read
            // EffectId, so each one is announced again.
            Raise(nameof(Dimmed));
            Raise(nameof(StateText));
            Raise(nameof(EffectDisplayName));
            Raise(nameof(LiveText));
            Raise(nameof(StateBrush));
        }
    }

    public TargetSlot Target { get; set; }

    /// <summary>
    /// This flag chooses the kind label that KindText shows.
    /// </summary>
    public bool TargetFromInput { get; set; }

    /// <summary>The Twitch channel-point price.</summary>
    public int Cost { get; set; }

    /// <summary>
    /// The streamer's own switch for this entry, kept separate from
    /// <see cref="EnabledOnTwitch"/>.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }
            _enabled = value;
            Raise();
            // Each derived property that reads Enabled is announced again; EffectDisplayName does
            // not depend on it, so it is left out.
            Raise(nameof(Dimmed));
            Raise(nameof(StateText));
            Raise(nameof(LiveText));
            Raise(nameof(StateBrush));
        }
    }

    [JsonIgnore]
    public string KindText => Strings.Get(TargetFromInput ? "rewards.kind.lanlevan" : "rewards.kind.own");

    [JsonIgnore]
    public string LiveText => Strings.Get(Dimmed ? "rewards.off" : "rewards.on");

    /// <summary>Shared brushes — frozen, one per state.</summary>
    private static readonly System.Windows.Media.Brush LiveBrush = Frozen(40, 210, 40);
    private static readonly System.Windows.Media.Brush OffBrush = Frozen(210, 40, 40);

    [JsonIgnore]
    public System.Windows.Media.Brush StateBrush => Dimmed ? OffBrush : LiveBrush;

    /// <summary>
    /// A frozen brush cannot change, so one static instance can be shared by every row and read
    /// from any thread.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Twitch's reward id, so a redemption maps straight back to the entry.</summary>
    public string RewardId { get; set; }

    /// <summary>The effect's display name, or the selector's name; the raw id only when the effect is unknown.</summary>
    [JsonIgnore]
    public string EffectDisplayName
    {
        get
        {
            // Selectors are checked first because their sigils are not catalog effects; an id the
            // catalog does not find is shown as the id itself.
            if (EffectCatalog.IsSelector(EffectId))
            {
                return EffectCatalog.SelectorName(EffectId);
            }
            return EffectCatalog.Find(EffectId)?.DisplayName ?? EffectId;
        }
    }

    /// <summary>The target slot's default name.</summary>
    [JsonIgnore]
    public string TargetDisplayName => Target.DefaultName();

    /// <summary>
    /// Whether Lanlevan manages this reward.
    /// </summary>
    public bool Manageable { get; set; }

    /// <summary>
    /// Whether Twitch has the reward paused.
    /// </summary>
    public bool PausedOnTwitch { get; set; }

    /// <summary>
    /// Whether Twitch currently has the reward on.
    /// </summary>
    public bool EnabledOnTwitch { get; set; } = true;

    /// <summary>Plain words for the states the list needs to distinguish.</summary>
    [JsonIgnore]
    public string StateText
    {
        get
        {
            // The checks run from the Twitch side inward, and the first match is what the row
            // shows: a reward that is paused on Twitch and also unchecked here reads as paused.
            if (!EnabledOnTwitch)
            {
                return Strings.Get("rewards.state.offOnTwitch");
            }
            if (PausedOnTwitch)
            {
                return Strings.Get("rewards.state.paused");
            }
            if (!Enabled)
            {
                return Strings.Get("rewards.state.ignored");
            }
            if (string.IsNullOrEmpty(EffectId))
            {
                return Strings.Get("rewards.state.unmapped");
            }
            // Manageable only changes which live wording appears; it plays no part in Dimmed.
            return Strings.Get(Manageable ? "rewards.state.live" : "rewards.state.liveManual");
        }
    }

    /// <summary>
    /// True when nothing would fire: off on Twitch, paused, unchecked here, or mapped
    /// to no effect.
    /// </summary>
    [JsonIgnore]
    public bool Dimmed => !EnabledOnTwitch || PausedOnTwitch || !Enabled || string.IsNullOrEmpty(EffectId);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This is public so code that changes the plain auto-properties can announce them, or the
    /// properties that depend on them, itself; with no argument it uses the caller's member name.
    /// </summary>
    public void Raise([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>
/// The full mapping of channel point rewards to effects, looked up by effect and
/// target or by Twitch reward id.
/// </summary>
public sealed class RewardPlan
{
    public List<RewardPlanEntry> Entries { get; set; } = [];

    /// <summary>
    /// The effect id must match exactly, case-sensitive, and so must the target; if several entries
    /// share both, the first is returned.
    /// </summary>
    public RewardPlanEntry? Find(string effectId, TargetSlot target) =>
        Entries.FirstOrDefault(e => e.EffectId == effectId && e.Target == target);

    /// <summary>
    /// An id that no entry carries gives null.
    /// </summary>
    public RewardPlanEntry? FindByRewardId(string rewardId) =>
        Entries.FirstOrDefault(e => e.RewardId == rewardId);

    /// <summary>
    /// True when at least one entry is neither a selector nor an effect the catalog has.
    /// </summary>
    public bool HasUnknownEffects =>
        Entries.Any(e => !EffectCatalog.IsSelector(e.EffectId)
                         && !EffectCatalog.Exists(e.EffectId));
}

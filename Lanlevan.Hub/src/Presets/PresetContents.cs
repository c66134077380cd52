/*
 * Carries effect settings between the app's configuration and shareable presets. From copies a
 * HubConfig into fresh collections, ApplyTo writes them back by replacing every covered setting,
 * and Clone deep-copies through JSON. The other types wrap these contents: bilingual texts,
 * built-in presets with a stable id and revision, the streamer's own presets with their origin,
 * the local store with its active id, and the hand-shared file form.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub.Presets;

/// <summary>
/// What a preset is. Nothing here is a player&rsquo;s: it is how the app is set up for a game, and
/// it is shared openly.
///
/// <para>Only the contents move, not the bundles or their files. That keeps a preset small, and it
/// keeps it honest: a preset can change how an effect behaves, not bring new code with it.</para>
/// </summary>
public sealed class PresetContents
{
    public List<CustomEffect> Effects { get; set; } = new();

    public List<string> Disabled { get; set; } = new();

    public Dictionary<string, int> Durations { get; set; } = new();
    public Dictionary<string, int> Costs { get; set; } = new();
    public Dictionary<string, int> Cooldowns { get; set; } = new();

    public Dictionary<string, decimal> DonationPrices { get; set; } = new();
    public Dictionary<string, int> DonationCooldowns { get; set; } = new();
    public List<string> DonationStreamerOnly { get; set; } = new();

    public List<string> ExcludedFromVoting { get; set; } = new();
    public List<string> ExcludedFromRewards { get; set; } = new();
    public List<string> ExcludedFromDonations { get; set; } = new();
    public List<string> RefundedRewards { get; set; } = new();

    /// <summary>
    /// Copies every collection and clones each effect, so later edits to the config and the preset
    /// never affect each other.
    /// </summary>
    public static PresetContents From(HubConfig config) => new()
    {
        Effects = config.CustomEffects.Select(e => e.Clone()).ToList(),

        Disabled = config.DisabledEffectIds.ToList(),

        Durations = new(config.EffectDurations),
        Costs = new(config.EffectCosts),
        Cooldowns = new(config.EffectCooldowns),

        DonationPrices = new(config.EffectDonationPrices),
        DonationCooldowns = new(config.EffectDonationCooldowns),
        DonationStreamerOnly = config.DonationStreamerOnly.ToList(),

        ExcludedFromVoting = config.ExcludedFromVoting.ToList(),
        ExcludedFromRewards = config.ExcludedFromRewards.ToList(),
        ExcludedFromDonations = config.ExcludedFromDonations.ToList(),
        RefundedRewards = config.RefundedRewards.ToList(),
    };

    /// <summary>
    /// Replaces rather than merges. A null collection, as a file containing "costs": null would
    /// give, clears that setting.
    /// </summary>
    public void ApplyTo(HubConfig config)
    {
        // Effects that are null, or whose id CustomEffect.IsCustomId rejects, are dropped.
        config.CustomEffects = (Effects ?? new()).Where(e => e is not null && CustomEffect.IsCustomId(e.Id)).Select(e => e.Clone()).ToList();

        config.DisabledEffectIds = (Disabled ?? new()).ToList();

        config.EffectDurations = new(Durations ?? new());
        config.EffectCosts = new(Costs ?? new());
        config.EffectCooldowns = new(Cooldowns ?? new());

        config.EffectDonationPrices = new(DonationPrices ?? new());
        config.EffectDonationCooldowns = new(DonationCooldowns ?? new());
        config.DonationStreamerOnly = (DonationStreamerOnly ?? new()).ToList();

        config.ExcludedFromVoting = (ExcludedFromVoting ?? new()).ToList();
        config.ExcludedFromRewards = (ExcludedFromRewards ?? new()).ToList();
        config.ExcludedFromDonations = (ExcludedFromDonations ?? new()).ToList();
        config.RefundedRewards = (RefundedRewards ?? new()).ToList();
    }

    /// <summary>
    /// Round-trips through JSON with the preset options, so the copy shares no collection or effect
    /// with the original; only what the serializer writes survives.
    /// </summary>
    public PresetContents Clone() => JsonSerializer.Deserialize<PresetContents>(JsonSerializer.Serialize(this, PresetJson.Options), PresetJson.Options)!;
}

/// <summary>A text in both languages, because a preset travels between people who may not share one.</summary>
public sealed class PresetText
{
    public string En { get; set; } = "";
    public string Ru { get; set; } = "";

    /// <summary>
    /// Returns the chosen language's text, or the other language's when it is blank, trimmed.
    /// Example: Russian with Ru "  " and En " Fast " gives "Fast". When both are blank the result
    /// is "".
    /// </summary>
    public string For(Language language)
    {
        var primary = language == Language.Russian ? Ru : En;
        var fallback = language == Language.Russian ? En : Ru;
        return (string.IsNullOrWhiteSpace(primary) ? fallback : primary).Trim();
    }
}

/// <summary>One preset. <see cref="Id"/> is stable, <see cref="Revision"/> counts published changes.</summary>
public sealed class LanlevanPreset
{
    public string Id { get; set; } = "";
    public int Revision { get; set; } = 0;

    /// <summary>The game it is for. Optional: a preset that is wrong for a game is not refused, it is simply not matched.</summary>
    public string? Game { get; set; }

    public PresetText Name { get; set; } = new();
    public PresetText Description { get; set; } = new();

    public PresetContents Contents { get; set; } = new();
}

public sealed class LanlevanPresetList
{
    public List<LanlevanPreset> Presets { get; set; } = new();
}

/// <summary>
/// A preset a streamer keeps for themselves. The same shape as a built-in one, plus where it came
/// from, so an update can be offered too.
/// </summary>
public sealed class UserPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    public PresetContents Contents { get; set; } = new();

    /// <summary>The builtin or downloaded preset this was copied from, if any.</summary>
    public string? Origin { get; set; }

    /// <summary>The revision of the <see cref="Origin"/> this was copied from.</summary>
    public int OriginRevision { get; set; }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the first ten follow the "preset_"
    /// prefix.
    /// </summary>
    public static string NewId() => "preset_" + Guid.NewGuid().ToString("N")[..10];
}

public sealed class PresetStore
{
    /// <summary>
    /// Active is null when no preset has this id, and the first match when several do.
    /// </summary>
    public string ActiveId { get; set; } = "";
    public List<UserPreset> Presets { get; set; } = new();

    public static string FilePath => Path.Combine(Lanlevan.Core.Configuration.LanlevanPaths.DataDirectory, "presets.json");

    /// <summary>What was last downloaded, kept so the app starts up to date and works offline.</summary>
    public static string CacheFile => Path.Combine(Lanlevan.Core.Configuration.LanlevanPaths.DataDirectory, "presets-lanlevan.json");

    /// <summary>
    /// JsonIgnore keeps this derived lookup out of the saved store.
    /// </summary>
    [JsonIgnore]
    public UserPreset? Active => Presets.FirstOrDefault(p => p.Id == ActiveId);
}

/// <summary>A preset a streamer shares by hand: mail, Discord, or a file on a drive.</summary>
public sealed class PresetFile
{
    /// <summary>
    /// Version of the shared file shape; new files are written as 1.
    /// </summary>
    public int Format { get; set; } = 1;
    public string Name { get; set; } = "";
    public PresetContents Contents { get; set; } = new();
}

/*
 * Describes each effect as an immutable record and derives its text, defaults and sending rules
 * from it. Built-in effects read their names from the strings resource by id, while a streamer's
 * own effect supplies them from its CustomEffect.
 */
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Effects;

/// <summary>What an effect is, where it comes from, and what it is not. Immutable.</summary>
public sealed record EffectDefinition(
    string Id,
    EffectCategory Category,
    TimeSpan DefaultDuration,
    int SuggestedCost,
    /// <summary>The effect does nothing unless the game runs in a borderless window.</summary>
    bool RequiresBorderlessWindow = false,
    bool InjectsInput = false,
    bool AffectsRawInput = true,
    string? Conflict = null,
    string? Game = null,
    /// <summary>A streamer's own effect; its name and description come from here instead.</summary>
    CustomEffect? Custom = null)
{
    /// <summary>Where a built-in effect's name comes from, in the strings resource.</summary>
    public string NameKey => Custom is null ? $"effect.{Id}.name" : DisplayName;
    /// <summary>
    /// Built from Id even for a custom effect, whose Description never reads it.
    /// </summary>
    public string DescriptionKey => $"effect.{Id}.desc";

    /// <summary>The name in the active language.</summary>
    public string DisplayName => NameIn(Strings.Current);
    public string Description => Custom?.DescriptionIn(Strings.Current) ?? Strings.Get(DescriptionKey);
    public string NameIn(Language language) => Custom?.NameIn(language) ?? Strings.Get($"effect.{Id}.name", language);

    /// <summary>Effects tied to a game start disabled.</summary>
    public bool OnByDefault => Game is null;

    /// <summary>Takes a file, so the file has to travel.</summary>
    public bool UsesFile => Custom?.UsesFile ?? false;

    /// <summary>Offered by no parent, because the file cannot travel to one.</summary>
    public bool StreamerOnly
    {
        get
        {
            var effect = Custom;
            // Only a custom effect whose file travels but does not fit companions is
            // streamer-only, so built-in effects are never streamer-only.
            return effect is not null && effect.UsesFile && !effect.FitsCompanions;
        }
    }

    /// <summary>What the picking list and the profile say about this one, in words.</summary>
    public string CategoryName => Strings.Get($"category.{Category}");
    /// <summary>
    /// True when the effect sends input or does not affect raw input, the two cases worth a
    /// warning.
    /// </summary>
    public bool HasCaveat => InjectsInput || !AffectsRawInput;
}

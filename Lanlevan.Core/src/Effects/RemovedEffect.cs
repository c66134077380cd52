/*
 * Turns a retired built-in effect, stored as its action, keys and duration, into an editable
 * custom effect, and carries its translated name over only when that name adds something.
 */
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Effects;

/// <summary>An effect that no longer exists, kept as a bare action.</summary>
public sealed record RemovedEffect(
    CustomAction Action,
    int Key, int Key2,
    int Seconds,
    int[]? ExtraKeys = null,
    int Cost = 0,
    bool Kept = false)
{
    /// <summary>The same action as a streamer's own effect.</summary>
    /// <remarks>
    /// The old effect's translated name is carried over when one exists and differs from the name the
    /// action would be given automatically.
    /// </remarks>
    public CustomEffect ToCustom(string id, int seconds)
    {
        // Key presses take no duration, so PressKey always gets zero seconds, and a null key list
        // becomes an empty one.
        var custom = new CustomEffect
        {
            Action = Action,
            Key = Key,
            Key2 = Key2,
            Seconds = Action == CustomAction.PressKey ? 0 : seconds,
            ExtraKeys = (ExtraKeys ?? []).ToList()
        };
        var english = Strings.Get($"effect.{id}.name", Language.English);
        var russian = Strings.Get($"effect.{id}.name", Language.Russian);
        // A lookup still beginning with "effect." counts as untranslated, so names carry over only
        // when real English text exists and differs from the automatic name.
        if (!english.StartsWith("effect.", StringComparison.Ordinal) && english != custom.AutoNameIn(Language.English))
        {
            custom.Name = english;
            custom.NameRu = russian.StartsWith("effect.", StringComparison.Ordinal) ? null : russian;
        }
        return custom;
    }
}

/*
 * Chooses a widget window size from a style's or pack's manifest rules and the current option
 * values, and maps quality tokens to render scales. Both For overloads hand their manifest's fixed
 * size, ordered size rules and option values to Pick, which tries the rules first and falls back
 * to the fixed size.
 */
using System.Text.Json;

using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget;

/// <summary>The widget dock window size a style or page picks for its current options.</summary>
public static class WidgetSizes
{
    /// Pick the size for `style` given the installed style's current `options`. Walks
    /// `style.Manifest.Sizes` in order and returns the first whose `when` matches (every pair's
    /// JSON value compares deep-equal to the current option value); falls through to
    /// `style.Manifest.Size`; falls through to a default `StyleSize` when the manifest has no `size`.
    public static (int Width, int Height) For(InstalledStyle style, IReadOnlyDictionary<string, JsonElement> options)
        => Pick(style.Manifest.Size, style.Manifest.Sizes, options);

    /// Pack-tile analogue: pick the size for the pack homepage tile given the user's
    /// `settings` for that pack. Same matching rule as `For(InstalledStyle, …)` — see its summary.
    public static (int Width, int Height) For(InstalledPack pack, IReadOnlyDictionary<string, JsonElement> settings)
        => Pick(pack.Manifest.Size, pack.Manifest.Sizes, settings);

    private static (int Width, int Height) Pick(StyleSize? fallback, IEnumerable<StyleSizeRule> rules,
        IReadOnlyDictionary<string, JsonElement>
            settings)
    {
        foreach (var rule in rules)
        {
            // Rules with a side outside 1 to 4000 or an empty when are skipped; an empty when
            // would otherwise match any options.
            if (rule.Width < 1
                || rule.Width > 4000
                || rule.Height < 1
                || rule.Height > 4000
                || rule.When.Count == 0)
            {
                continue;
            }

            // Every when pair must be present and deep-equal: a rule with when {theme: "dark"}
            // matches theme "dark" but not "Dark" or a missing theme, and the first matching rule
            // wins.
            if (rule.When.All(w => settings.TryGetValue(w.Key, out var cur)
                                   && JsonElement.DeepEquals(cur, w.Value)))
            {
                return (rule.Width, rule.Height);
            }
        }

        // When no rule matches and the manifest has no size, a new StyleSize supplies its default
        // dimensions.
        var s = fallback ?? new StyleSize();
        return (s.Width, s.Height);
    }

    /// <summary>
    /// Renders (320, 180) as "320 x 180".
    /// </summary>
    public static string Format((int Width, int Height) size) => $"{size.Width} x {size.Height}";

    /// <summary>The resolution scale for a quality token: <c>0</c> or less gives 0.5x, <c>1</c> 1x,
    /// <c>2</c> 2x and anything higher 3x.</summary>
    public static double QualityScale(int quality)
        => quality switch
        {
            <= 0 => 0.5,
            1 => 1.0,
            2 => 2.0,
            _ => 3.0
        };
}

/*
 * Looks up the vector icon for an effect, turns it into one compact path string and caches it by
 * effect key, so each icon is built only once. For takes a cache hit straight back. On a miss it
 * runs Build on the application's dispatcher thread. Build tries EffectIcons first and then a
 * lazily loaded resource dictionary, folds any transform into the points and rounds every number.
 * An empty cached string stands for an effect known to have no icon.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace Lanlevan.Hub.Services;

/// <summary>The effect icon for a donation, baked to a path string.</summary>
/// <remarks>
/// <para>
/// Icons come from <c>Lanlevan.Core.Ui.EffectIcons</c> or from the geometries in
/// <c>Lanlevan.Core</c>'s <c>Ui/Icons.xaml</c>, and each is turned into a single
/// geometry string with its transform folded into the points.
/// </para>
/// <para>Cached, because a donation is built once and then read to sync it.</para>
/// </remarks>
internal static partial class DonationIcons
{
    private static ResourceDictionary? _icons;
    /// <summary>
    /// Maps the effect key to its baked path string, or to an empty string when there is no icon.
    /// It is concurrent because For can run on any thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new();

    public static string? For(Lanlevan.Core.Effects.EffectDefinition effect)
    {
        // Custom effects are keyed by Action, Key and Key2, so two custom effects that differ in
        // any of these get separate entries. All other effects are keyed by Id.
        var key = effect.Custom is { } custom ? $"custom:{custom.Action}:{custom.Key}:{custom.Key2}" : effect.Id;
        if (Cache.TryGetValue(key, out var hit))
        {
            return hit.Length == 0 ? null : hit;
        }

        // The geometries belong to the application's thread; build there when
        // called from anywhere else.
        string? geometry;
        var app = Application.Current;
        if (app is null)
        {
            // Nothing is cached here, so a later call made once an application exists can still
            // build the icon.
            return null;
        }
        try
        {
            // Invoke blocks until Build returns. Any exception from Build, on either thread, lands
            // in the catch and is treated as no icon.
            geometry = app.Dispatcher.CheckAccess() ? Build(effect) : app.Dispatcher.Invoke(() => Build(effect));
        }
        catch (Exception)
        {
            geometry = null;
        }

        // Cache the miss too: an effect with no icon is looked up every time
        // its donation is synced.
        Cache[key] = geometry ?? "";
        return geometry;
    }

    private static string? Build(Lanlevan.Core.Effects.EffectDefinition effect)
    {
        var geometry = effect.Custom is { } custom
            ? Lanlevan.Core.Ui.EffectIcons.ForCustom(custom)
            : Lanlevan.Core.Ui.EffectIcons.For(effect.Id) ?? Lookup("Effect_" + effect.Id);
        if (geometry is null)
        {
            return null;
        }
        var baked = PathGeometry.CreateFromGeometry(geometry);
        if (baked.Transform is { Value.IsIdentity: false })
        {
            // Flattening folds the transform into the points themselves.
            baked = geometry.GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
        }
        // The invariant culture keeps dots as decimal separators whatever the user's locale is.
        var text = baked.ToString(CultureInfo.InvariantCulture);
        // Round every number to two places to keep the string short.
        return Number().Replace(text, m =>
            Math.Round(double.Parse(m.Value, CultureInfo.InvariantCulture), 2)
               .ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// This only runs inside Build, so the dictionary is created and read on the dispatcher thread.
    /// It is loaded on first use and kept for the life of the process.
    /// </summary>
    private static Geometry? Lookup(string key)
    {
        _icons ??= new ResourceDictionary { Source = new Uri("pack://application:,,,/Lanlevan.Core;component/Ui/Icons.xaml") };
        return _icons.Contains(key) ? _icons[key] as Geometry : null;
    }

    /// <summary>
    /// Matches signed decimals with optional exponents. For example, 12.3456 becomes 12.35, and
    /// 1.5E-05 rounds to 0.
    /// </summary>
    [GeneratedRegex(@"-?(?:\d+\.?\d*|\.\d+)(?:E[-+]?\d+)?", RegexOptions.IgnoreCase)]
    private static partial Regex Number();
}

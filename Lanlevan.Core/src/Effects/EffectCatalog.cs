/*
 * Keeps the list of rewards that can fire: a fixed built-in list plus the user's custom ones,
 * swapped in whole by SetCustom and read through volatile fields with no lock. Selector ids ask
 * for a pool instead of one effect: Expand sends an ordinary id to Find, and a selector to Pool,
 * then returns the whole pool for the everything selector or a Roll of distinct effects for a
 * random one. GroupOf and RewardColour give each effect a display group and its colour, and
 * Removed maps retired ids to RemovedEffect records built from a custom action and numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanlevan.Core.Effects;

/// <summary>
/// The catalogue of reward effects: the built-in ones and the user's
/// custom ones.
/// </summary>
public static class EffectCatalog
{
    public const string Overwatch = "overwatch";
    public const string Gta5 = "gta5";
    /// <summary>The selector that rolls one effect.</summary>
    public const string RandomId = "*random";
    /// <summary>The selector for every effect.</summary>
    public const string AllId = "*all";

    /// <summary>Every reward currently in the catalogue, custom ones included.</summary>
    public static IReadOnlyList<EffectDefinition> All =>
        System.Threading.Volatile.Read(ref _all);
/// <summary>The user's rewards from the last settings sent; empty until the first comes.</summary>
    public static IReadOnlyList<EffectDefinition> Custom =>
        System.Threading.Volatile.Read(ref _custom);

    /// <summary>
    /// Both lists are built in full before each is published with a volatile write, so a reader
    /// gets a finished list, never one still being filled.
    /// </summary>
    public static void SetCustom(IEnumerable<CustomEffect> effects)
    {
        // ToDefinition runs once per effect here, so each entry wraps the very CustomEffect object
        // passed in.
        var custom = effects.Select(e => e.ToDefinition()).ToList();
        System.Threading.Volatile.Write(ref _custom, custom);
        // Built-ins always come first in All, then the customs in the order given.
        System.Threading.Volatile.Write(ref _all, Builtin.Concat(custom).ToList());
    }

    /// <summary>The group an effect shows under.</summary>
    public static EffectGroup GroupOf(EffectDefinition effect)
    {
        // A custom key action lands in Keyboard even when its key is a mouse button, because this
        // check comes before MouseEffects.
        if (effect.Custom is { UsesFile: false })
            return EffectGroup.Keyboard;
        // Built-ins go by category, and input effects split on MouseEffects: invert_mouse lands in
        // Mouse, hold_strafe in Keyboard. A custom file action also falls here: sound and
        // microphone to Sound, screen to Screen.
        return effect.Category switch
        {
            EffectCategory.Visual => EffectGroup.Screen,
            EffectCategory.Audio => EffectGroup.Sound,
            _ when MouseEffects.Contains(effect.Id) => EffectGroup.Mouse,
            _ => EffectGroup.Keyboard,
        };
    }

    /// <summary>Each element's colour in the reward cards, the activity
    /// bar, the effect edit window and the roll colour set of the effect
    /// dial: screen violet, sound gold, mouse red, keyboard blue.</summary>
    public static string RewardColour(EffectGroup group) => group switch
    {
        EffectGroup.Screen => "#7B61FF",
        EffectGroup.Sound => "#E0A33E",
        EffectGroup.Mouse => "#E0527A",
        _ => "#3E8FE0",
    };

    /// <summary>A selector is an id that asks for the whole pool; what it covers
    /// is worked out from the catalogue when the reward fires, so every reward
    /// that goes in is covered without it being named.</summary>
    public static bool IsSelector(string id) => id == AllId || IsRandom(id);

    /// <summary>
    /// True only for the ids listed in RandomIds.
    /// </summary>
    public static bool IsRandom(string id) => RandomIds.Contains(id);

    /// <summary>How many rewards a selector rolls at once; 1 for anything else.</summary>
    public static int RollCount(string id)
    {
        // The place in RandomIds gives the count: *random2 sits at index 1 and rolls 2; any id not
        // in the array, *all included, gives 1.
        var at = Array.IndexOf(RandomIds, id);
        return at < 0 ? 1 : at + 1;
    }

    /// <summary>A selector's name where <see cref="Find"/> has none.</summary>
    public static string SelectorName(string id) => id switch
    {
        AllId => Localization.Strings.Get("effect.everything.name"),
        _ when RollCount(id) is var count && count > 1
            => string.Format(Localization.Strings.Get("effect.rollMany.name"), count),
        _ => Localization.Strings.Get("effect.roll.name"),
    };

    /// <summary>What a selector picks from: every effect that isn't turned off.
    /// <paramref name="allowInjection"/> says whether one that posts input is
    /// let in this time.</summary>
    public static IReadOnlyList<EffectDefinition> Pool(
        IReadOnlyCollection<string> disabled, bool allowInjection) =>
        All.Where(e => !disabled.Contains(e.Id))
           .Where(e => !e.InjectsInput || allowInjection)
           .ToList();

    /// <summary>What a roll of <paramref name="count"/> lands on: that many from the
    /// pool, each a different effect.</summary>
    public static IReadOnlyList<EffectDefinition> Roll(
        IReadOnlyList<EffectDefinition> pool, int count) =>
        pool.OrderBy(_ => Random.Shared.Next()).Take(Math.Clamp(count, 1, pool.Count)).ToList();

    /// <summary>Whether a reward can run at all: a selector needs something in its
    /// pool, anything else has to be in the catalogue.</summary>
    public static bool Resolves(string id,
        IReadOnlyCollection<string> disabled, bool allowInjection)
    {
        // An ordinary id only has to be in the catalogue; the disabled list and allowInjection
        // don't apply to it.
        if (!IsSelector(id)) return Exists(id);
        // A selector can run while at least one effect survives both filters.
        return Pool(disabled, allowInjection).Count > 0;
    }

    /// <summary>What firing <paramref name="id"/> starts: the one effect behind an id
    /// that isn't a selector, the whole pool when it's the selector for everything,
    /// or the rolled ones when it's one of the random selectors. Empty where the id
    /// names nothing or the pool is empty.</summary>
    public static IReadOnlyList<EffectDefinition> Expand(string id,
        IReadOnlyCollection<string> disabled, bool allowInjection)
    {
        // A direct id fires even when it is disabled or injects input; the filters only shape
        // selector pools.
        if (!IsSelector(id)) return Find(id) is { } one ? [one] : Array.Empty<EffectDefinition>();
        var pool = Pool(disabled, allowInjection);
        // Roll would fail on an empty pool, since Math.Clamp throws when its maximum, the pool
        // count 0, is below its minimum 1.
        if (pool.Count == 0) return Array.Empty<EffectDefinition>();
        // The everything selector fires every pooled effect at once.
        if (id == AllId) return pool;
        // Roll orders the pool by a fresh random key per element and takes the count clamped to
        // the pool size, so *random3 against a pool of 2 returns both; Take never repeats an
        // element, so the picks are distinct.
        return Roll(pool, RollCount(id));
    }

    /// <summary>
    /// A linear search over the current All; the first match wins.
    /// </summary>
    public static EffectDefinition? Find(string id) =>
        All.FirstOrDefault(e => e.Id == id);

    public static bool Exists(string id) => Find(id) is not null;

    /// <summary>
    /// Shorthand for the durations in the built-in list.
    /// </summary>
    private static TimeSpan Seconds(double value) => TimeSpan.FromSeconds(value);

    // The fixed effects.
    private static readonly TimeSpan Short = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan Medium = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Fixed for the process's lifetime; _all starts as this list until SetCustom adds customs. The
    /// number after each duration is the SuggestedCost, which ToDefinition sets to 1500 for
    /// customs, and a zero duration marks an effect that fires once.
    /// </summary>
    public static IReadOnlyList<EffectDefinition> Builtin { get; } = new List<EffectDefinition>
    {
        // Keyboard.
        new("hold_strafe", EffectCategory.Input, Short, 2500, RequiresBorderlessWindow: false, InjectsInput: true, AffectsRawInput: true),
        new("swap_wasd_random", EffectCategory.Input, Seconds(15), 2500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true, Conflict: "wasd"),
        new("swap_movement_keys", EffectCategory.Input, Seconds(15), 2000, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true, Conflict: "wasd"),
        // Mouse.
        new("dpi_up", EffectCategory.Input, Seconds(15), 1500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true, Conflict: "pointer"),
        new("dpi_down", EffectCategory.Input, Seconds(15), 1500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true, Conflict: "pointer"),
        new("fling_mouse", EffectCategory.Input, TimeSpan.Zero, 2500, RequiresBorderlessWindow: false, InjectsInput: true, AffectsRawInput: true),
        new("freeze_cursor", EffectCategory.Input, Short, 2500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        new("block_mouse_buttons", EffectCategory.Input, Medium, 3000, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        new("invert_mouse", EffectCategory.Input, Seconds(10), 2500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        new("swap_mouse_buttons", EffectCategory.Input, Seconds(15), 2000, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        // Visual.
        new("black_screen", EffectCategory.Visual, Short, 2500, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("partial_cover", EffectCategory.Visual, Medium, 1800, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("spinning_half", EffectCategory.Visual, Medium, 2000, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("peephole", EffectCategory.Visual, Medium, 2000, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("lights_out", EffectCategory.Visual, Seconds(12), 1800, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("white_screen", EffectCategory.Visual, Seconds(3), 2500, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("flip_screen", EffectCategory.Visual, Medium, 3000, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("blur_screen", EffectCategory.Visual, Seconds(10), 2000, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("freeze_frame", EffectCategory.Visual, Seconds(6), 2500, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("invert_colors", EffectCategory.Visual, Seconds(10), 1500, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("shift_colors", EffectCategory.Visual, Seconds(15), 1500, RequiresBorderlessWindow: true, InjectsInput: false, AffectsRawInput: true),
        new("minimize_window", EffectCategory.Visual, TimeSpan.Zero, 3000, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        // Audio.
        new("mute_audio", EffectCategory.Audio, Long, 1500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        new("mute_mic", EffectCategory.Audio, Long, 2000, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
        new("block_keyboard", EffectCategory.Input, Short, 2500, RequiresBorderlessWindow: false, InjectsInput: false, AffectsRawInput: true),
    };

    // The ids the settings have kept up with but that are no longer on offer:
    // what decides what becomes of a writing that named one.
    // Keys are Windows virtual-key codes.
    public static IReadOnlyDictionary<string, RemovedEffect> Removed { get; } =
        new Dictionary<string, RemovedEffect>(StringComparer.Ordinal)
        {
            ["spam_shift"] = new(CustomAction.SpamKey, 16, 0, 8, null, 0, false),
            ["spam_space"] = new(CustomAction.SpamKey, 32, 0, 8, null, 0, false),
            ["block_forward"] = new(CustomAction.DisableKey, 87, 0, 10, null, 0, false),
            ["block_a"] = new(CustomAction.DisableKey, 65, 0, 10, null, 0, false),
            ["block_s"] = new(CustomAction.DisableKey, 83, 0, 10, null, 0, false),
            ["block_d"] = new(CustomAction.DisableKey, 68, 0, 10, null, 0, false),
            ["block_shift"] = new(CustomAction.DisableKey, 16, 0, 10, null, 0, false),
            ["swap_q_e"] = new(CustomAction.SwapKeys, 81, 69, 15, null, 0, false),
            ["swap_shift_space"] = new(CustomAction.SwapKeys, 16, 32, 15, null, 0, false),
            ["swap_ctrl_shift"] = new(CustomAction.SwapKeys, 17, 16, 15, null, 0, false),
            ["ow_swap_q_shift"] = new(CustomAction.SwapKeys, 81, 16, 15, null, 0, false),
            ["press_q"] = new(CustomAction.PressKey, 81, 0, 0, null, 2000, true),
            ["ow_block_melee"] = new(CustomAction.DisableKey, 86, 0, 10, new[] { 5, 6 }, 1500, true),
            ["gta_exit_vehicle"] = new(CustomAction.PressKey, 70, 0, 0, null, 2000, true),
            ["gta_seatbelt"] = new(CustomAction.PressKey, 74, 0, 0, null, 1500, true),
            ["hold_w"] = new(CustomAction.HoldKey, 87, 0, 4, null, 2500, true),
            ["hold_s"] = new(CustomAction.HoldKey, 83, 0, 3, null, 2500, true),
            ["hold_ctrl"] = new(CustomAction.HoldKey, 17, 0, 4, null, 2000, true),
            ["hold_space"] = new(CustomAction.HoldKey, 32, 0, 4, null, 2000, true),
            ["hold_shift"] = new(CustomAction.HoldKey, 16, 0, 4, null, 2000, true),
            ["block_e"] = new(CustomAction.DisableKey, 69, 0, 10, null, 1500, true),
            ["block_space"] = new(CustomAction.DisableKey, 32, 0, 10, null, 1500, true),
            ["block_r"] = new(CustomAction.DisableKey, 82, 0, 10, null, 1500, true),
            ["swap_ctrl_space"] = new(CustomAction.SwapKeys, 17, 32, 15, null, 1500, true),
            ["hold_lmb"] = new(CustomAction.HoldKey, 1, 0, 4, null, 2500, true),
            ["hold_rmb"] = new(CustomAction.HoldKey, 2, 0, 4, null, 2500, true),
            ["block_lmb"] = new(CustomAction.DisableKey, 1, 0, 8, null, 2500, true),
            ["block_rmb"] = new(CustomAction.DisableKey, 2, 0, 8, null, 2000, true),
        };

    /// <summary>
    /// Starts as Builtin so All and Find work before any settings arrive; only SetCustom replaces
    /// it.
    /// </summary>
    private static IReadOnlyList<EffectDefinition> _all = Builtin;
    /// <summary>Empty until the first settings arrive.</summary>
    private static IReadOnlyList<EffectDefinition> _custom = Array.Empty<EffectDefinition>();

        /// <summary>
        /// Ids GroupOf puts in the Mouse group when their category is neither visual nor audio.
        /// </summary>
        private static readonly string[] MouseEffects =
    [
        "freeze_cursor", "invert_mouse", "dpi_up", "dpi_down", "fling_mouse", "swap_mouse_buttons",
        "hold_lmb", "hold_rmb", "block_lmb", "block_rmb", "block_mouse_buttons",
    ];

    /// <summary>The random selectors; the n-th rolls n effects.</summary>
    public static readonly string[] RandomIds = ["*random", "*random2", "*random3"];
}

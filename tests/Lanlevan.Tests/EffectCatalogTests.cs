/*
 * What firing a reward starts: EffectCatalog.Expand for plain ids and the *all / *random selectors,
 * the pool they draw from (disabled list and input-injection filter) and Resolves.
 */
using Lanlevan.Core.Effects;

namespace Lanlevan.Tests;

/// <summary>
/// The tests lean on real catalog ids ("black_screen", "hold_strafe", "fling_mouse" and others).
/// They assume hold_strafe and fling_mouse are the only injecting effects, which the empty-pool
/// test relies on.
/// </summary>
public class EffectCatalogTests
{
    /// <summary>
    /// An empty disabled list, so every effect is allowed.
    /// </summary>
    private static readonly string[] None = [];

    /// <summary>Every id except <paramref name="keep"/>, as a disabled list.</summary>
    private static HashSet<string> AllBut(params string[] keep) =>
        EffectCatalog.All.Select(e => e.Id).Except(keep).ToHashSet();

    /// <summary>
    /// Ids are sorted so comparisons do not depend on the order Expand or Pool returns them in.
    /// </summary>
    private static string[] Ids(IEnumerable<EffectDefinition> effects) => effects.Select(e => e.Id).Order().ToArray();

    [Fact]
    public void Expand_of_a_plain_id_fires_that_effect_even_when_disabled_or_injecting()
    {
        // A plain id ignores both the disabled list and the injection flag. An unknown id expands
        // to nothing rather than failing.
        var fired = EffectCatalog.Expand("hold_strafe", ["hold_strafe"], allowInjection: false);
        Assert.Equal(["hold_strafe"], Ids(fired));
        Assert.Empty(EffectCatalog.Expand("no_such_effect", None, allowInjection: true));
    }

    [Fact]
    public void Expand_of_all_fires_the_pool_without_disabled_or_injecting_effects()
    {
        // The pool drops disabled ids, and injecting effects too when injection is off. With
        // injection on, hold_strafe is back in.
        var pool = EffectCatalog.Pool(["black_screen"], allowInjection: false);
        Assert.DoesNotContain(pool, e => e.Id is "black_screen" || e.InjectsInput);
        Assert.Contains(pool, e => e.Id == "white_screen");
        Assert.Contains(EffectCatalog.Pool(None, allowInjection: true), e => e.Id == "hold_strafe");

        // Expanding the all-selector yields exactly the pool built from the same disabled list and
        // flag.
        Assert.Equal(Ids(pool), Ids(EffectCatalog.Expand(EffectCatalog.AllId, ["black_screen"], allowInjection: false)));
    }

    [Fact]
    public void Expand_of_a_random_selector_rolls_that_many_distinct_effects_from_the_pool()
    {
        var pool = Ids(EffectCatalog.Pool(None, allowInjection: false));
        // The roll is random, so it is repeated twenty times to catch duplicates or ids drawn from
        // outside the pool.
        for (int i = 0; i < 20; i++)
        {
            var rolled = Ids(EffectCatalog.Expand("*random2", None, allowInjection: false));
            Assert.Equal(2, rolled.Distinct().Count());
            Assert.All(rolled, id => Assert.Contains(id, pool));
        }
        // The bare random selector rolls one effect.
        Assert.Single(EffectCatalog.Expand(EffectCatalog.RandomId, None, allowInjection: true));
        // A roll larger than the pool gives the whole pool, once each.
        Assert.Equal(["mute_audio", "mute_mic"],
            Ids(EffectCatalog.Expand("*random3", AllBut("mute_audio", "mute_mic"), allowInjection: true)));
    }

    [Theory]
    [InlineData(EffectCatalog.AllId)]
    [InlineData("*random")]
    [InlineData("*random3")]
    public void Expand_of_a_selector_with_an_empty_pool_fires_nothing(string id)
    {
        // AllBut() with no arguments disables every effect, so the pool is empty.
        Assert.Empty(EffectCatalog.Expand(id, AllBut(), allowInjection: true));
        // Only injecting effects left, and injection not allowed this time.
        Assert.Empty(EffectCatalog.Expand(id, AllBut("hold_strafe", "fling_mouse"), allowInjection: false));
    }

    [Theory]
    [InlineData("black_screen", "-", false, true)]
    [InlineData("no_such_effect", null, true, false)]
    [InlineData("*random", null, false, true)]
    [InlineData("*all", "-", true, false)]
    [InlineData("*random2", "hold_strafe", false, false)]
    [InlineData("*random2", "hold_strafe", true, true)]
    public void Resolves_needs_a_known_id_or_a_non_empty_pool(string id, string? onlyEnabled, bool allowInjection, bool expected)
    {
        // The second column chooses the disabled list. Null disables nothing, "-" disables
        // everything, and any other id leaves only that one enabled.
        IReadOnlyCollection<string> disabled = onlyEnabled switch
        {
            null => None,
            "-" => AllBut(),
            _ => AllBut(onlyEnabled),
        };
        Assert.Equal(expected, EffectCatalog.Resolves(id, disabled, allowInjection));
    }

    /// <summary>
    /// Selector ids are matched case-sensitively, so "*ALL" is not one. Of these rows, only
    /// "*random" up to "*random3" and "*all" count as selectors. Anything that is not a selector,
    /// and "*all" too, has a roll count of 1.
    /// </summary>
    [Theory]
    [InlineData("*all", true, 1)]
    [InlineData("*random", true, 1)]
    [InlineData("*random2", true, 2)]
    [InlineData("*random3", true, 3)]
    [InlineData("*random4", false, 1)]
    [InlineData("*ALL", false, 1)]
    [InlineData("black_screen", false, 1)]
    [InlineData("", false, 1)]
    public void Selectors_and_their_roll_counts(string id, bool selector, int rolls)
    {
        Assert.Equal(selector, EffectCatalog.IsSelector(id));
        Assert.Equal(rolls, EffectCatalog.RollCount(id));
    }
}

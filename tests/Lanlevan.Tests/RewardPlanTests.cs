/*
 * The channel-point reward plan: which entry a fired effect and target belong to, and which entry
 * a Twitch redemption's reward id maps back to.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Rewards;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Tests;

/// <summary>
/// Four entries, listed in this order. _streamer and _twin share both effect and target and differ
/// only in reward id. So Find must take the first match in list order, while FindByRewardId still
/// has to reach _twin.
/// </summary>
public class RewardPlanTests
{
    private readonly RewardPlanEntry _streamer = new() { EffectId = "black_screen", Target = TargetSlot.Streamer, RewardId = "r1" };
    /// <summary>
    /// TargetSlot.Streamer.EveryoneExcept() is the value looked up below as
    /// TargetSlot.EveryoneOthers; TargetingTests asserts that the two are equal.
    /// </summary>
    private readonly RewardPlanEntry _others = new() { EffectId = "black_screen", Target = TargetSlot.Streamer.EveryoneExcept(), RewardId = "r2" };
    private readonly RewardPlanEntry _twin = new() { EffectId = "black_screen", Target = TargetSlot.Streamer, RewardId = "r3" };
    private readonly RewardPlanEntry _roll = new() { EffectId = EffectCatalog.RandomId, Target = TargetSlot.Everyone, RewardId = "r4" };

    /// <summary>
    /// Each read builds a new RewardPlan, so every test takes the plan once into a local and
    /// asserts on that same instance.
    /// </summary>
    private RewardPlan Plan => new() { Entries = [_streamer, _others, _twin, _roll] };

    [Fact]
    public void Find_needs_the_exact_effect_and_target_and_takes_the_first_match()
    {
        var plan = Plan;
        Assert.Same(_streamer, plan.Find("black_screen", TargetSlot.Streamer));
        Assert.Same(_others, plan.Find("black_screen", TargetSlot.EveryoneOthers));
        Assert.Same(_roll, plan.Find(EffectCatalog.RandomId, TargetSlot.Everyone));
        // The effect id differs only in letter case and gives null, so effect ids are compared
        // case-sensitively.
        Assert.Null(plan.Find("Black_Screen", TargetSlot.Streamer));
        // The target must equal the entry's own value. No black_screen entry has Player2 as its
        // target, so the result is null.
        Assert.Null(plan.Find("black_screen", TargetSlot.Player2));
    }

    [Fact]
    public void FindByRewardId_maps_a_redemption_back_to_its_entry()
    {
        var plan = Plan;
        Assert.Same(_twin, plan.FindByRewardId("r3"));
        Assert.Same(_roll, plan.FindByRewardId("r4"));
        Assert.Null(plan.FindByRewardId("r9"));
    }
}

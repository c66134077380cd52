/*
 * Maps TargetSlot values to localized display names and encodes the excepting slots
 * arithmetically. Values below 100 are concrete slots, 100 plus a concrete value means random
 * except that slot, and 200 plus it means everyone except it. Excluded undoes that offset and
 * checks the result against AllConcreteSlots, and DefaultName uses it to name an exception after
 * the slot it spares, recursing once for the spared slot's own name.
 */
using System.Collections.Generic;
using System.Linq;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Targeting;

public static class TargetSlotExtensions
{
    // The default display name of a slot - Threads and Then EAX agree on these so a spec reads the same
    // in both apps. A companion's default is its number, and an exception reads off what it
    // spares.
    public static string DefaultName(this TargetSlot slot)
    {
        // The named cases are tested first; a plain companion gets null from Excluded and falls
        // through to the numbered name, while RandomExcept of Player3 reads as target.randomExcept
        // filled with Player3's numbered name.
        return slot switch
        {
            TargetSlot.Streamer => Strings.Get("target.streamer"),
            TargetSlot.Random => Strings.Get("target.random"),
            TargetSlot.RandomOthers => Strings.Get("target.randomOthers"),
            TargetSlot.Everyone => Strings.Get("target.everyone"),
            TargetSlot.EveryoneOthers => Strings.Get("target.everyoneOthers"),
            var s when s.Excluded() is { } spared => s.ExceptName(spared.DefaultName()),
            _ => string.Format(Strings.Get("target.player"), (int)slot)
        };
    }

    // Check if the slot is one a player itself names (Streamer or a companion) rather than one the
    // specs produce.
    public static bool IsConcrete(this TargetSlot slot) => (int)slot < 100;

    // The two excepting spellings, as plain offsets from the spared concrete slot: random
    // but not the one you named, and everyone but the one you named.
    public static TargetSlot RandomExcept(this TargetSlot spared) => (TargetSlot)(100 + (int)spared);
    /// <summary>
    /// For a concrete slot (below 100) the result lies in 200–299, above every RandomExcept result
    /// in 100–199, which IsEveryone's test of 200 and up relies on.
    /// </summary>
    public static TargetSlot EveryoneExcept(this TargetSlot spared) => (TargetSlot)(200 + (int)spared);

    // Check if the slot is one of the excepting "everyone" spellings.
    public static bool IsEveryone(this TargetSlot slot) => (int)slot >= 200;

    // The concrete slot an exception spares, or null on any slot without one.
    public static TargetSlot? Excluded(this TargetSlot slot)
    {
        // EveryoneExcept(Streamer) minus 200 gives Streamer back; a concrete slot goes negative
        // here.
        TargetSlot spared = (TargetSlot)((int)slot - (slot.IsEveryone() ? 200 : 100));
        // The list check rejects any result that is not a concrete slot, so concrete slots and
        // stray values get null.
        return AllConcreteSlots.Contains(spared) ? spared : null;
    }

    // The display name that reads off what an exception spares, formatted into the
    // localized "{0}" text.
    public static string ExceptName(this TargetSlot slot, string spared) =>
        string.Format(Strings.Get(slot.IsEveryone() ? "target.everyoneExcept"
            : "target.randomExcept"), spared);

    // the companion slots - the concrete ones other than the streamer's own - for looping over
    // the names people have given and the rest.
    public static IReadOnlyList<TargetSlot> CompanionSlots { get; } =
    [
        TargetSlot.Player2, TargetSlot.Player3, TargetSlot.Player4, TargetSlot.Player5,
        TargetSlot.Player6, TargetSlot.Player7, TargetSlot.Player8, TargetSlot.Player9,
        TargetSlot.Player10, TargetSlot.Player11, TargetSlot.Player12,
    ];

    // every concrete slot - the streamer plus the companions - for checks that span all of them
    public static IReadOnlyList<TargetSlot> AllConcreteSlots { get; } =
        new[] { TargetSlot.Streamer }.Concat(CompanionSlots).ToList();
}

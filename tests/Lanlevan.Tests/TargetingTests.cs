/*
 * Who an effect is aimed at: the arithmetic of the excepting targets, and the slot roster that
 * hands out companion slots and pairing codes.
 */
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Tests;

/// <summary>
/// This covers the round trip from a concrete slot to its excepting targets, and how SlotRoster
/// picks slots, fills in new entries and looks up pairing codes.
/// </summary>
public class TargetingTests
{
    [Fact]
    public void Excepting_targets_encode_and_give_back_every_concrete_slot()
    {
        // For every concrete slot, both excepting forms are non-concrete and give the slot back
        // through Excluded. The random form is not "everyone", while the everyone form is.
        foreach (var slot in TargetSlotExtensions.AllConcreteSlots)
        {
            var random = slot.RandomExcept();
            var everyone = slot.EveryoneExcept();
            Assert.True(slot.IsConcrete());
            Assert.Null(slot.Excluded());
            Assert.False(random.IsConcrete() || random.IsEveryone());
            Assert.True(!everyone.IsConcrete() && everyone.IsEveryone());
            Assert.Equal(slot, random.Excluded());
            Assert.Equal(slot, everyone.Excluded());
        }
        Assert.Equal(TargetSlot.RandomOthers, TargetSlot.Streamer.RandomExcept());
        Assert.Equal(TargetSlot.EveryoneOthers, TargetSlot.Streamer.EveryoneExcept());
        Assert.True(TargetSlot.Everyone.IsEveryone());
        Assert.False(TargetSlot.Random.IsEveryone() || TargetSlot.Random.IsConcrete());
    }

    /// <summary>
    /// Excluded must give null for the plain Random, Everyone and None values and for three cast
    /// numbers.
    /// </summary>
    [Theory]
    [InlineData(TargetSlot.Random)]
    [InlineData(TargetSlot.Everyone)]
    [InlineData(TargetSlot.None)]
    [InlineData((TargetSlot)113)]
    [InlineData((TargetSlot)213)]
    [InlineData((TargetSlot)300)]
    public void Excluded_is_null_where_no_concrete_slot_is_spared(TargetSlot slot) =>
        Assert.Null(slot.Excluded());

    [Fact]
    public void AddSlot_fills_the_first_free_companion_slot_and_keeps_the_list_in_order()
    {
        // The slots are listed out of order, Player4 before Player2, leaving Player3 as the first
        // free companion slot.
        var roster = new SlotRoster
        {
            Slots = [new CompanionSlot { Slot = TargetSlot.Player4 }, new CompanionSlot { Slot = TargetSlot.Player2 }],
        };

        var added = roster.AddSlot();

        Assert.NotNull(added);
        Assert.Equal(TargetSlot.Player3, added.Slot);
        Assert.True(added.Enabled);
        Assert.Equal(TargetSlot.Player3.DefaultName(), added.Name);
        Assert.Equal(8, added.PairingCode.Length);
        // AddSlot both fills the gap and reorders the list by slot.
        Assert.Equal([TargetSlot.Player2, TargetSlot.Player3, TargetSlot.Player4], roster.Slots.Select(s => s.Slot));
    }

    [Fact]
    public void AddSlot_on_a_full_roster_gives_null_and_adds_nothing()
    {
        // Every companion slot is taken.
        var roster = new SlotRoster
        {
            Slots = TargetSlotExtensions.CompanionSlots.Select(s => new CompanionSlot { Slot = s }).ToList(),
        };
        Assert.Null(roster.AddSlot());
        // A full roster still has exactly 11 entries after the refused add, the count of companion
        // slots.
        Assert.Equal(11, roster.Slots.Count);
    }

    [Fact]
    public void FindByCode_ignores_case_and_gives_null_for_an_unknown_code()
    {
        var anna = new CompanionSlot { Slot = TargetSlot.Player2, PairingCode = "AB12CD34" };
        var bob = new CompanionSlot { Slot = TargetSlot.Player3, PairingCode = "ZX98WV76" };
        var roster = new SlotRoster { Slots = [anna, bob] };

        Assert.Same(bob, roster.FindByCode("ZX98WV76"));
        // A lowercase code finds the same entry. The seven-character prefix on the next line finds
        // nothing, so only whole codes match.
        Assert.Same(anna, roster.FindByCode("ab12cd34"));
        Assert.Null(roster.FindByCode("AB12CD3"));
    }

    [Fact]
    public void GenerateCode_uses_the_whole_readable_alphabet_at_the_asked_length()
    {
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var codes = Enumerable.Range(0, 300).Select(_ => SlotRoster.GenerateCode()).ToList();

        Assert.All(codes, code => Assert.Equal(8, code.Length));
        // 2,400 characters: every one of the 32 shows up, and nothing else does (no I, L, O, U).
        Assert.Equal(alphabet, new string(codes.SelectMany(c => c).Distinct().Order().ToArray()));
        // The optional argument sets the length; without it, codes are 8 characters long.
        Assert.Equal(12, SlotRoster.GenerateCode(12).Length);
        // All 300 codes must differ. With 32 characters and 8 places there are 32^8, about 1.1
        // trillion, possible codes, so a repeat among 300 is very unlikely.
        Assert.Equal(codes.Count, codes.Distinct().Count());
    }
}

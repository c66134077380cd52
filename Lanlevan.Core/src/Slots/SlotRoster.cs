/*
 * Keeps the streamer's own settings and the list of companion slots, and answers lookups by slot
 * or by pairing code. Colour, icon and name queries handle the streamer first, then the matching
 * companion, and finally fall back to palette or default values. AddSlot takes the first free
 * companion slot, generates its pairing code and keeps the list sorted by slot.
 */
using System.Runtime.CompilerServices;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Core.Slots;

/// <summary>
/// Everything about who may act: the streamer and the companions, each with a name,
/// a colour and an icon.
/// </summary>
public sealed class SlotRoster
{
    /// <summary>
    /// Distinct colours handed out to slots that state none of their own.
    /// </summary>
    private static readonly string[] Palette =
        ["#E0554E", "#4E8FE0", "#4EC08A", "#E0B24E", "#A96FE0", "#4EC7D6", "#E07FB0", "#8FA84E", "#E08A4E", "#6F7BE0", "#D65AD0", "#C9C24E"];

    public string StreamerName   { get; set; } = "Streamer";
    public string StreamerColour { get; set; } = "";
    public string StreamerIconPath { get; set; } = "";
    public List<CompanionSlot> Slots { get; set; } = [];

    /// <summary>
    /// The colour a slot speaks in: its own if it has one, otherwise one picked from
    /// the palette by slot.
    /// </summary>
    public string ColourFor(TargetSlot slot)
    {
        // A companion slot with no entry gives null here, so the palette fallback below applies.
        string? stated = slot == TargetSlot.Streamer ? StreamerColour : Find(slot)?.Colour;
        if (!string.IsNullOrWhiteSpace(stated))
        {
            return stated;
        }

        // The streamer always takes the first palette colour. A companion uses its slot value
        // minus one, wrapped by the palette length: with 12 colours, value 3 gets the third entry
        // and value 13 gets the first again. Math.Abs keeps the negative index from a value of 0
        // in range.
        int index = slot == TargetSlot.Streamer ? 0 : (int)slot - 1;
        return Palette[Math.Abs(index) % Palette.Length];
    }

    public string IconPathFor(TargetSlot slot) => slot == TargetSlot.Streamer
        ? StreamerIconPath
        : Find(slot)?.IconPath ?? "";

    /// <summary>
    /// If two entries share a slot, the first one wins.
    /// </summary>
    public CompanionSlot? Find(TargetSlot slot) => Slots.FirstOrDefault(s => s.Slot == slot);

    /// <summary>
    /// The comparison ignores case, so a code typed in lower case still matches.
    /// </summary>
    public CompanionSlot? FindByCode(string code) => Slots.FirstOrDefault(
        s => string.Equals(s.PairingCode, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The name a slot goes by, including the 'all except…' and 'random except…'
    /// specialisations.
    /// </summary>
    public string NameFor(TargetSlot slot)
    {
        if (slot == TargetSlot.Streamer)
        {
            return string.IsNullOrWhiteSpace(StreamerName) ? "Streamer" : StreamerName;
        }
        // A selector slot takes its name from the slot it leaves out, resolved recursively through
        // this method, so a renamed companion's name appears in the 'except' wording.
        if (!slot.IsConcrete())
        {
            TargetSlot? base_ = slot.Excluded();
            if (base_ == null || base_ == TargetSlot.Streamer)
            {
                return slot.DefaultName();
            }
            return slot.ExceptName(NameFor(base_.Value));
        }

        var companion = Find(slot);
        return string.IsNullOrWhiteSpace(companion?.Name) ? slot.DefaultName() : companion.Name;
    }

    /// <summary>Adds a companion in the next free slot, with a generated pairing code.</summary>
    public CompanionSlot? AddSlot()
    {
        var next = TargetSlotExtensions.CompanionSlots.FirstOrDefault(s => Find(s) == null);
        if (next == TargetSlot.None)
        {
            return null;
        }
        var slot = new CompanionSlot { Slot = next, Name = next.DefaultName(), PairingCode = GenerateCode(), Enabled = true };
        Slots.Add(slot);
        // After a gap has been filled, this puts the list back in slot order.
        Slots.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        return slot;
    }

    public static string GenerateCode(int length = 8)
    {
        // Read off a screen and typed, so I, L, O and U are left out.
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        // The 32 characters divide 256 evenly, so each random byte taken modulo the alphabet
        // length gives every character the same chance; eight characters give 32^8 possible codes.
        Span<byte> bytes = stackalloc byte[length];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return string.Create(length, bytes.ToArray(), (span, source) =>
        {
            for (int i = 0; i < span.Length; i++)
            {
                span[i] = alphabet[source[i] % alphabet.Length];
            }
        });
    }
}

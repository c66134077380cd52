/*
 * Holds one companion's saved settings plus a live online flag that JSON serialization skips, and
 * turns the enabled and online flags into a localized status label.
 */
using System.Text.Json.Serialization;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Slots;

/// <summary>
/// One companion in a slot: name, spoken colour, icon, and a pairing code they type
/// into their Companion app to claim the slot.
/// </summary>
public sealed class CompanionSlot
{
    public string Name  { get; set; } = "";
    public TargetSlot Slot { get; set; }

    /// <summary>The code the companion app must present to register.</summary>
    public string PairingCode { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Optional spoken colour. When empty the slot gets one from the palette, so a
    /// streamer with several companions does not end up comparing two reds.
    /// </summary>
    public string Colour { get; set; } = "";

    /// <summary>Optional icon path.</summary>
    public string IconPath { get; set; } = "";

    /// <summary>Live registration state. Not persisted.</summary>
    [JsonIgnore]
    public bool IsOnline { get; set; }

    /// <summary>
    /// Disabled is checked first, so a disabled companion that is connected still reads as
    /// disabled; the label is looked up again on every read.
    /// </summary>
    [JsonIgnore]
    public string StatusText => Strings.Get(
        !Enabled   ? "slots.status.disabled" :
        IsOnline   ? "slots.status.online"   : "slots.status.offline");
}

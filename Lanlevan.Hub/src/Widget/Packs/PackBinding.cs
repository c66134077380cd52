/*
 * One key bound to a pack setting: the chord as HotkeyListener writes it, the setting's key and
 * what a press does to it (one of PackLibrary.BindActions). Kept per slot in the hub settings.
 */
namespace Lanlevan.Hub.Widget.Packs;

/// <summary>A chord that changes one setting of one widget profile.</summary>
public sealed class PackBinding
{
    public string Chord { get; set; } = "";
    public string Key { get; set; } = "";
    public string Action { get; set; } = "";
}

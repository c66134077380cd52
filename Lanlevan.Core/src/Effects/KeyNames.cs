/*
 * Maps Win32 virtual-key codes to the codes an effect should watch or press and to the labels
 * players read. Normalise folds modifiers to side-neutral codes and Physical expands them to both
 * sides. Labels come from fixed ranges, a switch, localised strings and finally the keyboard
 * layout.
 */
using System;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Effects;

/// <summary>Which key an effect watches, what it presses, and what a player calls it.</summary>
/// <remarks>Keys are Win32 virtual-key codes.</remarks>
public static class KeyNames
{
    // The virtual-key codes of the mouse buttons.
    public const int MouseLeft = 1, MouseRight = 2, MouseMiddle = 4, MouseBack = 5, MouseForward = 6;
    /// <summary>
    /// Side-neutral modifier codes, with the left and right variants at 160-165, paired as Shift,
    /// Ctrl, Alt.
    /// </summary>
    public const int Shift = 16;
    public const int Ctrl = 17;
    public const int Alt = 18;

    /// <summary>Buttons, which no key list offers and which <see cref="Physical"/> does not expand.</summary>
    public static bool IsMouse(int key) => key is MouseLeft or MouseRight or MouseMiddle or MouseBack or MouseForward;

    /// <summary>Whether a saved value names a mouse button or a key a keyboard has.</summary>
    public static bool IsValid(int key) => IsMouse(key) || (key >= 8 && key <= 254 && key is not 10 and not 11);

    /// <summary>Every virtual-key code the same physical key sends: it, and its left and right halves for a modifier.</summary>
    public static uint[] Physical(int key) => key switch
    {
        Shift or 160 or 161 => [160, 161],
        Ctrl or 162 or 163 => [162, 163],
        Alt or 164 or 165 => [164, 165],
        _ => [(uint)key]
    };

    /// <summary>Folds a left or right modifier into its side-neutral code.</summary>
    public static int Normalise(int key) => key switch
    {
        160 or 161 => Shift,
        162 or 163 => Ctrl,
        164 or 165 => Alt,
        _ => key
    };

    /// <summary>What a player or a streamer calls a virtual-key code, in the active language.</summary>
    public static string Label(int key) => Label(key, Strings.Current);

    /// <summary>What a player or a streamer calls a virtual-key code, in a language rather than this machine's.</summary>
    public static string Label(int key, Language language)
    {
        // Letters and digits use their ASCII codes as virtual keys, so 65 labels as "A".
        if (key is >= 'A' and <= 'Z' or >= '0' and <= '9') return ((char)key).ToString();
        // 112 through 135 are F1 to F24, so 112 gives "F1".
        if (key is >= 112 and <= 135) return $"F{key - 111}";
        // Numpad digits: 96 gives "Num 0" and 105 gives "Num 9".
        if (key is >= 96 and <= 105) return $"Num {key - 96}";
        var name = key switch
        {
            MouseLeft => Strings.Get("key.mouseLeft", language),
            MouseRight => Strings.Get("key.mouseRight", language),
            MouseMiddle => Strings.Get("key.mouseMiddle", language),
            MouseBack => Strings.Get("key.mouse4", language),
            MouseForward => Strings.Get("key.mouse5", language),
            Shift => "Shift",
            Ctrl => "Ctrl",
            Alt => "Alt",
            8 => "Backspace",
            9 => "Tab",
            13 => "Enter",
            20 => "Caps Lock",
            27 => "Esc",
            32 => Strings.Get("key.space", language),
            33 => "Page Up",
            34 => "Page Down",
            35 => "End",
            36 => "Home",
            37 => "←",
            38 => "↑",
            39 => "→",
            40 => "↓",
            45 => "Insert",
            46 => "Delete",
            106 => "Num *",
            107 => "Num +",
            109 => "Num -",
            110 => "Num .",
            111 => "Num /",
            91 or 92 => "Win",
            _ => null
        };
        if (name is not null) return name;

        // An OEM key that maps to a printable character is labelled with that character.
        var mapped = Win32.MapVirtualKey((uint)key, 2) & 0x7FFF;
        // Map type 2 asks for the unshifted character, and the mask drops the dead-key flag. Codes
        // with no character, or one at or below a space, are shown in hex, such as "0xE5" for 229.
        if (mapped <= 32 || mapped >= 0xFFFF) return $"0x{key:X2}";
        // Upper-cased invariantly, so a mapped letter reads like the A-Z labels.
        return char.ToUpperInvariant((char)mapped).ToString();
    }
}

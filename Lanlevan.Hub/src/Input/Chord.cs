/*
 * A global hotkey: one key or mouse button (a Win32 virtual-key code) and the modifiers held with
 * it. Two chords with the same key and modifiers are equal. The text form, which the settings and
 * pack bindings store, is the modifiers in the order Win, Ctrl, Alt, Shift and then the key, joined
 * by '+': "Ctrl+Shift+F9", "Mouse4", "Win+Alt+K". TryParse reads that form back, in any case and
 * modifier order, and also takes the usual other spellings of a key ("Escape", "Return", "D1",
 * "NumPad3", "XButton1").
 */
using Keys = System.Windows.Forms.Keys;

namespace Lanlevan.Hub.Input;

/// <summary>A key or mouse button with the modifiers that must be held with it.</summary>
/// <param name="Key">The Win32 virtual-key code (1 to 6 for mouse buttons).</param>
public sealed record Chord(int Key, bool Ctrl, bool Shift, bool Alt, bool Win)
{
    /// <summary>A chord of a Windows Forms key.</summary>
    public Chord(Keys key, bool ctrl, bool shift, bool alt, bool win) : this((int)key, ctrl, shift, alt, win) { }

    /// <summary>The stored names of the keys that are not a letter, digit or function key.</summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [2] = "MouseRight", [4] = "Mouse3", [5] = "Mouse4", [6] = "Mouse5",
        [8] = "Backspace", [9] = "Tab", [13] = "Enter", [19] = "Pause", [20] = "CapsLock", [27] = "Esc",
        [32] = "Space", [33] = "PageUp", [34] = "PageDown", [35] = "End", [36] = "Home",
        [37] = "Left", [38] = "Up", [39] = "Right", [40] = "Down", [44] = "PrintScreen", [45] = "Insert", [46] = "Delete",
        [106] = "Num*", [107] = "NumPlus", [109] = "Num-", [110] = "Num.", [111] = "Num/",
        [144] = "NumLock", [145] = "ScrollLock",
        [186] = ";", [187] = "=", [188] = ",", [189] = "-", [190] = ".", [191] = "/", [192] = "`",
        [219] = "[", [220] = "\\", [221] = "]", [222] = "'",
    };

    /// <summary>Other spellings a stored chord may use for a key.</summary>
    private static readonly Dictionary<string, int> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Escape"] = 27, ["Return"] = 13, ["Back"] = 8, ["Del"] = 46, ["Ins"] = 45, ["PgUp"] = 33, ["Prior"] = 33,
        ["PgDn"] = 34, ["Next"] = 34, ["Capital"] = 20, ["Scroll"] = 145, ["Snapshot"] = 44, ["Print"] = 44,
        ["RButton"] = 2, ["MButton"] = 4, ["XButton1"] = 5, ["XButton2"] = 6, ["MouseMiddle"] = 4,
        ["Multiply"] = 106, ["Add"] = 107, ["Subtract"] = 109, ["Decimal"] = 110, ["Divide"] = 111,
    };

    /// <summary>The key's name in the stored form.</summary>
    public static string KeyName(int key) => key switch
    {
        >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)key).ToString(),
        >= 96 and <= 105 => $"Num{key - 96}",
        >= 112 and <= 135 => $"F{key - 111}",
        _ => Names.TryGetValue(key, out var name) ? name : $"0x{key:X2}"
    };

    /// <summary>The virtual-key code a stored key name stands for, or 0 for none.</summary>
    private static int KeyOf(string name)
    {
        if (name.Length == 1 && char.ToUpperInvariant(name[0]) is var c and (>= 'A' and <= 'Z' or >= '0' and <= '9')) return c;
        if (name.Length == 2 && name[0] is 'D' or 'd' && name[1] is >= '0' and <= '9') return name[1];
        if (name.Length > 1 && name[0] is 'F' or 'f' && int.TryParse(name.AsSpan(1), out var f) && f is >= 1 and <= 24) return 111 + f;
        foreach (var prefix in new[] { "NumPad", "Num" })
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.Length == prefix.Length + 1
                && name[^1] is >= '0' and <= '9') return 96 + name[^1] - '0';
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out var hex)
            && hex is > 0 and < 255) return hex;
        foreach (var (key, stored) in Names)
            if (string.Equals(stored, name, StringComparison.OrdinalIgnoreCase)) return key;
        return Aliases.TryGetValue(name, out var alias) ? alias : 0;
    }

    /// <summary>Whether a virtual-key code is a modifier (Shift, Ctrl, Alt, Win, either side).</summary>
    public static bool IsModifier(int key) => key is 16 or 17 or 18 or 91 or 92 or (>= 160 and <= 165);

    /// <summary>Reads a stored chord; false for null, empty, a bare modifier or a name it does not know.</summary>
    public static bool TryParse(string? text, out Chord chord)
    {
        chord = null!;
        if (string.IsNullOrWhiteSpace(text)) return false;
        bool ctrl = false, shift = false, alt = false, win = false;
        var parts = text.Trim().Split('+');
        // Every part but the last is a modifier; the last is the key.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].Trim().ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
                case "win" or "windows" or "meta": win = true; break;
                default: return false;
            }
        }
        var key = KeyOf(parts[^1].Trim());
        if (key == 0 || IsModifier(key)) return false;
        chord = new Chord(key, ctrl, shift, alt, win);
        return true;
    }

    /// <summary>The stored form, e.g. "Ctrl+Shift+F9".</summary>
    public override string ToString() =>
        (Win ? "Win+" : "") + (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + KeyName(Key);
}

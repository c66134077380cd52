/*
 * Keys bound to widget settings and overlay chords: a setting written from the page or the
 * setting menu (a value, or what a bound action does to it), the capture of one key for a
 * button, the bind buttons' labels after a change, and the naming of keys in the stored chord form
 * ("Win+Ctrl+Alt+Shift+Key", as Chord writes it) and for people to read.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>Writes a setting of the pack page's profile (saved unless told otherwise).</summary>
    private void SetPackValue(InstalledPack pack, string? profile, string key, JsonElement value, bool save = true) =>
        ApplyPackSetting(pack, profile, key, value, save);

    /// <summary>The setting menu set a value (reset, random colour): written, and the page redrawn.</summary>
    private void StepOption(InstalledPack pack, string? profile, StyleOption option, JsonElement value)
    {
        SetPackValue(pack, profile, option.Key, value);
        BuildPackSettings(pack);
    }

    /// <summary>The setting menu ran a bound action (toggle, up, down, next, press) on a setting.</summary>
    private void BindOption(InstalledPack pack, string? profile, StyleOption option, string action)
    {
        if (_hub.Packs.ValueAfter(pack, profile, option.Key, action) is not { } value) return;
        StepOption(pack, profile, option, value);
    }

    /// <summary>Every bind button on the pack page shows its binding again (a new binding may have
    /// taken another's key).</summary>
    private void RefreshBindingsView()
    {
        foreach (var button in Descendants(PackSettings).OfType<Button>())
            if (button.Tag is Action refreshLabel) refreshLabel();
    }

    /// <summary>Ctrl, Alt, Shift or Win (either side).</summary>
    private static bool IsModifier(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System;

    /// <summary>Captures one key for <paramref name="button"/>: modifiers alone wait for the key held
    /// with them unless <paramref name="modifierAlone"/>, Escape or leaving the window gives up; with
    /// <paramref name="onMouse"/> a mouse button pressed on the button is taken; <paramref name="restore"/>
    /// redraws the button after.</summary>
    private void BeginCapture(Button button, Action<Key> onKey, Func<object> restore, bool modifierAlone = false,
        Action<MouseButton>? onMouse = null)
    {
        button.Content = Strings.Get("packs.capturing");
        void OnKey(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (IsModifier(key) && !modifierAlone) return;
            End();
            if (key != Key.Escape) onKey(key);
            restore();
        }
        void OnMouse(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            End();
            onMouse!(e.ChangedButton);
            restore();
        }
        void OnLeft(object? sender, EventArgs e)
        {
            End();
            restore();
        }
        void End()
        {
            PreviewKeyDown -= OnKey;
            Deactivated -= OnLeft;
            button.PreviewMouseDown -= OnMouse;
        }
        PreviewKeyDown += OnKey;
        Deactivated += OnLeft;
        if (onMouse is not null) button.PreviewMouseDown += OnMouse;
    }
}

/// <summary>Key names in the stored chord form.</summary>
internal static class HotkeyNaming
{
    /// <summary>The stored name of a key; modifiers by their modifier name ("Ctrl"); false for a key with no name.</summary>
    public static bool TryName(Key key, out string name)
    {
        name = key switch
        {
            Key.LeftCtrl or Key.RightCtrl => "Ctrl",
            Key.LeftAlt or Key.RightAlt or Key.System => "Alt",
            Key.LeftShift or Key.RightShift => "Shift",
            Key.LWin or Key.RWin => "Win",
            _ => KeyInterop.VirtualKeyFromKey(key) is > 0 and < 255 and var vk ? Chord.KeyName(vk) : "",
        };
        return name.Length > 0;
    }

    /// <summary>The held modifiers as a chord prefix in the stored order, e.g. "Ctrl+Shift+".</summary>
    public static string HeldOrder(bool win, bool ctrl, bool alt, bool shift) =>
        (win ? "Win+" : "") + (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "");
}

/// <summary>How a captured key binds.</summary>
internal static class InputCapture
{
    /// <summary>A modifier pressed alone binds by itself rather than combining with what is held.</summary>
    public static bool SingleKeyBinds(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System;
}

/// <summary>Stored chords for people to read: key names in the current language.</summary>
internal static class LocalizedHotkeys
{
    /// <summary>"Ctrl+Space" with each key named for reading.</summary>
    public static string DescribeCombination(string chord) =>
        string.Join(" + ", chord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(DescribeKey));

    /// <summary>One stored key name for reading.</summary>
    public static string DescribeKey(string key) => key switch
    {
        "Space" => Strings.Get("key.space"),
        "MouseLeft" => Strings.Get("key.mouseLeft"),
        "MouseRight" => Strings.Get("key.mouseRight"),
        "Mouse3" => Strings.Get("key.mouseMiddle"),
        "Mouse4" => Strings.Get("key.mouse4"),
        "Mouse5" => Strings.Get("key.mouse5"),
        _ => key,
    };
}

/// <summary>Overlay chords: stored from the keys pressed, shown for reading.</summary>
internal static class HotkeySettings
{
    /// <summary>A stored chord for reading.</summary>
    public static string Display(string chord) => LocalizedHotkeys.DescribeCombination(chord);

    /// <summary>The stored chord of the held modifiers and a virtual-key code.</summary>
    public static string ToString(ModifierKeys modifiers, int virtualKey) =>
        HotkeyNaming.HeldOrder(modifiers.HasFlag(ModifierKeys.Windows), modifiers.HasFlag(ModifierKeys.Control),
            modifiers.HasFlag(ModifierKeys.Alt), modifiers.HasFlag(ModifierKeys.Shift)) + Chord.KeyName(virtualKey);
}

/// <summary>Pack key bindings kept apart.</summary>
internal static class PackHotkeys
{
    /// <summary>After <paramref name="chord"/> was bound to one action of a setting, any other
    /// setting action of the same pack profile bound to that chord is unbound. <paramref name="binding"/>
    /// reads a binding; the library it belongs to unbinds.</summary>
    public static void ClearDuplicates(InstalledPack pack, string? profile, string key, string chord, string action,
        Func<InstalledPack, string?, string, string, string?> binding)
    {
        if (binding.Target is not PackLibrary library) return;
        foreach (var option in pack.Manifest.Settings)
            foreach (var other in PackLibrary.BindActions(option))
                if ((option.Key != key || other != action)
                    && string.Equals(binding(pack, profile, option.Key, other), chord, StringComparison.OrdinalIgnoreCase))
                    library.SetBinding(pack, profile, option.Key, other, null);
    }
}

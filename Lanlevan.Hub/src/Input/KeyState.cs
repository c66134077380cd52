/*
 * Whether a key or mouse button is held down right now, asked of Windows directly.
 */
using System.Runtime.InteropServices;

namespace Lanlevan.Hub.Input;

/// <summary>The live state of the keys.</summary>
public static class KeyState
{
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>Whether the key with this Win32 virtual-key code is down.</summary>
    public static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}

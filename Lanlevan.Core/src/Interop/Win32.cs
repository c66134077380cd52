/*
 * The user32 calls Core needs outside a feature of their own: the keyboard-layout lookup behind
 * key labels.
 */
using System.Runtime.InteropServices;

namespace Lanlevan.Core.Interop;

/// <summary>Plain user32 entry points.</summary>
internal static class Win32
{
    /// <summary>
    /// MapVirtualKeyW: translates <paramref name="code"/> as <paramref name="mapType"/> says (2 gives
    /// a virtual key's unshifted character, with the top bit set for a dead key); 0 when there is
    /// no translation.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    public static extern uint MapVirtualKey(uint code, uint mapType);
}

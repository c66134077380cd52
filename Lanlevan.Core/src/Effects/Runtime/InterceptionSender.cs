/*
 * Sends keys and mouse buttons through the Interception driver when InputDriver reports it
 * installed, so that games which read input below the injected-input level see them too. The
 * driver's user-mode library, interception.dll, comes with the driver and is looked for beside
 * the program; without it, or without the driver, Send answers false and SendInput is used. What
 * goes through the driver reaches the low-level hooks as if the user did it, so every stroke sent
 * is counted and Mine lets the hooks pass it by, as they pass injected input; a count not met
 * within half a second (no hooks were running) is forgotten.
 */
using System.IO;
using System.Runtime.InteropServices;
using Lanlevan.Core.Interop;

namespace Lanlevan.Core.Effects.Runtime;

internal static class InterceptionSender
{
    private const int FirstKeyboard = 1, FirstMouse = 11;

    [StructLayout(LayoutKind.Sequential)] private struct KeyStroke { public ushort Code, State; public uint Information; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseStroke { public ushort State, Flags; public short Rolling; public int X, Y; public uint Information; }

    private static nint _context;
    private static bool _tried;
    private static readonly Lock Gate = new();
    private static readonly Dictionary<(int Key, bool Down), (int Count, long At)> Pending = new();
    private static unsafe delegate* unmanaged[Cdecl]<nint, int, void*, uint, int> Sender;

    /// <summary>Sends a key or mouse button (virtual-key code) through the driver; false when the driver cannot be used.</summary>
    public static unsafe bool Send(int key, bool down)
    {
        if (!Ready()) return false;
        // Counted as the hooks will see it come back: side-neutral.
        key = KeyNames.Normalise(key);
        using (Gate.EnterScope())
            Pending[(key, down)] = (Pending.TryGetValue((key, down), out var was) && Fresh(was.At) ? was.Count + 1 : 1, Environment.TickCount64);
        int sent;
        if (KeyNames.IsMouse(key))
        {
            // Each button's up state is the bit above its down state.
            ushort press = key switch
            {
                KeyNames.MouseLeft => 0x001,
                KeyNames.MouseRight => 0x004,
                KeyNames.MouseMiddle => 0x010,
                KeyNames.MouseBack => 0x040,
                _ => 0x100,
            };
            var stroke = new MouseStroke { State = down ? press : (ushort)(press << 1) };
            sent = Sender(_context, FirstMouse, &stroke, 1);
        }
        else
        {
            // MAPVK_VK_TO_VSC_EX: 0xE0 in the high byte marks an extended key.
            var scan = Win32.MapVirtualKey(KeyNames.Physical(key)[0], 4);
            var stroke = new KeyStroke { Code = (ushort)(scan & 0xFF), State = (ushort)((down ? 0 : 1) | ((scan & 0xFF00) == 0xE000 ? 2 : 0)) };
            sent = scan == 0 ? 0 : Sender(_context, FirstKeyboard, &stroke, 1);
        }
        if (sent > 0) return true;
        Mine(key, down);
        return false;
    }

    /// <summary>True once for each stroke this sent and the hooks now see coming back.</summary>
    public static bool Mine(int key, bool down)
    {
        using (Gate.EnterScope())
        {
            if (!Pending.Remove((key, down), out var pending) || !Fresh(pending.At)) return false;
            if (pending.Count > 1) Pending[(key, down)] = (pending.Count - 1, pending.At);
            return true;
        }
    }

    private static bool Fresh(long at) => Environment.TickCount64 - at < 500;

    private static unsafe bool Ready()
    {
        using (Gate.EnterScope())
        {
            if (_tried) return _context != 0;
            _tried = true;
            if (InputDriver.State != DriverState.Installed
                || !NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "interception.dll"), out var library)
                || !NativeLibrary.TryGetExport(library, "interception_create_context", out var create)
                || !NativeLibrary.TryGetExport(library, "interception_send", out var send))
                return false;
            Sender = (delegate* unmanaged[Cdecl]<nint, int, void*, uint, int>)send;
            _context = ((delegate* unmanaged[Cdecl]<nint>)create)();
            return _context != 0;
        }
    }
}

/*
 * The keyboard and mouse side of the effects. InputHooks owns the low-level keyboard and mouse
 * hooks on a thread of their own, installed while at least one filter is in, and asks each filter
 * in turn whether to swallow an event the user made (injected events always pass, so what an
 * effect sends is never filtered again). SendKeys posts keys, buttons and movement through
 * SendInput, by scan code so games that read scan codes see them, or hands them to whoever is set
 * to send them instead (the Hub's elevated helper). The filters below are the
 * effects: blocking, remapping, holding and scaling the pointer; each undoes what it holds on
 * Dispose.
 */
using System.Runtime.InteropServices;
using Lanlevan.Core.Interop;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>One thing the user did: a key or button going down or up, or the pointer moving by Dx, Dy.</summary>
internal readonly record struct InputEvent(bool Move, int Key, bool Down, int Dx, int Dy);

/// <summary>An effect that looks at what the user does and may swallow it.</summary>
internal abstract class InputFilter : IDisposable
{
    /// <summary>True swallows the event. Runs on the hook thread and must be quick.</summary>
    public abstract bool Swallow(InputEvent e);
    /// <summary>Called once the filter is out of the hooks: lets go of whatever it holds.</summary>
    public virtual void Release() { }
    /// <summary>Takes the filter out of the hooks; set by <see cref="InputHooks.Add"/>.</summary>
    internal Action? Remove;
    public void Dispose()
    {
        Interlocked.Exchange(ref Remove, null)?.Invoke();
        Release();
    }
}

/// <summary>The low-level hooks, on their own thread while any filter is in.</summary>
internal sealed class InputHooks : IDisposable
{
    private const int WhKeyboardLl = 13, WhMouseLl = 14, WmQuit = 0x12;
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Msg msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint thread, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);

    [StructLayout(LayoutKind.Sequential)] private struct Msg { public nint Hwnd; public int Message; public nint WParam, LParam; public uint Time; public Point Pt; }
    [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyInfo { public uint Vk, Scan, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseInfo { public Point Pt; public uint Data, Flags, Time; public nint Extra; }

    private readonly Lock _gate = new();
    private InputFilter[] _filters = [];
    private uint _thread;
    // Kept in fields so the collector never takes the callbacks the hooks point at.
    private readonly HookProc _keyboard, _mouse;

    public InputHooks()
    {
        _keyboard = OnKeyboard;
        _mouse = OnMouse;
    }

    /// <summary>Puts a filter in, starting the hooks if it is the first; disposing the filter takes it out.</summary>
    public T Add<T>(T filter) where T : InputFilter
    {
        lock (_gate)
        {
            _filters = [.. _filters, filter];
            filter.Remove = () => Remove(filter);
            if (_thread == 0) Start();
        }
        return filter;
    }

    private void Remove(InputFilter filter)
    {
        lock (_gate)
        {
            _filters = _filters.Where(f => f != filter).ToArray();
            if (_filters.Length == 0) Stop();
        }
    }

    public void Dispose()
    {
        foreach (var filter in Volatile.Read(ref _filters)) filter.Dispose();
        lock (_gate) Stop();
    }

    private void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The queue exists before anyone may post the quit to it.
            PeekMessageW(out _, 0, 0, 0, 0);
            _thread = GetCurrentThreadId();
            var module = GetModuleHandleW(null);
            var keyboard = SetWindowsHookExW(WhKeyboardLl, _keyboard, module, 0);
            var mouse = SetWindowsHookExW(WhMouseLl, _mouse, module, 0);
            ready.Set();
            // The hooks are called through this thread's message loop.
            while (GetMessageW(out var msg, 0, 0, 0) > 0) { }
            UnhookWindowsHookEx(keyboard);
            UnhookWindowsHookEx(mouse);
        }) { IsBackground = true, Name = "Lanlevan input effects" };
        thread.Start();
        ready.Wait();
    }

    private void Stop()
    {
        if (_thread == 0) return;
        PostThreadMessageW(_thread, WmQuit, 0, 0);
        _thread = 0;
    }

    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<KeyInfo>(lParam);
            // LLKHF_INJECTED: what an effect (or anything else) sent passes untouched, and so does
            // what an effect sent through the driver.
            var down = wParam is 0x100 or 0x104;
            if ((info.Flags & 0x10) == 0 && !InterceptionSender.Mine(KeyNames.Normalise((int)info.Vk), down)
                && Ask(new InputEvent(false, (int)info.Vk, down, 0, 0))) return 1;
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<MouseInfo>(lParam);
            // LLMHF_INJECTED.
            if ((info.Flags & 1) == 0 && Event(wParam, info) is { } e && (e.Move || !InterceptionSender.Mine(e.Key, e.Down)) && Ask(e)) return 1;
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>A mouse message as an event: a move by how far it goes from where the pointer is, or a button.</summary>
    private static InputEvent? Event(nint message, MouseInfo info)
    {
        var x = (info.Data >> 16) == 1 ? KeyNames.MouseBack : KeyNames.MouseForward;
        switch (message)
        {
            case 0x200:
                GetCursorPos(out var at);
                return new InputEvent(true, 0, false, info.Pt.X - at.X, info.Pt.Y - at.Y);
            case 0x201: case 0x202: return new InputEvent(false, KeyNames.MouseLeft, message == 0x201, 0, 0);
            case 0x204: case 0x205: return new InputEvent(false, KeyNames.MouseRight, message == 0x204, 0, 0);
            case 0x207: case 0x208: return new InputEvent(false, KeyNames.MouseMiddle, message == 0x207, 0, 0);
            case 0x20B: case 0x20C: return new InputEvent(false, x, message == 0x20B, 0, 0);
            default: return null;
        }
    }

    private bool Ask(InputEvent e)
    {
        foreach (var filter in Volatile.Read(ref _filters))
        {
            try { if (filter.Swallow(e)) return true; }
            catch (Exception) { }
        }
        return false;
    }
}

/// <summary>Posts keys, buttons and pointer movement as if the user made them.</summary>
internal static class SendKeys
{
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)] private struct Input { public uint Type; public Union U; }
    [StructLayout(LayoutKind.Explicit)] private struct Union { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public nint Extra; }

    /// <summary>A key or mouse button (Win32 virtual-key code) down or up; a modifier goes as its left half.</summary>
    public static void Key(int key, bool down)
    {
        // Through the Interception driver where it is installed; otherwise as injected input.
        if (InterceptionSender.Send(key, down)) return;
        if (KeyVia?.Invoke(key, down) == true) return;
        var input = new Input();
        if (KeyNames.IsMouse(key))
        {
            input.Type = 0;
            var (press, data) = key switch
            {
                KeyNames.MouseLeft => (0x2u, 0u),
                KeyNames.MouseRight => (0x8u, 0u),
                KeyNames.MouseMiddle => (0x20u, 0u),
                KeyNames.MouseBack => (0x80u, 1u),
                _ => (0x80u, 2u),
            };
            // Each button's up flag is the bit above its down flag.
            input.U.Mouse = new MouseInput { Flags = down ? press : press << 1, Data = data };
        }
        else
        {
            var vk = (int)KeyNames.Physical(key)[0];
            // MAPVK_VK_TO_VSC_EX: 0xE0 in the high byte marks an extended key.
            var scan = Win32.MapVirtualKey((uint)vk, 4);
            input.Type = 1;
            input.U.Key = scan == 0
                ? new KeyInput { Vk = (ushort)vk, Flags = down ? 0u : 2u }
                : new KeyInput { Vk = (ushort)vk, Scan = (ushort)(scan & 0xFF), Flags = 8u | (down ? 0u : 2u) | ((scan & 0xFF00) == 0xE000 ? 1u : 0u) };
        }
        SendInput(1, [input], Marshal.SizeOf<Input>());
    }

    /// <summary>Moves the pointer by <paramref name="dx"/>, <paramref name="dy"/> the way a mouse does.</summary>
    public static void Move(int dx, int dy)
    {
        if (dx == 0 && dy == 0) return;
        if (MoveVia?.Invoke(dx, dy) == true) return;
        var input = new Input { Type = 0 };
        input.U.Mouse = new MouseInput { Dx = dx, Dy = dy, Flags = 1 };
        SendInput(1, [input], Marshal.SizeOf<Input>());
    }

    /// <summary>A tap: every key down in order, a moment, then up in reverse, as a combination is pressed.</summary>
    public static void Tap(IReadOnlyList<int> keys, int holdMs = 40)
    {
        foreach (var key in keys) Key(key, true);
        Thread.Sleep(holdMs);
        foreach (var key in keys.Reverse()) Key(key, false);
    }

    /// <summary>
    /// Where keys go instead of SendInput while set (the Hub's elevated helper, so they reach
    /// programs running as administrator); false from it sends them here after all.
    /// </summary>
    internal static Func<int, bool, bool>? KeyVia;

    /// <summary>Where pointer movement goes instead of SendInput while set, as <see cref="KeyVia"/>.</summary>
    internal static Func<int, int, bool>? MoveVia;
}

/// <summary>
/// Keeps the user's keys or buttons from going through. An up is swallowed only when its down
/// was, so a key held when the effect starts or ends never sticks.
/// </summary>
internal sealed class BlockFilter(Func<InputEvent, bool> matches) : InputFilter
{
    private readonly HashSet<int> _held = [];
    public override bool Swallow(InputEvent e)
    {
        if (e.Move || !matches(e)) return false;
        if (!e.Down) return _held.Remove(e.Key);
        _held.Add(e.Key);
        return true;
    }
}

/// <summary>
/// Turns keys into other keys (both ways for a swap): the user's key is swallowed and its
/// partner sent instead. Whatever was sent down is let go at the end.
/// </summary>
internal sealed class RemapFilter(IReadOnlyDictionary<int, int> map) : InputFilter
{
    private readonly HashSet<int> _sent = [];
    public override bool Swallow(InputEvent e)
    {
        if (e.Move || !map.TryGetValue(KeyNames.Normalise(e.Key), out var to)) return false;
        lock (_sent) { if (e.Down) _sent.Add(to); else _sent.Remove(to); }
        SendKeys.Key(to, e.Down);
        return true;
    }
    public override void Release()
    {
        lock (_sent) { foreach (var key in _sent) SendKeys.Key(key, false); _sent.Clear(); }
    }
}

/// <summary>Holds keys down for the effect, swallowing the user's own presses of them so they stay down.</summary>
internal sealed class HoldFilter : InputFilter
{
    private readonly IReadOnlyList<int> _keys;
    public HoldFilter(IReadOnlyList<int> keys)
    {
        _keys = keys;
        foreach (var key in keys) SendKeys.Key(key, true);
    }
    public override bool Swallow(InputEvent e) => !e.Move && _keys.Contains(KeyNames.Normalise(e.Key));
    public override void Release() { foreach (var key in _keys.Reverse()) SendKeys.Key(key, false); }
}

/// <summary>
/// Scales how far the pointer moves: 0 freezes it, a negative factor turns it round, more than 1
/// speeds it up. Fractions left over are carried to the next move, so slow movement still moves.
/// </summary>
internal sealed class PointerFilter(double factor) : InputFilter
{
    private double _restX, _restY;
    public override bool Swallow(InputEvent e)
    {
        if (!e.Move) return false;
        if (factor == 0) return true;
        _restX += e.Dx * factor; _restY += e.Dy * factor;
        int dx = (int)_restX, dy = (int)_restY;
        _restX -= dx; _restY -= dy;
        SendKeys.Move(dx, dy);
        return true;
    }
}

/*
 * A system-wide Ctrl+Alt+<key> that stops everything, whichever program is in front. Register
 * asks Windows for the combination on a window's handle and watches that window's messages for
 * WM_HOTKEY; Dispose gives the combination back.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lanlevan.Core.Interop;

/// <summary>The panic key: Ctrl+Alt plus one virtual key.</summary>
public sealed class PanicHotkey(Action onPressed, uint vk) : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000;
    /// <summary>Any id will do: it only has to be unique on the window it is registered on.</summary>
    private const int Id = 0x4C56;

    private HwndSource? _source;

    /// <summary>False when another program holds the combination already.</summary>
    public bool Register(Window window)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        if (!RegisterHotKey(handle, Id, ModControl | ModAlt | ModNoRepeat, vk)) return false;
        _source = HwndSource.FromHwnd(handle);
        _source.AddHook(Hook);
        return true;
    }

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam == Id)
        {
            handled = true;
            onPressed();
        }
        return 0;
    }

    public void Dispose()
    {
        if (_source is null) return;
        _source.RemoveHook(Hook);
        UnregisterHotKey(_source.Handle, Id);
        _source = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);
}

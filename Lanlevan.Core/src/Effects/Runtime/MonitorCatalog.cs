/*
 * The monitors attached now, in the order Windows lists them: each with its place on the virtual
 * desktop, its size in pixels and whether it is the primary one. Index is the position in that
 * order and is what settings store.
 */
using System.Runtime.InteropServices;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>One monitor; shown in pickers as "1. 1920×1080".</summary>
public sealed record MonitorInfo(int Index, string DeviceName, int Left, int Top, int Width, int Height, bool IsPrimary)
{
    public override string ToString() => $"{Index + 1}. {Width}×{Height}";
}

public static class MonitorCatalog
{
    private const uint MonitorInfoPrimary = 1;

    /// <summary>Every attached monitor; empty when Windows lists none.</summary>
    public static IReadOnlyList<MonitorInfo> All()
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                var r = info.Monitor;
                monitors.Add(new MonitorInfo(monitors.Count, info.Device, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    (info.Flags & MonitorInfoPrimary) != 0));
            }
            return true;
        }, 0);
        return monitors;
    }

    private delegate bool MonitorEnum(nint monitor, nint dc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnum callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
}

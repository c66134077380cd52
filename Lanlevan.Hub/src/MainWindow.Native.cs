/*
 * Nested value types, a settings callback type and a status enum for the main window. Each struct
 * uses sequential layout, so its fields sit in memory in declaration order and can be marshalled
 * to unmanaged code as they stand.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reordering, adding or removing fields here changes the memory layout handed across the
    /// native boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate void OptionSink(string key, System.Text.Json.JsonElement value, bool save);
}

/*
 * A timer polls each configured executable name every three seconds, after a two-second start
 * delay. It builds a sorted list of the names that have a running process and marks the entry that
 * owns the foreground window. The snapshot is stored in Now and raised through Changed on the UI
 * dispatcher only when the list or the front entry differs from the previous snapshot. GameKeys
 * separately maps a few key names to virtual-key codes for lookups by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

namespace Lanlevan.Hub.Watchers;

/// <summary>Live game keys by Win32 name.</summary>
public static class GameKeys
{
    /// <summary>
    /// The lookup ignores case, so "tab" and "TAB" both resolve; any name not listed makes IsKnown
    /// and IsDown return false.
    /// </summary>
    static readonly Dictionary<string, int> VirtualKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Tab"] = 0x09, ["Escape"] = 0x1B, ["Enter"] = 0x0D, ["Space"] = 0x20,
    };

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int virtualKey);

    public static bool IsKnown(string name) => VirtualKeys.ContainsKey(name);
    /// <summary>
    /// An unknown name short-circuits to false before any key-state check runs.
    /// </summary>
    public static bool IsDown(string name) => VirtualKeys.TryGetValue(name, out var vk) && Input.KeyState.IsDown(vk);
}

/// <summary>
/// What is being played right now: every known game process that is running,
/// plus the one whose window is in the foreground — that's the one you're actually in
/// (with two open, Lanlevan follows whichever you alt-tab to).
/// </summary>
public sealed record GamesNow(IReadOnlyList<string> Running, string? Front);

/// <summary>
/// Polls for known game processes every few seconds.
/// </summary>
public sealed class GameDetector : System.IDisposable
{
    static readonly System.TimeSpan Every = System.TimeSpan.FromSeconds(3);

    readonly System.Func<IReadOnlySet<string>> _names;
    readonly System.Windows.Threading.Dispatcher _ui;
    readonly Timer _timer;
    /// <summary>
    /// Holds 0 when idle and 1 while a poll runs, because timer ticks and Refresh calls run on pool
    /// threads and can overlap.
    /// </summary>
    int _busy;

    public GamesNow Now { get; private set; } = new([], null);
    public event System.Action<GamesNow>? Changed;

    public GameDetector(System.Func<IReadOnlySet<string>> names, System.Windows.Threading.Dispatcher ui)
    {
        _names = names;
        _ui = ui;
        // Callbacks run on thread-pool threads, so Poll must tolerate concurrent calls.
        _timer = new Timer(_ => Poll(), null, System.TimeSpan.FromSeconds(2), Every);
    }

    /// <summary>Ask again from outside — after the game list changes.</summary>
    public void Refresh() => ThreadPool.QueueUserWorkItem(_ => Poll());

    void Poll()
    {
        // A poll that finds another in progress is dropped, not queued, so a Refresh that lands
        // mid-poll may not produce an extra pass.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return; // GetProcessesByName isn't free
        try
        {
            var running = new List<string>();
            // Sorting keeps Running in a stable order, so the sequence comparison below matches
            // across polls.
            foreach (var name in _names().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                // Process lookup expects a bare name, so "game.exe" is searched as "game".
                var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));
                if (procs.Length > 0) running.Add(name);
                foreach (var p in procs) p.Dispose();
            }
            var front = running.Count > 0 ? FrontProcess() : null;
            // Front reuses running's own entry, keeping the configured spelling; a foreground
            // program that is not listed yields null.
            var now = new GamesNow(running, running.FirstOrDefault(n => string.Equals(n, front, StringComparison.OrdinalIgnoreCase)));
            if (now.Front == Now.Front && now.Running.SequenceEqual(Now.Running, StringComparer.OrdinalIgnoreCase)) return;
            Now = now;
            // The local now is captured so the handler sees this snapshot even if a later poll has
            // already replaced Now.
            _ui.BeginInvoke(() => Changed?.Invoke(now));
        }
        catch { /* a process can exit between list and open; next poll will catch up */ }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    static class Native
    {
        [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    }

    /// <summary>The game you're looking at — follows the window, not the first launch.</summary>
    static string? FrontProcess()
    {
        var window = Native.GetForegroundWindow();
        if (window == System.IntPtr.Zero || Native.GetWindowThreadProcessId(window, out var pid) == 0) return null;
        // Appends ".exe" to the process name so it can match configured names that include the
        // extension.
        try { using var process = Process.GetProcessById((int)pid); return process.ProcessName + ".exe"; }
        catch { return null; } // exited between the two calls; the loop's next pass will settle it
    }

    /// <summary>
    /// Stops further ticks, but a poll already in progress may still finish and raise Changed.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}

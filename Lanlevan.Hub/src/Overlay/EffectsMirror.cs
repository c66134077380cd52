/*
 * Runs a second copy of this executable as a helper that draws screen effects into its own window
 * for capture, fed over a shared-memory channel named after this process. Turning Enabled on opens
 * the channel, resets the restart count and starts the helper. Turning it off stops any pending
 * retry, closes the channel and ends the helper. Exit events are handled on the UI dispatcher,
 * where an unexpected exit schedules a restart on a timer until too many quick failures stop it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Overlay;

/// <summary>The effects layer for OBS: a second Lanlevan.Hub process that draws
/// the effects into a window of its own, fed over a shared-memory channel
/// (ScreenMirror), for OBS to capture. Sized to a monitor, started when the
/// setting is turned on, restarted a few times when it stops on its own.
/// An elevated Hub warns up front, since OBS then has to run elevated
/// too.</summary>
public sealed class EffectsMirror : IDisposable
{
    private readonly AppLog _log;
    private Process? _process;
    private bool _enabled;
    private DateTime _lastStart;
    private int _restarts;
    private DispatcherTimer? _retry;
    /// <summary>
    /// The process id in the name gives each running Hub its own channel; the helper gets the name
    /// and this id on its command line.
    /// </summary>
    private readonly string _channel = $"Local\\LanlevanEffectsMirror-{Environment.ProcessId}";

    public EffectsMirror(AppLog log) => _log = log;

    /// <summary>The window string OBS's capture source uses to find the
    /// mirror's window: title, class and executable, each encoded the way
    /// OBS encodes them.</summary>
    public static string ObsWindow
    {
        get
        {
            // '#' is replaced first, so the '#' of an inserted "#3A" is not escaped again: "a:b"
            // becomes "a#3Ab" and "a#b" becomes "a#22b". The three parts are joined with ':', so
            // none of them may carry a bare one.
            static string Encode(string s) => s.Replace("#", "#22").Replace(":", "#3A");
            var exe = Path.GetFileName(Environment.ProcessPath) ?? "Lanlevan.Hub.exe";
            return $"{Encode("Lanlevan Effects")}:{Encode("LanlevanEffectsMirror")}:{Encode(exe)}";
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (value)
            {
                // The channel first, so the process finds it when it comes up.
                ScreenMirror.Open(_channel);
                _restarts = 0;
                Start();
                if (Elevation.IsElevated())
                    _log.Warn("The Hub runs as administrator: OBS can only take the effects layer if it runs as administrator too.");
            }
            else
                Stop();
        }
    }

    /// <summary>Starts the mirror process sized to the monitor (null = the
    /// first one listed).</summary>
    public void Start(MonitorInfo? monitor = null)
    {
        // Does nothing while the setting is off or while a helper is still running.
        if (!_enabled || _process is { HasExited: false }) return;

        monitor ??= MonitorCatalog.All().FirstOrDefault();
        // With no monitor listed, the helper is sized 1920x1080.
        var w = monitor?.Width ?? 1920;
        var h = monitor?.Height ?? 1080;
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Environment.ProcessPath!)
                {
                    Arguments = $"--effects-mirror={_channel};{Environment.ProcessId};{w};{h}",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data)) _log.Warn("Effects layer for OBS: " + e.Data);
            };
            // Exited is raised off the UI thread, so OnExited is sent to the dispatcher, where
            // _process and the retry timer are used. Without a current application, no restart
            // follows.
            process.Exited += (_, _) => Application.Current?.Dispatcher.BeginInvoke(() => OnExited(process));
            process.Start();
            process.BeginErrorReadLine();
            _process = process;
            _lastStart = DateTime.UtcNow;
            _log.Info($"Effects layer for OBS is up ({w}x{h}): Game Capture can take the window \"Lanlevan Effects\".");
        }
        catch (Exception e)
        {
            _log.Warn("Could not start the effects layer for OBS: " + e.Message);
        }
    }

    private void OnExited(Process process)
    {
        if (process != _process) return; // a Stop (a restart) — or an older process's already-queued exit event
        _process = null;
        var code = SafeExitCode(process);
        process.Dispose();
        if (!_enabled) return;

        // Repeated failures get a few tries and then stop, rather than
        // churning a process forever.
        if (DateTime.UtcNow - _lastStart > TimeSpan.FromMinutes(1)) _restarts = 0;
        // The count resets when the helper that exited had run for over a minute; otherwise the
        // sixth quick exit in a row gives up. The first retry waits 0.5 s, later ones 3 s.
        if (++_restarts > 5)
        {
            _log.Warn($"The effects layer for OBS keeps stopping (exit code {code}); it stays off until the setting is turned on again.");
            return;
        }
        _log.Info($"The effects layer for OBS stopped (exit code {code}); starting it again.");
        // The previous timer is stopped before a new one replaces it, and each timer stops itself
        // on its first tick, so one exit starts at most one helper.
        _retry?.Stop();
        _retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(_restarts == 1 ? 0.5 : 3) };
        _retry.Tick += (_, _) => { _retry?.Stop(); Start(); };
        _retry.Start();
    }

    private void Stop()
    {
        _retry?.Stop();
        ScreenMirror.Close();
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            // The helper gets one second to exit on its own once the channel is closed, and is
            // then killed.
            if (!process.WaitForExit(1000)) process.Kill();
        }
        catch (Exception)
        {
            // Already gone.
        }
        process.Dispose();
        _log.Info("Effects layer for OBS is off.");
    }

    /// <summary>ExitCode can throw rather than answer; -1 then, so it never
    /// throws into the exit handler.</summary>
    private static int SafeExitCode(Process process)
    {
        try { return process.ExitCode; } catch (Exception) { return -1; }
    }

    /// <summary>
    /// Disposing turns the setting off, which stops the helper and closes the channel.
    /// </summary>
    public void Dispose() => Enabled = false;
}

/*
 * Runs the OBS widget quality sync on demand, or when a timer poll sees OBS start. Each run takes
 * a non-blocking gate, connects with the stored settings and applies the current scale. Calls that
 * arrive during a run set a flag, so one follow-up run starts after the gate is released.
 */
using Lanlevan.Core.Logging;
using System.Net.WebSockets;

namespace Lanlevan.Hub.Obs;

/// <summary>
/// Keeps OBS widget web sources at widget quality by applying the render scale to every widget
/// source through the OBS WebSocket. Runs when triggered through <see cref="Kick"/>, and when
/// OBS is seen starting (checked every 20s).
/// </summary>
public sealed class ObsQualitySync : IDisposable
{
    private readonly Func<double> _scale;
    private readonly Func<string, (int W, int H)?> _designOf;
    private readonly AppLog _log;
    private readonly System.Threading.Timer _poll;
    private bool _obsWasRunning;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _again;
    private volatile bool _disposed;

    public ObsQualitySync(Func<double> scale, Func<string, (int W, int H)?> designOf, AppLog log)
    {
        _scale = scale;
        _designOf = designOf;
        _log = log;
        // The first poll comes after 5s and then every 20s, on a thread-pool thread.
        _poll = new System.Threading.Timer(_ => Poll(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));
    }

    /// <summary>An external trigger. The delay gives OBS time to open its sockets.</summary>
    public void Kick(TimeSpan delay = default) =>
        Task.Delay(delay).ContinueWith(_ => RunAsync(), TaskScheduler.Default);

    private void Poll()
    {
        var running = ObsConfig.IsObsRunning();
        // Acts only when OBS goes from not running to running. The flag starts false, so OBS
        // already open at startup also counts as appearing.
        if (running && !_obsWasRunning) Kick(TimeSpan.FromSeconds(10)); // OBS appeared: give it a moment
        _obsWasRunning = running;
    }

    private async Task RunAsync()
    {
        if (_disposed) return;
        // WaitAsync(0) never blocks. A busy gate returns false at once, so overlapping calls only
        // mark a follow-up.
        if (!await _gate.WaitAsync(0))
        {
            _again = true; // in flight: re-run once after
            // The run may have released and checked the flag just before it was set; try once more.
            if (!await _gate.WaitAsync(0)) return;
        }
        try
        {
            // Cleared at the start rather than the end, so a trigger arriving during this run
            // still causes a rerun.
            _again = false;
            if (!ObsConfig.IsObsRunning()) return;
            var cfg = ObsConfig.Read();
            if (cfg is null || !cfg.Enabled) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)); // hung OBS never pins the gate
            await using var obs = await ObsSocket.ConnectAsync(cfg.Port, cfg.Password, timeout.Token);
            var scale = _scale();
            var n = await ObsQuality.ApplyAllAsync(obs, _designOf, scale);
            if (n > 0) _log.Info($"OBS: {n} widget source(s) brought to quality x{scale}.");
        }
        catch (Exception ex) when (ex is ObsException or OperationCanceledException or WebSocketException)
        {
            _log.Info("OBS: widget quality not applied yet (" + ex.Message + ").");
        }
        catch (Exception ex)
        {
            _log.Warn("OBS: widget quality not applied: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
        // Checked after Release so the rerun can take the gate. The rerun clears the flag again,
        // so three kicks during one run yield a single rerun.
        if (_again && !_disposed) await RunAsync();
    }

    public void Dispose()
    {
        // Set first so later runs return at once, while a run already past the check continues.
        _disposed = true;
        _poll.Dispose();
    }
}

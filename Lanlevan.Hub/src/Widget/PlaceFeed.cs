/*
 * Polls OBS for where the widget's scene item sits and how big the canvas is, and pushes the
 * result to every widget instance subscribed to the "place" feed. A background loop started by the
 * constructor rereads the OBS settings, connects, asks about all subscribed slots in one call
 * every few seconds, and falls back to "noobs" while OBS is off or unreachable. Every message
 * passes through Send, which drops it when it matches the last JSON sent to that slot. Dispose
 * cancels the loop.
 */
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Obs;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// Hands <c>kind:"place"</c> instances the OBS scene item's rectangle and canvas, the way
/// <see cref="SpectrumFeed"/> hands the sound one. One poller for every instance of the
/// scene: it asks OBS where Lanlevan's Browser item is and tells each instance, including
/// the ones still waiting for a slot.
///
/// <para>OBS's port and password are Lanlevan's everywhere else; this only reads the
/// settings file, so turning this on adds no second password to type.</para>
/// </summary>
public sealed class PlaceFeed : IDisposable
{
    /// <summary>
    /// The same name selects the subscribed slots and keys the data handed to SetSlotFeed.
    /// </summary>
    public const string Feed = "place";

    /// <summary>Cheap once the id is known.</summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(4);

    /// <summary>
    /// This is the wait between tries while OBS is disabled in settings or not answering.
    /// </summary>
    private static readonly TimeSpan ObsRetry = TimeSpan.FromSeconds(10);

    private readonly AppLog _log;
    private readonly WidgetServer _server;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The last JSON sent, keyed by slot, which lets Send skip repeats.
    /// </summary>
    private readonly Dictionary<string, string> _sent = new();
    /// <summary>
    /// This makes the log line appear once per run of failures; a successful connect clears it.
    /// </summary>
    private bool _obsDown;

    public PlaceFeed(AppLog log, WidgetServer server)
    {
        _log = log;
        _server = server;
        // The loop runs on the thread pool for the object's whole life and ends only through the
        // token cancelled in Dispose.
        _ = Task.Run(() => LoopAsync(_stop.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The settings are read on every outer pass, so turning OBS on in settings takes
                // effect within one ObsRetry.
                var obsSettings = ObsConfig.Read();
                if (obsSettings is null || !obsSettings.Enabled)
                {
                    SendAll(new { state = "noobs" });
                    await Task.Delay(ObsRetry, ct);
                    continue;
                }

                // Any failure inside the inner loop leaves this scope, which disposes the
                // connection and drops to the general catch, which reconnects after ObsRetry.
                await using var obs = await ObsSocket.ConnectAsync(
                    obsSettings.Port, obsSettings.Password, ct);
                _obsDown = false;

                while (!ct.IsCancellationRequested)
                {
                    var now = ObsConfig.Read();
                    if (now is not { Enabled: true } || now.Port != obsSettings.Port || now.Password != obsSettings.Password) break;
                    var slots = _server.SlotsUsing(Feed);
                    // OBS is not queried while no instance uses the feed.
                    if (slots.Count == 0)
                    {
                        await Task.Delay(Recheck, ct);
                        continue;
                    }

                    var (where, canvas) = await ObsPlacements.LocateAsync(obs, slots, _server);
                    foreach (var (slot, placement) in where)
                    {
                        // Rounding keeps sub-pixel drift from changing the JSON: an x of 99.6 and
                        // one of 100.4 both go out as 100, so Send treats them as unchanged.
                        object data = placement.Found
                            ? new
                            {
                                state = "ok",
                                x = Math.Round(placement.X),
                                y = Math.Round(placement.Y),
                                width = Math.Round(placement.Width),
                                height = Math.Round(placement.Height),
                                canvasWidth = canvas.Item1,
                                canvasHeight = canvas.Item2,
                            }
                            : new { state = "notfound" };
                        Send(slot, data);
                    }

                    await Task.Delay(Recheck, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Nothing has to break just because OBS is off or has no Lanlevan scene.
                if (!_obsDown)
                    _log.Info($"Place for widgets: OBS is not answering ({ex.Message}).");
                _obsDown = true;
                SendAll(new { state = "noobs" });
                // The delay has its own catch because this code already sits inside the catch
                // block.
                try { await Task.Delay(ObsRetry, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private void SendAll(object data)
    {
        foreach (var slot in _server.SlotsUsing(Feed)) Send(slot, data);
    }

    /// <summary>
    /// Steady state sends nothing at all: the same place, twice, would be a second
    /// window redraw for nothing. Only a change (or an instance that has just
    /// arrived) goes out.
    /// </summary>
    private void Send(string slot, object data)
    {
        // Anonymous objects are compared through their serialized form, so any change in any field
        // counts as a change.
        var json = JsonSerializer.Serialize(data);
        lock (_sent)
        {
            if (_sent.TryGetValue(slot, out var was) && was == json) return;
            _sent[slot] = json;
        }
        // The server is called outside the lock, after the record is updated.
        _server.SetSlotFeed(slot, Feed, data);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}

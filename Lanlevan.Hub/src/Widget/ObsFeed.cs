/*
 * Polls the streaming software once a second over its socket and publishes the current scene, the
 * scene list and the streaming and recording flags to the widget server under one feed name. When
 * the setting is off or the software does not answer, it publishes a fixed "noobs" state and
 * retries every five seconds. A failed connection is logged once until a later connection
 * succeeds. Publish forwards a state only when its JSON differs from the last one, and Dispose
 * cancels the loop.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Obs;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// Keeps OBS's scene and recording state on the widgets' server, so a widget's "live" element can ask for
/// it without a WebSocket of its own. It follows one connection and pushes only when the state changed.
/// </summary>
public sealed class ObsFeed : IDisposable
{
    public const string Feed = "obs";

    /// <summary>How often the state is read while connected.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The wait between attempts while the setting is off or after a failure.
    /// </summary>
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Has the same fields as the result of ReadAsync, so a widget reads one shape in both states.
    /// </summary>
    private static readonly object NoObs = new { state = "noobs", scene = (string?)null, scenes = Array.Empty<string>(), streaming = false, recording = false };

    private readonly AppLog _log;
    private readonly WidgetServer _server;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts empty so the first state is always published.
    /// </summary>
    private string _last = "";

    public ObsFeed(AppLog log, WidgetServer server)
    {
        _log = log;
        _server = server;
        // No caller awaits the loop, so it catches its own exceptions and runs until Dispose
        // cancels the token.
        _ = Task.Run(() => LoopAsync(_stop.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var told = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var settings = ObsConfig.Read();
                if (settings is not { Enabled: true })
                {
                    // OBS switched off is a state too: an element showing OBS must say so.
                    Publish(NoObs);
                    await Task.Delay(Retry, ct);
                    continue;
                }

                // Disposed when the inner loop leaves the block, so each retry opens a new
                // connection.
                await using var obs = await ObsSocket.ConnectAsync(settings.Port, settings.Password, ct);
                told = false;
                while (!ct.IsCancellationRequested)
                {
                    var now = ObsConfig.Read();
                    if (now is not { Enabled: true } || now.Port != settings.Port || now.Password != settings.Password) break;
                    Publish(await ReadAsync(obs));
                    await Task.Delay(Every, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                if (!told) _log.Info("OBS feed for widgets: OBS is not answering (" + ex.Message + ").");
                told = true;
                Publish(NoObs);
                try { await Task.Delay(Retry, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private static async Task<object> ReadAsync(ObsSocket obs)
    {
        // Four requests run in sequence on one connection, and any failure throws out to the retry
        // path.
        var program = await obs.CallAsync("GetCurrentProgramScene");
        var list = await obs.CallAsync("GetSceneList");
        var stream = await obs.CallAsync("GetStreamStatus");
        var record = await obs.CallAsync("GetRecordStatus");

        // OBS lists the bottom scene first. Every other place in the app reads it the way OBS draws it, so
        // one list is not the bottom scene in one window and the top one in the next.
        var scenes = list["scenes"] is JsonArray all
            ? all.Select(s => s?["sceneName"]?.GetValue<string>())
                 .OfType<string>().Reverse().ToList()
            : new List<string>();

        return new
        {
            state = "ok",
            // Whichever of the two names OBS answers with.
            scene = program["currentProgramSceneName"]?.GetValue<string>()
                    ?? program["sceneName"]?.GetValue<string>(),
            scenes,
            streaming = stream["outputActive"]?.GetValue<bool>() ?? false,
            recording = record["outputActive"]?.GetValue<bool>() ?? false,
        };
    }

    /// <summary>Serialised before the compare, so a fresh anonymous object does not look like a change on every tick.</summary>
    private void Publish(object state)
    {
        // The compare runs on the JSON, because each tick builds a new object.
        var body = JsonSerializer.Serialize(state);
        if (body == _last) return;
        _last = body;
        _server.SetFeed(Feed, state);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}

/*
 * Twitch EventSub over a WebSocket. Start runs one loop that connects, waits for the session
 * welcome and hands its session id to SessionReady, whose handlers subscribe through Helix (a
 * session has ten seconds for its first subscription). Keepalives only prove the link lives: when
 * nothing arrives within the keepalive time Twitch named, the socket is dropped and a new session
 * begun. A session_reconnect moves to the address Twitch gives, and the subscriptions move with
 * it, so SessionReady is not raised again then. Every notification is raised as
 * NotificationReceived(type, event), and custom-reward redemptions also as RedemptionReceived.
 * ConnectionChanged tells when the link comes and goes.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Twitch;

public sealed class EventSubClient : TwitchLink
{
    private const string DefaultUrl = "wss://eventsub.wss.twitch.tv/ws";
    private const string RedemptionType = "channel.channel_points_custom_reward_redemption.add";
    /// <summary>How long to wait for the welcome, and the slack on top of Twitch's keepalive time.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(1);

    private readonly AppLog _log;
    private readonly string _url;

    /// <param name="url">The EventSub WebSocket address; Twitch's own by default.</param>
    public EventSubClient(AppLog log, string url = DefaultUrl)
    {
        _log = log;
        _url = url;
    }

    /// <summary>Whether a session is open and welcomed.</summary>
    public bool IsConnected { get; private set; }

    /// <summary>Raised with each notification's subscription type and its <c>event</c> object.</summary>
    public event Action<string, JsonElement>? NotificationReceived;

    /// <summary>Raised for a custom-reward redemption, after NotificationReceived.</summary>
    public event Action<RedemptionEvent>? RedemptionReceived;

    /// <summary>
    /// Raised with the id of each new session, which has no subscriptions yet. The token ends
    /// with the session. Handlers run in turn; one that throws is logged.
    /// </summary>
    public event Func<string, CancellationToken, Task>? SessionReady;

    /// <summary>Raised when the link comes up (true) or drops (false).</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Keeps a session open until stopped, waiting longer after each failure (1 s up to a minute).</summary>
    protected override async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        string? moveTo = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var carried = moveTo is not null;
                moveTo = await SessionAsync(moveTo ?? _url, carried, ct);
                delay = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                moveTo = null;
                _log.Warn($"Twitch events link dropped: {ex.Message}");
            }
            SetConnected(false);
            if (moveTo is not null) continue;
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, LongestWait.Ticks));
        }
    }

    /// <summary>
    /// One WebSocket session. Returns the address Twitch asked to move to, or null when the link
    /// closed or fell silent.
    /// </summary>
    private async Task<string?> SessionAsync(string url, bool carried, CancellationToken ct)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(url), ct);
        // Ends with this session, so a subscribing handler stops when the link drops.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var silence = Slack;
            while (true)
            {
                var text = await ReceiveAsync(socket, silence, ct);
                if (text is null) return null;
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                var metadata = root.GetProperty("metadata");
                var payload = root.TryGetProperty("payload", out var p) ? p : default;
                switch (Str(metadata, "message_type"))
                {
                    case "session_welcome":
                        var welcome = payload.GetProperty("session");
                        var id = Str(welcome, "id") ?? throw new InvalidOperationException("welcome without a session id");
                        if (welcome.TryGetProperty("keepalive_timeout_seconds", out var k) && k.TryGetInt32(out var seconds))
                            silence = TimeSpan.FromSeconds(seconds) + Slack;
                        SetConnected(true);
                        // Not awaited: the subscriptions are made while this loop keeps reading.
                        if (!carried) _ = ReadyAsync(id, session.Token);
                        break;
                    case "notification":
                        var type = Str(metadata, "subscription_type") ?? "";
                        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("event", out var e))
                            Dispatch(type, e.Clone());
                        break;
                    case "session_reconnect":
                        return Str(payload.GetProperty("session"), "reconnect_url");
                    case "revocation":
                        var gone = payload.TryGetProperty("subscription", out var s) ? s : default;
                        _log.Warn($"Twitch stopped sending {Str(gone, "type")}: {Str(gone, "status")}.");
                        break;
                    // session_keepalive: the read itself was the point.
                }
            }
        }
        finally
        {
            session.Cancel();
            if (socket.State == WebSocketState.Open)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
    }

    /// <summary>Runs the SessionReady handlers in turn.</summary>
    private async Task ReadyAsync(string sessionId, CancellationToken ct)
    {
        foreach (var handler in SessionReady?.GetInvocationList().Cast<Func<string, CancellationToken, Task>>() ?? [])
        {
            try { await handler(sessionId, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.Warn($"Could not subscribe to Twitch events: {ex.Message}"); }
        }
    }

    private void Dispatch(string type, JsonElement e)
    {
        // A listener's fault is logged and never ends the session.
        try { NotificationReceived?.Invoke(type, e); }
        catch (Exception ex) { _log.Error($"Handling the Twitch event {type} failed", ex); }
        if (type != RedemptionType) return;
        try { RedemptionReceived?.Invoke(RedemptionEvent.From(e)); }
        catch (Exception ex) { _log.Error("Handling a redemption failed", ex); }
    }

    /// <summary>One whole text message; null when the socket closed or nothing came within <paramref name="silence"/>.</summary>
    private static async Task<string?> ReceiveAsync(ClientWebSocket socket, TimeSpan silence, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(silence);
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        try
        {
            while (true)
            {
                var read = await socket.ReceiveAsync(buffer, wait.Token);
                if (read.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, read.Count);
                if (read.EndOfMessage) return Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    protected override void SetConnected(bool connected)
    {
        if (IsConnected == connected) return;
        IsConnected = connected;
        ConnectionChanged?.Invoke(connected);
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}

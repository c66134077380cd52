/*
 * Keeps one outbound WebSocket to a relay alive and reports on its state. Start runs RunAsync in
 * the background. RunAsync picks an endpoint in rotation, normalises it and hands it to
 * ConnectAndPumpAsync, which dials, sends the hello, starts a ping loop and pumps received
 * messages until the socket closes or throws. RunAsync then waits out a doubling delay and dials
 * again. The receive path, the ping sender and SetConnected write the drop times, the down-since
 * time and the ping timings under _healthGate, and Health reads them back to build a level and
 * localised text. StopAsync cancels the shared token and waits for the loop, while SendAsync may
 * be called at any time and is serialised by _sendGate.
 */
using System.IO;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using System.Net.WebSockets;
using System.Text;

namespace Lanlevan.Core.Protocol;

/// <summary>What the link is doing: a level for a dot to be coloured by, and words for a tooltip.</summary>
/// <param name="Text">Already in the interface's language.</param>
public sealed record RelayHealth(RelayHealthLevel Level, string Text)
{
    /// <summary>
    /// A shared instance with empty text; Health does not return this one but builds its own Off
    /// record with localised text.
    /// </summary>
    public static RelayHealth Off { get; } = new(RelayHealthLevel.Off, "");
}

/// <summary>
/// Keeps a connection to the relay, and tells you *why* not.
///
/// A disconnect is almost always one of a small number of things, and they have very
/// different fixes: a naming fault is DNS, refused is a server that is down or a firewall,
/// and a TLS fault is a certificate. Naming the cause is what turns "unavailable" into
/// something a user can act on; <see cref="ConnectionProblem.Describe"/> names it.
///
/// The relay is reached over WebSockets, so no inbound ports are needed.
/// </summary>
public sealed class RelayConnection : IAsyncDisposable
{
    /// <summary>
    /// Each ping's round trip becomes the millisecond figure that Health reports.
    /// </summary>
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(25);

    /// <summary>A ping has to come back within this, or the link is degrading.</summary>
    private const int SlowPingMs = 500;

    /// <summary>Only drops within this window count towards the link's health.</summary>
    private static readonly TimeSpan DropWindow = TimeSpan.FromMinutes(5);

    /// <summary>How many drops in that window make the link Bad rather than Unstable.</summary>
    private const int DropsBad = 10;

    /// <summary>Down this long is not a reconnect, it is an outage.</summary>
    private static readonly TimeSpan DownTooLong = TimeSpan.FromSeconds(15);

    /// <summary>Connected this long and the link is trusted again, so an old drop stops
    /// marking it Unstable.</summary>
    private static readonly TimeSpan SteadyAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Guards the five fields below, which the receive pump, the ping sender, SetConnected, Start,
    /// DownFor and Health reach from different threads.
    /// </summary>
    private readonly Lock _healthGate = new();
    /// <summary>
    /// Drop times, oldest first. Old entries are trimmed only when Health reads the queue, so it
    /// can grow between reads.
    /// </summary>
    private readonly Queue<DateTimeOffset> _drops = [];
    /// <summary>
    /// Set by Start and by the first disconnect, kept through repeated failures by the ??= in
    /// SetConnected, and cleared on connect.
    /// </summary>
    private DateTimeOffset? _downSince;
    /// <summary>
    /// Cleared when the reply is timed or the link drops, so an echo that arrives after a reconnect
    /// is not measured against a send from the old link.
    /// </summary>
    private DateTimeOffset? _pingSentAt;
    /// <summary>
    /// Null from Start until the first ping reply is timed.
    /// </summary>
    private int? _pingMs;
    /// <summary>
    /// Set once the hello has gone out and cleared after a failure. Health uses it to judge
    /// steadiness and RunAsync uses it to reset the backoff and the attempts; it is not held under
    /// the gate.
    /// </summary>
    private DateTimeOffset? _connectedAt;

    private readonly AppLog _log;
    /// <summary>
    /// Called again on every attempt, so a changed list takes effect at the next dial.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _endpoints;
    /// <summary>
    /// Called once per connection, so each new link sends a freshly built hello as its first
    /// message.
    /// </summary>
    private readonly Func<RelayMessage> _hello;
    private readonly string _role;
    /// <summary>
    /// Null between connections; SendAsync takes a snapshot of it without locking.
    /// </summary>
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// How many failed attempts the loop makes before it reports the relay unreachable.
    /// Zero means retry forever.
    /// </summary>
    private readonly int _maxAttempts;

    /// <summary>The cap, in seconds, on the delay between attempts.</summary>
    private readonly double _maxBackoff;

    /// <summary>How long the link has been down, or null while it is up.</summary>
    public TimeSpan? DownFor
    {
        get
        {
            lock (_healthGate)
            {
                var now = DateTimeOffset.UtcNow;
                // For example, down since 12:00:00 and read at 12:00:07 gives 7 seconds.
                return _downSince is { } since ? now - since : null;
            }
        }
    }

    /// <summary>The relay's name, for the health report. Optional: without it the text
    /// leaves the name out.</summary>
    public Func<string>? ServerName { get; set; }

    /// <summary>
    /// What the link is doing, ready for the interface to show: the level as a colour, the
    /// text as a tooltip line. The text goes through <see cref="Strings"/>, so it is in the
    /// interface's language.
    /// </summary>
    public RelayHealth Health()
    {
        // Fills the single {0} placeholder of a localised template with one value.
        string Text(string key, string value) => string.Format(Strings.Get(key), value);

        var now = DateTimeOffset.UtcNow;
        int drops;
        DateTimeOffset? downSince;
        int? pingMs;

        // Read under the gate: the loop and the receive task write these.
        lock (_healthGate)
        {
            // With drops 6 minutes and 2 minutes ago, the first is removed and drops becomes 1.
            while (_drops.Count > 0 && now - _drops.Peek() > DropWindow)
                _drops.Dequeue();
            drops = _drops.Count;
            downSince = _downSince;
            pingMs = _pingMs;
        }

        // Loop not started: the question has not come up, which is not the same as being down.
        if (_cts == null || _loop == null)
            return new RelayHealth(RelayHealthLevel.Off, Strings.Get("relay.health.off"));

        // If downSince is null the elapsed time is zero. Down 20 s is more than 15 s, so the
        // result is Bad with "20"; down 8 s gives Unstable "reconnecting" with "8".
        if (!IsConnected)
        {
            var down = now - (downSince ?? now);
            // The cast truncates, so 14.9 seconds shows as "14".
            var seconds = ((int)down.TotalSeconds).ToString();
            return down > DownTooLong
                ? new RelayHealth(RelayHealthLevel.Bad, Text("relay.health.down", seconds))
                : new RelayHealth(RelayHealthLevel.Unstable, Text("relay.health.reconnecting", seconds));
        }

        // Only a link up for at least 60 seconds is steady, and a steady link ignores its recent
        // drops entirely, even 10 or more.
        var steady = _connectedAt is { } since && now - since >= SteadyAfter;

        // A link that keeps dropping is worse than one that is slow, so it is judged first.
        if (!steady && drops >= DropsBad)
            return new RelayHealth(RelayHealthLevel.Bad, Text("relay.health.dropsBad", drops.ToString()));
        // For example, 3 drops in the window on a link up for 20 seconds gives Unstable.
        if (!steady && drops > 0)
            return new RelayHealth(RelayHealthLevel.Unstable, Text("relay.health.drops", drops.ToString()));

        // Invoked on every call, so a renamed server shows at the next read.
        var name = ServerName?.Invoke();
        // Strictly greater: exactly 500 ms still counts as Good. The "On" templates take the
        // milliseconds as {0} and the name as {1}.
        if (pingMs is > SlowPingMs)
        {
            var text = name != null
                ? string.Format(Strings.Get("relay.health.slowOn"), pingMs.Value, name)
                : Text("relay.health.slow", pingMs.Value.ToString());
            return new RelayHealth(RelayHealthLevel.Unstable, text);
        }

        if (pingMs is { } ms)
            return new RelayHealth(RelayHealthLevel.Good,
                name == null ? Text("relay.health.good", ms.ToString())
                             : string.Format(Strings.Get("relay.health.goodOn"), ms, name));

        // No ping back yet: the connection says it is up and nothing has contradicted it.
        return new RelayHealth(RelayHealthLevel.Good, Strings.Get("relay.health.goodNoPing"));
    }

    /// <summary>
    /// Set only by SetConnected, and true only after a Welcome with Ok, not merely when the socket
    /// opens.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>Raised for each message the relay sends.</summary>
    public event Action<RelayMessage>? MessageReceived;
    /// <summary>
    /// Fires only on a real change, after the gate has been released.
    /// </summary>
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>The loop has stopped trying: the cause to show the person (a network
    /// restriction, a naming fault, a relay that is down...). Fires once, then the loop ends.</summary>
    public event Action<string>? GaveUp;

    /// <summary>
    /// A maxAttempts of zero retries forever; maxBackoff is in seconds.
    /// </summary>
    public RelayConnection(AppLog log, string role, Func<IReadOnlyList<string>> endpoints, Func<RelayMessage> hello,
        int maxAttempts = 0, double maxBackoff = 30)
    {
        _log = log; _role = role; _endpoints = endpoints; _hello = hello;
        _maxAttempts = maxAttempts; _maxBackoff = maxBackoff;
    }

    /// <summary>
    /// The attempt in progress, for the failure report: set when a dial begins and taken by
    /// <see cref="ReportFailure"/>, so a drop can be told apart from a dial that never landed.
    /// </summary>
    private LinkTrace? _trace;

    /// <summary>The address the last report was about, so a link that will not come back does
    /// not repeat the same address in every line.</summary>
    private string? _lastWhere;

    /// <summary>The last failed attempt's cause, so the same cause is not logged again on
    /// every retry. Cleared when a connection drops.</summary>
    private string? _lastCause;

    /// <summary>Appends a line to the link's own log rather than the console's.</summary>
    private void Trace(string message) => NetworkLog.Write(_role, message);

    /// <summary>
    /// Reports why the link failed: for a connection that had landed, what it had done and
    /// the cause; for a dial that never landed, the cause, logged only when it changes.
    /// </summary>
    private void ReportFailure(Exception ex)
    {
        var cause = LinkTrace.Describe(ex);

        // The trace is taken and cleared, so each attempt is reported at most once.
        var dropped = _trace;
        _trace = null;

        // A set Connected time means the socket had opened, so this is a drop, not a failed dial.
        if (dropped is { Connected: not null })
        {
            var lost = dropped.Summary();
            _log.Info($"   ↳ {lost}");
            _log.Info($"   ↳ cause: {cause}");
            Trace($"dropped: {lost}; cause: {cause}");
            // Cleared so that the next failed dial is logged to the console even when its cause
            // matches the one before the connection.
            _lastCause = null;
            return;
        }

        // Measured from when the trace was opened; with no trace the span is zero.
        Trace($"attempt failed after {LinkTrace.Span(DateTimeOffset.UtcNow - (dropped?.Opened ?? DateTimeOffset.UtcNow))}: {cause}");

        // Only the console is deduplicated; the link's own log gets every failure.
        if (cause != _lastCause)
            _log.Info($"   ↳ cause: {cause}");
        _lastCause = cause;
    }

    /// <summary>Starts the connect-and-reconnect loop in the background.</summary>
    public void Start()
    {
        // A second Start is ignored while the loop task is still running.
        if (_loop is { IsCompleted: false }) return;
        // Measured from here, not from a first connect: a link that has not come up yet is
        // down the same as one that dropped.
        lock (_healthGate)
        {
            _downSince = DateTimeOffset.UtcNow;
            _pingMs = null;
        }
        Trace("started (1.8.0)");
        _cts = new CancellationTokenSource();
        // The task clears _loop itself once RunAsync returns, so after the loop ends on its own,
        // for example after GaveUp or with no addresses, Start can run again.
        _loop = Task.Run(async () => { await RunAsync(_cts.Token); _loop = null; });
    }

    /// <summary>Stops the loop and closes the current socket.</summary>
    public async Task StopAsync()
    {
        // A no-op when the loop was never started or has already been stopped.
        if (_cts == null) return;
        await _cts.CancelAsync();
        Trace("stopped");
        try { if (_loop != null) await _loop; } catch (OperationCanceledException) { }
        _cts?.Dispose(); _cts = null; _loop = null;
        // _cts is already null here, so this final disconnect is not counted as a drop.
        SetConnected(false);
    }

    /// <summary>
    /// Sends a message if connected. Returns false if not (the message is dropped, not queued,
    /// because for state like controls or pointer position a stale update is worthless).
    /// </summary>
    public async Task<bool> SendAsync(RelayMessage message)
    {
        // The snapshot keeps a reconnect that replaces _socket from changing the socket partway
        // through this send.
        var socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open) return false;
        var bytes = Encoding.UTF8.GetBytes(RelayProtocol.Serialize(message));
        await _sendGate.WaitAsync();
        try
        {
            // Sent as one complete text frame. CancellationToken.None means StopAsync does not cut
            // a send short.
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            // _trace can be null once ReportFailure has taken it.
            _trace?.Sent(bytes.Length, message.Type == RelayMessageType.Ping);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn($"Sending to the network failed: {ex.Message}");
            Trace($"send of {message.Type} failed: {LinkTrace.Describe(ex)}");
            return false;
        }
        finally { _sendGate.Release(); }
    }

    /// <summary>The loop itself: dial out, pump, and back off when the dial fails, so that
    /// once the relay comes back the sides reconnect on their own.</summary>
    private async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        // Advances only after a failure. With 3 endpoints, index 4 dials endpoints[1].
        var index = 0;
        var attempts = 0;
        while (!ct.IsCancellationRequested)
        {
            var endpoints = _endpoints();
            // An empty list ends the loop without raising GaveUp.
            if (endpoints.Count == 0) { _log.Warn("No network address configured."); return; }
            // Normalised on every dial, so the list may hold addresses as they were typed.
            var endpoint = RelayEndpoint.Normalise(endpoints[index % endpoints.Count]);
            try
            {
                await ConnectAndPumpAsync(endpoint, ct);
                backoff = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                SetConnected(false);
                attempts++;
                // A link that stayed up more than 30 seconds restarts the delay at 1 second and the
                // count from its drop, while a flapping or refused link keeps growing both.
                if (_connectedAt is { } at && DateTimeOffset.UtcNow - at > TimeSpan.FromSeconds(30))
                {
                    backoff = TimeSpan.FromSeconds(1);
                    attempts = 1;
                }
                _connectedAt = null;
                // attempts counts drops of established links as well as failed dials; only a link
                // that stayed up restarts it.
                if (_maxAttempts > 0 && attempts >= _maxAttempts)
                {
                    _log.Error($"Could not reach the network at {endpoint}: {ex.Message}");
                    // This path raises GaveUp with ConnectionProblem.Describe and skips
                    // ReportFailure.
                    GaveUp?.Invoke(ConnectionProblem.Describe(ex));
                    return;
                }
                _log.Warn($"Network ({endpoint}) unavailable: {ex.Message}. Retrying in {backoff.TotalSeconds:0}s.");
                ReportFailure(ex);
                index++;
                try { await Task.Delay(backoff, ct); }
                catch (OperationCanceledException) { break; }
                // With the default cap the delays run 1, 2, 4, 8, 16, 30, 30 seconds. The warning
                // above shows the delay before it is doubled.
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, _maxBackoff));
            }
        }
    }

    /// <summary>One connection, from dial to drop: connect, say hello, then pump until the
    /// socket closes - which is what makes the caller start over.</summary>
    private async Task ConnectAndPumpAsync(string endpoint, CancellationToken ct)
    {
        using var socket = new ClientWebSocket();
        // Published before the dial; SendAsync sees it but refuses until its state is Open.
        _socket = socket;

        var trace = new LinkTrace();
        // Made before the dial, so that a throw from ConnectAsync leaves Connected null and
        // ReportFailure treats it as a dial that never landed.
        _trace = trace;
        var uri = new Uri(endpoint);
        var where = await LinkTrace.ResolveAsync(uri, ct);
        var dialled = DateTimeOffset.UtcNow;
        await socket.ConnectAsync(uri, ct);
        trace.Connected = DateTimeOffset.UtcNow;

        // The hello is the first message on the link, and its result is not checked. IsConnected
        // stays false until the relay's Welcome.
        await SendAsync(_hello());
        _connectedAt = DateTimeOffset.UtcNow;

        // The console says only where it connected; how long the dial took and where it
        // ended up go to the link's log.
        _log.Info($"Connected to the network as {_role} ({endpoint}).");
        var detail = $"connected in {(trace.Connected.Value - dialled).TotalMilliseconds:0} ms; {where}";
        Trace(detail);
        // The console repeats the resolved address only when it changes.
        if (where != _lastWhere) _log.Info($"   ↳ {where}");
        _lastWhere = where;

        // Pings timestamp themselves (SendTimedPingAsync), so the loop has nothing to measure.
        using var pings = new CancellationTokenSource();
        // The ping loop ends on StopAsync or when this connection ends, whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, pings.Token);
        // Not awaited here; it runs alongside the pump and is awaited in the finally block.
        var pinger = PingLoopAsync(linked.Token);
        try
        {
            await PumpAsync(socket, ct);
        }
        finally
        {
            // Cancels the pings, waits for them, clears the socket and marks the link down, all
            // before the exception reaches RunAsync.
            await pings.CancelAsync();
            // The cancelled Task.Delay throws TaskCanceledException, which this catch covers
            // because it derives from OperationCanceledException.
            try { await pinger; } catch (OperationCanceledException) { }
            _socket = null;
            SetConnected(false);
        }
    }

    private async Task PumpAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // A message longer than 8 KB arrives in several reads, which are joined in the accumulator
        // until EndOfMessage.
        var buffer = new byte[8192];
        var accumulator = new MemoryStream();
        while (!ct.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            // Turning a close into an exception sends RunAsync into its failure path, which
            // reconnects.
            if (result.MessageType == WebSocketMessageType.Close)
                throw new InvalidOperationException($"Relay closed the socket ({socket.CloseStatus}): {socket.CloseStatusDescription}");
            accumulator.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            // The whole message is decoded first, then the length is reset so the stream is reused
            // for the next one.
            var json = Encoding.UTF8.GetString(accumulator.ToArray());
            var bytes = (int)accumulator.Length;
            accumulator.SetLength(0);
            var message = RelayProtocol.Deserialize(json);
            // Frames that fail to decode are skipped silently.
            if (message == null) continue;
            _trace?.Received(bytes, message.Type == RelayMessageType.Ping);
            if (message.Type == RelayMessageType.Welcome && !message.Ok)
                Trace($"refused by the relay: {message.Refusal} - {message.Error}");
            // A refused Welcome marks the link down. An accepted one marks it up and sends a ping
            // at once, so Health has a figure without waiting 25 seconds.
            if (message.Type == RelayMessageType.Welcome) { SetConnected(message.Ok); if (message.Ok) SendTimedPingAsync(); }
            // Any Ping received counts as the reply to the pending one; clearing _pingSentAt means
            // only the first reply is timed.
            if (message.Type == RelayMessageType.Ping)
                lock (_healthGate)
                    if (_pingSentAt is { } sent)
                    {
                        // For example, sent at 0.000 s and answered at 0.120 s gives 120.
                        _pingMs = (int)(DateTimeOffset.UtcNow - sent).TotalMilliseconds;
                        _trace?.PingTime(_pingMs.Value);
                        _pingSentAt = null;
                    }
            // Every decoded message is passed on, including Welcome and Ping.
            MessageReceived?.Invoke(message);
        }
    }

    private async Task PingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The first timed ping is the one sent after Welcome; this loop adds one every 25
            // seconds after that.
            await Task.Delay(PingInterval, ct);
            await SendTimedPingAsync();
        }
    }

    /// <summary>Sends a ping and notes when, so the reply can be timed for
    /// <see cref="Health"/>.</summary>
    private async Task SendTimedPingAsync()
    {
        // Stamped before the send. If the send fails, the stamp stays until a reply, the next ping
        // or a disconnect replaces or clears it.
        lock (_healthGate)
            _pingSentAt = DateTimeOffset.UtcNow;

        await SendAsync(RelayMessage.Ping());
    }

    /// <summary>
    /// Records a change in whether the link is up, and keeps the clock <see cref="DownFor"/>
    /// reads. A drop is counted only while the loop has not been asked to stop.
    /// </summary>
    private void SetConnected(bool connected)
    {
        // Repeat calls return here, so the event fires and a drop is counted once per real change.
        if (IsConnected == connected) return;
        IsConnected = connected;

        lock (_healthGate)
        {
            if (connected)
                _downSince = null;
            else
            {
                var now = DateTimeOffset.UtcNow;
                // ??= keeps the earliest time across consecutive failures.
                _downSince ??= now;
                _pingSentAt = null;
                // Not counted once cancellation has been requested, so StopAsync does not record a
                // drop.
                if (_cts is { IsCancellationRequested: false })
                    _drops.Enqueue(now);
            }
        }
        ConnectionStateChanged?.Invoke(connected);
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// Serialises WebSocket sends. Two sends in flight at once interleave on one socket,
    /// which .NET either corrupts or throws about.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
}

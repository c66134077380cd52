/*
 * Keeps one loop running that, while the account is linked, asks the companion site for a token,
 * opens a socket, subscribes to tips and hands each accepted tip to the raise callback as a
 * LiveEvent. RunAsync owns the loop and its backoff. ListenAsync does one ask and one connection,
 * then tells the loop how long to wait. Pass turns one tip into an event. Account changes reach
 * the loop through _gate, which guards the open connection's cancellation source and the signal
 * that cuts a wait short.
 */
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Platforms;

// Listens for StreamElements tips. lanlevan.gg hands out the token; the socket subscribes to
// `channel.tips` for the token's channel and passes each tip on as a LiveEvent.
public sealed class StreamElementsListener
{
    public const string Id = "streamelements";
    private const string DefaultSocket = "wss://astro.streamelements.com";
    private const string Topic = "channel.tips";
    /// <summary>
    /// Used as the keep-alive timeout, so a ping left without a pong this long ends the socket.
    /// </summary>
    private static readonly TimeSpan PongWithin = TimeSpan.FromSeconds(30);

    private readonly AppLog _log;
    private readonly SiteAccount _account;
    private readonly Action<LiveEvent> _raise;
    /// <summary>
    /// Guards _connection and _wake, which the account event and the loop touch from different
    /// threads.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The cancellation source of the open connection, or null between connections. The loop clears
    /// it under _gate before disposing it, so OnAccountChanged never cancels a disposed source.
    /// </summary>
    private CancellationTokenSource? _connection;
    /// <summary>
    /// Completed by an account change to end the loop's current wait early. Continuations run
    /// asynchronously, so completing it under the lock never runs the loop's code inline.
    /// </summary>
    private TaskCompletionSource _wake = NewWake();

    // The last 200 tip ids passed on, so the same tip is never passed twice.
    private readonly Queue<string> _seen = new();

    /// <summary>
    /// The state Say last showed, such as listening, renew, refused or relink; null while unlinked.
    /// </summary>
    private string? _said;
    /// <summary>
    /// Set after one unauthorized reply, so the next ask carries refused: true and a second refusal
    /// in a row waits 30 minutes. A successful subscription clears it.
    /// </summary>
    private bool _refused;

    // Why the last ask to lanlevan.gg gave nothing back; decides what Refused() says.
    private string _lastStatus = "";

    public StreamElementsListener(AppLog log, SiteAccount account, Action<LiveEvent> raise)
    {
        _log = log;
        _account = account;
        _raise = raise;
    }

    private static TaskCompletionSource NewWake() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Whether lanlevan.gg no longer reaches StreamElements with the link it is holding.</summary>
    public bool NeedsRelink => _said == "relink";

    /// <summary>
    /// Needs both the account link and a StreamElements integration in the account info; a missing
    /// Info counts as unlinked.
    /// </summary>
    private bool Linked => _account.IsLinked && _account.Info?.IntegrationName(Id) != null;

    public void Start()
    {
        _account.Changed += OnAccountChanged;
        // The loop runs on the thread pool and is never awaited; each call adds another handler
        // and another loop.
        _ = Task.Run(RunAsync);
    }

    // An account that is no longer linked ends the connected socket on the spot.
    private void OnAccountChanged()
    {
        lock (_gate)
        {
            if (!Linked)
                _connection?.Cancel();
            _wake.TrySetResult();
        }
    }

    private Task WaitAsync(TimeSpan delay)
    {
        lock (_gate)
        {
            // A completed signal has already been used, so a fresh one is made; an account change
            // during this wait then ends it early.
            if (_wake.Task.IsCompleted)
                _wake = NewWake();
            return Task.WhenAny(_wake.Task, Task.Delay(delay));
        }
    }

    // One supervisor for the whole run; never returns.
    private async Task RunAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        // Backoff after exceptions: each failure waits the current delay, then doubles it up to
        // 120 s, giving 5, 10, 20, 40, 80, 120, 120 s.
        var delay = TimeSpan.FromSeconds(5);

        while (true)
        {
            if (!Linked)
            {
                // Clears the state without a log line, then checks again after 10 minutes or as
                // soon as the account changes.
                Say(null, null);
                await WaitAsync(TimeSpan.FromMinutes(10));
                continue;
            }

            CancellationTokenSource connection;
            lock (_gate)
                _connection = connection = new CancellationTokenSource();

            var wait = delay;
            try
            {
                var next = await ListenAsync(connection.Token);
                // Null means the socket closed or asked to reconnect, so the next try comes after
                // 2 s and the backoff restarts at 5 s; a returned wait leaves the backoff as it
                // is.
                wait = next ?? TimeSpan.FromSeconds(2);
                if (next is null)
                    delay = TimeSpan.FromSeconds(5); // the socket gave no reason to stop trying
            }
            catch (OperationCanceledException) when (connection.IsCancellationRequested)
            {
                // Only our own cancellation lands here, from an account change; a connect timeout
                // falls to the general catch and backs off.
                wait = TimeSpan.FromSeconds(1);
            }
            catch (Exception ex)
            {
                Say("failed", $"StreamElements: the connection failed ({ex.Message}); trying again in {delay.TotalSeconds:0} s.");
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 120));
            }
            finally
            {
                lock (_gate)
                    _connection = null;
                connection.Dispose();
            }

            await WaitAsync(wait);
        }
    }

    public event Action? StateChanged;

    private void Say(string? state, string? line)
    {
        // Repeating the current state does nothing, so a run of failures with the same state logs
        // only the first line.
        if (state == _said)
            return;
        _said = state;
        StateChanged?.Invoke();
        if (line is not null)
            _log.Info(line);
    }

    // One ask to lanlevan.gg, one connection to StreamElements. Returns how long to wait before the
    // next ask, or null if the socket closed or asked to reconnect.
    private async Task<TimeSpan?> ListenAsync(CancellationToken ct)
    {
        var ask = new JsonObject();
        if (_refused) ask["refused"] = true;

        var data = await AskAsync(ask, ct);
        if (data is null)
            return Refused();

        var token = (string?)data["token"];
        var tokenType = (string?)data["token_type"] ?? "oauth2";
        var room = (string?)data["room"] ?? "";
        var socket = (string?)data["socket"];
        var address = !string.IsNullOrEmpty(socket) && socket.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
            ? socket
            : DefaultSocket;
        if (string.IsNullOrEmpty(token))
        {
            Say("site", "StreamElements: lanlevan.gg gave nothing to connect with; trying again in a minute.");
            return TimeSpan.FromMinutes(1);
        }

        using var client = new ClientWebSocket();
        client.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        client.Options.KeepAliveTimeout = PongWithin;
        // Connecting gets its own 20 s limit on top of the caller's token.
        using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connecting.CancelAfter(TimeSpan.FromSeconds(20));
            await client.ConnectAsync(new Uri(address), connecting.Token);
        }

        var subscribe = new JsonObject
        {
            ["type"] = "subscribe",
            ["nonce"] = "lanlevan-tips",
            ["data"] = new JsonObject
            {
                ["topic"] = Topic,
                ["room"] = room,
                ["token"] = token,
                ["token_type"] = tokenType,
            },
        };
        await client.SendAsync(
            new ArraySegment<byte>(Encoding.UTF8.GetBytes(subscribe.ToJsonString())),
            WebSocketMessageType.Text, true, ct);

        // A message may arrive in several frames; they are gathered in frame until EndOfMessage,
        // decoded as one UTF-8 string, and frame is then emptied.
        var buffer = new byte[16384];
        using var frame = new MemoryStream();
        while (true)
        {
            var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;

            frame.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;

            // GetBuffer can be longer than the data written, so only frame.Length bytes are
            // decoded.
            var text = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
            frame.SetLength(0);

            JsonObject? message;
            try
            {
                // Text that is not JSON, or not a JSON object, is skipped without ending the
                // connection.
                message = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                continue;
            }
            if (message is null)
                continue;

            switch ((string?)message["type"])
            {
                case "response":
                    // Only the reply to our own subscribe counts, matched by its nonce.
                    if ((string?)message["nonce"] != "lanlevan-tips")
                        continue;
                    var error = (string?)message["error"];
                    if (string.IsNullOrEmpty(error))
                    {
                        _refused = false;
                        Say("listening", "StreamElements: listening for tips.");
                        continue;
                    }
                    var detail = (string?)message["data"]?["message"] ?? error;
                    // First refusal: state renew, no log line, and a new ask in 5 s that carries
                    // refused. If the token from that ask is refused too: state refused, logged,
                    // and a 30 minute wait.
                    if (error == "err_unauthorized")
                    {
                        var again = _refused;
                        _refused = true;
                        Say(again ? "refused" : "renew",
                            again ? $"StreamElements: it turned lanlevan's token down ({detail}); link it again on lanlevan.gg." : null);
                        return again ? TimeSpan.FromMinutes(30) : TimeSpan.FromSeconds(5);
                    }
                    // Any other subscribe error reaches the loop's general catch and its backoff.
                    throw new IOException($"StreamElements refused the subscription: {error} ({detail})");

                case "reconnect":
                    return null;

                case "message":
                    if ((string?)message["topic"] == Topic && message["data"] is JsonObject tip)
                        Pass(tip);
                    continue;

                default:
                    continue;
            }
        }
    }

    /// <summary>
    /// Returns the data object only when ok is true and data is an object. Otherwise _lastStatus
    /// records why: unreachable when no reply came, else the reply's status, else failed.
    /// </summary>
    private async Task<JsonObject?> AskAsync(JsonObject args, CancellationToken ct)
    {
        var data = await _account.DataAsync(Id, args, ct);
        if (data is null)
        {
            _lastStatus = "unreachable";
            return null;
        }
        if (data["ok"] is JsonValue ok && ok.TryGetValue(out bool accepted) && accepted &&
            data["data"] is JsonObject got)
        {
            return got;
        }
        _lastStatus = (string?)data["status"] ?? "failed";
        return null;
    }

    /// <summary>
    /// relink, nolink, off and nosource wait 30 minutes, and nolink changes the state without a log
    /// line. Anything else, including unreachable, retries after a minute.
    /// </summary>
    private TimeSpan Refused()
    {
        switch (_lastStatus)
        {
            case "relink":
                Say("relink", "StreamElements: lanlevan.gg can no longer reach it with this link; link it again on lanlevan.gg.");
                return TimeSpan.FromMinutes(30);

            case "nolink":
                Say("nolink", null);
                return TimeSpan.FromMinutes(30);

            case "off":
            case "nosource":
                Say("off", "StreamElements: lanlevan.gg does not offer it right now.");
                return TimeSpan.FromMinutes(30);

            default:
                Say("site", $"StreamElements: lanlevan.gg could not be asked ({_lastStatus}); trying again in a minute.");
                return TimeSpan.FromMinutes(1);
        }
    }

    // One tip from the `channel.tips` topic, passed on as a LiveEvent.
    private void Pass(JsonObject tip)
    {
        // A tip passes only if status is missing, empty or success and approved is missing, empty
        // or allowed.
        var status = (string?)tip["status"];
        var approved = (string?)tip["approved"];
        if ((!string.IsNullOrEmpty(status) && status != "success") ||
            (!string.IsNullOrEmpty(approved) && approved != "allowed"))
        {
            _log.Info($"StreamElements: left out a tip that is {(!string.IsNullOrEmpty(status) && status != "success" ? status : approved)}.");
            return;
        }

        // The same id coming back is one tip twice.
        var id = (string?)tip["_id"] ?? "";
        // A tip without an id is never checked for repeats. Once more than 200 ids are held, the
        // oldest leave first.
        if (id.Length > 0)
        {
            lock (_seen)
            {
                if (_seen.Contains(id))
                    return;
                _seen.Enqueue(id);
                while (_seen.Count > 200)
                    _seen.Dequeue();
            }
        }

        var donation = tip["donation"] as JsonObject;
        // Gives 0 when the amount is missing or unreadable. An amount of 4.50 with USD reads 4.5
        // USD; 10 with no currency reads 10.
        var value = Number(donation?["amount"]);
        var code = ((string?)donation?["currency"] ?? "").Trim();
        // Without a currency the amount is bare; no decimals when there aren't any.
        var amount = string.IsNullOrEmpty(code)
            ? value.ToString("0.##", CultureInfo.InvariantCulture)
            : $"{value.ToString("0.##", CultureInfo.InvariantCulture)} {code}";

        var user = ((string?)donation?["user"]?["username"])?.Trim();
        // The trimmed username fills both id fields, or they are empty when it is missing; the
        // display name falls back to Anonymous.
        var viewer = new LiveViewer(
            Id, user ?? "", user ?? "",
            string.IsNullOrEmpty(user) ? "Anonymous" : user!,
            null, null,
            false, false, false, false, null);

        var message = ((string?)donation?["message"])?.Trim();

        // The tipper's e-mail is not kept in the raw event.
        if (donation?["user"] is JsonObject who)
            who.Remove("email");

        // Parsed after the e-mail is removed, so the raw copy leaves it out. Clone keeps the
        // element usable after the document is disposed when the method ends.
        using var document = JsonDocument.Parse(tip.ToJsonString());
        _log.Info($"StreamElements: {viewer.Name} tipped {amount}.");
        try
        {
            _raise(new LiveEvent(
                Id, "tip", viewer,
                new LiveTip(value, code, amount),
                0,
                null,
                string.IsNullOrEmpty(message) ? null : message,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                document.RootElement.Clone()));
        }
        catch (Exception ex)
        {
            // A failing handler is only logged; the socket stays open.
            _log.Error("StreamElements: passing a tip on failed", ex);
        }
    }

    // The amount may arrive as a number or as a string.
    private static decimal Number(JsonNode? node)
    {
        // Tries decimal first, then double, then a string read with invariant culture, so
        // "1,000.50" gives 1000.50; anything else gives 0.
        if (node is not JsonValue value)
            return 0;
        if (value.TryGetValue(out decimal exact))
            return exact;
        if (value.TryGetValue(out double real))
            return (decimal)real;
        return value.TryGetValue(out string? text)
            && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0;
    }
}

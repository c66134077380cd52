/*
 * Keeps one live donation feed per linked account. A background loop asks the site for a socket
 * token, opens the websocket and sends a connect command, then uses the returned client id to ask
 * for a subscribe token and join the donation channel. A heartbeat task pings on a timer and ends
 * the connection after ninety seconds of silence. Meanwhile the read loop splits each whole frame
 * into newline-separated JSON objects and hands channel pushes to Pass. Account changes wake the
 * loop through a shared TaskCompletionSource and can cancel the live connection; Say keeps the one
 * state shown to the operator, and Refused turns the site's refusal reason into a state and a
 * wait.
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

/// <summary>
/// DonationAlerts donations over its Centrifugo websocket.
///
/// lanlevan.gg holds the account's DonationAlerts link and hands out the
/// tokens: a connection token first, then, once the socket has a client
/// id, a subscribe token for the donation channel.
///
/// The protocol is Centrifugo's JSON framing: commands and replies are
/// JSON objects separated by newlines, the connection and the
/// subscription are one command each with an `id`, and the pushed
/// donations come back as publications on the subscribed channel.
/// </summary>
public sealed class DonationAlertsListener
{
    /// <summary>
    /// Used both as the integration key asked of the account and as the source tag on every viewer
    /// and event raised.
    /// </summary>
    public const string Id = "donationalerts";
    private const string SocketUrl = "wss://centrifugo.donationalerts.com/connection/websocket";
    /// <summary>
    /// The silence check runs only at these ticks: with the last message at 0 s, the checks at 25,
    /// 50 and 75 s pass, and the one at 100 s ends the connection.
    /// </summary>
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(90);

    private readonly AppLog _log;
    private readonly SiteAccount _account;
    /// <summary>
    /// Handed each donation as a LiveEvent on the read loop's task, so Pass catches its exceptions
    /// and one failing handler does not drop the connection.
    /// </summary>
    private readonly Action<LiveEvent> _raise;
    /// <summary>
    /// The token source of the connection in progress, set and cleared under _gate so
    /// OnAccountChanged can cancel it from another thread; it is null between connections.
    /// </summary>
    private CancellationTokenSource? _connection;
    // Said to the operator once, not every retry.
    private string? _said;

    // Wakes the loop when the account changes, so a sign-in links right away
    // rather than at the next timer tick.
    private readonly object _gate = new();
    /// <summary>
    /// Completed by OnAccountChanged and replaced by WaitAsync once fired; continuations run
    /// asynchronously, so completing it under the lock does not run the loop inline.
    /// </summary>
    private TaskCompletionSource _wake = NewWake();

    // Lag guard: keep the last N donation event ids and ignore replays
    // that bleed in after a reconnect. 200 covers ~3 hours at one
    // donation per minute, which is way more than any real reconnect.
    private readonly Queue<string> _seen = new();

    public DonationAlertsListener(AppLog log, SiteAccount account, Action<LiveEvent> raise)
    {
        _log = log;
        _account = account;
        _raise = raise;
    }

    private static TaskCompletionSource NewWake() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// True only when the account is signed in and its info names a linked integration for Id; it
    /// is checked before each connection and on every account change.
    /// </summary>
    private bool Linked => _account.IsLinked && _account.Info?.IntegrationName(Id) is not null;

    /// <summary>
    /// Subscribes to account changes and starts the loop on the thread pool; the loop's task is not
    /// awaited and the loop never returns.
    /// </summary>
    public void Start()
    {
        _account.Changed += OnAccountChanged;
        Task.Run(RunAsync);
    }

    private void OnAccountChanged()
    {
        lock (_gate)
        {
            // Cut the live connection only when it is no longer wanted; keep
            // it while linked, so a second sign-in to the same account does
            // not tear it down.
            if (!Linked) _connection?.Cancel();
            _wake.TrySetResult();
        }
    }

    /// <summary>
    /// Finishes after the delay or on the next account change, whichever comes first; a wake that
    /// already fired is swapped for a fresh one, so a past change does not make every later wait
    /// return at once.
    /// </summary>
    private Task WaitAsync(TimeSpan delay)
    {
        Task signal;
        lock (_gate)
        {
            if (_wake.Task.IsCompleted) _wake = NewWake();
            signal = _wake.Task;
        }
        return Task.WhenAny(signal, Task.Delay(delay));
    }

    private async Task RunAsync()
    {
        // Let the rest of the app finish starting before the first request.
        await Task.Delay(TimeSpan.FromSeconds(5));

        // Backoff grows only on failures and goes back to 5 s after the socket closes normally; a
        // refusal leaves it as it is and uses the refusal's own wait instead.
        var backoff = TimeSpan.FromSeconds(5);
        while (true)
        {
            // While unlinked, the operator state is cleared and the loop sleeps up to ten minutes,
            // waking early when the account changes.
            if (!Linked)
            {
                Say(null, null);
                await WaitAsync(TimeSpan.FromMinutes(10));
                continue;
            }

            CancellationTokenSource connection;
            // Published under _gate so an account change arriving from now on cancels this very
            // connection.
            lock (_gate) { _connection = connection = new CancellationTokenSource(); }

            var wait = backoff;
            try
            {
                // A clean close returns null, giving a 5 s wait, and a refusal returns its own
                // wait. A connect timeout cancels only its own linked source, so it lands in the
                // general catch and counts as a failure, not a cancellation.
                var reset = await ListenAsync(connection.Token);
                backoff = reset.HasValue ? backoff : TimeSpan.FromSeconds(5);
                wait = reset ?? TimeSpan.FromSeconds(5);
            }
            catch (OperationCanceledException) when (connection.IsCancellationRequested)
            {
                wait = TimeSpan.FromSeconds(1); // reconnect straight away
            }
            catch (Exception ex)
            {
                // Waits the current backoff, then doubles it: the first failure waits 5 s and
                // leaves 10 s for the next. Say logs only on a change of state, so a run of
                // failures logs once, with the first delay.
                Say("failed", $"DonationAlerts: the connection failed ({ex.Message}); trying again in {backoff.TotalSeconds:0} s.");
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 120)); // 5, 10, 20, 40, 80, 120 … cap
            }
            finally
            {
                // Cleared under the lock before disposal, so OnAccountChanged never cancels a
                // disposed source.
                lock (_gate) _connection = null;
                connection.Dispose();
            }
            // An account change during this wait ends it early, so a sign-in or sign-out takes
            // effect without sitting out the full delay.
            await WaitAsync(wait);
        }
    }

    /// Raised when the state said to the operator changes.
    public event Action? StateChanged;

    /// Whether the operator has to link it again; the host shows a button then.
    public bool NeedsRelink => _said == "relink";

    /// Writes a condition exactly once; `line` says it to the log as well.
    private void Say(string? state, string? line)
    {
        // Repeating the current state does nothing, so StateChanged and the log line fire only on
        // a change; a null state clears what was shown.
        if (state == _said) return;
        _said = state;
        StateChanged?.Invoke();
        if (line is not null) _log.Info(line);
    }

    /// Connects and listens until the socket closes or lanlevan.gg refuses.
    /// Returns null when the socket closed, or the delay a refusal wants;
    /// a failure throws and the caller retries with backoff.
    private async Task<TimeSpan?> ListenAsync(CancellationToken ct)
    {
        // Empty args ask for the connection access: a socket token and the donation channel name.
        var access = await AskAsync(new JsonObject(), ct);
        if (access is null) return Refused();

        var socketToken = (string?)access["socket_token"];
        var channel = (string?)access["channel"];
        // A reply that counts as ok but lacks either field waits one minute without touching the
        // operator state.
        if (string.IsNullOrEmpty(socketToken) || string.IsNullOrEmpty(channel))
            return TimeSpan.FromMinutes(1); // lanlevan.gg broke its own reply; a minute is enough before asking again

        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // The 20 s limit covers only the handshake, and being linked to ct, an account change
        // still aborts it.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(new Uri(SocketUrl), timeout.Token);
        }

        // ClientWebSocket allows one send at a time, and both the heartbeat and the read loop
        // send, so every send goes through this one-slot semaphore.
        using var sending = new SemaphoreSlim(1, 1);
        async Task Send(JsonObject message, CancellationToken token)
        {
            await sending.WaitAsync(token);
            try { await SendAsync(socket, message, token); }
            finally { sending.Release(); }
        }

        // The heartbeat pings on its own task, one per connection, and ends
        // the connection when nothing has been heard for too long.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Every whole message heard resets the clock; ninety seconds of
        // nothing means the link is dead.
        long lastHeard = DateTime.UtcNow.Ticks;
        // Set by the heartbeat before it cancels life, so the read loop can tell a silence timeout
        // from an outside cancellation.
        bool silent = false;

        var heartbeat = Task.Run(async () =>
        {
            // From 3; 1 and 2 are the connect and the subscribe.
            var nextId = 3;
            try
            {
                while (!life.IsCancellationRequested)
                {
                    await Task.Delay(PingEvery, life.Token);
                    // lastHeard is read and written with Interlocked because the read loop updates
                    // it from another task.
                    if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastHeard)) > Silence)
                    {
                        silent = true;
                        life.Cancel();
                        return;
                    }
                    await Send(new JsonObject
                    {
                        ["method"] = 7, // ping
                        ["id"] = nextId++,
                    }, life.Token);
                }
            }
            catch (Exception)
            {
                // Cancelled above, when the read loop is done with the socket.
            }
        });

        // These make the connect and subscribe replies count once each; later replies with id 1 or
        // 2 match no branch and are dropped.
        string? clientId = null;
        bool subscribed = false;
        using var stream = new MemoryStream();
        var buffer = new byte[16 * 1024];
        string[]? messages = null;
        int next = 0;
        try
        {
            // The connect command, with the socket token.
            await Send(new JsonObject
            {
                ["id"] = 1,
                ["params"] = new JsonObject { ["token"] = socketToken },
            }, life.Token);

            while (true)
            {
                WebSocketReceiveResult received;
                try { received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), life.Token); }
                catch (OperationCanceledException) when (silent && !ct.IsCancellationRequested)
                {
                    throw new IOException("nothing heard for 90 s");
                }
                // A close from the server ends this connection with null, which the caller treats
                // as a clean close.
                if (received.MessageType == WebSocketMessageType.Close) return null;
                stream.Write(buffer, 0, received.Count);
                // Frames can arrive in pieces; they gather in stream until EndOfMessage, and only
                // a whole message resets the silence clock.
                if (!received.EndOfMessage) continue;
                Interlocked.Exchange(ref lastHeard, DateTime.UtcNow.Ticks);

                // GetBuffer avoids a copy but can be longer than the data, so only Length bytes
                // are decoded; SetLength(0) reuses the stream for the next message.
                var packet = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
                stream.SetLength(0);
                // Replies carry our command's id; pushes on a channel carry
                // none and `result.channel` tells them apart.
                messages = packet.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                next = 0;
                while (next < messages.Length)
                {
                    var raw = messages[next];
                    JsonNode? parsedNode;
                    try { parsedNode = JsonNode.Parse(raw); }
                    catch (JsonException) { next++; continue; }
                    if (parsedNode is not JsonObject message) { next++; continue; }

                    // A missing or non-integer id reads as 0, which marks a push rather than a
                    // reply.
                    var id = message["id"] is JsonValue i && i.TryGetValue<int>(out var idValue) ? idValue : 0;
                    var error = message["error"];
                    if (error is not null)
                    {
                        // Only for these two; an error on a ping is let go.
                        if (id is not (1 or 2)) { next++; continue; }
                        // Throwing here sends the caller down the failure path with growing
                        // backoff rather than a refusal's fixed wait.
                        throw new IOException((id == 1 ? "DonationAlerts refused the connection" : "DonationAlerts refused the subscription")
                            + ": " + error.ToJsonString());
                    }

                    if (id == 1 && clientId is null)
                    {
                        clientId = (string?)message["result"]?["client"];
                        // Without a client id no subscribe token can be asked for, so the
                        // connection fails and is retried with backoff.
                        if (string.IsNullOrEmpty(clientId)) throw new IOException("DonationAlerts sent no client id");

                        // The subscribe token is valid only on this connection,
                        // so lanlevan.gg mints it for this client id.
                        var sub = await AskAsync(new JsonObject { ["client"] = clientId }, life.Token);
                        // sub is null on a refusal, so the pattern keeps the token lookup from
                        // touching it.
                        var subscribeToken = sub is { } s ? (string?)s["token"] : null;
                        if (string.IsNullOrEmpty(subscribeToken))
                        {
                            // AskAsync kept lanlevan.gg's reason; Refused says how long to wait.
                            return Refused();
                        }
                        // The channel from the second reply wins when present, falling back to the
                        // first; pushes below are matched against the channel subscribed to.
                        channel = (string?)sub?["channel"] ?? channel;
                        await Send(new JsonObject
                        {
                            ["method"] = 1, // subscribe
                            ["id"] = 2,
                            ["params"] = new JsonObject
                            {
                                ["channel"] = channel,
                                ["token"] = subscribeToken,
                            },
                        }, life.Token);
                    }
                    else if (id == 2 && !subscribed)
                    {
                        // The first error-free reply with id 2 confirms the subscription; only
                        // then is the operator told, which also replaces any failed or refusal
                        // state.
                        subscribed = true;
                        Say("listening", "DonationAlerts: listening for donations.");
                    }
                    else if (message["result"] is JsonObject push && (string?)push["channel"] == channel
                             && push["data"]?["data"] is JsonObject payload)
                    {
                        // Only a push on the subscribed channel with an object at data.data
                        // reaches Pass, which then decides whether it is a donation.
                        Pass(payload);
                    }
                    else if (id == 0 && message["result"]?["type"] is not JsonValue)
                    {
                        // Something pushed that is neither a donation nor a reply; logged, cut short.
                        var show = raw.Length > 400 ? raw[..400] + "..." : raw;
                        // Replies to pings (id 3 and up) and pushes whose result carries a type
                        // value are dropped without a log.
                        _log.Info("DonationAlerts: pushed something that is not a donation: " + show);
                    }

                    next++;
                }
                messages = null;
            }
        }
        finally
        {
            // Stop the heartbeat and wait for it, so a ping still in flight
            // is done with the socket before the socket goes.
            life.Cancel();
            // The heartbeat catches everything, so this await never throws and cannot hide the
            // exception that ended the read loop.
            await heartbeat;
        }
    }

    /// Asks lanlevan.gg for this account's DonationAlerts access. On a refusal
    /// it returns null and keeps lanlevan.gg's reason for Refused.
    private async Task<JsonObject?> AskAsync(JsonObject args, CancellationToken ct)
    {
        // A null result means the site could not be reached at all; it is recorded as unreachable,
        // which Refused treats as a one-minute retry.
        var result = await _account.DataAsync(Id, args, ct);
        if (result is null) { _lastStatus = "unreachable"; return null; }

        // lanlevan.gg says `ok` in the reply itself.
        if (result["ok"] is JsonValue flag && flag.TryGetValue<bool>(out var yes) && yes
            && result["data"] is JsonObject data) return data;

        // Otherwise lanlevan.gg says why in `status`.
        _lastStatus = (string?)result["status"] ?? "failed";
        // Refused reads _lastStatus right after this returns null; a reply without a status counts
        // as failed.
        return null;
    }

    private string _lastStatus = "";

    private TimeSpan Refused()
    {
        // Each status maps to one operator state and a wait: relink, nolink, off and nosource wait
        // 30 minutes, anything else one minute. Example: unreachable logs once and retries after a
        // minute.
        switch (_lastStatus)
        {
            case "relink": // needs the operator to link it again; nothing arrives until then
                Say("relink", "DonationAlerts: lanlevan.gg can no longer reach it with this link; link it again on lanlevan.gg.");
                return TimeSpan.FromMinutes(30);
            case "nolink":
                Say("nolink", null);
                return TimeSpan.FromMinutes(30);
            case "off":
            case "nosource": // disabled lanlevan.gg-side; back off
                Say("off", "DonationAlerts: lanlevan.gg does not offer it right now.");
                return TimeSpan.FromMinutes(30);
            default: // tell the operator once why it stopped
                Say("site", $"DonationAlerts: lanlevan.gg could not be asked ({_lastStatus}); trying again in a minute.");
                return TimeSpan.FromMinutes(1);
        }
    }

    /// <summary>
    /// Each command goes out as one UTF-8 text frame with endOfMessage set, so no command is split
    /// across frames.
    /// </summary>
    private static Task SendAsync(ClientWebSocket socket, JsonObject message, CancellationToken ct)
        => socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToJsonString())),
            WebSocketMessageType.Text, endOfMessage: true, ct);

    /// Turns one donation into a LiveEvent. Anything whose `name` is not a
    /// donation, whose currency is not a three-letter code, or that came
    /// through Twitch billing is left out, and so is an id seen before.
    private void Pass(JsonObject d)
    {
        var name = ((string?)d["name"])?.Trim();
        // A missing name passes the kind check, while a missing currency becomes empty and fails
        // the three-letter check. Example: name donation with USD passes; name subscription is
        // left out, as is any alert whose billing_system JSON mentions twitch.
        var currency = ((string?)d["currency"])?.Trim() ?? "";
        // DonationAlerts reports everything its own billing touches,
        // which includes the operator's Twitch subscriptions.
        if ((name is { Length: > 0 } && !name.StartsWith("donation", StringComparison.OrdinalIgnoreCase))
            || currency.Length != 3 || !currency.All(char.IsAsciiLetter)
            || (d["billing_system"]?.ToJsonString().Contains("twitch", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            _log.Info($"DonationAlerts: left out an alert that is not a donation ({name ?? "no kind"}, {(currency.Length > 0 ? currency : "no currency")}).");
            return;
        }

        // Trimming the quotes makes a numeric 42 and a string "42" the same key; an alert with no
        // id is never checked for replays.
        var id = d["id"]?.ToJsonString().Trim('"') ?? "";
        if (id.Length > 0)
        {
            lock (_seen)
            {
                // The queue keeps the 200 most recent ids: the 201st pushes out the oldest, so a
                // replay older than that passes again.
                if (_seen.Contains(id)) return;
                _seen.Enqueue(id);
                while (_seen.Count > 200) _seen.Dequeue();
            }
        }

        // A missing or unreadable amount becomes 0, so such a donation is still raised, with a
        // zero tip.
        var amount = Number(d["amount"]);
        var label = ((string?)d["currency"] ?? "").Trim();
        // 0.## keeps at most two decimals: 10 shows as 10 USD, 5.5 as 5.5 USD and 3.456 as 3.46
        // USD.
        var display = string.IsNullOrEmpty(label)
            ? amount.ToString("0.##", CultureInfo.InvariantCulture)
            : amount.ToString("0.##", CultureInfo.InvariantCulture) + " " + label;

        var username = ((string?)d["username"])?.Trim();
        // With no username, empty strings go in the first two text arguments and Anonymous in the
        // third.
        var who = new LiveViewer(Id, username ?? "", username ?? "", string.IsNullOrEmpty(username) ? "Anonymous" : username,
            null, null, false, false, false, false, null);
        var kind = (string?)d["message_type"];
        // A number has no text, and a file is a media path; either would
        // dilute what the handler couldn't show.
        var text = kind is null or "text" ? ((string?)d["message"])?.Trim() : null;
        // A standalone copy of the payload for the event's Raw.
        using var doc = JsonDocument.Parse(d.ToJsonString());
        // Clone copies the root out of doc, so Raw stays usable after doc is disposed when this
        // method ends.
        var raw = doc.RootElement.Clone();

        _log.Info($"DonationAlerts: {who.Name} donated {display}.");
        try
        {
            // The timestamp is the moment the donation is raised here, taken from the local clock.
            _raise(new LiveEvent(Id, "tip", who, new LiveTip(amount, label, display),
                0, null, string.IsNullOrEmpty(text) ? null : text,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), raw));
        }
        catch (Exception ex)
        {
            _log.Error("DonationAlerts: passing a donation on failed", ex);
        }
    }

    /// DonationAlerts sends `amount` as a number; the odd message has had
    /// it as text.
    private static decimal Number(JsonNode? node)
    {
        // Tries decimal, then double, then text parsed with the invariant culture. Example: 150
        // gives 150, the text 150.50 gives 150.50, and null, true or unparsable text give 0.
        if (node is not JsonValue v) return 0m;
        if (v.TryGetValue<decimal>(out var asDecimal)) return asDecimal;
        if (v.TryGetValue<double>(out var asDouble)) return (decimal)asDouble;
        return v.TryGetValue<string>(out var asText) && decimal.TryParse(asText, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed : 0m;
    }
}

/*
 * Keeps one connection to the donation service's SignalR hub open for as long as the account on
 * the companion site is linked, and turns each donation reported there into a tip event. RunAsync
 * loops forever. Each turn asks the site for a hub and token (AskAsync), negotiates
 * (NegotiateAsync), opens the socket and reads records (ListenAsync), then waits for the delay
 * ListenAsync chose or for the backoff after a failure. Account changes reach the loop through
 * OnAccountChanged, which cancels the connection on sign-out and completes _wake so that a pending
 * wait ends early. Say raises StateChanged and logs only when the state changes, and Pass drops
 * donations whose id it has already seen.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Platforms;

// DonateX donations are not read from a socket that anyone can open. lanlevan.gg hands out the address
// of a SignalR hub and a token for it, for the account linked there. This client asks for both,
// negotiates, connects and does the SignalR handshake. It then reads records that each end in 0x1E
// and passes on every DonationCreated it sees.
//
// It pings every 15 s. It gives up on a connection that has said nothing for 60 s, because a
// WebSocket whose peer has quietly stopped answering still reads as open.

public sealed class DonateXListener
{
    /// <summary>
    /// Both the key the site account is asked about and the platform id stamped on every raised
    /// event and viewer.
    /// </summary>
    public const string Id = "donatex";

    /// <summary>
    /// Ends every record sent and splits received text into records, as SignalR's JSON protocol
    /// requires.
    /// </summary>
    private const char End = '\u001E';
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One client shared by every negotiation; its 20 s timeout bounds each negotiate call on top
    /// of the caller's cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppLog _log;
    private readonly SiteAccount _account;
    private readonly Action<LiveEvent> _raise;

    /// <summary>
    /// Cancellation for the connection now running, or null between connections; RunAsync sets and
    /// clears it under _gate.
    /// </summary>
    private CancellationTokenSource? _connection;
    /// <summary>
    /// The last state passed to Say, read by NeedsRelink; null means there is nothing to report.
    /// </summary>
    private string? _said;

    // Locks _connection and _wake. It is never held across an await. _wake completes when the site
    // account changes.
    private readonly object _gate = new();
    /// <summary>
    /// Continuations run asynchronously, so completing it under _gate never runs the waiting loop
    /// inline while the lock is held.
    /// </summary>
    private TaskCompletionSource _wake = NewWake();

    // Ids of recently passed donations, so that one redelivered after a reconnect is passed only once.
    private readonly Queue<string> _seen = new();
    /// <summary>
    /// Written by AskAsync on a refusal and read right after by Refused; "unreachable" when the
    /// site gave no answer at all.
    /// </summary>
    private string _lastStatus = "";

    public DonateXListener(AppLog log, SiteAccount account, Action<LiveEvent> raise)
    {
        _log = log;
        _account = account;
        _raise = raise;
    }

    private static TaskCompletionSource NewWake() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Linked to lanlevan.gg, and the account there names an integration for DonateX.
    private bool Linked => _account.IsLinked && _account.Info?.IntegrationName(Id) is not null;

    /// <summary>
    /// Returns at once. Each call adds another handler and starts another loop, and that loop never
    /// ends.
    /// </summary>
    public void Start()
    {
        _account.Changed += OnAccountChanged;
        Task.Run(RunAsync);
    }

    // Signing out drops the live connection at once. Any change wakes the loop.
    private void OnAccountChanged()
    {
        lock (_gate)
        {
            // Only a lost link cancels; while the account is still linked, the wake alone lets a
            // parked loop try again.
            if (!Linked) _connection?.Cancel();
            _wake.TrySetResult();
        }
    }

    /// <summary>
    /// Ends after delay or at the next account change, whichever comes first. A wake completed
    /// before this call is replaced, so only changes from now on shorten the wait.
    /// </summary>
    private Task WaitAsync(TimeSpan delay)
    {
        Task wake;
        lock (_gate)
        {
            if (_wake.Task.IsCompleted) _wake = NewWake();
            wake = _wake.Task;
        }

        // WhenAny's task never faults, so callers need no try.
        return Task.WhenAny(wake, Task.Delay(delay));
    }

    public event Action? StateChanged;

    public bool NeedsRelink => _said == "relink";

    private void Say(string? state, string? line)
    {
        // Repeats of one state are dropped whole, line included: five failures in a row log the
        // failed line once, and it logs again only after another state has come between.
        if (state == _said) return;
        _said = state;
        StateChanged?.Invoke();
        if (line is not null) _log.Info(line);
    }

    // Connects, or parks until there is something to connect to. It backs off on failures, and the
    // backoff doubles up to two minutes.
    private async Task RunAsync()
    {
        // The first attempt comes no sooner than 5 s after Start.
        await Task.Delay(TimeSpan.FromSeconds(5));

        var backoff = TimeSpan.FromSeconds(5);

        while (true)
        {
            // Rechecked on every turn, so an unlink during a wait is seen before the next attempt.
            if (!Linked)
            {
                Say(null, null);
                // Parks for up to ten minutes; an account change ends the wait sooner.
                await WaitAsync(TimeSpan.FromMinutes(10));
                continue;
            }

            CancellationTokenSource life;

            // _connection is guarded too. OnAccountChanged cancels whatever it finds there.
            lock (_gate) _connection = life = new CancellationTokenSource();

            // A failure waits the backoff in force and then doubles it: 5, 10, 20, 40, 80, then
            // 120 s for every later failure.
            var heardAfter = backoff;
            try
            {
                var next = await ListenAsync(life.Token);
                // Only a clean close resets the backoff and retries in 5 s; a refusal returns its
                // own delay and leaves the backoff as it was.
                heardAfter = next ?? TimeSpan.FromSeconds(5);
                if (next is null) backoff = TimeSpan.FromSeconds(5);
            }
            catch (OperationCanceledException) when (life.IsCancellationRequested)
            {
                // Cancellation came from OnAccountChanged, so the loop rechecks Linked a second
                // later instead of backing off.
                heardAfter = TimeSpan.FromSeconds(1);
            }
            catch (Exception e)
            {
                Say("failed", $"DonateX: the connection failed ({e.Message}); trying again in {backoff.TotalSeconds:0} s.");
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 120));
            }
            finally
            {
                // Cleared before disposal, so OnAccountChanged never finds a disposed source here.
                lock (_gate) _connection = null;
                life.Dispose();
            }

            await WaitAsync(heardAfter);
        }
    }

    // The one run of this listener: ask lanlevan.gg, negotiate, connect, say hello and read until the
    // socket closes. It returns how long to wait before the next attempt, or null after a close.
    private async Task<TimeSpan?> ListenAsync(CancellationToken ct)
    {
        // Null means the site refused or could not be reached; Refused turns _lastStatus into a
        // state and a delay.
        var data = await AskAsync(ct);
        if (data is null) return Refused();

        var hubText = (string?)data["hub"];
        var token = (string?)data["token"];
        // Only an absolute https hub address is accepted; anything else is treated as an empty
        // answer.
        if (string.IsNullOrEmpty(hubText) || string.IsNullOrEmpty(token)
            || !Uri.TryCreate(hubText, UriKind.Absolute, out var hub) || hub.Scheme != Uri.UriSchemeHttps)
        {
            Say("site", "DonateX: lanlevan.gg gave nothing to connect with; trying again in a minute.");
            return TimeSpan.FromMinutes(1);
        }

        // Failures here throw, and RunAsync counts them against the backoff.
        var (socketUri, accessToken) = await NegotiateAsync(hub, token, ct);

        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);

        // Bounds the connect alone to 20 s while still following ct.
        using (var negotiateTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            negotiateTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(socketUri, negotiateTimeout.Token);
        }

        // ClientWebSocket takes one send at a time, and the pinger sends from another task, so
        // every send goes through this semaphore.
        using var sending = new SemaphoreSlim(1, 1);
        using var life = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Held as ticks in a long and read with Interlocked, because the pinger reads it on
        // another thread while the receive loop writes it.
        long lastHeard = DateTime.UtcNow.Ticks;
        var silent = false;

        async Task Send(string record, CancellationToken cancel)
        {
            await sending.WaitAsync(cancel);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(record + End)),
                    WebSocketMessageType.Text, true, cancel);
            }
            finally
            {
                sending.Release();
            }
        }

        async Task PingAsync()
        {
            try
            {
                while (!life.IsCancellationRequested)
                {
                    await Task.Delay(PingEvery, life.Token);
                    // Example: if the last message came at 10:00:00, the first check after
                    // 10:01:00 sees more than 60 s and ends the connection, so a dead peer is
                    // dropped within about 75 s.
                    if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref lastHeard)) > Silence)
                    {
                        // Set before Cancel, so the receive loop can tell silence from an outer
                        // cancel.
                        silent = true;
                        life.Cancel();
                        return;
                    }

                    // A SignalR ping record, type 6.
                    await Send("{\"type\":6}", life.Token);
                }
            }
            catch (Exception)
            {
            }
        }

        var pinger = Task.Run(PingAsync);
        try
        {
            // SignalR's handshake. Its answer has no "type" at all: `{}` on success,
            // `{"error":"..."}` on failure.
            await Send("{\"protocol\":\"json\",\"version\":1}", life.Token);

            var greeted = false;
            var buffer = new byte[16384];
            var pending = new StringBuilder();
            using var message = new MemoryStream();

            while (true)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), life.Token);
                }
                catch (OperationCanceledException) when (silent && !ct.IsCancellationRequested)
                {
                    // Turns silence into a failure, so RunAsync backs off instead of treating it
                    // as a cancel.
                    throw new IOException("nothing heard for 60 s");
                }

                // A close frame from the server counts as a clean end and resets the backoff.
                if (result.MessageType == WebSocketMessageType.Close) return null;

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // Any complete message counts as hearing from the peer, even one that does not
                // finish a record.
                Interlocked.Exchange(ref lastHeard, DateTime.UtcNow.Ticks);
                // Bytes are decoded only once the whole WebSocket message is in, so a character
                // split across frames stays whole.
                pending.Append(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);

                var text = pending.ToString();
                // Example: with two records and half a third in pending, cut falls on the second
                // separator; the first two are handled and the half record stays in pending until
                // its separator arrives.
                var cut = text.LastIndexOf(End);
                if (cut < 0) continue;
                pending.Clear().Append(text, cut + 1, text.Length - cut - 1);

                foreach (var raw in text.Substring(0, cut).Split(End, StringSplitOptions.RemoveEmptyEntries))
                {
                    JsonObject? obj;
                    // A record that is not a JSON object is skipped and does not end the
                    // connection.
                    try { obj = JsonNode.Parse(raw) as JsonObject; }
                    catch (JsonException) { continue; }
                    if (obj is null) continue;

                    // The first readable record is taken as the handshake answer, whatever it
                    // holds.
                    if (!greeted)
                    {
                        var refused = (string?)obj["error"];
                        if (refused is { Length: > 0 })
                            throw new IOException("DonateX refused the connection: " + refused);
                        greeted = true;
                        Say("listening", "DonateX: listening for donations.");
                        continue;
                    }

                    // A missing or non-integer type reads as 0, which matches none of the cases
                    // below.
                    var type = obj["type"] is JsonValue typeValue && typeValue.TryGetValue<int>(out var number) ? number : 0;
                    // Type 7 is SignalR's close; any reason from the hub is logged, and the end
                    // counts as clean.
                    if (type == 7)
                    {
                        var reason = (string?)obj["error"];
                        if (reason is { Length: > 0 })
                            _log.Info("DonateX: the hub closed the connection (" + reason + ").");
                        return null;
                    }

                    // Type 1 is an invocation; only DonationCreated with an object as its first
                    // argument is passed on.
                    if (type == 1 && (string?)obj["target"] == "DonationCreated"
                        && obj["arguments"] is JsonArray { Count: > 0 } arguments
                        && arguments[0] is JsonObject donation)
                    {
                        Pass(donation);
                    }
                }
            }
        }
        finally
        {
            // Stops the pinger on every way out: close, error or cancel. PingAsync swallows its
            // own exceptions, so awaiting it cannot throw.
            life.Cancel();
            await pinger;
        }
    }

    // SignalR's negotiation. It follows up to three redirects to another hub, and each may bring its
    // own access token.
    private static async Task<(Uri, string)> NegotiateAsync(Uri hub, string token, CancellationToken ct)
    {
        // Example: a hub that answers with a url twice, after which the third answers with a
        // connection, succeeds; a url in the third answer ends the loop and throws below.
        for (var hop = 0; hop < 3; hop++)
        {
            var negotiate = new UriBuilder(hub);
            // Any query already on the hub address is kept, and negotiateVersion=1 is added after
            // it.
            negotiate.Path = negotiate.Path.TrimEnd('/') + "/negotiate";
            negotiate.Query = string.IsNullOrEmpty(negotiate.Query)
                ? "negotiateVersion=1"
                : negotiate.Query.TrimStart('?') + "&negotiateVersion=1";

            using var request = new HttpRequestMessage(HttpMethod.Post, negotiate.Uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"negotiate answered {(int)response.StatusCode}");

            if (JsonNode.Parse(body) is not JsonObject answer)
                throw new IOException("negotiate answered nothing readable");

            var error = (string?)answer["error"];
            if (error is { Length: > 0 }) throw new IOException("negotiate: " + error);

            var redirect = (string?)answer["url"];
            // A redirect is followed only to an absolute https address; any other answer is read
            // as a connection.
            if (redirect is { Length: > 0 } && Uri.TryCreate(redirect, UriKind.Absolute, out var next)
                && next.Scheme == Uri.UriSchemeHttps)
            {
                hub = next;
                var redirectToken = (string?)answer["accessToken"];
                // Keeps the previous token when the redirect brings none.
                token = redirectToken is { Length: > 0 } ? redirectToken : token;
                continue;
            }

            // connectionToken is preferred, and connectionId is the fallback.
            var connection = (string?)answer["connectionToken"] ?? (string?)answer["connectionId"];
            if (string.IsNullOrEmpty(connection)) throw new IOException("negotiate gave no connection");

            // An answer with no transport list is accepted as it stands.
            if (answer["availableTransports"] is JsonArray transports
                && !transports.Any(t => (string?)t?["transport"] == "WebSockets"))
                throw new IOException("the hub offers no websocket");

            // Port -1 leaves the port to the wss default.
            var socket = new UriBuilder(hub) { Scheme = "wss", Port = -1 };
            var prefix = string.IsNullOrEmpty(socket.Query) ? "" : socket.Query.TrimStart('?') + "&";
            // The token goes in the query as access_token, and ListenAsync also sends it as a
            // Bearer header.
            socket.Query = prefix + "id=" + Uri.EscapeDataString(connection)
                           + "&access_token=" + Uri.EscapeDataString(token);
            return (socket.Uri, token);
        }

        throw new IOException("negotiate sent the connection on too many times");
    }

    // Asks lanlevan.gg for this account's DonateX hub. On a refusal it keeps the status for Refused.
    private async Task<JsonObject?> AskAsync(CancellationToken ct)
    {
        // A null answer is recorded as unreachable. An answer with ok true and a data object
        // yields that data; any other answer records its status, or "failed" when it has none.
        var answer = await _account.DataAsync(Id, new JsonObject(), ct);
        if (answer is null)
        {
            _lastStatus = "unreachable";
            return null;
        }

        if (answer["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var yes) && yes
            && answer["data"] is JsonObject data)
            return data;

        _lastStatus = (string?)answer["status"] ?? "failed";
        return null;
    }

    /// <summary>
    /// Maps the status AskAsync kept to a state and a delay: relink, nolink, off and nosource wait
    /// 30 minutes, and anything else, unreachable and failed included, retries in a minute.
    /// </summary>
    private TimeSpan Refused()
    {
        switch (_lastStatus)
        {
            case "relink":
                Say("relink", "DonateX: lanlevan.gg can no longer reach it with this link; link it again on lanlevan.gg.");
                return TimeSpan.FromMinutes(30);
            case "nolink":
                // Nothing is logged for nolink; only the state changes.
                Say("nolink", null);
                return TimeSpan.FromMinutes(30);
            case "off":
            case "nosource":
                Say("off", "DonateX: lanlevan.gg does not offer it right now.");
                return TimeSpan.FromMinutes(30);
            default:
                Say("site", "DonateX: lanlevan.gg could not be asked (" + _lastStatus + "); trying again in a minute.");
                return TimeSpan.FromMinutes(1);
        }
    }

    private void Pass(JsonObject donation)
    {
        // A missing or blank id skips the check, so such a donation is passed every time it
        // arrives.
        var id = ((string?)donation["id"])?.Trim() ?? "";
        if (id.Length > 0)
        {
            lock (_seen)
            {
                if (_seen.Contains(id)) return;
                // At most the 200 newest ids are kept, oldest dropped first; after that an old id
                // would pass again.
                _seen.Enqueue(id);
                while (_seen.Count > 200) _seen.Dequeue();
            }
        }

        var amount = Number(donation["amount"]);
        var currency = ((string?)donation["currency"] ?? "").Trim().ToUpperInvariant();
        // Example: amount 12.5 with currency " usd " gives "12.5 USD"; 10.00 with no currency
        // gives "10".
        var figure = amount.ToString("0.##", CultureInfo.InvariantCulture);
        var formatted = string.IsNullOrEmpty(currency) ? figure : figure + " " + currency;
        var name = ((string?)donation["username"])?.Trim();
        // A donation without a name is shown as Anonymous.
        var viewer = new LiveViewer(Id, name ?? "", name ?? "", string.IsNullOrEmpty(name) ? "Anonymous" : name,
            null, null, false, false, false, false, null);
        var text = ((string?)donation["message"])?.Trim();

        JsonElement raw;
        // The clone outlives the document that is disposed when this using ends.
        using (var document = JsonDocument.Parse(donation.ToJsonString()))
            raw = document.RootElement.Clone();

        // Test donations are marked in the log but raised like any other.
        var test = donation["isTest"] is JsonValue flag && flag.TryGetValue<bool>(out var isTest) && isTest;

        _log.Info($"DonateX: {viewer.Name} donated {formatted}{(test ? " (a test)" : "")}.");
        // A throwing handler is logged and does not end the connection.
        try
        {
            _raise(new LiveEvent(Id, "tip", viewer, new LiveTip(amount, currency, formatted), 0, null,
                string.IsNullOrEmpty(text) ? null : text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), raw));
        }
        catch (Exception e)
        {
            _log.Error("DonateX: passing a donation on failed", e);
        }
    }

    /// <summary>
    /// Reads a decimal first, then a double, then an invariant string; no node or anything else
    /// gives 0. Example: the string "12.50" gives 12.50.
    /// </summary>
    private static decimal Number(JsonNode? node)
    {
        if (node is not JsonValue value) return 0m;
        if (value.TryGetValue<decimal>(out var exact)) return exact;
        if (value.TryGetValue<double>(out var approximate)) return (decimal)approximate;
        return value.TryGetValue<string>(out var text)
               && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }
}

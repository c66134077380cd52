/*
 * Keeps a server-sent event stream open in the background and turns each finished frame into one
 * of three events: a gift offer, a new version string or a message notice. The token callback is
 * asked again on every reconnect and request, so logging in or out needs no call into this class.
 * Start launches the loop. Dispose cancels the shared stop source and disposes the one HttpClient
 * that the stream, read marks, picture fetches and gift answers all use.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Lanlevan.Core.Logging;

namespace Lanlevan.Core.Accounts;

/// <summary>Keeps one SSE connection open to Lanlevan and turns server pushes into UI events.</summary>
public sealed class AccountEvents : IDisposable
{
    private readonly AppLog _log;
    /// <summary>
    /// Read on every use and never cached; null means no login at that moment, so the loop waits
    /// and the POST methods return without sending.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly HttpClient _http;
    /// <summary>
    /// Paths are appended directly to this base, so the trailing slash must stay for "events",
    /// "message/seen" and "gift/answer" to land under it.
    /// </summary>
    private const string Base = "https://cdn.lanlevan.example/api/lanlevan/";
    private readonly CancellationTokenSource _stop = new();

    public AccountEvents(AppLog log, Func<string?> token)
    {
        _log = log;
        _token = token;
        _http = Updates.DownloadClient.Create();
        // The stream is meant to stay open; only the request HEADERS carry a timeout.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public void Start() => Task.Run(() => RunAsync(_stop.Token));

    /// <summary>The server sends "update" when it has a new version, so the launcher notices an update
    /// without polling, and knows its version. "gift" when someone sends a premium gift, which arrives already waiting
    /// for an answer. "message" carries a notice to show the player.</summary>
    public event Action<GiftOffer>? Offered;
    public event Action<string>? UpdateReleased;
    public event Action<MessageNotice>? MessageReceived;

    private async Task RunAsync(CancellationToken ct)
    {
        // Each round ends with this delay and then doubles it up to 120, so repeated failures wait
        // 5, 10, 20, 40, 80, 120, 120 seconds; a round that got connected resets it to 5 first.
        var wait = TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The token is asked for on every round: credentials can appear after the stream
                // has started idling, so checking once would miss every later login.
                var token = _token();
                if (token is null)
                {
                    // No login yet: poll every 30 seconds and skip the back-off below, so wait
                    // keeps its value.
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    continue;
                }
                // True only when the server accepted the request and the stream later closed; a
                // refused request returns false and the back-off keeps growing.
                if (await ListenAsync(token, ct))
                    wait = TimeSpan.FromSeconds(5);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                // network came back, Lanlevan restarted, machine woke up — the normal reason an event stream dies
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged but lead to the same delay and retry, so the loop
                // only exits on cancellation.
                _log.Warn("Gifts: the event stream failed: " + ex.Message);
            }
            // A cancelled delay also ends the loop, so Dispose stops it even while it waits.
            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
            wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 120));
        }
    }

    /// <summary>Reads SSE frames until the connection closes. Returns true if it actually got connected first.</summary>
    private async Task<bool> ListenAsync(string token, CancellationToken ct)
    {
        using var request = Updates.DownloadClient.Request(HttpMethod.Get, Base + "events");
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
        // ResponseHeadersRead returns once headers arrive; without it the client would try to
        // buffer a body that never ends.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A refused stream waits here, 30 minutes on 404 and 2 minutes otherwise, and RunAsync
        // then adds its own back-off on top.
        if (!response.IsSuccessStatusCode)
        {
            // 404 on a server that is up just means it does not offer gifts
            await Task.Delay(TimeSpan.FromMinutes(response.StatusCode == System.Net.HttpStatusCode.NotFound ? 30 : 2), ct);
            return false;
        }

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        // name and data hold the frame being built and are reset after each blank line, so one
        // event cannot leak into the next.
        string? name = null;
        var data = new System.Text.StringBuilder();
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            // A blank line ends a frame and dispatches it by name; other names or none are
            // dropped, and a frame still open when the stream closes is never dispatched.
            if (line.Length == 0)
            {
                if (name == "gift" && Read(data.ToString()) is { } gift) Offered?.Invoke(gift);
                if (name == "update") UpdateReleased?.Invoke(VersionIn(data.ToString())!);
                if (name == "message" && ReadMessage(data.ToString()) is { } message) MessageReceived?.Invoke(message);
                name = null;
                data.Clear();
                continue;
            }
            // Consecutive data lines are joined with nothing between them, so "data: {"id":" then
            // "data: "x"}" parses as {"id":"x"}; comment and id lines are ignored.
            if (line.StartsWith("event:", StringComparison.Ordinal)) name = line[6..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal)) data.Append(line[5..].TrimStart());
        }
        return true;
    }

    /// <summary>
    /// Returns null unless id and period are both strings or the JSON is invalid; a missing or
    /// non-numeric days becomes 0 and a blank from becomes null, so {"id":"g1","period":"month"}
    /// gives GiftOffer("g1", "month", 0, null).
    /// </summary>
    private static GiftOffer? Read(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            var period = root.TryGetProperty("period", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            var days = root.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
            var from = root.TryGetProperty("from", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            return id is not null && period is not null
                ? new GiftOffer(id, period, days, string.IsNullOrWhiteSpace(from) ? null : from)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Needs string id and title; text falls back to empty, color to a fixed default, and image may
    /// stay null.
    /// </summary>
    private static MessageNotice? ReadMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var id = StringField(root, "id"); var title = StringField(root, "title");
            if (id is null || title is null) return null;
            // Buttons ride in the same frame, at most three of them.
            var buttons = new List<MessageButton>();
            if (root.TryGetProperty("buttons", out var bs) && bs.ValueKind == JsonValueKind.Array)
                foreach (var b in bs.EnumerateArray())
                {
                    var label = StringField(b, "label"); var url = StringField(b, "url");
                    // Buttons missing a label or url are skipped without counting, and only the
                    // first three valid ones in array order are kept.
                    if (label is { Length: > 0 } && url is { Length: > 0 } && buttons.Count < 3) buttons.Add(new MessageButton(label, url));
                }
            return new MessageNotice(id, title, StringField(root, "text") ?? "", StringField(root, "color") ?? "#3CC05C", StringField(root, "image"), buttons);
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Yields null both for a missing property and a non-string one, so {"id":7} reads as no id.
    /// </summary>
    internal static string? StringField(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Tells the server the player has read a modal, so it stops pushing it. Best-effort: a missed request
    /// only means the same modal shows once more, never that a message is lost.</summary>
    public async Task MarkSeenAsync(string id)
    {
        // With no token it returns silently; the reply's status is never checked, so only
        // transport failures and the 20 second timeout reach the log.
        var token = _token();
        if (token is null) return;
        try
        {
            using var req = Updates.DownloadClient.Request(HttpMethod.Post, Base + "message/seen");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Content = new StringContent(new System.Text.Json.Nodes.JsonObject { ["id"] = id }.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var _ = await _http.SendAsync(req, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _log.Warn("Messages: could not mark " + id + " as read: " + ex.Message);
        }
    }

    /// <summary>Fetches an image the server named. A broken picture must not cost the message, so a
    /// caller that gets null simply shows no image.</summary>
    public async Task<byte[]?> GetBytesAsync(string url)
    {
        try
        {
            // Sent without the bearer header; one 20 second budget covers both headers and body,
            // and any non-success status yields null.
            using var req = Updates.DownloadClient.Request(HttpMethod.Get, url);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await _http.SendAsync(req, timeout.Token);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(timeout.Token) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _log.Warn("Messages: could not fetch the picture: " + ex.Message);
            return null;
        }
    }

    private static string? VersionIn(string json)
    {
        try { using var doc = JsonDocument.Parse(json); return doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Answers a gift. "already answered" is reported as such so the UI can say what actually happened.</summary>
    public async Task<GiftResult> AnswerAsync(string id, bool accept)
    {
        var token = _token();
        // Every failure path returns a first flag of false and echoes the caller's choice, so the
        // UI can still tell what was attempted.
        if (token is null) return new GiftResult(false, false, accept);
        try
        {
            using var req = Updates.DownloadClient.Request(HttpMethod.Post, Base + "gift/answer");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            var body = new System.Text.Json.Nodes.JsonObject { ["id"] = id, ["choice"] = accept ? "accept" : "code" };
            req.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await _http.SendAsync(req, timeout.Token);
            // The body is parsed as JSON whatever the status; success needs a literal true in ok,
            // and a false ok on 409 Conflict sets the second flag, the already-answered case.
            var text = await resp.Content.ReadAsStringAsync(timeout.Token);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            if (!ok) return new GiftResult(false, resp.StatusCode == System.Net.HttpStatusCode.Conflict, accept);
            // until is read as a 64-bit number and code as a string; either stays null when
            // absent, so a success may carry neither.
            var until = root.TryGetProperty("until", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt64() : (long?)null;
            var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            return new GiftResult(true, false, accept, until, code);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            _log.Warn("Gifts: could not answer gift " + id + ": " + ex.Message);
            return new GiftResult(false, false, accept);
        }
    }

    public void Dispose()
    {
        // Cancelling the stop source makes RunAsync break out at its next await instead of
        // retrying.
        _stop.Cancel();
        _http.Dispose();
    }
}

/*
 * Wraps the linked account's calls to the site: each public method reads Token once, returns a
 * fixed "nothing" answer when it is null, and otherwise sends one JSON request through the
 * inherited SendAsync to the hub API and picks fields out of the reply. Reply documents are
 * disposed inside each method; any data handed back is re-parsed into independent JsonObject
 * nodes, except SyncChannelsAsync, which passes its document on. The donation listener is the
 * exception to this pattern: it keeps a long-lived server-sent-events response open on its own
 * client with no overall timeout, and enforces silence limits with a rescheduled cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;
using static Lanlevan.Hub.Platforms.LinkPreviews;

namespace Lanlevan.Hub.Services;

/// <summary>
/// The customer's account against the platform site. Without a token every call does nothing (or
/// answers as unauthorized). With one it reads and saves the settings through the site, asks the
/// site for link previews and live data, reports running streams, and holds the live donation
/// stream together with its shown/done/menu reports.
/// </summary>
public sealed class SiteAccount : AccountLink
{
    public SiteAccount(AppLog log, Func<string?> relay) : base(log, relay) { }

    /// <summary>The saved settings (null when the link does not yet carry a player account).</summary>
    public async Task<JsonObject?> LoadSettingsAsync(CancellationToken ct)
    {
        var token = Token;
        if (token is null) return null;
        // Token is copied into a local once, so the null check and the request use the same value.
        var (status, body) = await SendAsync(HttpMethod.Get, "settings", null, token, ct, "https://cdn.site.example/api/hub/");
        using (body)
        {
            if (status != 200 || body is null) throw new HttpRequestException($"The saved settings could not be read ({status}).");
            // A true "this_pc" flag makes the method return null instead of the stored settings,
            // the same result as having no token.
            if (body.RootElement.TryGetProperty("this_pc", out var thisPc) && thisPc.ValueKind == JsonValueKind.True) return null;
            // The settings are copied out through their raw text because the element belongs to
            // body, which is disposed when the using block ends.
            return body.RootElement.TryGetProperty("settings", out var settings) && settings.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(settings.GetRawText()) as JsonObject : null;
        }
    }

    /// <summary>Saves the whole settings dictionary through the site; true when the site stored it.</summary>
    public async Task<bool> SaveSettingsAsync(JsonObject settings, CancellationToken ct)
    {
        var token = Token;
        if (token is null) return false;
        var (status, body) = await SendAsync(HttpMethod.Post, "settings/save",
            new JsonObject { ["settings"] = settings }.ToJsonString(), token, ct, "https://cdn.site.example/api/hub/");
        body?.Dispose();
        return status == 200;
    }

    /// <summary>A link's title, description, site and picture through the site, or a failed answer when it could not.</summary>
    public async Task<Answer?> LinkPreviewAsync(string url, string[] trust)
    {
        // Answer is a record, so this failed template is reused below and varied with "with".
        var failed = new Answer(null, null, null, null, null, true);
        var token = Token;
        if (token is null) return failed;
        var body = new JsonObject { ["url"] = url, ["trust"] = new JsonArray([.. trust.Select(t => (JsonNode?)t)]) }.ToJsonString();
        // A fixed 25-second deadline with no caller token, so a preview request cannot be
        // cancelled early from outside.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var (status, answer) = await SendAsync(HttpMethod.Post, "link-preview", body, token, timeout.Token, "https://cdn.site.example/api/hub/");
        using (answer)
        {
            // An unauthorized answer is not reported as a failed preview.
            if (status is 401 or 402) return failed with { Failed = false };
            if (status != 200 || answer is null || !answer.RootElement.TryGetProperty("preview", out var preview) || preview.ValueKind != JsonValueKind.Object) return failed;
            byte[]? image = null;
            string? type = null;
            // A picture is kept only when both "data" and "type" are strings and the type starts
            // with "image/" and is not SVG, which would run as a page on the hub's own address;
            // otherwise image and type stay null.
            if (preview.TryGetProperty("image", out var picture) && picture.ValueKind == JsonValueKind.Object
                && Text(picture, "data") is { } data && Text(picture, "type") is { } kind && kind.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && !kind.Contains("svg", StringComparison.OrdinalIgnoreCase))
            {
                // Malformed base64 is swallowed, and the preview is still returned without a
                // picture.
                try { image = Convert.FromBase64String(data); type = kind; } catch (FormatException) { }
            }
            return new Answer(Text(preview, "title"), Text(preview, "description"), Text(preview, "site"), image, type,
                preview.TryGetProperty("failed", out var marker) && marker.ValueKind == JsonValueKind.True);
        }
    }

    /// <summary>Live data from a player's sources, through the site: null when the request could not be made, otherwise the site's answer (ok, status, value or error).</summary>
    public async Task<JsonObject?> DataAsync(string source, JsonObject args, CancellationToken ct)
    {
        var token = Token;
        if (token is null) return null;
        var (status, body) = await SendAsync(HttpMethod.Post, "data/" + source,
            new JsonObject { ["args"] = args.DeepClone() }.ToJsonString(), token, ct, "https://cdn.site.example/api/hub/");
        using (body)
        {
            // A 404 that carries a body becomes a "nosource" answer; a 404 with no body falls
            // through to null.
            if (status == 404 && body is not null) return new JsonObject { ["ok"] = false, ["status"] = "nosource" };
            return status == 200 && body is { RootElement.ValueKind: JsonValueKind.Object }
                ? JsonNode.Parse(body.RootElement.GetRawText()) as JsonObject : null;
        }
    }

    /// <summary>Reports the running streams to the site; the site's answer (status and body).</summary>
    public async Task<(int Status, JsonDocument? Body)> SyncChannelsAsync(string body, CancellationToken ct)
    {
        var token = Token;
        // 401 is produced locally here; no request is sent.
        if (token is null) return (401, null);
        // The caller's token is combined with a 30-second cap, whichever fires first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // The returned JsonDocument is not disposed here; the caller owns it and must dispose it.
        return await SendAsync(HttpMethod.Post, "channels/sync", body, token, timeout.Token, "https://cdn.site.example/api/hub/");
    }

    /// <summary>
    /// Holds the donation stream (server-sent events, relayed by the site):
    /// <paramref name="onOpen"/> once a connection is up, then every donation event the site sends,
    /// until the site closes the stream (returns 200), the connection is refused (its status), or
    /// it fails or falls silent (0). The silence deadline resets on every line, comments included.
    /// </summary>
    public async Task<int> ListenForDonationsAsync(Action onOpen, Action<JsonElement> onDonation, CancellationToken ct)
    {
        var token = Token;
        if (token is null) return 401;
        // One linked source serves as both the header deadline and the per-line silence deadline,
        // because each CancelAfter call reschedules the same timer.
        using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            using var request = DownloadClient.Request(HttpMethod.Get, "https://cdn.site.example/api/hub/donations/live");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
            link.CancelAfter(TimeSpan.FromSeconds(30)); // no headers by then: a dead connection, and a new one
            using var response = await StreamHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, link.Token);
            // A refused connection returns the HTTP status itself (for example 403), and onOpen is
            // not called.
            if (!response.IsSuccessStatusCode) return (int)response.StatusCode;
            onOpen();
            await using var stream = await response.Content.ReadAsStreamAsync(link.Token);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string? kind = null;
            var data = new StringBuilder();
            while (true)
            {
                // Each line pushes the deadline 75 seconds forward, so a keep-alive comment every
                // 30 seconds keeps the stream open indefinitely.
                link.CancelAfter(DonationSilence);
                var line = await reader.ReadLineAsync(link.Token);
                if (line is null) return 200; // the site closed cleanly: the retry tries again
                if (line.Length == 0)
                {
                    // The blank line ends an event: the donation is dispatched; anything else is ignored.
                    if (kind == "donation" && data.Length > 0)
                    {
                        // The document is disposed right after onDonation returns, so the callback
                        // must copy anything it keeps from the element; a JsonException thrown by
                        // the callback is swallowed here too.
                        try { using var body = JsonDocument.Parse(data.ToString()); if (body.RootElement.ValueKind == JsonValueKind.Object) onDonation(body.RootElement); }
                        catch (JsonException) { }
                    }
                    // Event type and data are reset after every blank line, so a "data" line
                    // without a following "event: donation" is never dispatched.
                    kind = null; data.Clear();
                    continue;
                }
                // "event: donation" yields "donation"; lines starting with "id:", "retry:" or ":"
                // fall through unread but still reset the deadline.
                if (line.StartsWith("event:", StringComparison.Ordinal)) kind = line[6..].Trim();
                else if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    // Several data lines in one event are joined with newlines, so a JSON object
                    // split across lines is rebuilt before parsing.
                    if (data.Length > 0) data.Append('\n');
                    // TrimStart removes all leading whitespace after "data:", not just one space.
                    data.Append(line[5..].TrimStart());
                }
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or OperationCanceledException) && !ct.IsCancellationRequested) { return 0; }
    }

    /// <summary>Reports to the site that a donation has been shown.</summary>
    public async Task DonationShownAsync(string id)
    {
        var token = Token;
        if (token is null) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The status is discarded: a failed report is not retried or surfaced to the caller.
        var (_, reply) = await SendAsync(HttpMethod.Post, "donations/shown",
            new JsonObject { ["id"] = id }.ToJsonString(), token, timeout.Token, "https://cdn.site.example/api/hub/");
        reply?.Dispose();
    }

    /// <summary>Reports to the site that a donation's effects are done.</summary>
    public async Task DonationEffectsDoneAsync(string id)
    {
        var token = Token;
        if (token is null) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Same as the shown report, but to the "done" endpoint, with its own 20-second deadline.
        var (_, reply) = await SendAsync(HttpMethod.Post, "donations/done",
            new JsonObject { ["id"] = id }.ToJsonString(), token, timeout.Token, "https://cdn.site.example/api/hub/");
        reply?.Dispose();
    }

    /// <summary>
    /// Posts the current donation menu to the site: the answer carries the donation page's url
    /// (absent when the site names none or it is not an http(s) url) and whether the page was
    /// opened token-only.
    /// </summary>
    public async Task<(int Status, string? DonationPage, bool TokensOnly)> SendDonationMenuAsync(JsonObject menu, CancellationToken ct = default)
    {
        var token = Token;
        if (token is null) return (401, null, false);
        // The caller's token is combined with a 20-second cap.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        var (status, body) = await SendAsync(HttpMethod.Post, "donations/menu", menu.ToJsonString(), token, timeout.Token, "https://cdn.site.example/api/hub/");
        using (body)
        {
            // The page is read whatever the status; a relative value such as "/donate" or an
            // "ftp:" url yields null.
            string? page = body?.RootElement is { ValueKind: JsonValueKind.Object } answer && answer.TryGetProperty("page", out var url)
                && url.ValueKind == JsonValueKind.String && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http"
                ? uri.ToString() : null;
            // Only a literal JSON true counts; a string "true" or a missing field gives false.
            bool tokensOnly = body?.RootElement is { ValueKind: JsonValueKind.Object } flags && flags.TryGetProperty("tokensOnly", out var flag) && flag.ValueKind == JsonValueKind.True;
            // A non-200 status is returned as is, so the caller must check it alongside the page.
            return (status, page, tokensOnly);
        }
    }

    /// <summary>No request deadline: the response can idle for long stretches between donations.</summary>
    private static readonly HttpClient StreamHttp = CreateStreamClient();

    /// <summary>The longest the stream may say nothing before it is given up.</summary>
    private static readonly TimeSpan DonationSilence = TimeSpan.FromSeconds(75);

    private static HttpClient CreateStreamClient()
    {
        var client = DownloadClient.Create();
        // The created client's own Timeout would otherwise cut the endless response off; the
        // deadlines come from the linked token in the listener instead.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }
}

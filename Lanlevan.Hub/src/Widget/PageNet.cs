/*
 * Fetches from the web on a widget page's behalf (the page's LANLEVAN.fetch, the "net.fetch" call),
 * to the hosts its manifest declares and nowhere else. Redirects are followed by hand, at most a
 * few, and each new address must be declared too, so a declared host cannot send the fetch on to
 * one that is not. Cookies are never kept. The answer is what the page's script builds its small
 * Response from: status, ok, final url, headers, and the body as text when it reads as text, else
 * base64.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Widget;

/// <summary>The network as a widget page may use it: its declared hosts only.</summary>
public sealed class PageNet
{
    /// <summary>The most an answer may carry; a longer body is refused rather than cut.</summary>
    private const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>How many redirects one fetch follows.</summary>
    private const int MaxRedirects = 5;

    private static readonly HashSet<string> Methods = ["GET", "HEAD", "POST", "PUT", "PATCH", "DELETE"];

    private readonly AppLog _log;
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.All,
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    public PageNet(AppLog log) => _log = log;

    /// <summary>
    /// One fetch: <c>{url, method, headers, body | bodyBase64}</c> in, <c>{status, ok, url,
    /// headers, text | base64}</c> out. Throws with the reason the page sees: "not-allowed" for a
    /// host the widget did not declare, "too-big" past <see cref="MaxBytes"/>.
    /// </summary>
    public async Task<object?> FetchAsync(JsonElement args, List<string> hosts, CancellationToken ct)
    {
        var method = (Text(args, "method") ?? "GET").ToUpperInvariant();
        if (!Methods.Contains(method)) throw new ArgumentException($"A fetch is GET, HEAD, POST, PUT, PATCH or DELETE, not {method}.");
        var url = Allowed(Text(args, "url"), hosts);

        byte[]? body = Text(args, "bodyBase64") is { } encoded ? Convert.FromBase64String(encoded)
            : Text(args, "body") is { } text ? Encoding.UTF8.GetBytes(text) : null;

        for (var hops = 0; ; hops++)
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body is not null) request.Content = new ByteArrayContent(body);
            if (args.TryGetProperty("headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
            {
                foreach (var header in headers.EnumerateObject())
                {
                    if (header.Value.ValueKind != JsonValueKind.String) continue;
                    // A header of the body goes on the body; the rest on the request.
                    if (!request.Headers.TryAddWithoutValidation(header.Name, header.Value.GetString()))
                        request.Content?.Headers.TryAddWithoutValidation(header.Name, header.Value.GetString());
                }
            }

            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } next && hops < MaxRedirects)
            {
                url = Allowed(new Uri(url, next).AbsoluteUri, hosts);
                // As browsers do: a 303, or a 301/302 after a POST, goes on as a GET without the body.
                if (response.StatusCode == HttpStatusCode.SeeOther || method == "POST" && (int)response.StatusCode is 301 or 302)
                {
                    method = "GET";
                    body = null;
                }
                continue;
            }

            if (response.Content.Headers.ContentLength > MaxBytes) throw new InvalidOperationException("too-big");
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var bytes = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = await stream.ReadAsync(buffer, ct)) > 0;)
            {
                if (bytes.Length + read > MaxBytes) throw new InvalidOperationException("too-big");
                bytes.Write(buffer, 0, read);
            }

            var answerHeaders = response.Headers.Concat(response.Content.Headers)
                .GroupBy(h => h.Key.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)));
            var type = response.Content.Headers.ContentType;
            var status = (int)response.StatusCode;
            return IsText(type)
                ? new { status, ok = response.IsSuccessStatusCode, url = url.AbsoluteUri, headers = answerHeaders, text = Decode(bytes.ToArray(), type) }
                : new { status, ok = response.IsSuccessStatusCode, url = url.AbsoluteUri, headers = answerHeaders, base64 = Convert.ToBase64String(bytes.ToArray()) } as object;
        }
    }

    /// <summary>The address, when it is http(s) to a host the widget declared; else "not-allowed".</summary>
    private Uri Allowed(string? address, List<string> hosts)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("Fetch what? Pass { url } as a full http or https address.");
        if (!PackPermissions.HostAllowed(url.IdnHost, hosts))
        {
            _log.Info($"A widget asked for {url.Host}, which it does not list in \"hosts\"; not fetched.");
            throw new UnauthorizedAccessException("not-allowed: " + url.Host + " is not among the widget's hosts.");
        }
        return url;
    }

    /// <summary>Whether a body of this type reads as text.</summary>
    private static bool IsText(MediaTypeHeaderValue? type)
    {
        var media = type?.MediaType?.ToLowerInvariant() ?? "";
        return media.StartsWith("text/", StringComparison.Ordinal) || media is "application/json" or "application/xml"
            or "application/javascript" or "application/x-www-form-urlencoded"
            || media.EndsWith("+json", StringComparison.Ordinal) || media.EndsWith("+xml", StringComparison.Ordinal);
    }

    /// <summary>The body in its own charset, UTF-8 when it names none or one this cannot read.</summary>
    private static string Decode(byte[] bytes, MediaTypeHeaderValue? type)
    {
        try { return (type?.CharSet is { Length: > 0 } charset ? Encoding.GetEncoding(charset.Trim('"')) : Encoding.UTF8).GetString(bytes); }
        catch (ArgumentException) { return Encoding.UTF8.GetString(bytes); }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}

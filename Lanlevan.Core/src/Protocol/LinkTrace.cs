/*
 * Counts traffic and ping round trips for one connection and reports them as text for the network
 * log, along with helpers that describe an exception chain or a DNS and proxy lookup. The
 * connection code calls Sent and Received for each message and PingTime for each measured round
 * trip, and sets Connected once the link is up; Summary can be read at any time. All counters sit
 * behind one lock, so calls from the send and receive paths can overlap.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Protocol;

/// <summary>
/// Bytes and pings across one connection, for the diagnostic log.
///
/// Every other field in that log says what state the app believes it is in.
/// This one says what actually moved on the wire: if <see cref="Received"/> stops
/// being called while the socket stays open, the two stopped agreeing rather than
/// one of them having failed.
/// </summary>
internal sealed class LinkTrace
{
    /// <summary>
    /// Guards every mutable field below; Summary takes it too, so its report is a single consistent
    /// snapshot.
    /// </summary>
    private readonly Lock _gate = new();
    private long _bytesIn, _bytesOut;
    private int _messagesIn, _messagesOut;
    private int _pingsSent, _pingsAnswered;
    private DateTimeOffset? _lastIn, _lastOut;
    private int? _lastPingMs, _worstPingMs;

    /// <summary>
    /// Set when the trace is constructed, so it marks when tracing began, not when the link came
    /// up.
    /// </summary>
    public DateTimeOffset Opened { get; } = DateTimeOffset.UtcNow;
    private DateTimeOffset? _connected;
    public DateTimeOffset? Connected
    {
        get { using (_gate.EnterScope()) return _connected; }
        set { using (_gate.EnterScope()) _connected = value; }
    }

    public void Received(int bytes, bool isPing)
    {
        using (_gate.EnterScope())
        {
            _bytesIn += bytes;
            _messagesIn++;
            _lastIn = DateTimeOffset.UtcNow;
            if (isPing)
            {
                // An incoming ping message counts as the answer to one that was sent, which gives
                // the answered/sent ratio in Summary.
                _pingsAnswered++;
            }
        }
    }

    public void Sent(int bytes, bool isPing)
    {
        using (_gate.EnterScope())
        {
            _bytesOut += bytes;
            _messagesOut++;
            _lastOut = DateTimeOffset.UtcNow;
            if (isPing)
            {
                _pingsSent++;
            }
        }
    }

    public void PingTime(int ms)
    {
        using (_gate.EnterScope())
        {
            _lastPingMs = ms;
            // Worst starts from 0 when nothing has been recorded yet, so the first sample becomes
            // both the last and the worst.
            _worstPingMs = Math.Max(_worstPingMs ?? 0, ms);
        }
    }

    public string Summary()
    {
        var now = DateTimeOffset.UtcNow;
        using (_gate.EnterScope())
        {
            // If Connected was never set, the link reads as never connected even when bytes moved;
            // every age is measured from the same instant.
            string lived = Connected is { } c ? Span(now - c) : "never connected";
            string lastIn = _lastIn is { } i ? Span(now - i) + " ago" : "never";
            string lastOut = _lastOut is { } o ? Span(now - o) + " ago" : "never";
            // The worst ping is printed only alongside a last one; PingTime sets both together.
            string ping = _lastPingMs is { } p
                ? $"last {p} ms, worst {_worstPingMs} ms"
                : "none timed";
            return $"lived {lived}; " +
                   $"received {_messagesIn} msg / {Kb(_bytesIn)} (last {lastIn}), " +
                   $"sent {_messagesOut} msg / {Kb(_bytesOut)} (last {lastOut}); " +
                   $"pings {_pingsAnswered}/{_pingsSent} answered, {ping}";
        }
    }

    /// <summary>
    /// 1023 bytes prints as '1023 B' and 1536 as '1.5 KB'; there is no larger unit.
    /// </summary>
    private static string Kb(long bytes) => bytes >= 1024 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes} B";

    /// <summary>
    /// Under a minute shows tenths of a second, e.g. '42.3s'. From one minute up it shows whole
    /// minutes and seconds, so 90 s is '1m30s' and two hours five minutes is '125m00s'.
    /// </summary>
    public static string Span(TimeSpan span) =>
        span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m{span.Seconds:00}s" : $"{span.TotalSeconds:0.0}s";

    /// <summary>
    /// Every exception from the failure to the root cause, because the root is the
    /// only part with a status code and a socket error in it.
    /// </summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        // At most six links are listed, outermost first, joined as 'outer <- inner'.
        for (Exception? current = ex; current != null && parts.Count < 6; current = current.InnerException)
        {
            string? detail = current switch
            {
                WebSocketException w => $"WebSocket {w.WebSocketErrorCode}, native {w.NativeErrorCode}",
                SocketException s => $"Socket {s.SocketErrorCode} ({(int)s.SocketErrorCode})",
                HttpRequestException h => $"HTTP {h.HttpRequestError}{(h.StatusCode is { } code ? $" {(int)code}" : "")}",
                AuthenticationException => "TLS handshake",
                TimeoutException => "timeout",
                _ => null
            };
            // Known types get their codes in brackets; any other type still adds its type name and
            // message.
            parts.Add(detail != null ? $"{current.GetType().Name} [{detail}]: {current.Message}" : $"{current.GetType().Name}: {current.Message}");
        }
        return string.Join(" <- ", parts);
    }

    /// <summary>
    /// What the hostname resolves to from here, and which proxy an HttpClient would go
    /// through, rather than only that the probes failed.
    /// </summary>
    public static async Task<string> ResolveAsync(Uri uri, CancellationToken ct)
    {
        var text = new StringBuilder();
        var began = DateTimeOffset.UtcNow;
        try
        {
            // Cancellation is not caught and reaches the caller; any other lookup failure is
            // written into the text instead.
            var addresses = await Dns.GetHostAddressesAsync(uri.Host, ct);
            text.Append($"{uri.Host} -> {string.Join(", ", addresses.Select(a => a.ToString()))} " +
                     $"({(DateTimeOffset.UtcNow - began).TotalMilliseconds:0} ms)");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            text.Append($"{uri.Host} did not resolve: {Describe(ex)}");
        }

        try
        {
            // Only asking, never sending.
            var test = new Uri("https://" + uri.Host + "/");
            var proxy = System.Net.Http.HttpClient.DefaultProxy.GetProxy(test);
            // Both null and the destination itself count as a direct connection.
            text.Append(proxy == null || proxy == test ? "; no proxy" : $"; proxy {proxy}");
        }
        catch (Exception)
        {
        }

        return text.ToString();
    }
}

/*
 * Maps a failed connection or a hub refusal code to a localized message key and returns the text
 * for that key. Describe walks the exception and its inner exceptions and uses the first one that
 * Classify recognises; Refusal maps the server's refusal codes directly.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Protocol;

/// <summary>
/// Turns a failed connection — or the server's refusal to let it in — into words the
/// streamer can act on.
/// </summary>
public static class ConnectionProblem
{
    /// <summary>What to tell the user when the connection attempt itself failed.</summary>
    public static string Describe(Exception error)
    {
        // The walk starts with the outermost exception, so a TimeoutException wrapping a
        // SocketException reports as slow. Types that Classify does not list, such as
        // HttpRequestException, give null and the walk moves on inward; only a chain with no
        // recognised link reaches the generic text.
        for (Exception? ex = error; ex != null; ex = ex.InnerException)
        {
            string? text = Classify(ex);
            if (text != null)
            {
                return Strings.Get(text);
            }
        }
        return Strings.Get("splash.problem.generic");
    }

    /// <summary>
    /// A SocketException always yields a key, generic for codes not listed, which ends the walk
    /// there. A WebSocketException yields one only for a premature close; other codes let the walk
    /// continue.
    /// </summary>
    private static string? Classify(Exception ex) => ex switch
    {
        SocketException s => s.SocketErrorCode switch
        {
            SocketError.NetworkDown or SocketError.NetworkUnreachable
                or SocketError.HostUnreachable or SocketError.HostNotFound
                or SocketError.TryAgain or SocketError.NoData
                => "splash.problem.offline",
            SocketError.ConnectionRefused => "splash.problem.serverDown",
            SocketError.TimedOut => "splash.problem.slow",
            SocketError.ConnectionAborted or SocketError.ConnectionReset
                or SocketError.Shutdown
                => "splash.problem.lost",
            _ => "splash.problem.generic",
        },
        AuthenticationException => "splash.problem.secure",
        WebSocketException w when w.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely
            => "splash.problem.lost",
        TimeoutException => "splash.problem.slow",
        _ => null,
    };

    /// <summary>
    /// What to tell the user when the hub saw them and said no.
    ///
    /// Split out because the cause dictates the fix, and a generic 'could not connect'
    /// sends a streamer hunting for a problem that does not exist.
    /// </summary>
    public static string Refusal(string refusal) =>
        Strings.Get(refusal switch
        {
            "unknown_code" => "splash.refused.badCode",
            "hub_offline" => "splash.refused.hubOffline",
            "rate_limited" => "splash.refused.slowDown",
            _ => "splash.refused.generic",
        });
}

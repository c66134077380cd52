/*
 * Relay addresses typed by hand (RelayEndpoint) and the words shown when a connection fails or
 * the hub refuses it (ConnectionProblem).
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Tests;

/// <summary>
/// The expected texts are built with Strings.Get from the same keys, so the tests follow the
/// current wording.
/// </summary>
public class ConnectionTests
{
    /// <summary>
    /// These rows show Normalise trimming spaces, mapping http to ws and https to wss, and
    /// replacing any path or query with /ws. It drops a port only when it is the default for the
    /// final scheme: 80 for ws, 443 for wss. So ws with 443 keeps ":443". Empty input stays empty.
    /// </summary>
    [Theory]
    [InlineData("relay.example.net:8080", "ws://relay.example.net:8080/ws")]
    [InlineData("  relay.example.net  ", "ws://relay.example.net/ws")]
    [InlineData("https://relay.example.net", "wss://relay.example.net/ws")]
    [InlineData("http://relay.example.net:80/other/path?x=1", "ws://relay.example.net/ws")]
    [InlineData("wss://relay.example.net:443/ws", "wss://relay.example.net/ws")]
    [InlineData("ws://relay.example.net:443", "ws://relay.example.net:443/ws")]
    [InlineData("", "")]
    public void Normalise_writes_one_ws_url_ending_in_the_relay_path(string typed, string expected) =>
        Assert.Equal(expected, RelayEndpoint.Normalise(typed));

    [Theory]
    [InlineData("relay.example.net", null)]
    [InlineData("ws://localhost:8080", null)]
    [InlineData("", "\"\" is not a valid address.")]
    [InlineData("ws://bad host", "\"ws://bad host\" is not a valid address.")]
    [InlineData("ftp://relay.example.net", "\"ftp://relay.example.net\" must start with ws:// or wss://.")]
    [InlineData("wss://LocalHost:9000", "A relay on this machine speaks plain WebSocket - use ws:// rather than wss://.")]
    [InlineData("https://127.0.0.1", "A relay on this machine speaks plain WebSocket - use ws:// rather than wss://.")]
    public void Diagnose_refuses_what_cannot_be_a_relay_address(string typed, string? expected) =>
        Assert.Equal(expected, RelayEndpoint.Diagnose(typed));

    /// <summary>
    /// Each exception is paired with the string key its description should come from. A socket
    /// error with no key of its own, such as AccessDenied, falls to "generic".
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new SocketException((int)SocketError.HostNotFound), "splash.problem.offline" },
        { new SocketException((int)SocketError.ConnectionRefused), "splash.problem.serverDown" },
        { new SocketException((int)SocketError.TimedOut), "splash.problem.slow" },
        { new SocketException((int)SocketError.ConnectionReset), "splash.problem.lost" },
        { new SocketException((int)SocketError.AccessDenied), "splash.problem.generic" },
        { new AuthenticationException(), "splash.problem.secure" },
        { new WebSocketException(WebSocketError.ConnectionClosedPrematurely), "splash.problem.lost" },
        // The outermost recognised link wins; unrecognised ones are walked through.
        { new TimeoutException("slow", new SocketException((int)SocketError.ConnectionRefused)), "splash.problem.slow" },
        { new HttpRequestException("x", new IOException("y", new SocketException((int)SocketError.ConnectionReset))), "splash.problem.lost" },
        { new WebSocketException(WebSocketError.Faulted, new AuthenticationException()), "splash.problem.secure" },
        { new InvalidOperationException("x", new Exception("y")), "splash.problem.generic" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Describe_names_the_first_recognised_cause_in_the_chain(Exception error, string key) =>
        Assert.Equal(Strings.Get(key), ConnectionProblem.Describe(error));

    /// <summary>
    /// Each known server code maps to its own key. Any other code, including an empty one, gets the
    /// generic refusal text.
    /// </summary>
    [Theory]
    [InlineData("unknown_code", "splash.refused.badCode")]
    [InlineData("hub_offline", "splash.refused.hubOffline")]
    [InlineData("rate_limited", "splash.refused.slowDown")]
    [InlineData("banned", "splash.refused.generic")]
    [InlineData("", "splash.refused.generic")]
    public void Refusal_maps_the_server_code_to_its_text(string code, string key) =>
        Assert.Equal(Strings.Get(key), ConnectionProblem.Refusal(code));
}

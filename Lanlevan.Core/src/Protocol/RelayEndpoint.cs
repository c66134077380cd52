/*
 * Two string functions for relay addresses. Normalise rewrites a hand-typed address into one ws or
 * wss URL ending in /ws. Diagnose runs Normalise and then returns a reason to refuse the address,
 * or null. RelayConnection normalises each endpoint again before dialling.
 */
namespace Lanlevan.Core.Protocol;

/// <summary>
/// What to write, and what to refuse, when typing the address of a relay.
///
/// Catching a wrong address in the field form, where the mistake is made, spares the
/// client a reconnect loop against something that does not speak the relay protocol.
/// </summary>
public static class RelayEndpoint
{
    /// <summary>The path the relay answers on. Not configurable: it is part of the protocol.</summary>
    public const string Path = "/ws";

    /// <summary>
    /// Fills in what is missing from an address written by hand. A bare <c>host:port</c>
    /// becomes a <c>ws://</c> URL, <c>http</c> and <c>https</c> become <c>ws</c> and
    /// <c>wss</c>, and the path becomes <see cref="Path"/>. An address that does not parse
    /// is returned as typed, for <see cref="Diagnose"/> to explain.
    /// </summary>
    public static string Normalise(string endpoint)
    {
        // Null becomes empty, and empty is returned as it is.
        var value = (endpoint ?? "").Trim();
        if (value.Length == 0) return value;

        if (!value.Contains("://", StringComparison.Ordinal))
            value = "ws://" + value;

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return value;

        // Write one scheme rather than storing whatever the field was given and
        // translating on every dial.
        var scheme = uri.Scheme.ToLowerInvariant() switch
        {
            "http" => "ws",
            "https" => "wss",
            var other => other,
        };

        // Only a port that is not the scheme's default is written out.
        var port = uri.IsDefaultPort ? "" : $":{uri.Port}";

        return $"{scheme}://{uri.Host}{port}{Path}";
    }

    /// <summary>
    /// Why this address cannot be one, or <c>null</c> when it can. The message is meant to
    /// be shown as typed and to give a way out.
    ///
    /// After normalising, an address that does not parse, one with a scheme other than
    /// <c>ws</c> or <c>wss</c>, and a <c>wss</c> address on this machine are refused.
    /// </summary>
    public static string? Diagnose(string endpoint)
    {
        // Empty input normalises to empty, fails to parse and gets the "not a valid address"
        // message.
        if (!Uri.TryCreate(Normalise(endpoint), UriKind.Absolute, out var uri))
            return $"\"{endpoint}\" is not a valid address.";

        // Only schemes still other than ws or wss after Normalise reach this message, such as ftp.
        if (uri.Scheme is not ("ws" or "wss"))
            return $"\"{endpoint}\" must start with ws:// or wss://.";

        // IsLoopback covers loopback IP addresses; the name localhost is also matched here in any
        // letter case.
        var loopback = uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (uri.Scheme == "wss" && loopback)
            return "A relay on this machine speaks plain WebSocket - use ws:// rather than wss://.";

        return null;
    }
}

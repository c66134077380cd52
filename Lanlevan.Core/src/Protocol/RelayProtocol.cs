/*
 * Converts relay messages to and from JSON text, always through the generated RelayJson type
 * information.
 */
using System.Text.Json;

namespace Lanlevan.Core.Protocol;

/// <summary>
/// The wire protocol of the relay. Reading or writing the protocol goes through this, never
/// <c>JsonSerializer</c> directly, so that the source-generated <c>RelayJson</c> context is
/// always the one used.
/// </summary>
public static class RelayProtocol
{
    /// <summary>The protocol version this build speaks.</summary>
    public const int Version = 1;

    public static string Serialize(RelayMessage message)
        => JsonSerializer.Serialize(message, RelayJson.Default.RelayMessage);

    /// <summary>
    /// Malformed JSON gives null instead of an exception, and PumpAsync skips frames that come back
    /// null.
    /// </summary>
    public static RelayMessage? Deserialize(string json)
    {
        try { return JsonSerializer.Deserialize(json, RelayJson.Default.RelayMessage); }
        catch (JsonException) { return null; }
    }
}

/*
 * One timed look at a relay server for the support report: GET {HttpBase}/health, how long it took
 * and how many clients the server says it holds. A failure gives null and leaves its reason in
 * LastError, shortened for the report by TrimExceptionMessage.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Lanlevan.Core.Protocol;

/// <summary>A relay's answer to a ping: the round trip and the clients it holds.</summary>
public sealed record RelayPing(long RoundTripMs, int Clients);

public static class PingRelayServer
{
    /// <summary>Why the last ping failed; null until one has.</summary>
    public static string? LastError { get; private set; }

    /// <summary>Times the server's health route; null when it does not answer with success.</summary>
    public static async Task<RelayPing?> PingServerAsync(this HttpClient http, RelayServerInfo server, CancellationToken ct)
    {
        try
        {
            var timer = Stopwatch.StartNew();
            using var response = await http.GetAsync(server.HttpBase + "/health", ct);
            var ms = timer.ElapsedMilliseconds;
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"HTTP {(int)response.StatusCode}";
                return null;
            }
            // The body may name the clients the server holds; a body without them counts none.
            var body = await response.Content.ReadAsStringAsync(ct);
            var clients = 0;
            try
            {
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("clients", out var c) && c.TryGetInt32(out var n)) clients = n;
            }
            catch (JsonException) { }
            return new RelayPing(ms, clients);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            LastError = e.Message;
            return null;
        }
    }
}

public static class TrimExceptionMessage
{
    /// <summary>The first line of a message, cut to 120 characters.</summary>
    public static string From(string message)
    {
        var line = message.Split('\n')[0].Trim();
        return line.Length <= 120 ? line : line[..117] + "...";
    }
}

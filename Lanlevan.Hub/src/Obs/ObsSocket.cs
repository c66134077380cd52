/*
 * A connection to OBS's WebSocket server (obs-websocket protocol v5). ConnectAsync opens the
 * socket on this machine, reads Hello, answers with Identify (carrying the SHA-256 answer to the
 * server's challenge when it asks for a password) and waits for Identified. CallAsync sends one
 * Request with its own requestId and reads until the RequestResponse with that id arrives; events
 * are not subscribed to, and any other message met on the way is passed over. Calls take turns on
 * the one socket. A refusal by OBS becomes an ObsException with the reason.
 */
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Lanlevan.Hub.Obs;

/// <summary>One open, identified connection to OBS.</summary>
public sealed class ObsSocket : IAsyncDisposable
{
    /// <summary>The obs-websocket RPC version spoken here.</summary>
    private const int RpcVersion = 1;
    /// <summary>The close code obs-websocket uses for a wrong or missing password.</summary>
    private const int AuthenticationFailed = 4009;

    private readonly ClientWebSocket _socket;
    private readonly SemaphoreSlim _turn = new(1, 1);
    private int _nextId;

    private ObsSocket(ClientWebSocket socket) => _socket = socket;

    /// <summary>Connects to OBS on <paramref name="port"/> of this machine and identifies.</summary>
    /// <param name="password">OBS's server password, or null when it asks for none.</param>
    /// <param name="ct">Bounds the connection and the handshake.</param>
    public static async Task<ObsSocket> ConnectAsync(int port, string? password, CancellationToken ct = default)
    {
        var socket = new ClientWebSocket();
        var obs = new ObsSocket(socket);
        try
        {
            try
            {
                await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), ct);
            }
            catch (WebSocketException e)
            {
                throw new ObsException($"OBS is not answering on port {port}.", ObsException.Reason.Unreachable, e);
            }

            // Op 0, Hello: the challenge and salt are there only when OBS wants a password.
            var hello = await obs.ReceiveAsync(ct);
            if (hello["op"]?.GetValue<int>() != 0)
                throw new ObsException("OBS did not greet as obs-websocket 5 does.", ObsException.Reason.Failed);
            var identify = new JsonObject { ["rpcVersion"] = RpcVersion, ["eventSubscriptions"] = 0 };
            if (hello["d"]?["authentication"] is JsonObject auth)
            {
                if (string.IsNullOrEmpty(password))
                    throw new ObsException("OBS asks for a password and none is stored.", ObsException.Reason.Auth);
                identify["authentication"] = Answer(password,
                    auth["salt"]?.GetValue<string>() ?? "", auth["challenge"]?.GetValue<string>() ?? "");
            }
            await obs.SendAsync(new JsonObject { ["op"] = 1, ["d"] = identify }, ct);

            // Op 2, Identified; a wrong password closes the socket instead.
            var identified = await obs.ReceiveAsync(ct);
            if (identified["op"]?.GetValue<int>() != 2)
                throw new ObsException("OBS did not accept the connection.", ObsException.Reason.Failed);
            return obs;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The authentication string: base64(SHA-256(base64(SHA-256(password + salt)) + challenge)).
    /// </summary>
    internal static string Answer(string password, string salt, string challenge)
    {
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    /// <summary>Sends one request and returns its <c>responseData</c> (empty when the reply has none).</summary>
    /// <exception cref="ObsException">OBS answered with a failure, or the connection is gone.</exception>
    public async Task<JsonObject> CallAsync(string requestType, JsonObject? requestData = null)
    {
        await _turn.WaitAsync();
        try
        {
            var id = Interlocked.Increment(ref _nextId).ToString();
            var d = new JsonObject { ["requestType"] = requestType, ["requestId"] = id };
            if (requestData is not null) d["requestData"] = requestData;
            await SendAsync(new JsonObject { ["op"] = 6, ["d"] = d }, default);

            while (true)
            {
                var message = await ReceiveAsync(default);
                // Op 7, RequestResponse, for this request; anything else is passed over.
                if (message["op"]?.GetValue<int>() != 7 || message["d"]?["requestId"]?.GetValue<string>() != id) continue;
                var reply = message["d"]!;
                if (reply["requestStatus"]?["result"]?.GetValue<bool>() != true)
                {
                    var code = reply["requestStatus"]?["code"]?.GetValue<int>();
                    var comment = reply["requestStatus"]?["comment"]?.GetValue<string>();
                    throw new ObsException($"OBS refused {requestType} ({code}{(comment is null ? "" : ": " + comment)}).",
                        ObsException.Reason.Failed);
                }
                return reply["responseData"] as JsonObject ?? new JsonObject();
            }
        }
        finally
        {
            _turn.Release();
        }
    }

    private async Task SendAsync(JsonObject message, CancellationToken ct)
    {
        try
        {
            await _socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ct);
        }
        catch (WebSocketException e)
        {
            throw new ObsException("The connection to OBS dropped.", ObsException.Reason.Unreachable, e);
        }
    }

    /// <summary>Reads one whole message; a closed socket becomes the matching <see cref="ObsException"/>.</summary>
    private async Task<JsonObject> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var got = await _socket.ReceiveAsync(buffer, ct);
                if (got.MessageType == WebSocketMessageType.Close)
                {
                    if ((int?)got.CloseStatus == AuthenticationFailed)
                        throw new ObsException("OBS refused the password.", ObsException.Reason.Auth);
                    throw new ObsException("OBS closed the connection" +
                        (string.IsNullOrEmpty(got.CloseStatusDescription) ? "." : ": " + got.CloseStatusDescription),
                        ObsException.Reason.Unreachable);
                }
                message.Write(buffer, 0, got.Count);
                if (got.EndOfMessage) break;
            }
        }
        catch (WebSocketException e)
        {
            throw new ObsException("The connection to OBS dropped.", ObsException.Reason.Unreachable, e);
        }
        return JsonNode.Parse(message.ToArray()) as JsonObject
               ?? throw new ObsException("OBS sent something that is not a message.", ObsException.Reason.Failed);
    }

    /// <summary>Closes the connection politely, for a second at most, and lets it go.</summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, wait.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        _socket.Dispose();
        _turn.Dispose();
    }
}

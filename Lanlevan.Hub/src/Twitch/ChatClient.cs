/*
 * Twitch chat over IRC on a WebSocket, read-only: messages are sent through Helix. Start runs one
 * loop that connects, asks for tags and commands, logs in with the broadcaster's token when one is
 * given (anonymously as a justinfan user otherwise) and joins the channel. Each PRIVMSG becomes a
 * ChatMessage carrying its tags; CLEARMSG and CLEARCHAT are raised as ModerationReceived with
 * theirs. PING is answered, RECONNECT or a drop starts a new connection after a growing pause.
 * StateChanged says when the channel is joined and when the link drops.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Twitch;

public sealed class ChatClient : TwitchLink
{
    private const string DefaultUrl = "wss://irc-ws.chat.twitch.tv:443";
    private static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(1);

    private readonly AppLog _log;
    private readonly Func<string?> _channel;
    private readonly Func<CancellationToken, Task<(string Login, string Token)?>>? _credentials;
    private readonly string _url;

    /// <param name="channel">The channel's login, read at each connection.</param>
    /// <param name="credentials">The login and access token to read chat with; null or a null answer reads anonymously.</param>
    /// <param name="url">Twitch's IRC WebSocket address by default.</param>
    public ChatClient(AppLog log, Func<string?> channel,
        Func<CancellationToken, Task<(string Login, string Token)?>>? credentials = null, string url = DefaultUrl)
    {
        _log = log;
        _channel = channel;
        _credentials = credentials;
        _url = url;
    }

    /// <summary>Whether the channel's chat is joined.</summary>
    public bool IsConnected { get; private set; }

    /// <summary>Raised for every chat message.</summary>
    public event Action<ChatMessage>? MessageReceived;

    /// <summary>Raised with CLEARMSG (one message removed) or CLEARCHAT (a user, or all chat, cleared) and its tags.</summary>
    public event Action<string, IReadOnlyDictionary<string, string>>? ModerationReceived;

    /// <summary>Raised when the channel is joined (true) or the link drops (false).</summary>
    public event Action<bool>? StateChanged;

    protected override async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // True when the server asked for the move, which is taken at once.
                if (await SessionAsync(ct)) { SetConnected(false); continue; }
                delay = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.Warn($"Twitch chat link dropped: {ex.Message}");
            }
            SetConnected(false);
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, LongestWait.Ticks));
        }
    }

    /// <summary>One connection. True when Twitch asked to reconnect, false when the link closed.</summary>
    private async Task<bool> SessionAsync(CancellationToken ct)
    {
        var channel = (_channel() ?? "").Trim().TrimStart('#').ToLowerInvariant();
        if (channel.Length == 0) throw new InvalidOperationException("no channel to join");
        var login = _credentials is null ? null : await _credentials(ct);
        var nick = login?.Login.ToLowerInvariant() ?? "justinfan" + Random.Shared.Next(10_000, 99_999);

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(_url), ct);
        try
        {
            await SendAsync(socket, "CAP REQ :twitch.tv/tags twitch.tv/commands", ct);
            if (login is { } l) await SendAsync(socket, "PASS oauth:" + l.Token, ct);
            await SendAsync(socket, "NICK " + nick, ct);
            await SendAsync(socket, "JOIN #" + channel, ct);

            var buffer = new byte[16 * 1024];
            // Bytes are gathered to the end of the message, so a letter split between reads survives.
            using var pending = new MemoryStream();
            while (true)
            {
                var read = await socket.ReceiveAsync(buffer, ct);
                if (read.MessageType == WebSocketMessageType.Close) return false;
                pending.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage) continue;
                var lines = Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length)
                    .Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                pending.SetLength(0);
                foreach (var line in lines)
                {
                    var (tags, prefix, command, parameters) = Parse(line);
                    switch (command)
                    {
                        case "PING":
                            await SendAsync(socket, "PONG :" + (parameters.LastOrDefault() ?? "tmi.twitch.tv"), ct);
                            break;
                        case "JOIN" when Nick(prefix) == nick:
                            SetConnected(true);
                            break;
                        case "PRIVMSG" when parameters.Count >= 2:
                            Raise(tags, prefix, parameters[1]);
                            break;
                        case "CLEARMSG" or "CLEARCHAT":
                            try { ModerationReceived?.Invoke(command, tags); }
                            catch (Exception ex) { _log.Error("Handling a chat removal failed", ex); }
                            break;
                        case "NOTICE" when parameters.LastOrDefault() is { } notice && notice.Contains("authentication failed"):
                            throw new InvalidOperationException("Twitch chat refused the sign-in");
                        case "RECONNECT":
                            return true;
                    }
                }
            }
        }
        finally
        {
            if (socket.State == WebSocketState.Open)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }
    }

    /// <summary>A PRIVMSG as a ChatMessage; "/me" lines (CTCP ACTION) come without their wrapper, flagged as actions.</summary>
    private void Raise(IReadOnlyDictionary<string, string> tags, string prefix, string text)
    {
        var action = text.StartsWith("\u0001ACTION ", StringComparison.Ordinal);
        if (action) text = text["\u0001ACTION ".Length..].TrimEnd('\u0001');
        var login = Nick(prefix);
        var message = new ChatMessage(
            tags.GetValueOrDefault("user-id") ?? "",
            tags.GetValueOrDefault("display-name") is { Length: > 0 } name ? name : login,
            text, tags, login, action);
        try { MessageReceived?.Invoke(message); }
        catch (Exception ex) { _log.Error("Handling a chat message failed", ex); }
    }

    /// <summary>
    /// Splits one IRC line into its tags (unescaped), the prefix, the command and the parameters,
    /// the trailing one included as the last.
    /// </summary>
    private static (Dictionary<string, string> Tags, string Prefix, string Command, List<string> Parameters) Parse(string line)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);
        var rest = line;
        if (rest.StartsWith('@'))
        {
            var end = rest.IndexOf(' ');
            if (end < 0) end = rest.Length;
            foreach (var pair in rest[1..end].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals < 0) tags[pair] = "";
                else tags[pair[..equals]] = Unescape(pair[(equals + 1)..]);
            }
            rest = end < rest.Length ? rest[(end + 1)..] : "";
        }
        var prefix = "";
        if (rest.StartsWith(':'))
        {
            var end = rest.IndexOf(' ');
            prefix = end < 0 ? rest[1..] : rest[1..end];
            rest = end < 0 ? "" : rest[(end + 1)..];
        }
        var parameters = new List<string>();
        var trailing = rest.IndexOf(" :", StringComparison.Ordinal);
        var head = trailing < 0 ? rest : rest[..trailing];
        var words = head.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = words.FirstOrDefault() ?? "";
        parameters.AddRange(words.Skip(1));
        if (trailing >= 0) parameters.Add(rest[(trailing + 2)..]);
        return (tags, prefix, command, parameters);
    }

    /// <summary>IRCv3 tag value escapes: \: ; \s space, \\ backslash, \r and \n.</summary>
    private static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var text = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\') { text.Append(value[i]); continue; }
            if (++i >= value.Length) break;
            text.Append(value[i] switch { ':' => ';', 's' => ' ', 'r' => '\r', 'n' => '\n', var other => other });
        }
        return text.ToString();
    }

    /// <summary>The nick of a "nick!user@host" prefix.</summary>
    private static string Nick(string prefix)
    {
        var bang = prefix.IndexOf('!');
        return bang < 0 ? prefix : prefix[..bang];
    }

    private static Task SendAsync(ClientWebSocket socket, string line, CancellationToken ct) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, ct);

    protected override void SetConnected(bool connected)
    {
        if (IsConnected == connected) return;
        IsConnected = connected;
        StateChanged?.Invoke(connected);
    }
}

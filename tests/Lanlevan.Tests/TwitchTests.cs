/*
 * The Twitch stack against a loopback server on 127.0.0.1: Helix's answer to a reward save
 * mapped to a reward or Twitch's error code, an EventSub session from welcome to a dispatched
 * redemption, IRC lines read into ChatMessage and removals, and a stored sign-in restored
 * through a refresh or forgotten when Twitch refuses it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Tests;

public class TwitchTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    [Theory]
    [InlineData(null, 400, """{"error":"Bad Request","status":400,"message":"CREATE_CUSTOM_REWARD_DUPLICATE_REWARD"}""", "CREATE_CUSTOM_REWARD_DUPLICATE_REWARD")]
    [InlineData("r1", 403, """{"error":"Forbidden","status":403,"message":"The reward was made by another app"}""", "Forbidden")]
    [InlineData("r1", 200, """{"data":[{"id":"r1","title":"Boom","cost":500,"is_enabled":true,"global_cooldown_setting":{"is_enabled":true,"global_cooldown_seconds":90}}]}""", null)]
    public async Task A_reward_save_gives_the_reward_or_Twitchs_error_code(string? rewardId, int status, string answer, string? error)
    {
        using var server = new Loopback(async context =>
        {
            await Reply(context, status, answer);
        });
        var helix = new HelixClient(new AppLog(), SignedIn(server), server.Url + "helix/");

        var (reward, said) = await helix.SaveCustomRewardAsync("42", rewardId, new { title = "Boom", cost = 500 }, CancellationToken.None);

        var request = server.Requests.Single();
        Assert.Equal(rewardId is null ? "POST" : "PATCH", request.Method);
        Assert.Equal("Bearer tok", request.Authorization);
        Assert.Equal("cid", request.ClientId);
        Assert.Contains("broadcaster_id=42", request.Path);
        Assert.Equal(error, said);
        if (error is null)
        {
            Assert.Equal(("r1", 500, 90), (reward!.Id, reward.Cost, reward.CooldownSeconds));
        }
        else Assert.Null(reward);
    }

    [Fact]
    public async Task The_chat_list_is_read_over_its_pages_with_each_accounts_age_and_profile()
    {
        using var server = new Loopback(async context =>
        {
            var path = context.Request.Url!.PathAndQuery;
            await Reply(context, 200, path.Contains("chat/chatters") && !path.Contains("after=")
                ? """{"data":[{"user_id":"1"}],"pagination":{"cursor":"c2"}}"""
                : path.Contains("chat/chatters") ? """{"data":[{"user_id":"2"}],"pagination":{}}"""
                : """{"data":[{"id":"1","login":"fresh","created_at":"2026-12-15T00:00:00Z","description":"","profile_image_url":"https://x/user-default-pictures-uv/a.png"},{"id":"2","login":"old","created_at":"2016-01-01T00:00:00Z","description":"hi","profile_image_url":"https://x/me.png"}]}""");
        });
        var helix = new HelixClient(new AppLog(), SignedIn(server), server.Url + "helix/");

        var chatters = await helix.GetChattersAsync("42", CancellationToken.None);

        Assert.Equal([("fresh", true), ("old", false)], chatters!.Select(c => (c.Login, c.Empty)));
        Assert.Contains(server.Requests, r => r.Path.Contains("users?id=1&id=2"));
        Assert.Equal(2016, chatters[1].Created.Year);
    }

    [Fact]
    public async Task EventSub_hands_the_session_on_and_dispatches_a_redemption()
    {
        var ready = new TaskCompletionSource<string>();
        using var server = new Loopback(sockets: async socket =>
        {
            await Send(socket, """{"metadata":{"message_type":"session_welcome"},"payload":{"session":{"id":"S1","keepalive_timeout_seconds":10}}}""");
            await ready.Task.WaitAsync(Patience);
            await Send(socket, """
                {"metadata":{"message_type":"notification","subscription_type":"channel.channel_points_custom_reward_redemption.add"},
                 "payload":{"event":{"id":"x1","broadcaster_user_id":"42","user_login":"viewer","user_name":"Viewer",
                 "user_input":"2","reward":{"id":"r1","title":"Boom","cost":500}}}}
                """);
            // Held open until the client leaves.
            try { await socket.ReceiveAsync(new byte[256], CancellationToken.None); }
            catch (WebSocketException) { }
        });
        await using var events = new EventSubClient(new AppLog(), server.Url.Replace("http", "ws") + "ws");
        var notified = new TaskCompletionSource<(string, string?)>();
        var redeemed = new TaskCompletionSource<RedemptionEvent>();
        events.SessionReady += (id, _) => { ready.TrySetResult(id); return Task.CompletedTask; };
        events.NotificationReceived += (type, e) => notified.TrySetResult((type, e.GetProperty("user_input").GetString()));
        events.RedemptionReceived += r => redeemed.TrySetResult(r);

        events.Start();

        Assert.Equal("S1", await ready.Task.WaitAsync(Patience));
        Assert.True(events.IsConnected);
        Assert.Equal(("channel.channel_points_custom_reward_redemption.add", "2"), await notified.Task.WaitAsync(Patience));
        var redemption = await redeemed.Task.WaitAsync(Patience);
        Assert.Equal(("x1", "42", "viewer", "2", "r1", 500),
            (redemption.Id, redemption.BroadcasterUserId, redemption.UserLogin, redemption.UserInput, redemption.Reward.Id, redemption.Reward.Cost));
        await events.StopAsync();
        Assert.False(events.IsConnected);
    }

    [Fact]
    public async Task Chat_lines_become_messages_and_removals()
    {
        var heard = Channel.CreateUnbounded<string>();
        using var server = new Loopback(sockets: async socket =>
        {
            var buffer = new byte[4096];
            string nick = "";
            while (true)
            {
                var read = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (read.MessageType == WebSocketMessageType.Close) return;
                foreach (var line in Encoding.UTF8.GetString(buffer, 0, read.Count).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    await heard.Writer.WriteAsync(line);
                    if (line.StartsWith("NICK ")) nick = line[5..];
                    if (line != "JOIN #chan") continue;
                    await Send(socket, $":{nick}!{nick}@{nick}.tmi.twitch.tv JOIN #chan\r\n" +
                        "@badges=broadcaster/1;display-name=Big\\sStreamer;id=abc;room-id=42;user-id=42 :streamer!streamer@streamer.tmi.twitch.tv PRIVMSG #chan :\u0001ACTION waves\u0001\r\n" +
                        "@room-id=42;target-msg-id=abc :tmi.twitch.tv CLEARMSG #chan :waves\r\n" +
                        "PING :tmi.twitch.tv\r\n");
                }
            }
        });
        await using var chat = new ChatClient(new AppLog(), () => "#Chan", url: server.Url.Replace("http", "ws") + "irc");
        var message = new TaskCompletionSource<ChatMessage>();
        var removal = new TaskCompletionSource<(string, string?)>();
        chat.MessageReceived += m => message.TrySetResult(m);
        chat.ModerationReceived += (command, tags) => removal.TrySetResult((command, tags.GetValueOrDefault("target-msg-id")));

        chat.Start();

        var m = await message.Task.WaitAsync(Patience);
        Assert.Equal(("42", "Big Streamer", "waves", "streamer", true, "abc"),
            (m.UserId, m.UserName, m.Text, m.Login, m.Action, m.Tags!["id"]));
        Assert.Equal(("CLEARMSG", "abc"), await removal.Task.WaitAsync(Patience));
        var lines = new List<string>();
        while (!lines.Contains("PONG :tmi.twitch.tv"))
            lines.Add(await heard.Reader.ReadAsync().AsTask().WaitAsync(Patience));
        Assert.StartsWith("NICK justinfan", lines.Single(l => l.StartsWith("NICK")));
        Assert.True(chat.IsConnected);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_stored_sign_in_is_restored_through_a_refresh_or_forgotten(bool refreshes)
    {
        using var server = new Loopback(async context =>
        {
            var path = context.Request.Url!.AbsolutePath;
            var bearer = context.Request.Headers["Authorization"];
            if (path.EndsWith("/validate"))
                await Reply(context, bearer == "OAuth fresh" ? 200 : 401,
                    """{"client_id":"cid","login":"streamer","user_id":"42","scopes":["clips:edit","user:write:chat"],"expires_in":14000}""");
            else if (path.EndsWith("/token"))
                await Reply(context, refreshes ? 200 : 400, refreshes
                    ? """{"access_token":"fresh","refresh_token":"ref2","expires_in":14000,"scope":["clips:edit"],"token_type":"bearer"}"""
                    : """{"status":400,"message":"Invalid refresh token"}""");
            else await Reply(context, 404, "{}");
        });
        var folder = Stored(expires: DateTimeOffset.UtcNow.AddHours(1));
        var auth = new TwitchAuthService(new AppLog(), () => "cid", folder, server.Url + "oauth2/");

        Assert.Equal(refreshes, await auth.TryRestoreSessionAsync(CancellationToken.None));

        var file = Path.Combine(folder, "twitch.json");
        if (refreshes)
        {
            Assert.Equal(("streamer", "42", "fresh"), (auth.Tokens.Login, auth.Tokens.UserId, auth.Tokens.AccessToken));
            Assert.True(auth.Checked);
            Assert.Contains("user:write:chat", auth.GrantedScopes);
            Assert.Contains("\"ref2\"", File.ReadAllText(file));
        }
        else
        {
            Assert.False(auth.Tokens.HasTokens);
            Assert.False(File.Exists(file));
        }
    }

    /// <summary>A sign-in stored in a fresh folder, as the auth service keeps it.</summary>
    private static string Stored(DateTimeOffset expires)
    {
        var folder = Directory.CreateTempSubdirectory("lanlevan-twitch-").FullName;
        File.WriteAllText(Path.Combine(folder, "twitch.json"), JsonSerializer.Serialize(new TwitchTokens
        {
            AccessToken = "tok", RefreshToken = "ref", ExpiresAt = expires, Login = "streamer", UserId = "42", ClientId = "cid",
        }));
        return folder;
    }

    /// <summary>An auth service signed in with tokens good for a day, for Helix to use.</summary>
    private static TwitchAuthService SignedIn(Loopback server) =>
        new(new AppLog(), () => "cid", Stored(DateTimeOffset.UtcNow.AddDays(1)), server.Url + "oauth2/");

    private static async Task Reply(HttpListenerContext context, int status, string json)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static Task Send(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>An HTTP and WebSocket server on 127.0.0.1 with a free port; it notes each HTTP request.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<HttpListenerContext, Task>? _http;
        private readonly Func<WebSocket, Task>? _sockets;

        public sealed record Request(string Method, string Path, string? Authorization, string? ClientId, string Body);

        public List<Request> Requests { get; } = [];
        public string Url { get; }

        public Loopback(Func<HttpListenerContext, Task>? http = null, Func<WebSocket, Task>? sockets = null)
        {
            _http = http;
            _sockets = sockets;
            var port = Tests.Loopback.FreePort();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (context.Request.IsWebSocketRequest && _sockets is not null)
                {
                    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    _ = Task.Run(() => _sockets(socket));
                    continue;
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                    lock (Requests)
                        Requests.Add(new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                            context.Request.Headers["Authorization"], context.Request.Headers["Client-Id"], reader.ReadToEnd()));
                if (_http is not null) await _http(context);
            }
        }

        public void Dispose() => _listener.Close();
    }
}

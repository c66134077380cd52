/*
 * The platforms' own rules: the merged chat room (recent, removed, pins, backlog), what
 * YouTube's and Kick's chat wire and Twitch's IRC tags become, the bot tally, and the channel
 * link flow against a loopback account API on 127.0.0.1.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Tests;

public class PlatformsTests
{
    private static LiveChatMessage Line(string id, string user, long at, string platform = "fake") =>
        new(platform, id, new LiveViewer(platform, user, user, user), id, [new LivePart("text", id)], null, at);

    [Fact]
    public void RoomKeepsRecentMovesRemovedAndDropsTheirPin()
    {
        var room = new PlatformHub();
        var fake = new FakePlatform();
        room.Add(fake);
        var pinsChanged = 0;
        room.PinsChanged += () => pinsChanged++;
        // A listener may hand the pins to another thread and wait for it.
        var readElsewhere = true;
        room.PinsChanged += () => readElsewhere &= Task.Run(room.Pins).Wait(TimeSpan.FromSeconds(5));

        fake.Chat(Line("a", "u1", 10));
        fake.Chat(Line("b", "u1", 20));
        fake.Chat(Line("c", "u2", 30));
        fake.Pin(new LivePin(Line("b", "u1", 0) with { Text = "stale copy" }));
        Assert.Equal("b", Assert.Single(room.Pins()).Message.Text); // the copy already in Recent wins

        // A timeout takes every line of that user, and the pin of one of them.
        var timeout = new LiveChatRemoval("fake", "timeout", "", "u1", 60);
        fake.Remove(timeout);
        Assert.Equal(["c"], room.Recent().Select(m => m.Id));
        Assert.Equal(["a", "b"], room.Removed().Select(r => r.Message.Id));
        Assert.All(room.Removed(), r => Assert.Same(timeout, r.Removal));
        Assert.Empty(room.Pins());
        Assert.Equal(2, pinsChanged);
        Assert.True(readElsewhere);

        // Backlog is sorted in by time and capped, keeping the latest.
        fake.Backlog([.. Enumerable.Range(0, 60).Select(i => Line("old" + i, "u3", i - 100))]);
        var recent = room.Recent();
        Assert.Equal(PlatformHub.RecentLimit, recent.Count);
        Assert.Equal("c", recent[^1].Id);
        Assert.Equal("old11", recent[0].Id);
    }

    [Theory]
    [InlineData("UCaaaaaaaaaaaaaaaaaaaaaa", "channel/UCaaaaaaaaaaaaaaaaaaaaaa", null)]
    [InlineData("@some_streamer", "@some_streamer", null)]
    [InlineData("https://www.youtube.com/@some_streamer/streams", "@some_streamer", null)]
    [InlineData("youtube.com/channel/UCaaaaaaaaaaaaaaaaaaaaaa", "channel/UCaaaaaaaaaaaaaaaaaaaaaa", null)]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", "watch?v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=3", "watch?v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://m.youtube.com/live/dQw4w9WgXcQ", "watch?v=dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/c/Some%20Name", "c/Some%20Name", null)]
    [InlineData("https://example.com/@some_streamer", null, null)]
    [InlineData("https://www.youtube.com/watch?v=short", null, null)]
    public void YouTubeParseNamesWhatToLookUp(string input, string? key, string? video)
    {
        var parsed = YouTubeChat.Parse(input);
        Assert.Equal(key, parsed?.Key);
        Assert.Equal(video, parsed?.Video);
    }

    private const string Author = """
        "authorName": {"simpleText": "@viewer"}, "authorExternalChannelId": "UCviewer",
        "authorPhoto": {"thumbnails": [{"url": "https://yt3.ggpht.com/s32"}, {"url": "https://yt3.ggpht.com/s64"}]},
        "authorBadges": [{"liveChatAuthorBadgeRenderer": {"icon": {"iconType": "MODERATOR"}, "tooltip": "Moderator"}}],
        "timestampUsec": "1700000000123456"
        """;

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
    private static string Authored(string text) => text.Replace("AUTHOR", Author);

    [Fact]
    public void YouTubeReadsMessagesTipsRemovalsAndPins()
    {
        var (chat, removed, evt) = YouTubeChat.Read(Json(Authored("""
            {"addChatItemAction": {"item": {"liveChatTextMessageRenderer": {"id": "m1", AUTHOR,
              "message": {"runs": [{"text": "hi "}, {"emoji": {"emojiId": "😀", "shortcuts": [":grin:"]}},
                {"emoji": {"emojiId": "UCx/abc", "shortcuts": [":wave:"], "isCustomEmoji": true, "image": {"thumbnails": [{"url": "https://yt3.ggpht.com/e"}]}}},
                {"text": "see", "navigationEndpoint": {"urlEndpoint": {"url": "https://example.com/"}}}]}}}}}
            """)));
        Assert.Null(removed);
        Assert.Null(evt);
        Assert.NotNull(chat);
        Assert.Equal(("m1", "hi 😀:wave:see", 1700000000123L), (chat.Id, chat.Text, chat.At));
        Assert.Equal(["text", "text", "emote", "link"], chat.Parts.Select(p => p.Type));
        Assert.Equal("https://yt3.ggpht.com/e", chat.Parts[2].Url);
        Assert.Equal(("UCviewer", "viewer", "@viewer", true, false), (chat.User.Id, chat.User.Login, chat.User.Name, chat.User.Mod, chat.User.Broadcaster));
        Assert.Equal("https://yt3.ggpht.com/s64", chat.User.Avatar);

        (chat, _, evt) = YouTubeChat.Read(Json(Authored("""
            {"addChatItemAction": {"item": {"liveChatPaidMessageRenderer": {"id": "p1", AUTHOR,
              "purchaseAmountText": {"simpleText": "CA$1,005.50"}, "message": {"runs": [{"text": "gg"}]}}}}}
            """)));
        Assert.Equal(new LiveTip(1005.50m, "CAD", "CA$1,005.50"), chat?.Tip);
        Assert.True(chat?.Highlighted);
        Assert.Equal(("tip", "gg"), (evt?.Type, evt?.Message));

        (_, removed, _) = YouTubeChat.Read(Json("""{"markChatItemAsDeletedAction": {"targetItemId": "m1"}}"""));
        Assert.Equal(new LiveChatRemoval("youtube", "delete", "m1", ""), removed);
        (_, removed, _) = YouTubeChat.Read(Json("""{"markChatItemsByAuthorAsDeletedAction": {"externalChannelId": "UCviewer"}}"""));
        Assert.Equal(new LiveChatRemoval("youtube", "timeout", "", "UCviewer"), removed);

        var pin = YouTubeChat.ReadPin(Json(Authored("""
            {"addBannerToLiveChatCommand": {"bannerRenderer": {"liveChatBannerRenderer": {"actionId": "ban1",
              "contents": {"liveChatTextMessageRenderer": {"id": "m9", AUTHOR, "message": {"runs": [{"text": "pinned"}]}}}}}}}
            """)));
        Assert.Equal(("m9", "pinned", "ban1"), (pin?.Pin?.Message.Id, pin?.Pin?.Message.Text, pin?.Key));
        var gone = YouTubeChat.ReadPin(Json("""{"removeBannerForLiveChatCommand": {"targetActionId": "ban1"}}"""));
        Assert.Equal((true, null, "ban1"), (gone.HasValue, gone?.Pin, gone?.Key));
        Assert.Null(YouTubeChat.ReadPin(Json("""{"markChatItemAsDeletedAction": {"targetItemId": "m1"}}""")));
    }

    [Fact]
    public void KickReadsMessagesBansAndPins()
    {
        const string message = """
            {"id": "k1", "chatroom_id": 7, "content": "hi [emote:37226:KEKW]!", "type": "reply", "created_at": "2024-01-01T00:00:00+00:00",
             "sender": {"id": 42, "username": "Viewer", "slug": "viewer", "identity": {"color": "#FF0000",
               "badges": [{"type": "moderator", "text": "Moderator"}, {"type": "subscriber", "text": "Subscriber", "count": 3}]}},
             "metadata": {"original_sender": {"id": "5", "username": "Other"}, "original_message": {"id": "k0", "content": "first"}}}
            """;
        var chat = KickPlatform.Read(@"App\Events\ChatMessageEvent", message).Chat;
        Assert.NotNull(chat);
        Assert.Equal(("k1", "hi KEKW!", 1704067200000L), (chat.Id, chat.Text, chat.At));
        Assert.Equal(["text", "emote", "text"], chat.Parts.Select(p => p.Type));
        Assert.Equal("https://files.kick.com/emotes/37226/fullsize", chat.Parts[1].Url);
        Assert.Equal(("42", "viewer", "Viewer", "#FF0000", true, true), (chat.User.Id, chat.User.Login, chat.User.Name, chat.User.Color, chat.User.Mod, chat.User.Member));
        Assert.Equal(new LiveReply("k0", "Other", null, "first"), chat.Reply);

        Assert.Equal(new LiveChatRemoval("kick", "timeout", "", "42", 600),
            KickPlatform.Read(@"App\Events\UserBannedEvent", """{"id": "b", "user": {"id": 42, "username": "Viewer"}, "duration": 10}""").Removed);
        Assert.Equal(new LiveChatRemoval("kick", "timeout", "", "42"),
            KickPlatform.Read(@"App\Events\UserBannedEvent", """{"id": "b", "user": {"id": 42}, "permanent": true}""").Removed);
        Assert.Equal(new LiveChatRemoval("kick", "delete", "k1", ""),
            KickPlatform.Read(@"App\Events\MessageDeletedEvent", """{"id": "d", "message": {"id": "k1"}}""").Removed);

        var pinned = KickPlatform.Read(@"App\Events\PinnedMessageCreatedEvent", $$"""{"message": {{message}}, "duration": "120"}""");
        Assert.Equal((true, "k1"), (pinned.Pinned, pinned.Pin?.Message.Id));
        Assert.InRange(pinned.Pin!.EndsAt!.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 100_000, 120_000);
        Assert.Equal(false, KickPlatform.Read(@"App\Events\PinnedMessageDeletedEvent", "{}").Pinned);
        var gift = KickPlatform.Read(@"App\Events\GiftedSubscriptionsEvent", """{"gifter_username": "Alex", "gifted_usernames": ["a", "b"]}""").Event;
        Assert.Equal(("gift", 2, "Alex"), (gift?.Type, gift?.Count, gift?.User.Name));
    }

    [Fact]
    public void TwitchMapsIrcTagsAndNamesRewards()
    {
        TwitchPlatform.SetRewards([("r1", "Hydrate", 500)]);
        var tags = new Dictionary<string, string>
        {
            ["id"] = "t1", ["badges"] = "moderator/1,subscriber/12", ["color"] = "#00FF00", ["bits"] = "100",
            ["emotes"] = "25:3-7", ["tmi-sent-ts"] = "1700000000000", ["custom-reward-id"] = "r1", ["first-msg"] = "1", ["subscriber"] = "1",
        };
        var m = TwitchPlatform.Map(new ChatMessage("9", "Viewer", "😀! Kappa hi", tags, "viewer"));
        // Emote ranges count characters, so the emoji before it is one, not two.
        Assert.Equal(["text", "emote", "text"], m.Parts.Select(p => p.Type));
        Assert.Equal(("😀! ", "Kappa", " hi"), (m.Parts[0].Text, m.Parts[1].Text, m.Parts[2].Text));
        Assert.Equal(["moderator/1", "subscriber/12"], m.User.Badges!.Select(b => b.Id));
        Assert.Equal((true, true, 100m, "bits"), (m.User.Mod, m.User.Member, m.Tip?.Amount, m.Tip?.Currency));
        Assert.Equal(new LiveNotice("redemption", "😀! Kappa hi", Reward: 500, Title: "Hydrate"), m.Notice);
        Assert.True(m.First);

        // Shared chat brings another channel's cheer along: no tip here.
        tags["source-room-id"] = "1";
        tags["room-id"] = "2";
        Assert.Null(TwitchPlatform.Map(new ChatMessage("9", "Viewer", "x", tags)).Tip);

        // A USERNOTICE is a notice in chat and, while started, an event.
        var twitch = new TwitchPlatform(() => "me", () => true, () => (true, 5), () => false, _ => Task.CompletedTask, () => Task.CompletedTask);
        var heard = new List<object>();
        twitch.ChatReceived += heard.Add;
        twitch.EventReceived += heard.Add;
        var gift = new ChatMessage("9", "Viewer", "", new Dictionary<string, string>
        {
            ["msg-id"] = "submysterygift", ["msg-param-mass-gift-count"] = "5", ["msg-param-sub-plan"] = "1000",
            ["system-msg"] = "Viewer is gifting 5 subs!",
        });
        twitch.Receive(gift);
        Assert.Empty(heard);
        twitch.Start();
        twitch.Receive(gift);
        var (notice, e) = (Assert.IsType<LiveChatMessage>(heard[0]).Notice, Assert.IsType<LiveEvent>(heard[1]));
        Assert.Equal(new LiveNotice("giftbomb", "Viewer is gifting 5 subs!", 5, Tier: "1000"), notice);
        Assert.Equal(("gift", 5, "1000"), (e.Type, e.Count, e.Tier));
    }

    [Fact]
    public void BotWatchFlagsNewBatchedAndEmptyAccounts()
    {
        using var watch = new BotWatch(new PlatformHub(), _ => Task.FromResult<IReadOnlyList<BotWatch.Chatter>?>(null), () => 0);
        var now = DateTimeOffset.UtcNow;
        var old = now.AddYears(-3);
        var bots = watch.Judge(
        [
            new("1", "fresh", now.AddDays(-1), false),
            new("2", "b1", old, false), new("3", "b2", old.AddMinutes(2), true), new("4", "b3", old.AddMinutes(4), false),
            new("5", "human", old.AddYears(1), false),
        ], now);
        Assert.Equal(new DockBotsShape(4, 1, 3, 0, 0, 4, 1), DockBotsShape.Of(bots));
    }

    private sealed record DockBotsShape(int Count, int New, int Batch, int Follow, int Spam, int InChat, int Empty)
    {
        public static DockBotsShape Of(Lanlevan.Core.Voting.DockBots b) => new(b.Count, b.New, b.Batch, b.Follow, b.Spam, b.InChat, b.Empty);
    }

    [Theory]
    [InlineData("https://lanlevan.gg/link", "linked", null)]
    [InlineData("https://lanlevan.gg/link", "denied", "platform.link.denied")]
    [InlineData("https://elsewhere.example/link", "linked", "platform.unreachable")]
    public async Task PlatformLinkRunsTheDeviceFlow(string verify, string outcome, string? problem)
    {
        using var api = new LoopbackApi(verify, outcome);
        var saved = (PlatformLink.Relay, PlatformLink.AccountToken);
        PlatformLink.Relay = () => api.Base;
        PlatformLink.AccountToken = () => "acct";
        string? proven = null;
        Action<string, string, string> onProven = (p, id, receipt) => proven = $"{p}/{id}/{receipt}";
        PlatformLink.Proven += onProven;
        try
        {
            string? code = null;
            var (channel, error) = await PlatformLink.LinkAsync("kick", new AppLog(), c => code = c, CancellationToken.None);
            Assert.Equal(problem, error);
            if (problem is null)
            {
                Assert.Equal(new ProvenChannel("c1", "Chan", "chan", "feed1", "rcpt"), channel);
                Assert.Equal(("UC-0DE", "kick/c1/rcpt"), (code, proven));
                // A 429 first is waited out, and every call carries the account's bearer.
                Assert.Equal(["start", "poll", "poll"], api.Calls);
                Assert.All(api.Bearers, b => Assert.Equal("Bearer acct", b));
            }
        }
        finally
        {
            PlatformLink.Proven -= onProven;
            (PlatformLink.Relay, PlatformLink.AccountToken) = saved;
        }
    }

    /// <summary>The account API's platform/start and platform/poll on 127.0.0.1: the first poll
    /// answers 429, the next the outcome.</summary>
    private sealed class LoopbackApi : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Base { get; }
        public List<string> Calls { get; } = [];
        public List<string?> Bearers { get; } = [];

        public LoopbackApi(string verify, string outcome)
        {
            var port = Loopback.FreePort();
            Base = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Base + "/");
            _listener.Start();
            _ = ServeAsync(verify, outcome);
        }

        private async Task ServeAsync(string verify, string outcome)
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var route = context.Request.Url!.AbsolutePath.Replace("/account/platform/", "");
                Calls.Add(route);
                Bearers.Add(context.Request.Headers["Authorization"]);
                var polls = Calls.Count(c => c == "poll");
                var (status, body) = route == "start"
                    ? (200, $$"""{"device_code": "dev", "user_code": "UC-0DE", "verify_url": "{{verify}}", "interval": 1, "expires_in": 30}""")
                    : polls == 1 ? (429, "{}")
                    : (200, $$"""{"status": "{{outcome}}", "channel": {"id": "c1", "name": "Chan", "login": "chan"}, "receipt": "rcpt", "feed_token": "feed1"}""");
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A platform whose events the test raises by hand.</summary>
    private sealed class FakePlatform : IStreamPlatform
    {
        public string Id => "fake";
        public string Name => "Fake";
        public PlatformStatus Status => new(Id, Name, PlatformState.Connected, "me", true, null);
        public Task<string?> LinkAsync(string? input, CancellationToken ct) => Task.FromResult<string?>(null);
        public Task UnlinkAsync() => Task.CompletedTask;
        public void Start() { }
        public Task StopAsync() => Task.CompletedTask;
        public int? Viewers => null;
        public Func<bool>? ViewersWanted { get; set; }
        public event Action<LiveChatMessage>? ChatReceived;
        public event Action<IReadOnlyList<LiveChatMessage>>? BacklogReceived;
        public event Action<LiveChatRemoval>? ChatRemoved;
        public event Action<LivePin?>? PinChanged;
#pragma warning disable CS0067 // the room subscribes; these tests raise none of them
        public event Action<LiveEvent>? EventReceived;
        public event Action? StatusChanged;
        public event Action? ViewersChanged;
#pragma warning restore CS0067
        public void Chat(LiveChatMessage m) => ChatReceived?.Invoke(m);
        public void Backlog(IReadOnlyList<LiveChatMessage> m) => BacklogReceived?.Invoke(m);
        public void Remove(LiveChatRemoval r) => ChatRemoved?.Invoke(r);
        public void Pin(LivePin? p) => PinChanged?.Invoke(p);
    }
}

/*
 * The Hub's OBS side against a loopback obs-websocket 5 server in the test (FakeObs on 127.0.0.1):
 * the handshake with the SHA-256 challenge and a request answered past an event; adding a widget as
 * a browser source through ObsScenes (created, then refreshed under another loopback spelling, then
 * added to a second scene); widget quality through ObsQuality; a blind game's frames taken from
 * OBS's capture of its window, found once until a call fails (GameCapture.FromObsAsync); and
 * SameWidget's address rules.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Obs;
using Lanlevan.Hub.Watchers;

namespace Lanlevan.Tests;

/// <summary>
/// Each test starts its own FakeObs on a free loopback port and connects the Hub's ObsSocket to it.
/// The server keeps inputs and scenes in plain dictionaries, so tests set up state and inspect the
/// results directly.
/// </summary>
public class ObsTests
{
    /// <summary>
    /// Each row gives the expected refusal as the name of a Reason member, which Enum.Parse turns
    /// back into the value. A null means the connection must succeed.
    /// </summary>
    [Theory]
    // The refusal is named, not given as the Hub's enum: rows holding a Hub enum are not discovered.
    [InlineData("secret", null)]
    [InlineData("wrong", "Auth")]
    [InlineData(null, "Auth")]
    public async Task Connect_answers_the_challenge_and_requests_get_their_own_reply(string? password, string? refused)
    {
        // In every row the server wants the password "secret". A wrong or missing password gives a
        // different Identify answer, and the server closes the socket with code 4009.
        await using var fake = new FakeObs("secret");
        if (refused is not null)
        {
            var why = Enum.Parse<ObsException.Reason>(refused);
            // ConnectAsync has to turn that close into an ObsException whose Why is Auth.
            var e = await Assert.ThrowsAsync<ObsException>(() => ObsSocket.ConnectAsync(fake.Port, password));
            Assert.Equal(why, e.Why);
            return;
        }
        await using var obs = await ObsSocket.ConnectAsync(fake.Port, password);
        // FakeObs sends a CurrentProgramSceneChanged event before every reply. Getting the version
        // here shows that CallAsync skips events and matches the reply by its requestId.
        Assert.Equal("30.2.0", (await obs.CallAsync("GetVersion"))["obsVersion"]!.GetValue<string>());
        // An unknown request type gets result false with code 204. CallAsync reports this as
        // Reason.Failed instead of returning data.
        var failed = await Assert.ThrowsAsync<ObsException>(() => obs.CallAsync("NoSuchRequest"));
        Assert.Equal(ObsException.Reason.Failed, failed.Why);
    }

    [Fact]
    public async Task A_widget_is_created_once_then_refreshed_and_added_to_another_scene()
    {
        // With a null password the Hello carries no authentication, so no challenge answer is
        // needed.
        await using var fake = new FakeObs(null);
        await using var obs = await ObsSocket.ConnectAsync(fake.Port, null);

        // Size 400x200 with a last argument of 2. The source settings are asked at 800x400, and
        // the scene item is scaled by 0.5 so it still draws at 400x200.
        var first = await ObsScenes.AddBrowserSourceAsync(obs, "Lanlevan Clock", "http://127.0.0.1:7800/w/clock/", 400, 200, 2);
        // Program defaults to Scene, so the new source is created in that scene.
        Assert.Equal(new ObsScenes.Result(ObsScenes.Outcome.Created, "Scene", "Lanlevan Clock"), first);
        var settings = fake.Inputs["Lanlevan Clock"]["settings"]!;
        Assert.Equal((800, 400), (settings["width"]!.GetValue<int>(), settings["height"]!.GetValue<int>()));
        // Made at twice the size, drawn at half: 400x200 in the middle of a 1920x1080 canvas.
        var transform = fake.Scenes["Scene"][0]["sceneItemTransform"]!;
        Assert.Equal(0.5, transform["scaleX"]!.GetValue<double>());
        // (1920 − 400) / 2 = 760 and (1080 − 200) / 2 = 440. This is the top left corner that
        // centres the drawn size on GetVideoSettings' canvas.
        Assert.Equal((760d, 440d), (transform["positionX"]!.GetValue<double>(), transform["positionY"]!.GetValue<double>()));

        // The same widget under localhost is the one already there.
        var again = await ObsScenes.AddBrowserSourceAsync(obs, "Lanlevan Clock", "http://localhost:7800/w/clock", 400, 200, 2);
        // The same name under localhost and without the trailing slash counts as the existing
        // source, so it is refreshed.
        Assert.Equal(ObsScenes.Outcome.Refreshed, again.Outcome);
        // Inputs still has one entry: no second CreateInput was sent.
        Assert.Single(fake.Inputs);

        // Changing the program scene makes the next call target Game, where this source has not
        // been placed yet.
        fake.Program = "Game";
        var added = await ObsScenes.AddBrowserSourceAsync(obs, "Lanlevan Clock", "http://127.0.0.1:7800/w/clock", 400, 200, 2);
        // Added means the existing source was placed into another scene with CreateSceneItem,
        // without being created again.
        Assert.Equal(new ObsScenes.Result(ObsScenes.Outcome.Added, "Game", "Lanlevan Clock"), added);
        Assert.Single(fake.Scenes["Game"]);
    }

    [Fact]
    public async Task Quality_resizes_widget_sources_only_and_keeps_them_the_same_size_on_the_canvas()
    {
        await using var fake = new FakeObs(null);
        await using var obs = await ObsSocket.ConnectAsync(fake.Port, null);
        // Both sources are made at factor 1: one at a widget address and one at an outside
        // address.
        await ObsScenes.AddBrowserSourceAsync(obs, "Clock", "http://127.0.0.1:7800/w/clock", 400, 200, 1);
        await ObsScenes.AddBrowserSourceAsync(obs, "News", "https://example.org/news", 400, 200, 1);

        // The callback returns the design size for widget addresses and null for others. At factor
        // 2 only Clock needs new settings (800 wide), so one source changes.
        var changed = await ObsQuality.ApplyAllAsync(obs, url => url.Contains("/w/") ? (400, 200) : null, 2);

        Assert.Equal(1, changed);
        Assert.Equal(800, fake.Inputs["Clock"]["settings"]!["width"]!.GetValue<int>());
        // News keeps width 400 because the callback returned null for its address.
        Assert.Equal(400, fake.Inputs["News"]["settings"]!["width"]!.GetValue<int>());
        var clock = fake.Scenes["Scene"].First(i => i["sourceName"]!.GetValue<string>() == "Clock");
        // A scale of 0.5 on an 800-wide source keeps Clock 400 wide on the canvas.
        Assert.Equal(0.5, clock["sceneItemTransform"]!["scaleX"]!.GetValue<double>());
        // A second run finds nothing to do.
        Assert.Equal(0, await ObsQuality.ApplyAllAsync(obs, url => url.Contains("/w/") ? (400, 200) : null, 2));
    }

    [Fact]
    public async Task A_blind_game_takes_its_frames_from_the_OBS_capture_of_its_window()
    {
        await using var fake = new FakeObs(null);
        // A 2x1 screenshot, red then blue (BGRA); the stand-in decoder below reads it as it is.
        byte[] shot = [0, 0, 255, 255, 255, 0, 0, 255];
        // Three inputs of different kinds. Only Game is a game capture, and only Game carries a
        // screenshot.
        fake.Inputs["Chat"] = new JsonObject { ["kind"] = "browser_source", ["settings"] = new JsonObject { ["url"] = "http://127.0.0.1:7800/w/chat" } };
        fake.Inputs["Notes"] = new JsonObject { ["kind"] = "window_capture", ["settings"] = new JsonObject { ["window"] = "Notes:Notepad:notepad.exe" } };
        fake.Inputs["Game"] = new JsonObject
        {
            ["kind"] = "game_capture", ["settings"] = new JsonObject { ["window"] = "My Game:UnityWndClass:Game.exe" },
            ["shot"] = Convert.ToBase64String(shot)
        };
        await using var obs = await ObsSocket.ConnectAsync(fake.Port, null);
        // FromObsAsync takes the decoder as a delegate that returns the pixels, the width and the
        // height.
        static (byte[], int, int) Decode(byte[] png) => (png, 2, 1);

        // This capture is made for game.exe and still finds the input whose window names Game.exe.
        using var game = new GameCapture(new AppLog(), "game.exe");
        // The region starts at half the width and spans the other half, so on the 2x1 frame it
        // covers the second pixel only.
        var sink = new Sink([new WatchRegion("right", 0.5, 0, 0.5, 1, 1, 1)]);
        game.Subscribe(sink);
        // FromObsAsync searches OBS's inputs for a capture of this game, asks for its screenshot,
        // decodes it, and hands the subscribed sink one frame.
        Assert.True(await game.FromObsAsync(obs, Decode));
        var frame = Assert.Single(sink.Frames);
        Assert.Equal((2, 1), (frame.WindowWidth, frame.WindowHeight));
        Assert.Equal([0, 0, 255, 255], frame.Regions["right"].Pixels);

        // The capture found is kept: the next due frame asks for the screenshot alone, until a call fails.
        fake.Requests.Clear();
        // Subscribing another sink with the same regions gives the next FromObsAsync call a frame
        // to deliver.
        game.Subscribe(new Sink(sink.Regions));
        Assert.True(await game.FromObsAsync(obs, Decode));
        // Only GetSourceScreenshot was asked. The input list was not fetched again, because the
        // capture found first is kept.
        Assert.Equal(["GetSourceScreenshot"], fake.Requests);
        fake.Inputs["Game"].Remove("shot");
        game.Subscribe(new Sink(sink.Regions));
        // With no shot, FakeObs answers GetSourceScreenshot with a failed status, so FromObsAsync
        // throws an ObsException.
        await Assert.ThrowsAsync<ObsException>(() => game.FromObsAsync(obs, Decode));
        fake.Inputs["Game"]["shot"] = Convert.ToBase64String(shot);
        game.Subscribe(new Sink(sink.Regions));
        Assert.True(await game.FromObsAsync(obs, Decode));
        // The log holds the successful screenshot, then the failed one, then GetInputList. After
        // the failure the capture is looked up again before its screenshot is taken.
        Assert.Equal("GetInputList", fake.Requests[2]);

        // A game OBS has no capture of gets nothing.
        using var other = new GameCapture(new AppLog(), "other.exe");
        var none = new Sink([new WatchRegion("all", 0, 0, 1, 1, 1, 1)]);
        other.Subscribe(none);
        // other.exe matches no capture input, so the call returns false and delivers no frame.
        Assert.False(await other.FromObsAsync(obs, Decode));
        Assert.Empty(none.Frames);
    }

    /// <summary>A watcher that keeps the frames it is given, one a minute at most.</summary>
    private sealed class Sink(IReadOnlyList<WatchRegion> regions) : IGameSink
    {
        public List<GameFrame> Frames { get; } = [];
        public IReadOnlyList<WatchRegion> Regions => regions;
        public TimeSpan Interval => TimeSpan.FromMinutes(1);
        /// <summary>
        /// No keys are watched, so OnKey and OnGameState have nothing to do.
        /// </summary>
        public IReadOnlyList<string> Keys => [];
        public void OnFrame(GameFrame frame) => Frames.Add(frame);
        public void OnGameState(GameState state) { }
        public void OnKey(string key, bool down) { }
    }

    [Theory]
    [InlineData("http://127.0.0.1:7800/w/clock?x=1", "http://localhost:7800/W/Clock/?x=1", true)]
    [InlineData("http://[::1]:7800/w/clock", "http://127.0.0.1:7800/w/clock", true)]
    [InlineData("http://127.0.0.1:7800/w/clock", "http://127.0.0.1:7801/w/clock", false)]
    [InlineData("http://127.0.0.1:7800/w/clock?x=1", "http://127.0.0.1:7800/w/clock?x=2", false)]
    [InlineData("http://192.168.1.2:7800/w/clock", "http://127.0.0.1:7800/w/clock", false)]
    [InlineData("not an address", "not an address", false)]
    public void SameWidget_counts_every_loopback_name_as_one_place(string a, string b, bool same) =>
        Assert.Equal(same, ObsScenes.SameWidget(a, b));

    /// <summary>
    /// obs-websocket 5 as far as these tests need it: Hello (with a challenge when a password is
    /// set), Identify checked, an event before every reply, and inputs and scenes kept in memory.
    /// </summary>
    private sealed class FakeObs : IAsyncDisposable
    {
        /// <summary>
        /// HttpListener takes the HTTP upgrade requests, and each accepted context becomes a
        /// WebSocket.
        /// </summary>
        private readonly HttpListener _listener = new();
        private readonly string? _password;
        /// <summary>
        /// Holds the last scene item id handed out. Ids start at 1 and are unique across all
        /// scenes.
        /// </summary>
        private int _nextItem;
        public int Port { get; }
        /// <summary>
        /// The name returned as the current program scene. Tests switch it to Game.
        /// </summary>
        public string Program { get; set; } = "Scene";
        public Dictionary<string, JsonObject> Inputs { get; } = new();
        /// <summary>The request types asked, in order.</summary>
        public List<string> Requests { get; } = [];
        /// <summary>
        /// Both scenes exist from the start, and each holds scene item objects in the shape
        /// GetSceneItemList returns.
        /// </summary>
        public Dictionary<string, List<JsonObject>> Scenes { get; } = new() { ["Scene"] = [], ["Game"] = [] };

        public FakeObs(string? password)
        {
            _password = password;
            Port = Loopback.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // Accepting runs in the background. The constructor returns with the listener already
            // started, so a client can connect at once.
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once DisposeAsync closes the listener, and that ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each connection is served on its own task, so the accept loop can take the next
                // one at once.
                _ = ServeAsync((await context.AcceptWebSocketAsync(null)).WebSocket);
            }
        }

        private async Task ServeAsync(WebSocket socket)
        {
            // Fixed values, so the server can work out the expected answer with Expected.
            const string salt = "c2FsdA==", challenge = "Y2hhbGxlbmdl";
            var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
            // The authentication object in Hello (op 0) appears only when a password is set. It
            // tells the client to answer the challenge.
            if (_password is not null) hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
            await SendAsync(socket, 0, hello);
            var identify = await ReceiveAsync(socket);
            // Identify must carry exactly what Expected computes. A missing or different answer
            // closes with 4009, which the client reports as Reason.Auth.
            if (_password is not null && identify?["d"]?["authentication"]?.GetValue<string>() != Expected(_password, salt, challenge))
            {
                await socket.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", default);
                return;
            }
            // Op 2 (Identified) ends the handshake. From then on, every message read is handled as
            // a request.
            await SendAsync(socket, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
            // ReceiveAsync returns null on a close or a socket error, which ends serving this
            // connection.
            while (await ReceiveAsync(socket) is { } request)
            {
                var d = request["d"]!;
                var type = d["requestType"]!.GetValue<string>();
                Requests.Add(type);
                // The requestId is echoed back, so the client can pair the reply with its call.
                var reply = new JsonObject { ["requestType"] = type, ["requestId"] = d["requestId"]!.GetValue<string>() };
                // Handle returns null for an unknown type or a missing screenshot. That null
                // becomes result false with code 204.
                if (Handle(type, d["requestData"] as JsonObject ?? []) is { } data)
                {
                    reply["requestStatus"] = new JsonObject { ["result"] = true, ["code"] = 100 };
                    reply["responseData"] = data;
                }
                else reply["requestStatus"] = new JsonObject { ["result"] = false, ["code"] = 204, ["comment"] = "Unknown request type." };
                // The event goes out first, so a client that takes the next message as its reply
                // reads the wrong one.
                await SendAsync(socket, 5, new JsonObject { ["eventType"] = "CurrentProgramSceneChanged", ["eventData"] = new JsonObject() });
                await SendAsync(socket, 7, reply);
            }
        }

        /// <summary>The protocol's answer, worked out here on its own.</summary>
        private static string Expected(string password, string salt, string challenge)
        {
            // Step one is SHA-256 of the password plus the salt, as base64. Step two is SHA-256 of
            // that text plus the challenge, again as base64.
            var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
        }

        private JsonObject? Handle(string type, JsonObject data)
        {
            string S(string key) => data[key]!.GetValue<string>();
            // Item finds the scene item with the request's sceneItemId in the given scene. First
            // throws if there is none.
            JsonObject Item(string scene) => Scenes[scene].First(i => i["sceneItemId"]!.GetValue<int>() == data["sceneItemId"]!.GetValue<int>());
            JsonObject AddItem(string scene, string source)
            {
                // The pre-increment gives 1 for the first item. The new item's index is the
                // scene's current count, so it goes at the end, enabled, at scale 1 and without
                // bounds.
                var id = ++_nextItem;
                Scenes[scene].Add(new JsonObject
                {
                    ["sceneItemId"] = id, ["sourceName"] = source, ["inputKind"] = Inputs[source]["kind"]!.DeepClone(),
                    ["sceneItemIndex"] = Scenes[scene].Count, ["sceneItemEnabled"] = true,
                    ["sceneItemTransform"] = new JsonObject { ["scaleX"] = 1.0, ["scaleY"] = 1.0, ["boundsType"] = "OBS_BOUNDS_NONE" }
                });
                return new JsonObject { ["sceneItemId"] = id };
            }
            switch (type)
            {
                case "GetVersion": return new JsonObject { ["obsVersion"] = "30.2.0" };
                case "GetStudioModeEnabled": return new JsonObject { ["studioModeEnabled"] = false };
                // The scene name is given under both field names, so a client reading either one
                // finds Program.
                case "GetCurrentProgramScene": return new JsonObject { ["sceneName"] = Program, ["currentProgramSceneName"] = Program };
                // A 1920x1080 base canvas, which the centring in the widget test works from.
                case "GetVideoSettings": return new JsonObject { ["baseWidth"] = 1920, ["baseHeight"] = 1080 };
                case "GetSceneList":
                    return new JsonObject { ["scenes"] = new JsonArray([.. Scenes.Keys.Select(n => (JsonNode)new JsonObject { ["sceneName"] = n })]) };
                case "GetInputList":
                    // When inputKind is sent, only inputs of that kind are listed. Without it, all
                    // inputs are listed.
                    var kind = data["inputKind"]?.GetValue<string>();
                    return new JsonObject
                    {
                        ["inputs"] = new JsonArray([.. Inputs.Where(i => kind is null || i.Value["kind"]!.GetValue<string>() == kind)
                            .Select(i => (JsonNode)new JsonObject { ["inputName"] = i.Key, ["inputKind"] = i.Value["kind"]!.DeepClone() })])
                    };
                // A JsonNode can have only one parent, so stored nodes are cloned before they go
                // into a reply.
                case "GetInputSettings": return new JsonObject { ["inputSettings"] = Inputs[S("inputName")]["settings"]!.DeepClone() };
                case "SetInputSettings":
                    // Only the keys sent are overwritten, and the other settings keep their
                    // values.
                    foreach (var (key, value) in (JsonObject)data["inputSettings"]!)
                        Inputs[S("inputName")]["settings"]![key] = value!.DeepClone();
                    return [];
                case "CreateInput":
                    // Stores the input and places it in the named scene in one step, returning the
                    // new sceneItemId.
                    Inputs[S("inputName")] = new JsonObject { ["kind"] = S("inputKind"), ["settings"] = data["inputSettings"]!.DeepClone() };
                    return AddItem(S("sceneName"), S("inputName"));
                case "CreateSceneItem": return AddItem(S("sceneName"), S("sourceName"));
                case "GetSourceScreenshot":
                    // The stored shot comes back as a PNG data URL. Without a shot the result is
                    // null, so the request fails.
                    return Inputs[S("sourceName")]["shot"] is { } shot
                        ? new JsonObject { ["imageData"] = "data:image/png;base64," + shot.GetValue<string>() } : null;
                case "GetSceneItemList":
                    return new JsonObject { ["sceneItems"] = new JsonArray([.. Scenes[S("sceneName")].Select(i => i.DeepClone())]) };
                case "SetSceneItemEnabled":
                    Item(S("sceneName"))["sceneItemEnabled"] = data["sceneItemEnabled"]!.DeepClone();
                    return [];
                case "SetSceneItemTransform":
                    // Merges the transform the same way: only the keys sent change.
                    foreach (var (key, value) in (JsonObject)data["sceneItemTransform"]!)
                        Item(S("sceneName"))["sceneItemTransform"]![key] = value!.DeepClone();
                    return [];
                default: return null;
            }
        }

        /// <summary>
        /// Every message is wrapped as {op, d} and sent as one text frame.
        /// </summary>
        private static async Task SendAsync(WebSocket socket, int op, JsonObject d) =>
            await socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString()),
                WebSocketMessageType.Text, true, default);

        private static async Task<JsonObject?> ReceiveAsync(WebSocket socket)
        {
            // A message is gathered across frames until EndOfMessage, and it must fit in the 64
            // KiB buffer.
            var buffer = new byte[64 * 1024];
            var count = 0;
            try
            {
                WebSocketReceiveResult got;
                do
                {
                    got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), default);
                    if (got.MessageType == WebSocketMessageType.Close) return null;
                    count += got.Count;
                } while (!got.EndOfMessage);
            }
            catch (WebSocketException) { return null; }
            // JSON that parses to something other than an object comes back as null.
            return JsonNode.Parse(buffer.AsSpan(0, count)) as JsonObject;
        }

        public ValueTask DisposeAsync()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends
            // AcceptAsync.
            _listener.Close();
            return ValueTask.CompletedTask;
        }
    }
}

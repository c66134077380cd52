/*
 * The Hub's widget server on a loopback port of its own: the routes OBS loads (a widget's page, the
 * dock, the key-guarded API, anything unknown), and the live socket a widget page and the dock hold
 * open: what a page hears, what a page may call, and how a dock command comes back answered.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Tests;

/// <summary>
/// xUnit builds a new instance for each test and calls InitializeAsync before it and DisposeAsync
/// after it, so each test gets its own server, port and temp pack root.
/// </summary>
public sealed class WidgetServerTests : IAsyncLifetime
{
    /// <summary>
    /// Serves as both the installed and the bundled pack root for every library made in this class.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lanlevan-widgets-").FullName;
    private WidgetServer _server = null!;
    private int _port;
    /// <summary>
    /// Shared by all tests; the ten-second timeout makes a stuck route fail the test instead of
    /// hanging it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public Task InitializeAsync()
    {
        // One installed widget, "clock", that reads the effects and may send to chat once allowed.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "clock")).FullName;
        // The declared uses decide what the page may hear and call: later tests expect the effects
        // feed to reach it and chat.send to run only once granted.
        File.WriteAllText(Path.Combine(folder, "widget.json"), """{"id":"clock","version":3,"uses":["effects:read","chat:write"]}""");
        File.WriteAllText(Path.Combine(folder, "widget.html"), "<!doctype html><html><head></head><body>tick</body></html>");
        var config = new HubConfig();
        var packs = new PackLibrary(() => config, () => false, _root, _root);
        _server = new WidgetServer(new AppLog(), () => Language.English, new StyleLibrary(() => config, packs.Find), packs, _ => "");
        _port = FreePort();
        // Start reports whether it could listen, so a port clash fails setup at once instead of
        // later as a failed request.
        Assert.True(_server.Start(_port));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_root, true);
    }

    private static int FreePort()
    {
        // Two in a row: the server takes this one and the one above it for embedding pages.
        for (;;)
        {
            // Port 0 lets the operating system choose a free port, which is read back and
            // released.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // If the next port is taken, the SocketException is swallowed and the loop tries a
            // fresh pair.
            try { using var next = new TcpListener(IPAddress.Loopback, port + 1); next.Start(); next.Stop(); return port; }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// The page must carry a base so its relative assets resolve under /w/clock/; the API replies
    /// 403 with a message unless the key equals the one the test sets, and with it returns the Api
    /// delegate's answer.
    /// </summary>
    [Theory]
    [InlineData("/w/clock", HttpStatusCode.OK, "<base href=\"/w/clock/\">")]
    [InlineData("/w/nothing", HttpStatusCode.NotFound, "")]
    [InlineData("/dock", HttpStatusCode.OK, "'1.8.0'")]
    [InlineData("/api/widgets", HttpStatusCode.Forbidden, "The key is missing or wrong")]
    [InlineData("/api/widgets?key=wrong", HttpStatusCode.Forbidden, "The key is missing or wrong")]
    [InlineData("/api/widgets?key=secret", HttpStatusCode.OK, "\"asked\":\"widgets\"")]
    [InlineData("/thumb/nothing", HttpStatusCode.NotFound, "")]
    public async Task Each_route_answers_with_its_own_status_and_body(string path, HttpStatusCode status, string holds)
    {
        // Both hooks are set before the request, and the key is read through a function when the
        // request arrives.
        _server.ApiKey = () => "secret";
        // Echoing the action lets the body show which action the route took from the path:
        // /api/widgets asks for "widgets".
        _server.Api = (action, query) => Task.FromResult<object?>(new { asked = action });

        using var reply = await Http.GetAsync($"http://localhost:{_port}{path}");

        Assert.Equal(status, reply.StatusCode);
        Assert.Contains(holds, await reply.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_widget_page_is_served_sandboxed_with_its_key_and_feeds()
    {
        // A kept feed is expected inside the served HTML, so the page starts with it before any
        // socket opens.
        _server.KeepFeed("effects", new { effects = new[] { "flip" } });

        using var reply = await Http.GetAsync($"http://localhost:{_port}/w/clock");
        var page = await reply.Content.ReadAsStringAsync();

        Assert.StartsWith("sandbox allow-scripts;", reply.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Contains(_server.PageKey("clock"), page);
        Assert.Contains("flip", page);
    }

    /// <summary>
    /// The query picks the socket's role: a slot with its page key makes a widget page, anything
    /// else the dock.
    /// </summary>
    private async Task<ClientWebSocket> OpenAsync(string query)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://localhost:{_port}/ws{query}"), CancellationToken.None);
        return socket;
    }

    /// <summary>
    /// Reads frames into one 1 MiB buffer until the end of the message, giving up after ten
    /// seconds; Clone gives an element that stands apart from the parsed document.
    /// </summary>
    private static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[1 << 20];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var count = 0;
        WebSocketReceiveResult frame;
        do
        {
            frame = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), timeout.Token);
            count += frame.Count;
        } while (!frame.EndOfMessage);
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count)).RootElement.Clone();
    }

    /// <summary>
    /// Sends the whole JSON as a single text frame with endOfMessage set.
    /// </summary>
    private static Task SendAsync(ClientWebSocket socket, string json) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    [Fact]
    public async Task A_page_hears_its_own_widget_then_only_the_feeds_it_uses()
    {
        // The first message lists the clock pack and has no dock part, so the socket was taken as
        // a page.
        using var page = await OpenAsync($"?slot=clock&key={_server.PageKey("clock")}");

        var first = await ReceiveAsync(page);
        Assert.True(first.GetProperty("packs").TryGetProperty("clock", out _));
        Assert.False(first.TryGetProperty("dock", out _));

        // The obs feed is set first, yet the next message is effects: clock does not use obs, so
        // that update never reaches it.
        _server.SetFeed("obs", new { scene = "Live" });
        _server.SetFeed("effects", new { effects = new[] { "flip" } });

        var next = await ReceiveAsync(page);
        Assert.Equal("effects", next.GetProperty("feed").GetString());
        Assert.Equal("flip", next.GetProperty("data").GetProperty("effects")[0].GetString());
    }

    [Fact]
    public async Task A_widget_shown_through_a_skin_hears_the_revision_its_page_was_built_with()
    {
        // The vote widget wears a skin (its built-in one here), whose id and version join its revision.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "effects-voting")).FullName;
        File.WriteAllText(Path.Combine(folder, "widget.json"), """{"id":"effects-voting","uses":[],"styles":true}""");
        File.WriteAllText(Path.Combine(folder, "widget.html"), "<html><head></head></html>");
        var config = new HubConfig();
        var packs = new PackLibrary(() => config, () => false, _root, _root);
        // A second server on its own port, disposed by await using, so the extra widget does not
        // touch the shared server.
        await using var server = new WidgetServer(new AppLog(), () => Language.English, new StyleLibrary(() => config, packs.Find), packs, _ => "");
        var port = FreePort();
        server.Start(port);

        var page = await Http.GetStringAsync($"http://localhost:{port}/w/effects-voting");
        // Pulls the revision string the page was built with, to compare with the one the socket
        // later reports.
        var built = System.Text.RegularExpressions.Regex.Match(page, "\"revision\":\\s*\"([^\"]+)\"").Groups[1].Value;
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://localhost:{port}/ws?slot=effects-voting&key={server.PageKey("effects-voting")}"), CancellationToken.None);
        var heard = (await ReceiveAsync(socket)).GetProperty("packs").GetProperty("effects-voting").GetProperty("revision").GetString();

        Assert.Contains("/", built);
        Assert.Equal(built, heard);
    }

    [Fact]
    public async Task A_wrong_key_makes_a_socket_the_dock_not_a_page()
    {
        // A key that does not match falls back to the dock, and Connections lists no page for it.
        using var socket = await OpenAsync("?slot=clock&key=guess");

        var first = await ReceiveAsync(socket);

        Assert.True(first.TryGetProperty("dock", out _));
        Assert.Empty(_server.Connections().Items);
    }

    /// <summary>
    /// settings.set runs without a grant; chat.send, declared through chat:write, runs only when
    /// Granted allows it; rewards.create is undeclared and answers not-used even when granted.
    /// </summary>
    [Theory]
    [InlineData("settings.set", false, "true")]
    [InlineData("chat.send", false, "not-allowed")]
    [InlineData("chat.send", true, "true")]
    [InlineData("rewards.create", true, "not-used")]
    public async Task A_page_call_runs_only_when_declared_and_allowed(string name, bool granted, string answer)
    {
        _server.Granted = (_, _) => granted;
        // The result names the widget and call, so the reply proves which widget the server ran
        // the call for.
        _server.Calls = (widget, slot, call, args) => Task.FromResult<object?>(new { ran = widget + "/" + call });
        using var page = await OpenAsync($"?slot=clock&key={_server.PageKey("clock")}");
        await ReceiveAsync(page);

        // The id 7 travels with the call and must come back on the answer so the page can match
        // it.
        await SendAsync(page, $$"""{"cmd":"call","id":7,"name":"{{name}}","args":{} }""");
        var call = (await ReceiveAsync(page)).GetProperty("call");

        Assert.Equal(7, call.GetProperty("id").GetInt32());
        if (answer == "true") Assert.Equal("clock/" + name, call.GetProperty("result").GetProperty("ran").GetString());
        else Assert.Equal(answer, call.GetProperty("error").GetString());
    }

    [Fact]
    public async Task What_a_page_stores_comes_back_to_its_next_page_as_the_storage_feed()
    {
        // A widget of its own, so the kept file is this test's alone.
        var id = "store" + Guid.NewGuid().ToString("N")[..8];
        var folder = Directory.CreateDirectory(Path.Combine(_root, id)).FullName;
        File.WriteAllText(Path.Combine(folder, "widget.json"), $$"""{"id":"{{id}}","uses":[]}""");
        File.WriteAllText(Path.Combine(folder, "widget.html"), "<html><head></head></html>");
        var config = new HubConfig();
        var packs = new PackLibrary(() => config, () => false, _root, _root);
        await using var server = new WidgetServer(new AppLog(), () => Language.English, new StyleLibrary(() => config, packs.Find), packs, _ => "");
        var port = FreePort();
        server.Start(port);
        // Page storage is kept under the shared data directory, outside _root, which is why the
        // finally block deletes it by hand.
        var kept = Path.Combine(Lanlevan.Core.Configuration.LanlevanPaths.DataDirectory, "page-storage", id + ".json");
        try
        {
            using (var first = new ClientWebSocket())
            {
                await first.ConnectAsync(new Uri($"ws://localhost:{port}/ws?slot={id}&key={server.PageKey(id)}"), CancellationToken.None);
                await ReceiveAsync(first);
                await SendAsync(first, """{"cmd":"store","value":{"best":42}}""");
                // The store is written asynchronously, so the test polls up to 100 times 50 ms,
                // five seconds, for the file before closing the first page.
                for (var i = 0; i < 100 && !File.Exists(kept); i++) await Task.Delay(50);
            }

            using var next = new ClientWebSocket();
            await next.ConnectAsync(new Uri($"ws://localhost:{port}/ws?slot={id}&key={server.PageKey(id)}"), CancellationToken.None);
            await ReceiveAsync(next);
            // The storage feed follows the welcome message, carrying the value the earlier page
            // stored.
            var storage = await ReceiveAsync(next);

            Assert.Equal("storage", storage.GetProperty("feed").GetString());
            Assert.Equal(42, storage.GetProperty("data").GetProperty("best").GetInt32());
        }
        finally { File.Delete(kept); }
    }

    [Fact]
    public async Task A_dock_chat_command_is_raised_and_answered_on_its_socket()
    {
        string? asked = null;
        // The event hands over the command's JSON and a callback; calling it sends the given error
        // back to the dock.
        _server.ChatCommandReceived += (command, answer) =>
        {
            asked = command.GetProperty("do").GetString();
            answer("not-connected");
        };
        using var dock = await OpenAsync("?dock=1");
        await ReceiveAsync(dock);

        // The ask number links the command to its answer and must come back unchanged in
        // chatAnswer.
        await SendAsync(dock, """{"cmd":"chat","platform":"twitch","ask":4,"do":"send","text":"hi"}""");
        var reply = (await ReceiveAsync(dock)).GetProperty("chatAnswer");

        Assert.Equal("send", asked);
        Assert.Equal(4, reply.GetProperty("ask").GetInt32());
        Assert.Equal("not-connected", reply.GetProperty("error").GetString());
    }
}

/*
 * The live-socket half of the widget server: how a message goes out and what comes back in. Every
 * send to one socket passes through that socket's own gate, so two pushes never interleave their
 * frames. A whole-state push goes to each role in its own shape: the dock gets everything, a page
 * only its own widget's settings, and a style watcher only the poll, effects and styles. Messages
 * from the dock become the server's events for the host to act on; messages from a page are
 * answered here, after the same permission test the page's script names in its refusals: a call
 * it never declared is "not-used", one the streamer has not allowed is "not-allowed".
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Widget;

public sealed partial class WidgetServer : IAsyncDisposable
{
    /// <summary>
    /// How everything the server sends is written: camelCase property names, enums by name
    /// ("Idle", as the style pages compare them), and dictionary keys as they are, so slots and
    /// string-table keys survive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// This build of the Hub. Pages and the dock compare it with the one they were served with, and
    /// start over when an update replaced the Hub under them.
    /// </summary>
    private static readonly string Build = typeof(WidgetServer).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..12];

    /// <summary>
    /// The Huninn face the dock and the keeper's page are drawn in: Core's Assets/Fonts resource,
    /// read from its resource table directly so the keeper needs no WPF. Empty when the build
    /// carries none, and the pages fall back to their next font.
    /// </summary>
    private static readonly Lazy<byte[]> Font = new(() =>
    {
        var core = typeof(Lanlevan.Core.Configuration.LanlevanPaths).Assembly;
        using var table = core.GetManifestResourceStream(core.GetName().Name + ".g.resources");
        if (table is null) return [];
        using var reader = new System.Resources.ResourceReader(table);
        foreach (System.Collections.DictionaryEntry entry in reader)
        {
            if (entry.Key is string key && key.StartsWith("assets/fonts/", StringComparison.OrdinalIgnoreCase)
                && key.Contains("huninn", StringComparison.OrdinalIgnoreCase)
                && key.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) && entry.Value is Stream font)
            {
                using var bytes = new MemoryStream();
                font.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
        return [];
    });

    /// <summary>
    /// The title bar's logo, <see cref="Lanlevan.Core.Ui.Logo.TitleBytes"/>. Read here rather than
    /// inline in the router, so the router itself loads no WPF-backed type until this route is
    /// asked for.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static byte[] TitleLogo() => Lanlevan.Core.Ui.Logo.TitleBytes;

    /// <summary>A connected widget page: the widget and slot it was served for, and what it may hear.</summary>
    private sealed class PageClient(string widget, string slot, HashSet<string> uses)
    {
        public string Widget { get; } = widget;
        public string Slot { get; } = slot;
        /// <summary>The manifest's uses, as they were when the page connected.</summary>
        public IReadOnlySet<string> Uses { get; } = uses;
        /// <summary>Every feed those uses receive.</summary>
        public IReadOnlySet<string> Feeds { get; } = PackPermissions.FeedsOf(uses);
        public DateTimeOffset Since { get; } = DateTimeOffset.Now;
        /// <summary>The style the page was served in, when it wears one.</summary>
        public string? Style { get; init; }
        /// <summary>"OBS", or the browser's own User-Agent.</summary>
        public string Agent { get; set; } = "";
    }

    /// <summary>Stops the server: both ports, both loops and every socket.</summary>
    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>One text message to one socket, after any send already under way to it.</summary>
    private async Task SendAsync(WebSocket socket, string text, CancellationToken ct)
    {
        var gate = _sending.GetValue(socket, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct); }
        finally { gate.Release(); }
    }

    /// <summary>Sends, and forgets a socket the send fails on.</summary>
    private async Task SendOrForgetAsync(WebSocket socket, string text)
    {
        try { await SendAsync(socket, text, CancellationToken.None); }
        catch (Exception) { Forget(socket); }
    }

    /// <summary>
    /// A whole-state push: the dock gets <paramref name="text"/> as it is, each page its own
    /// widget's part, and each watcher what a style page shows. All sends run side by side.
    /// </summary>
    private async Task SendToAllAsync(string text)
    {
        List<WebSocket> controllers, watchers;
        List<KeyValuePair<WebSocket, PageClient>> pages;
        lock (_clientGate)
        {
            controllers = _clients.Where(c => !_pages.ContainsKey(c) && !_styled.Contains(c)).ToList();
            watchers = _styled.ToList();
            pages = _pages.ToList();
        }

        List<Task> sends = [.. controllers.Select(c => SendOrForgetAsync(c, text))];
        if (watchers.Count > 0)
        {
            var style = StylePayload();
            sends.AddRange(watchers.Select(w => SendOrForgetAsync(w, style)));
        }
        if (pages.Count > 0)
        {
            var snapshot = _packs.Snapshot();
            sends.AddRange(pages.Select(p => SendOrForgetAsync(p.Key, PagePayload(p.Value, snapshot))));
        }
        await Task.WhenAll(sends);
    }

    /// <summary>
    /// What a page hears of the state: its own widget's slots only (its profile, and whether the
    /// widget is still there at all), the volume, the language, its design size and the build.
    /// Each slot's revision is the one its page was built with (the skin's id and version added
    /// for a widget shown through one), so a page starts over only when that really changed.
    /// </summary>
    private string PagePayload(PageClient page, IReadOnlyDictionary<string, PackState> snapshot)
    {
        var pack = _packs.Find(page.Widget);
        return JsonSerializer.Serialize(new
        {
            Packs = snapshot.Where(s => s.Key == page.Widget || s.Key.StartsWith(page.Widget + "/", StringComparison.Ordinal))
                .ToDictionary(s => s.Key, s => pack is null ? s.Value
                    : s.Value with { Revision = ShownRevision(pack, s.Value.Revision, s.Key == page.Widget ? null : s.Key[(page.Widget.Length + 1)..]) }),
            Volume = SoundEffects.Master,
            Language = _language().ToString(),
            Design = DesignOf(page.Slot),
            Build,
        }, Json);
    }

    /// <summary>
    /// What a legacy style page hears: the poll and effect state it draws and the styles it
    /// reloads by. Anything may open a watcher socket, so nothing of the dock's goes here.
    /// </summary>
    private string StylePayload() => JsonSerializer.Serialize(new
    {
        Language = _language().ToString(),
        State = _lastState,
        Targets = _lastTargets,
        Styles = _styles.Snapshot(),
        Build,
    }, Json);

    /// <summary>
    /// One message from the dock, raised as the event that fits it. A message that is not JSON,
    /// or names no command the dock sends, is dropped.
    /// </summary>
    private void OnCommand(WebSocket socket, string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            switch (Text(root, "cmd"))
            {
                case "armed" or "voting" or "rewards":
                    // {cmd, on}: one of the top bar's switches.
                    CommandReceived?.Invoke(Text(root, "cmd")!, root.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True);
                    break;

                case "sections":
                    // {sizes, dock}: the sections' shares after a splitter was dragged, for dock 0, 1 or 2.
                    if (!root.TryGetProperty("sizes", out var sizes) || sizes.ValueKind != JsonValueKind.Array) break;
                    var dock = root.TryGetProperty("dock", out var d) && d.TryGetInt32(out var n) ? n : 0;
                    DockSizesReceived?.Invoke(dock, sizes.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.Number).Select(s => s.GetDouble()).ToList());
                    break;

                case "chat":
                    // {ask, ...}: answered on this socket as {chatAnswer: {ask, error}}, error null when it worked.
                    var ask = root.TryGetProperty("ask", out var a) && a.TryGetInt64(out var number) ? number : 0;
                    ChatCommandReceived?.Invoke(root.Clone(), error =>
                        _ = SendOrForgetAsync(socket, JsonSerializer.Serialize(new { chatAnswer = new { ask, error } }, Json)));
                    break;

                case "moment":
                    // {id, action} to open, delete, dismiss or clear ('*'); {id, title} or {id, seconds} to edit.
                    MomentReceived?.Invoke(Text(root, "id") ?? "", Text(root, "action") ?? "",
                        root.TryGetProperty("seconds", out var s2) && s2.ValueKind == JsonValueKind.Number ? s2.GetDouble() : null,
                        Text(root, "title"));
                    break;

                case "widget":
                    // {widget, profile, key, value}: a widget control on the dock was set.
                    if (!root.TryGetProperty("value", out var value)) break;
                    PackCommandReceived?.Invoke(Text(root, "widget") ?? "", Text(root, "profile")!, Text(root, "key") ?? "", value.Clone());
                    break;

                case "prompt":
                    PromptReceived?.Invoke(Text(root, "widget") ?? "", Text(root, "profile")!, Text(root, "id") ?? "",
                        root.TryGetProperty("value", out var choice) ? choice.ValueKind == JsonValueKind.String ? choice.GetString()! : choice.GetRawText() : "");
                    break;

                case "panel":
                    PanelReceived?.Invoke(Text(root, "widget") ?? "", Text(root, "profile")!, Text(root, "id") ?? "");
                    break;
            }
        }
        catch (JsonException) { }
        catch (Exception e) { _log.Warn("A dock command failed: " + e.Message); }
    }

    /// <summary>
    /// One message from a widget page. Each kind of request is answered on the same socket in the
    /// shape the page's script waits for; the work runs off the receive loop, so a slow answer
    /// never holds up the page's next message.
    /// </summary>
    private void OnPageCommand(PageClient page, WebSocket socket, string json)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException) { return; }
        if (root.ValueKind != JsonValueKind.Object) return;

        // Every answer carries the ask's id back, null when the ask had none.
        var id = root.TryGetProperty("id", out var i) ? i.Clone() : JsonSerializer.SerializeToElement<object?>(null);
        switch (Text(root, "cmd"))
        {
            case "call":
                _ = AnswerCallAsync(page, socket, id, Text(root, "name") ?? "", Argument(root, "args"));
                break;

            case "store":
                // What the widget keeps between sessions, given back as its "storage" feed.
                if (!root.TryGetProperty("value", out var value)) break;
                var stored = value.GetRawText();
                if (Encoding.UTF8.GetByteCount(stored) > PageStorage.MaxBytes)
                {
                    _log.Warn($"Widget {page.Slot} tried to keep more than {PageStorage.MaxBytes / 1024} KB; not saved.");
                    break;
                }
                _ = Task.Run(() =>
                {
                    PageStorage.Write(page.Slot, stored, _log);
                    PageStoreReceived?.Invoke(page.Slot, stored);
                });
                break;

            case "files":
                _ = Task.Run(async () =>
                {
                    object answer;
                    try
                    {
                        if (!page.Uses.Contains("files")) throw new UnauthorizedAccessException("not-used");
                        var names = root.TryGetProperty("names", out var list) && list.ValueKind == JsonValueKind.Array
                            ? list.EnumerateArray().Select(n => n.ValueKind == JsonValueKind.String ? n.GetString()! : n.GetRawText()).ToList()
                            : [];
                        var result = PageFiles.Answer(Text(root, "op") ?? "", Text(root, "path") ?? "", names, Picked(page),
                            AllowedFolders?.Invoke(page.Widget) ?? []);
                        answer = new { files = new { id, ok = true, result } };
                    }
                    catch (Exception e) { answer = new { files = new { id, ok = false, error = e.Message } }; }
                    await SendOrForgetAsync(socket, JsonSerializer.Serialize(answer, Json));
                });
                break;

            case "site":
                _ = AnswerSiteAsync(page, socket, id, Text(root, "source") ?? "", Argument(root, "args"));
                break;

            case "preview":
                // A chat link's preview, for a page that shows the chat; a link the Hub will not look at is never answered.
                if (!page.Uses.Contains("livechat") || Text(root, "url") is not { } url) break;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (PreviewFor(url, root) is not { } asked) return;
                        var preview = await asked;
                        await SendOrForgetAsync(socket, JsonSerializer.Serialize(new
                        {
                            linkpreview = new { url, preview.Title, preview.Description, preview.Site, preview.Image }
                        }, Json));
                    }
                    catch (Exception e) { _log.Warn("A link preview failed: " + e.Message); }
                });
                break;

            case "donationShown":
                if (page.Uses.Contains("donations") && Text(root, "id") is { Length: > 0 } donation)
                    DonationShownReceived?.Invoke(donation);
                break;
        }
    }

    /// <summary>
    /// Runs a page's call through the host once the widget may make it: the permission the call
    /// needs must be in its uses, and granted where the streamer's grant is asked for.
    /// </summary>
    private async Task AnswerCallAsync(PageClient page, WebSocket socket, JsonElement id, string name, JsonElement args)
    {
        object answer;
        try
        {
            var needs = name == "net.fetch" ? NetNeeds(page, args) : PackPermissions.CallNeeds.GetValueOrDefault(name);
            if (needs is not null && !page.Uses.Contains(needs)) throw new UnauthorizedAccessException("not-used");
            if (needs is not null && PackPermissions.NeedsGrant.Contains(needs) && Granted?.Invoke(page.Widget, needs) != true)
                throw new UnauthorizedAccessException("not-allowed");
            if (Calls is null) throw new InvalidOperationException("unknown");
            var result = await Calls(page.Widget, page.Slot, name, args);
            answer = new { call = new { id, ok = true, result } };
        }
        catch (Exception e) { answer = new { call = new { id, ok = false, error = e.Message } }; }
        await SendOrForgetAsync(socket, JsonSerializer.Serialize(answer, Json));
    }

    /// <summary>
    /// A fetch that only reads (GET or HEAD) needs "net:read" when the widget declared it;
    /// anything else, or a widget that declared only writing, needs "net:write".
    /// </summary>
    private static string NetNeeds(PageClient page, JsonElement args)
    {
        var method = (Text(args, "method") ?? "GET").ToUpperInvariant();
        return method is "GET" or "HEAD" && page.Uses.Contains(PackPermissions.NetRead) ? PackPermissions.NetRead : PackPermissions.NetWrite;
    }

    /// <summary>Asks the host for a site source's data, for a widget that uses "site", and answers {site: {id, state, data, stale, at}}.</summary>
    private async Task AnswerSiteAsync(PageClient page, WebSocket socket, JsonElement id, string source, JsonElement args)
    {
        JsonObject answer;
        try
        {
            answer = !page.Uses.Contains("site") ? SiteState("not-used")
                : SiteData is null ? SiteState("failed")
                : await SiteData(source, JsonNode.Parse(args.ValueKind == JsonValueKind.Object ? args.GetRawText() : "{}")!.AsObject(), CancellationToken.None);
        }
        catch (Exception) { answer = SiteState("failed"); }
        answer = answer.DeepClone().AsObject();
        answer["id"] = JsonSerializer.SerializeToNode(id);
        await SendOrForgetAsync(socket, new JsonObject { ["site"] = answer }.ToJsonString());
    }

    /// <summary>An answer with no data, only why.</summary>
    private static JsonObject SiteState(string state) => new()
    {
        ["state"] = state, ["data"] = null, ["stale"] = false, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    /// <summary>The kept files the streamer picked in this page's settings: the only ones it may read by name.</summary>
    private IReadOnlySet<string> Picked(PageClient page)
    {
        var picked = new HashSet<string>(StringComparer.Ordinal);
        var cut = page.Slot.IndexOf('/');
        if (_packs.Find(page.Widget) is not { } pack) return picked;
        void Walk(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String when UserFiles.IsKeptName(value.GetString()!): picked.Add(value.GetString()!); break;
                case JsonValueKind.Array: foreach (var item in value.EnumerateArray()) Walk(item); break;
                case JsonValueKind.Object: foreach (var field in value.EnumerateObject()) Walk(field.Value); break;
            }
        }
        foreach (var setting in _packs.SettingsFor(pack, cut < 0 ? null : page.Slot[(cut + 1)..]).Values) Walk(setting);
        return picked;
    }

    /// <summary>A string field, or null when it is missing or not a string.</summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>A field as it is, or an empty object when it is missing.</summary>
    private static JsonElement Argument(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value : JsonSerializer.SerializeToElement(new { });
}

/*
 * Runs the local HTTP server that hands widget pages to the streaming app and keeps those pages in
 * step with the product over WebSockets. Start binds a localhost port, retrying while an older
 * process lets go of it, then opens a second port one higher for pages that embed other sites.
 * Each listener feeds an accept loop that hands every request off without waiting for it.
 * Connected sockets live in shared sets behind one lock: callers copy a snapshot under the lock
 * and send outside it, and a socket whose send fails is dropped from every set. State goes out as
 * whole-payload broadcasts built from the last poll, effect and dock values, or as named feeds
 * whose latest value is kept for pages that join late.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Media;
using Lanlevan.Hub.Watchers;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// The local web server that OBS shows the widgets from.
///
/// <para>It listens only on <c>localhost</c>, which Windows lets without admin rights,
/// serves the widget pages, and pushes the widgets' state over a WebSocket the moment it
/// changes.</para>
/// </summary>
public sealed partial class WidgetServer : IAsyncDisposable
{
    private readonly AppLog _log;
    /// <summary>
    /// Read again on every page build and payload, so a language switch shows in the next page
    /// served or state pushed.
    /// </summary>
    private readonly Func<Language> _language;
    private readonly StyleLibrary _styles;
    private readonly PackLibrary _packs;
    private readonly Func<int, string> _iconPath;
    /// <summary>
    /// Null until Start succeeds and again after StopAsync, which is what IsRunning and StopAsync's
    /// early return test.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// One source shared by both accept loops, so a single cancel in StopAsync ends the main port
    /// and the embed port together.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    // Pages that show other sites get a port of their own.
    private HttpListener? _embedListener;
    private Task? _embedLoop;

    /// <summary>
    /// The file name TilePicture looks for in a style's folder, and in the bundled pack's folder
    /// for a built-in style.
    /// </summary>
    private const string TilePictureName = "tile.webp";

    /// <summary>
    /// Every browser watching a widget, and the pages among them with what they subscribe
    /// to. <see cref="_clientGate"/> covers both sets and the pages table together; sends
    /// run per socket and off the lock, so the slowest client blocks only itself.
    /// </summary>
    private readonly List<WebSocket> _clients = new();
    /// <summary>
    /// A socket appears here only once it is a page with a slot and feed subscriptions; Connections
    /// reports any other open socket in _clients as a watcher.
    /// </summary>
    private readonly Dictionary<WebSocket, PageClient> _pages = new();

    /// <summary>
    /// Kept in step with the other two sets: Forget and StopAsync clear it under the same lock.
    /// </summary>
    private readonly HashSet<WebSocket> _styled = new();

    /// <summary>
    /// Thirty-two random bytes drawn once per instance. PageKey, ArtKey and StyleKey all derive
    /// from it, so their values hold only for as long as this object lives.
    /// </summary>
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    /// <summary>Each feed's last data on record, for a page that joins late.</summary>
    private readonly ConcurrentDictionary<string, object?> _feeds = new();
    /// <summary>
    /// Weakly keyed, so an entry lasts only as long as its socket object is reachable and needs no
    /// removal when a socket is forgotten.
    /// </summary>
    private readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> _sending = new();
    /// <summary>
    /// A .NET 9 Lock that guards _clients, _pages and _styled as one unit; no send is ever awaited
    /// while it is held.
    /// </summary>
    private readonly Lock _clientGate = new();

    /// <summary>
    /// These start as idle and empty values, so a page that connects before any broadcast still
    /// receives a complete payload.
    /// </summary>
    private PollState _lastState = PollState.Idle;
    private IReadOnlyList<StatusTarget> _lastTargets = Array.Empty<StatusTarget>();
    private DockState _lastDock = DockState.Empty;

    /// <summary>Every live page's slot, who it is and since when, in slot order. For the connection log.</summary>
    public (IReadOnlyList<(string Slot, DateTimeOffset Since, string Agent)> Items, int Watchers) Connections()
    {
        // The page list and the watcher count are read under one lock, so both come from the same
        // moment.
        lock (_clientGate)
        {
            List<(string Slot, DateTimeOffset Since, string Agent)> items = [];
            // Entries are sorted by slot. For example, five open sockets of which three are
            // registered pages give three items and a watcher count of two.
            items.AddRange(_pages.Values.Select(p => (p.Slot, p.Since, p.Agent)).OrderBy(p => p.Slot));
            // Everything that holds a widget socket open without being one of ours.
            return (items, _clients.Count - _pages.Count);
        }
    }

    /// <summary>
    /// Raised when the widget page calls a timer action. The consumer parses and executes
    /// it with its usual feedback, since a press from the browser is the same request as a
    /// chat one.
    /// </summary>
    public event Action<string, bool>? CommandReceived;

    /// <summary>
    /// Raised when a page sends a message for a pack to deal with: answers, plays, drags,
    /// the ready that lets the host push its content.
    /// </summary>
    public event Action<string, string, string, JsonElement>? PackCommandReceived;

    /// <summary>A chat command a page sent, with the callback that carries the reply back to it.</summary>
    public event Action<JsonElement, Action<string>>? ChatCommandReceived;

    /// <summary>Raised when a page reports the dock sizes it was built to.</summary>
    public event Action<int, IReadOnlyList<double>>? DockSizesReceived;

    /// <summary>A dock moment closed: a viewer reaction, a wheel landing, deal or raffle user, or a tap.</summary>
    public event Action<string, string, double?, string?>? MomentReceived;

    /// <summary>A prompt the dock's owner took, named by user, prompt, index and choice.</summary>
    public event Action<string, string, string, string>? PromptReceived;

    /// <summary>The prompts being asked now, replayed to any page that joins late.</summary>
    public Func<IReadOnlyList<DockPrompt>>? Prompts { get; set; }

    /// <summary>The watcher panels being shown now, replayed to a page that joins late.</summary>
    public Func<IReadOnlyList<WatcherPanel>>? Panels { get; set; }

    /// <summary>A panel's settings, as its dock reported them: watcher, viewer and the blob.</summary>
    public event Action<string, string, string>? PanelReceived;

    /// <summary>The media service, for the browser to ask for the current track's cover.</summary>
    public MediaService? Media { get; set; }

    /// <summary>The one key that answers for any one track: <see cref="Port"/> deliberately not in the key, so a restart mints the same cover address - HTTP caches by URL, and a port-scoped key minted a fresh one on every launch, stranding every page's cached art.</summary>
    private string ArtKey => PageKey("\0art");

    /// <summary>Where a page reads a track's cover: from the host, not through any app.</summary>
    public string ArtworkPath(string id) => "/media/art/" + ArtKey + "/" + Uri.EscapeDataString(id);

    /// <summary>A page's name on the wire: its slot behind a secret, so pages cannot take each other's feeds by guessing ids.</summary>
    public string PageKey(string slot) => Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(slot))).Substring(0, 32);

    /// <summary>The stylesheet URL a styled page's header pins: a host value that never moves, since an options change must reskin the page in place rather than re-add it.</summary>
    private string StyleKey(string slot, string style) => PageKey("\0style/" + style + "/" + slot);

    /// <summary>The product's verb dispatch, for a pack's pages to call its backend by slot without addressing a profile.</summary>
    public Func<string, System.Collections.Specialized.NameValueCollection, Task<object?>>? Api { get; set; }

    /// <summary>A manifest's grants for an outside origin, the folders on top of what the kit already lets.</summary>
    public Func<string, IReadOnlyList<string>>? AllowedFolders { get; set; }

    /// <summary>
    /// A manifest's suggested design size. The query argument is the part of the slot after
    /// its first <c>/</c> when it has one; null for the pack's default stage.
    /// </summary>
    public Func<InstalledPack, string?, (int W, int H)>? DesignSize { get; set; }

    /// <summary>
    /// Resolves a slot to the pack's design size as a two-element array. The text before the first
    /// slash names the pack, and the rest is the stage.
    /// </summary>
    private int[]? DesignOf(string slot)
    {
        // For example, "quiz/wide" looks up pack "quiz" with stage "wide", while a plain "quiz"
        // looks up the same pack with a null stage.
        int cut = slot.IndexOf('/');
        // Returns null when no DesignSize callback is set or the pack is not installed.
        if (DesignSize is null || _packs.Find(cut < 0 ? slot : slot[..cut]) is not { } pack)
            return null;
        // An exception thrown by the callback also yields null, so one faulty manifest cannot
        // break whoever asked.
        try
        {
            (int w, int h) = DesignSize(pack, cut < 0 ? null : slot[(cut + 1)..]);
            // The size goes out as an array, ready to serialize as [w, h].
            return [w, h];
        }
        catch (Exception) { return null; }
    }

    /// <summary>Whether a manifest's requirement holds: the one membership test the grants, the entries and the top row all share.</summary>
    public Func<string, string, bool>? Granted { get; set; }

    /// <summary>A slot's Calls: the addressed target, the method, then its arguments.</summary>
    public Func<string, string, string, JsonElement, Task<object?>>? Calls { get; set; }

    /// <summary>The slot-feed key the widget runs with; pages on remote machines send it with their header.</summary>
    public Func<string?>? ApiKey { get; set; }

    /// <summary>
    /// A website tile asking for its page's data: the consumer fetches what matches and
    /// hands back the entry to answer with.
    /// </summary>
    public Func<string, JsonObject, CancellationToken, Task<JsonObject>>? SiteData { get; set; }

    /// <summary>A pack's own data channel: what a page stores, never reaching the host.</summary>
    public event Action<string, string>? PageStoreReceived;

    /// <summary>A page reported that a donation was shown.</summary>
    public event Action<string>? DonationShownReceived;

    /// <summary>The host's view of a slot feed, for a page that joins late. Null until the product has one.</summary>
    public Func<string, string, object?>? SlotFeed { get; set; }

    /// <summary>
    /// Sends one product's message to every page subscribed to it, AND records that latest
    /// message keyed by its feed (e.g. "voting", "dongles", "streamlink", "dock", "effects"),
    /// so a host-rendered tile that loads late or reconnects can adopt the exact product state
    /// straight from its snapshot instead of rebuilding it. Subscription preserves the narrow
    /// attach filter: a voting message reaches only voting subscribers, so a roulette/dongle/dock
    /// tile never has to ignore another product's traffic.
    /// </summary>
    public void SetFeed(string feed, object data)
    {
        // The value is recorded before sending, so a page that connects while the send is in
        // flight still finds the new value.
        _feeds[feed] = data;
        // The message is shaped as { feed, data } using the shared Json options. A null slot means
        // pages in every slot receive it, as long as they subscribe to this feed.
        SendToPagesAsync(feed, JsonSerializer.Serialize(new { feed, data }, Json), null);
    }

    /// <summary>Resets a slot feed without sending it: the startup default, committed where connecting pages can read it.</summary>
    public void KeepFeed(string feed, object data) => _feeds[feed] = data;

    /// <summary>Sends a one-off event, not recorded, to the pages that subscribe to <paramref name="feed"/>. <paramref name="allowed"/> filters the pages by their widget.</summary>
    public void SendEvent(string feed, object data, Func<string, bool>? allowed = null) => SendToPagesAsync(feed, JsonSerializer.Serialize(new { @event = feed, data }, Json), null, allowed);

    /// <summary>A feed value for one slot only: sent to that slot's pages that subscribe to the feed, and not recorded.</summary>
    public void SetSlotFeed(string slot, string feed, object data) => SendToPagesAsync(feed, JsonSerializer.Serialize(new { feed, data }, Json), slot);
    /// <summary>
    /// Distinct, because several pages can sit in one slot, and each slot should be listed once.
    /// </summary>
    public IReadOnlyList<string> SlotsUsing(string feed)
    {
        lock (_clientGate) { List<string> s = new(); s.AddRange(_pages.Values.Where(p => p.Feeds.Contains(feed)).Select(p => p.Slot).Distinct()); return s; }
    }
    /// <summary>Whether any page subscribes to the feed: lets the host skip several feeds' worth of custom rendering: dice, roulette, dock, effects, when nothing is there to put it in.</summary>
    public bool AnyPageUses(string feed)
    {
        // Checked under the lock so the answer reflects one consistent set of subscriptions.
        lock (_clientGate) return _pages.Values.Any(p => p.Feeds.Contains(feed));
    }
    /// <summary>
    /// All three filters must pass: the page subscribes to the feed, its slot matches when one is
    /// given, and its widget passes the allowed callback when one is given.
    /// </summary>
    private async Task SendToPagesAsync(string feed, string text, string? slot, Func<string, bool>? allowed = null)
    {
        // The subscribers are copied out under the lock so the awaits below run without holding
        // it.
        List<WebSocket> subscribers;
        lock (_clientGate)
            subscribers = _pages
                .Where(p => p.Value.Feeds.Contains(feed) && (slot is null || p.Value.Slot == slot) && (allowed is null || allowed(p.Value.Widget)))
                .Select(p => p.Key).ToList();
        // Sockets are sent to one after another. A socket whose send throws is forgotten, and the
        // loop carries on with the rest.
        foreach (WebSocket socket in subscribers)
            try { await SendAsync(socket, text, CancellationToken.None); }
            catch (Exception) { Forget(socket); }
    }
    private void Forget(WebSocket socket)
    {
        // Removes the socket from all three sets in one locked step; removing a socket a set does
        // not hold does nothing.
        lock (_clientGate) { _clients.Remove(socket); _pages.Remove(socket); _styled.Remove(socket); }
    }

    /// <summary>
    /// Only stores what it is given; nothing listens until Start is called.
    /// </summary>
    public WidgetServer(
        AppLog log,
        Func<Language> language,
        StyleLibrary styles,
        PackLibrary packs,
        Func<int, string> iconPath)
    {
        // These are the dependencies that page building and the state payload read from.
        _log = log;
        _language = language;
        _styles = styles;
        _packs = packs;
        _iconPath = iconPath;
    }

    /// <summary>
    /// Rebuilt on every call: for each available language, only the keys under the widget, effect,
    /// dock and trigger prefixes, plus "vote.result" and "unit.s".
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> WidgetStrings() =>
        Strings.Available.ToDictionary(
            l => l.ToString(),
            l => Strings.All(l).Where(pair =>
                pair.Key.StartsWith("widget.", StringComparison.Ordinal) || pair.Key.StartsWith("effect.", StringComparison.Ordinal) || pair.Key.StartsWith("dock.", StringComparison.Ordinal)
                    || pair.Key.StartsWith("trigger.", StringComparison.Ordinal)
                    || pair.Key == "vote.result" || pair.Key == "unit.s")
                .ToDictionary(pair => pair.Key, pair => pair.Value));

    /// <summary>
    /// Each Replace matches its marker together with the default literal that follows it, so a page
    /// that lacks a marker is left unchanged at that spot.
    /// </summary>
    private string BuildPage(string html) =>
        html.Replace("/*__STRINGS__*/{}", JsonSerializer.Serialize(WidgetStrings(), Json))
            .Replace("/*__LANG__*/'English'", $"'{_language()}'")
            .Replace("/*__VERSION__*/''", "'1.8.0'")
            .Replace("/*__BUILD__*/''", "'" + Build + "'");

    // What a viewer asked to be shown instead: the thumbnail path renders the pool's entry
    // in place, at the source the preview or a row's frame was already built from. null for
    // the running click path, which is every other caller.
    private string BuildStylePage(WidgetKind kind, bool preview, InstalledStyle? thumbnail = null)
    {
        // A thumbnail's style takes the place of the active one; without a thumbnail, the page
        // shows whatever style is active for this kind.
        InstalledStyle style = thumbnail ?? _styles.Active(kind);
        // The options are looked up for the style actually rendered, so a thumbnail shows with its
        // own saved options rather than the active style's.
        IReadOnlyDictionary<string, JsonElement> options = _styles.OptionsFor(kind, style);
        // A thumbnail always counts as a preview, even when the caller passed preview as false.
        string body = StyleRuntime.Inject(style.Html, new
        {
            Widget = WidgetKinds.LegacyId(kind),
            StyleId = style.Id,
            StyleVersion = style.Manifest.Version,
            Options = options,
            Strings = WidgetStrings(),
            Language = _language().ToString(),
            Preview = preview || thumbnail is not null,
            Thumbnail = thumbnail is not null,
        });
        // For example, kind "timer" with style "my style" gives the folder
        // "/style/timer/@my%20style/" for a thumbnail and "/style/timer/" for the active page.
        string urlDir = thumbnail is null
            ? "/style/" + kind.Id + "/"
            : $"/style/{kind.Id}/@{Uri.EscapeDataString(style.Id)}/";
        // Relative asset and import URLs resolve against the style's folder, not the URL
        // the page is served at.
        int head = body.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        // The base tag goes straight after the first head tag, matched without regard to case. A
        // page with no head tag is served as it is, without a base tag.
        return head < 0
            ? body
            : body.Insert(head + "<head>".Length, "\n<base href=\"" + urlDir + "\">");
    }

    /// <summary>
    /// Styles installed for use are checked first, then the preview pool, so a thumbnail can show a
    /// style that is not yet installed.
    /// </summary>
    private InstalledStyle? ThumbnailStyle(WidgetKind kind, string id) =>
        _styles.Find(kind, id) ?? _styles.FindPreview(kind, id);

    /// <summary>
    /// The one URL for a style's own thumbnail: a cheap live render of its own page,
    /// addressed per style so the browser's image cache keys it, with no generated file
    /// to go stale. <paramref name="styleId"/> is the resolved target id.
    /// </summary>
    public string ThumbnailUrl(WidgetKind kind, string styleId) =>
        $"http://localhost:{Port}/thumb/{kind.Id}/{Uri.EscapeDataString(styleId)}";

    /// <summary>
    /// A style's tile picture: <c>tile.webp</c> beside its page. A user style keeps its own
    /// in its folder; a built-in's is the bundled pack's (the style is the pack). Null when
    /// this style has none, and the tile keeps its live render.
    /// </summary>
    public string? TilePicture(WidgetKind kind, string styleId)
    {
        // An unknown style id has no picture at all.
        InstalledStyle? held = ThumbnailStyle(kind, styleId);
        if (held is null) { return null; }
        // A built-in style's picture lives in the bundled pack's folder.
        string? folder = held.BuiltIn ? _packs.Find(kind.Id)?.Folder : held.Folder;
        string? path = folder is null ? null : Path.Combine(folder, TilePictureName);
        // A path is returned only when the file really exists; otherwise the tile keeps its live
        // render.
        return path is not null && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The page for a thumbnail that has a picture: only the picture, filling the frame on a
    /// transparent page.
    /// </summary>
    private static string TilePicturePage(WidgetKind kind, string styleId) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><style>"
        + "html, body { margin: 0; height: 100%; background: transparent; overflow: hidden; }"
        + "img { display: block; width: 100%; height: 100%; object-fit: contain; }"
        + "</style></head><body>"
        + $"<img alt=\"\" src=\"/tile-picture/{Uri.EscapeDataString(kind.Id)}/{Uri.EscapeDataString(styleId)}\">"
        + "</body></html>";

    /// <summary>
    /// The content policy a style page runs under: sandboxed scripts, with
    /// `wasm-unsafe-eval` only where the page carries wasm. Connections are confined to
    /// this host.
    /// </summary>
    private string StylePolicy(bool wasm = false)
    {
        string self = $"http://localhost:{Port}";
        // The page starts from 'none' for every kind of resource; the parts below open only
        // scripts, styles, images, fonts, media and the WebSocket.
        string basePolicy = $"sandbox allow-scripts; default-src 'none'; ";
        string scripts = $"script-src 'unsafe-inline'{(wasm ? " 'wasm-unsafe-eval'" : "")} {self}; style-src 'unsafe-inline' {self}; ";
        string media = $"img-src {self} data: blob:; font-src {self} data:; media-src {self} data: blob:; ";
        // Only the WebSocket on the main port is allowed for connections, so the embed port is not
        // among the reachable sources.
        return basePolicy + scripts + media + $"connect-src ws://localhost:{Port}";
    }

    /// <summary>Whether the page is currently being served.</summary>
    public bool IsRunning => _listener?.IsListening == true;

    /// <summary>The port the page is served on, once <see cref="Start"/> has been called.</summary>
    public int Port { get; private set; }

    /// <summary>Where pages that carry other sites run: a port of their own. 0 when it could not be had.</summary>
    public int EmbedPort { get; private set; }

    /// <summary>
    /// True only while the embed listener exists and is still listening; after a failed bind it
    /// stays false for the rest of the run.
    /// </summary>
    private bool EmbedRunning => _embedListener?.IsListening == true;

    /// <summary>The address OBS loads as a browser source.</summary>
    public string Url => $"http://localhost:{Port}/";

    /// <summary>The same state as JSON, for the status sketch</summary>
    public string StatusUrl => $"http://localhost:{Port}/status";

    /// <summary>True once OBS has reported the live dock, not just been pointed at it: someone loading the URL by hand must not unseat the shelf it is also painting.</summary>
    public bool DockSeenInObs { get; private set; }
    /// <summary>Fires once, when OBS first shows up as the dock: the app's cue to hand back the window it was holding open.</summary>
    public event Action? DockOpenedInObs;

    public string DockUrl => $"http://localhost:{Port}/dock";

    /// <summary>A live preview of any widget: the nav's previews, served with the raw palette instead of the widget's OBS theme.</summary>
    public string PreviewUrl(WidgetKind kind) => $"http://localhost:{Port}/preview/{Uri.EscapeDataString(kind.Id)}";

    /// <summary>
    /// The end-to-end view of a style: its actual preview page, built through the same
    /// path the widget uses at runtime, shown in the viewer at the given size and in the
    /// app's own theme.
    /// </summary>
    public string ViewerUrl(WidgetKind kind, int width, int height, string hint) =>
        $"http://localhost:{Port}/viewer?src={Uri.EscapeDataString(PreviewUrl(kind))}&w={width}&h={height}&hint={Uri.EscapeDataString(hint)}" + ViewerTheme;

    private static string ViewerTheme
    {
        get
        {
            // The accent colour goes into the query as lowercase hex. For example, R=255, G=128,
            // B=0 gives "&hl=ff8000", and a light theme adds "&light=1" in front.
            System.Windows.Media.Color a = Core.Ui.Palette.ColorOf("Accent");
            return (Core.Ui.Palette.Current == Core.Ui.AppTheme.Light ? "&light=1" : "")
                + $"&hl={a.R:x2}{a.G:x2}{a.B:x2}";
        }
    }

    /// <summary>The page for any pack, by its id.</summary>
    public string UrlFor(WidgetKind kind) => PackUrl(kind.Id);

    /// <summary>The page for a pack, with the profile it is watching: the host stays generic, the pack renders from what it sends.</summary>
    public string PackUrl(string id, string? profile = null) =>
        $"http://localhost:{Port}/w/{Uri.EscapeDataString(id)}" + (string.IsNullOrEmpty(profile) ? "" : "/" + Uri.EscapeDataString(profile));

    /// <summary>A pack's page as a still.</summary>
    public string PackPreviewUrl(string id, string? profile = null) => PackUrl(id, profile) + "?preview";

    /// <summary>A pack's preview in the shared viewer: by any slot and profile its names came from, spoken by those names.</summary>
    public string PackViewerUrl(string id, string? profile, int width, int height, string hint, string? parts = null, bool pointer = false) =>
        $"http://localhost:{Port}/viewer?src={Uri.EscapeDataString(PackPreviewUrl(id, profile))}&w={width}&h={height}&hint={Uri.EscapeDataString(hint)}" + ViewerTheme
        + (parts is null ? "" : "&parts=" + Uri.EscapeDataString(parts))
        + (pointer ? "&pointer=1" : "");

    /// <summary>
    /// Starts the local widget server on the given port, retrying a moment when something is
    /// still holding it: Windows keeps a just-closed listener's port bound for a few seconds,
    /// so an update that restarts the product straight away would come back failing.
    /// Returns false when it could not start at all.
    /// </summary>
    public bool Start(int port)
    {
        // A second Start while the server is running leaves the current port and listener as they
        // are.
        if (IsRunning) return true;
        // Port is set before binding, so the URLs built during a failed start already name the
        // port that was asked for.
        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://localhost:{port}/");

        // freed keeps the retry loop going once the port holder has agreed to leave. handovered
        // allows the leftover-process cleanup to run only once.
        bool freed = false;
        bool handovered = false;
        // The loop has no natural end: it leaves only through a successful Start or through the
        // failure return.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // On success, the loop exits with _listener bound to the port.
                _listener.Start();
                break;
            }
            catch (HttpListenerException ex)
            {
                // Reset before retrying, whatever was holding the port: the first attempt
                // may have failed part-way through prefix registration, which Start cannot
                // be retried past from the same instance.
                _listener.Close();
                // After the last failed attempt _listener stays null, so IsRunning reports false
                // and StopAsync has nothing to stop.
                _listener = null;
                // Twenty-four comes to six seconds.
                if (attempt < 24 && DockKeeper.AskToLeave(port) | freed)
                {
                    freed = true;
                    // A fresh listener is made for each attempt, because the failed one has
                    // already been closed.
                    Thread.Sleep(250);
                    _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://localhost:{port}/");
                    continue;
                }
                // An old process the update left running behind: end it, once, and try again.
                if (!handovered && Lanlevan.Core.Updates.UpdateHandover.EndLeftovers())
                {
                    handovered = true;
                    freed = true;
                    _log.Info("Ended a copy of lanlevan left running from an earlier update, which held the widget port.");
                    Thread.Sleep(250);
                    _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://localhost:{port}/");
                    continue;
                }
                // Both ways of freeing the port have been spent, so the failure is logged and the
                // caller is told the server did not start.
                _log.Error($"Widget server could not start on port {port}: {ex.Message}");
                return false;
            }
        }

        _cts = new CancellationTokenSource();
        // A local copy is taken, so the loop keeps the listener that actually started even after
        // StopAsync sets the field to null.
        HttpListener? listener = _listener;
        _acceptLoop = Task.Run(() => AcceptLoopAsync(listener, _cts.Token));
        _log.Info("Widget served at " + Url + " - add it as an OBS browser source.");
        // The embed port is always the next one up; for example, 8080 gives 8081. Failing to get
        // it is logged but does not make Start fail.
        StartEmbedPort(port + 1, _cts.Token);
        return true;
    }

    /// <summary>
    /// The second port: pages that show other sites, on their own. A port that is taken
    /// leaves those sites off for the run.
    /// </summary>
    private void StartEmbedPort(int port, CancellationToken ct)
    {
        // Unlike the main port, there is no retry here; a single failed bind turns embedded sites
        // off for the whole run.
        HttpListener listener = new();
        listener.Prefixes.Add($"http://localhost:{port}/");
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            _log.Warn($"Widgets that show other sites could not get port {port}: {ex.Message}. They run without those sites.");
            // The listener is closed and EmbedPort set to 0, which callers read as embedded sites
            // being off.
            listener.Close();
            EmbedPort = 0;
            return;
        }
        _embedListener = listener;
        EmbedPort = port;
        // This loop uses the main loop's token, so cancelling one cancels both.
        _embedLoop = Task.Run(() => AcceptLoopAsync(listener, ct));
    }

    public async Task StopAsync()
    {
        // Nothing to stop when Start never succeeded or the server is already stopped.
        if (_listener is null) { return; }

        // Cancelling comes first so the accept loops see it. Stopping the listeners then makes a
        // pending GetContextAsync fail, and the loop breaks on that failure.
        if (_cts is not null) { await _cts.CancelAsync(); }

        _listener.Stop();
        _listener.Close();
        _listener = null;
        // EmbedPort goes back to 0, but Port keeps its last value.
        if (_embedListener is not null) { _embedListener.Stop(); _embedListener.Close(); _embedListener = null; EmbedPort = 0; }

        // The socket lists are copied and cleared under the lock, so no send started from here on
        // can find an old socket.
        List<WebSocket> clients;
        lock (_clientGate)
        {
            clients = _clients.ToList();
            _clients.Clear();
            _pages.Clear();
            _styled.Clear();
        }

        // Dropped, so every browser starts the next run fresh.
        foreach (WebSocket client in clients)
        {
            // Aborting rather than closing with a handshake means a client that does not respond
            // cannot hold up the shutdown; any error it raises is ignored.
            try { client.Abort(); client.Dispose(); }
            catch (Exception) { }
        }

        // Awaited only so the loops are finished before the token is disposed; how each loop ended
        // does not matter here.
        if (_acceptLoop is not null) { try { await _acceptLoop; } catch (Exception) { } }
        if (_embedLoop is not null) { try { await _embedLoop; } catch (Exception) { } }
        _cts?.Dispose();
        _cts = null;
        _acceptLoop = null;
        _embedLoop = null;
        _log.Info("Widget server stopped.");
    }

    /// <summary>
    /// Pushes a new state to every connected widget. Called once per transition, so a busy
    /// chat of voters does not cause a busy OBS.
    /// </summary>
    public void Broadcast(PollState state)
    {
        // Stored first, so a later push from any of the other broadcast methods also carries this
        // state.
        _lastState = state;
        SendToAllAsync(Serialize());
    }


    /// <summary>Pushes the effect targets derived from the state, independently of the raw state.</summary>
    public void BroadcastEffects(IReadOnlyList<StatusTarget> targets)
    {
        // Kept on its own, so the poll state and the effect targets change independently while
        // each push still carries both.
        _lastTargets = targets;
        SendToAllAsync(Serialize());
    }

    /// <summary>Pushes the live dock status.</summary>
    public void BroadcastDock(DockState dock)
    {
        // Every push serializes the full payload, so dock changes reach pages in the same message
        // as the poll and effect state.
        _lastDock = dock;
        SendToAllAsync(Serialize());
    }

    /// <summary>Forces a re-push without changing state, so a page that loaded before custom styles finished loading picks them up.</summary>
    public void Refresh() => SendToAllAsync(Serialize());

    /// <summary>
    /// The whole payload is rebuilt on every push, calling the Prompts and Panels callbacks each
    /// time. A callback that is not set contributes an empty list.
    /// </summary>
    private string Serialize() => JsonSerializer.Serialize(new WidgetPayload(
        _language().ToString(),
        _lastState,
        _lastTargets,
        _styles.Snapshot(),
        _lastDock,
        _packs.Snapshot(),
        _packs.DockControls(),
        Prompts?.Invoke() ?? Array.Empty<DockPrompt>(),
        Panels?.Invoke() ?? Array.Empty<WatcherPanel>(),
        Build), Json);

    /// <summary>
    /// Serves one listener; the same method runs for both the main port and the embed port.
    /// </summary>
    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        // The loop also ends when the listener stops listening, even without cancellation.
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            // An exception here means the listener was stopped or closed, so the loop simply ends.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { break; }
            // Each request is handled without being awaited, so a slow page or a long-lived
            // WebSocket never holds up the next request.
            _ = HandleAsync(context, ct);
        }
    }
}

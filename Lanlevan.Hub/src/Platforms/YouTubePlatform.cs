/*
 * Watches a linked channel for a live broadcast, opens its chat and polls it page by page until
 * the chat stops giving pages, then waits a minute and looks again. The first page goes out as one
 * backlog. Later pages go out one message at a time, along with removals, events and pin banner
 * changes, after an id guard that drops repeats. Linking, adopting and unlinking all stop the
 * running loop before they change the saved channel, and linking and adopting start it again
 * afterwards, so only one loop reads at a time. Status is rebuilt from the current fields on every
 * read, and StatusChanged fires when any of them moves.
 */
using System.Net.Http;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub.Platforms;

/// <summary>YouTube Live: the public chat of a linked channel's broadcast, read
/// from its watch page (see YouTubeChat for the wire). A channel finds whatever
/// is live right now and moves on to the next broadcast when that one ends.
/// The link comes from the account (LinkAsync) or from the synced account
/// (AdoptAsync); an older link that only carried a channel URL still reads.
/// Besides chat, the broadcast's pin banners (PinChanged), message removals
/// (ChatRemoved), events and the concurrent-viewers count are passed on.</summary>
public sealed class YouTubePlatform : IStreamPlatform, ISyncedPlatform
{
    private readonly AppLog _log;
    private readonly Func<HubConfig> _config;
    private readonly Action _save;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private PlatformState _state;
    private string? _detail;
    /// <summary>
    /// Null when unlinked; true while a broadcast is found, even one with chat off; false once a
    /// broadcast has ended.
    /// </summary>
    private bool? _live;
    private int? _viewers;

    // Dedup inside one broadcast: the bootstrap and early pages overlap.
    private readonly HashSet<string> _seen = new();
    /// <summary>
    /// Arrival order of the ids in _seen, so the oldest can be evicted once more than 5000 are
    /// kept.
    /// </summary>
    private readonly Queue<string> _seenOrder = new();

    public YouTubePlatform(AppLog log, Func<HubConfig> config, Action save)
    {
        _log = log;
        _config = config;
        _save = save;
        // Linked: open straight on Connecting, so the first render doesn't
        // flash "not linked" before the loop starts.
        if (Linked) _state = PlatformState.Connecting;
    }

    private PlatformSettings Settings => _config().Platforms;
    /// <summary>
    /// A link counts if it carries either the channel id or the older channel URL.
    /// </summary>
    private bool Linked => Settings.YouTubeChannelId.Length > 0 || Settings.YouTubeChannel.Length > 0;

    public string Id => "youtube";
    public string Name => "YouTube";
    public string LinkKind => "oauth";

    /// <summary>
    /// Linking overrides the loop's state, and the live flag is hidden while not linked. The last
    /// argument is true for an older URL-only link, or when the server asked for proof of the
    /// channel.
    /// </summary>
    public PlatformStatus Status => new(Id, Name,
        _linking ? PlatformState.Linking : _state, Linked ? Settings.YouTubeName ?? Settings.YouTubeChannel : null, _state != PlatformState.NotLinked ? _live : null, _detail,
        _linking ? _code : null,
        Settings.YouTubeChannelId.Length == 0 && Settings.YouTubeChannel.Length > 0 || _proofWanted);

    public event Action<LiveChatMessage>? ChatReceived;
    public event Action<IReadOnlyList<LiveChatMessage>>? BacklogReceived;
    public event Action<LiveChatRemoval>? ChatRemoved;
    public event Action<LivePin?>? PinChanged;
    public event Action<LiveEvent>? EventReceived;
    public event Action? StatusChanged;

    /// <summary>The device code while linking is showing it, or null
    /// otherwise.</summary>
    private string? _code;
    /// <summary>True while LinkAsync waits on the link, whatever the outcome:
    /// the status then says Linking.</summary>
    private bool _linking;

    public async Task<string?> LinkAsync(string input, CancellationToken ct)
    {
        _code = null;
        _linking = true;
        StatusChanged?.Invoke();
        ProvenChannel? channel;
        string? error;
        // The finally clears Linking and the code even when the link throws or is cancelled, so
        // the status never stays on Linking.
        try
        {
            (channel, error) = await PlatformLink.LinkAsync(
                Id, _log, code => { _code = code; StatusChanged?.Invoke(); }, ct);
        }
        finally
        {
            _linking = false;
            _code = null;
            StatusChanged?.Invoke();
        }
        // On failure the running loop and the saved link are left as they were.
        if (channel is null) return error;

        // The old loop is stopped before the settings change, then a new loop is started on the
        // new id.
        await StopAsync();
        Settings.YouTubeChannelId = channel.Id;
        Settings.YouTubeName = channel.Name;
        Settings.YouTubeChannel = ""; // a link from before the id carried the URL
        _save();
        _proofWanted = false;
        _log.Info($"YouTube linked: {channel.Name} ({channel.Id}).");
        Start();
        return null;
    }

    /// <summary>The linked channel id, null under the legacy link, or ""
    /// when unlinked.</summary>
    public string? CurrentId => Settings.YouTubeChannelId.Length > 0 ? Settings.YouTubeChannelId
        : Settings.YouTubeChannel.Length > 0 ? null : "";

    /// <summary>
    /// A legacy URL-only link yields a null side and no link yields an empty side. A linked id uses
    /// the saved name, or the id itself where no name is saved.
    /// </summary>
    public Task<SyncedSide> SideAsync(CancellationToken ct) => Task.FromResult(CurrentId switch
    {
        null => null!,
        "" => new SyncedSide(null, null, null),
        _ => new SyncedSide(new SyncedChannel(CurrentId!, Settings.YouTubeName ?? CurrentId!, ""), null, null),
    });

    public async Task AdoptAsync(SyncedChannel? channel, string? feed)
    {
        // A URL-only link is left alone: the synced account neither replaces nor clears it.
        if (CurrentId is null) return;
        if (channel is null)
        {
            if (Linked) await UnlinkAsync();
            return;
        }
        // Same channel: only a changed name is saved, and the loop keeps running.
        if (channel.Id == Settings.YouTubeChannelId)
        {
            if (channel.Name != Settings.YouTubeName)
            {
                Settings.YouTubeName = channel.Name;
                _save();
                StatusChanged?.Invoke();
            }
            return;
        }
        await StopAsync();
        Settings.YouTubeChannelId = channel.Id;
        Settings.YouTubeName = channel.Name;
        Settings.YouTubeChannel = "";
        _save();
        _proofWanted = false;
        _log.Info($"YouTube: {channel.Name} ({channel.Id}), as on the lanlevan.gg account.");
        Start();
        StatusChanged?.Invoke();
    }

    /// <summary>Whether the server's last reply refused the link for want of
    /// proof of the channel ("proof"). Cleared as soon as another reason, or
    /// none, comes in.</summary>
    private bool _proofWanted;

    /// <summary>
    /// Only a change of the proof flag raises StatusChanged; any other reason, or null, clears the
    /// flag.
    /// </summary>
    public void SetRefused(string? reason)
    {
        var wanted = reason == "proof";
        if (wanted == _proofWanted) return;
        _proofWanted = wanted;
        StatusChanged?.Invoke();
    }

    public async Task UnlinkAsync()
    {
        await StopAsync();
        Settings.YouTubeChannel = "";
        Settings.YouTubeChannelId = "";
        Settings.YouTubeName = null;
        _save();
        _live = null;
        // Goes through SetViewers rather than a bare assignment, so listeners hear the count go
        // away.
        SetViewers(count: null);
        _proofWanted = false;
        SetState(PlatformState.NotLinked, null);
        _log.Info("YouTube unlinked.");
    }

    public void Start()
    {
        var definite = Settings.YouTubeChannelId.Length > 0;
        var target = definite ? Settings.YouTubeChannelId : Settings.YouTubeChannel;
        // A second Start while a loop runs does nothing. Parse turns the id or URL into the key
        // the loop looks up, plus a video id that, when non-null, is read instead of looking up
        // what is live. A target Parse rejects starts nothing.
        if (_loop is not null || YouTubeChat.Parse(target) is not var (key, fixedVideo)) return;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // _loop marks a loop as running until StopAsync clears it.
        _loop = Task.Run(() => RunAsync(key, fixedVideo, ct));
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        await _cts.CancelAsync();
        // Awaiting the loop means it has finished before the settings are changed by the caller.
        try { if (_loop is not null) await _loop; } catch (OperationCanceledException) { }
        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task RunAsync(string channelUrl, string? fixedVideo, CancellationToken ct)
    {
        // The delay after errors doubles up to 120 s: 5, 10, 20, 40, 80, 120, 120. A broadcast
        // that ends normally resets it to 5.
        var backoff = TimeSpan.FromSeconds(5);
        SetState(PlatformState.Connecting, null);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var videoId = fixedVideo ?? await YouTubeChat.FindLiveVideoAsync(channelUrl, ct);
                var session = videoId is null ? null : await YouTubeChat.OpenAsync(videoId, ct);
                if (session is null)
                {
                    // A video with no chat session still counts as live and shows as chat off; no
                    // video at all shows as not live. Either way the channel is checked again a
                    // minute later.
                    _live = videoId is not null; // live but no live chat
                    SetViewers(count: null);
                    SetState(PlatformState.Waiting, videoId is null ? "platform.yt.notLive" : "platform.yt.chatOff");
                    await Task.Delay(OfflineCheck, ct);
                    continue;
                }

                _live = true;
                try { await ReadAsync(session, ct); }
                finally { ClearPin(); }
                backoff = TimeSpan.FromSeconds(5);
                _log.Info("YouTube chat ended.");
                _live = false;
                SetViewers(count: null);
                _viewersAt = default; // a new broadcast doesn't ride on the old one's item
                SetState(PlatformState.Waiting, "platform.yt.notLive");
                await Task.Delay(OfflineCheck, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // Any other failure shows as Error and is retried after the backoff. This includes
                // a cancellation the loop's token did not cause.
                _log.Warn($"YouTube chat: {e.Message}. Trying again in {backoff.TotalSeconds:0}s.");
                SetState(PlatformState.Error, e.Message);
                try { await Task.Delay(backoff, ct); }
                catch (OperationCanceledException) { break; }
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 120));
            }
        }
    }

    /// <summary>One broadcast's poll loop: read, wait, repeat, until YouTube
    /// stops giving tokens.</summary>
    private async Task ReadAsync(YouTubeChat.Session session, CancellationToken ct)
    {
        _log.Info("YouTube chat connected to video " + session.VideoId + ".");
        SetState(PlatformState.Connected, null);
        // Marks the opening page, the chat's recent history: its messages are batched, its events
        // are dropped, and its removals are not passed on.
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            var actions = await YouTubeChat.PollAsync(session, ct);
            if (actions is null) return; // the stream is over

            var batch = new List<LiveChatMessage>();
            foreach (var a in actions)
            {
                // The pin banner's own action.
                if (YouTubeChat.ReadPin(a) is var (pin, key))
                {
                    if (pin is not null)
                    {
                        // A pin is announced only when its key differs from the one on show. A
                        // removal clears the banner only if it names the pin on show, so a stale
                        // removal leaves the current pin up.
                        if (key != _pinBanner) { _pinBanner = key; PinChanged?.Invoke(pin); }
                    }
                    else if (key == _pinBanner) ClearPin();
                    continue;
                }
                // Read splits a non-pin action into a chat message, a removal or an event. The
                // guard below takes the message id, or else the id property of the event's raw
                // JSON, and Remember drops any id already seen.
                var (chat, removed, evt) = YouTubeChat.Read(a);
                if (removed is not null)
                {
                    if (!first) ChatRemoved?.Invoke(removed);
                    continue;
                }
                // Chat messages and events with an id take one guard: the bootstrap
                // and early pages overlap. Whatever has no id passes it.
                if ((chat?.Id ?? (evt?.Raw is JsonElement j && j.TryGetProperty("id", out var id) ? id.GetString() : null)) is not { } dedupe || Remember(dedupe))
                {
                    if (first) { if (chat is not null) batch.Add(chat); }
                    else
                    {
                        if (chat is not null) ChatReceived?.Invoke(chat);
                        if (evt is not null) EventReceived?.Invoke(evt);
                    }
                }
            }
            // The first page is the recent history: its messages go out as one
            // backlog.
            if (first && batch.Count > 0) BacklogReceived?.Invoke(batch);
            first = false;

            // The viewer count is read between polls; then the loop waits as long as the chat
            // session asks before fetching the next page.
            await CountViewersAsync(session, ct);
            await Task.Delay(session.Wait, ct);
        }
    }

    /// <summary>How often the concurrent-viewers line is read (a YouTube request
    /// of its own beside the chat polls).</summary>
    private static readonly TimeSpan ViewersCheck = TimeSpan.FromSeconds(30);
    /// <summary>
    /// When the count was last requested; the default value makes the next check run at once.
    /// </summary>
    private DateTime _viewersAt;

    /// <summary>The live broadcast's concurrent viewers, null where there's no
    /// count (offline, or nothing read yet).</summary>
    public int? Viewers => _viewers;
    /// <summary>Whether anyone's reading the count. Checked on the poll
    /// cadence, so turning it on takes hold within a poll.</summary>
    public Func<bool>? ViewersWanted { get; set; }
    /// <summary>The count changed.</summary>
    public event Action? ViewersChanged;

    private async Task CountViewersAsync(YouTubeChat.Session session, CancellationToken ct)
    {
        // Nothing happens unless a listener wants the count and 30 s have passed since the last
        // try. The time is stamped before the request, so a failed read also waits 30 s.
        if (ViewersWanted?.Invoke() != true || DateTime.UtcNow - _viewersAt < ViewersCheck) return;
        _viewersAt = DateTime.UtcNow;
        // Network, JSON and timeout failures are only logged and leave the count as it was. Other
        // exceptions, and cancellation by the loop's own token, reach RunAsync's handler.
        try
        {
            var count = await YouTubeChat.ViewersAsync(session, ct);
            // A page that stops carrying the line keeps the last count read rather than
            // snapping to none.
            SetViewers(count ?? _viewers);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            _log.Warn("YouTube viewers: " + e.Message);
        }
    }

    private void SetViewers(int? count)
    {
        if (_viewers == count) return;
        _viewers = count;
        ViewersChanged?.Invoke();
    }

    private void ClearPin()
    {
        if (_pinBanner is null) return;
        _pinBanner = null;
        PinChanged?.Invoke(null);
    }

    private bool Remember(string id)
    {
        // At most 5000 ids are kept: the 5001st new id evicts the oldest one, which could then
        // pass the guard again.
        if (!_seen.Add(id)) return false;
        _seenOrder.Enqueue(id);
        while (_seenOrder.Count > 5000) _seen.Remove(_seenOrder.Dequeue());
        return true;
    }

    private void SetState(PlatformState state, string? detail)
    {
        // Repeats of the same state and detail fire nothing, so the minute-long waiting loop
        // doesn't raise StatusChanged on every turn.
        if (_state == state && _detail == detail) return;
        _state = state;
        _detail = detail;
        StatusChanged?.Invoke();
    }

    // The key of the pin banner on show, so a repeat of the same pin fires
    // no second PinChanged.
    private string? _pinBanner;

    private static readonly TimeSpan OfflineCheck = TimeSpan.FromMinutes(1);
}

/*
 * Keeps a snapshot of the system's media sessions and raises Changed whenever a fresh read differs
 * from the last one. Starting asks Windows for the session manager, hooks its list events and
 * starts a two-second recheck; stopping unhooks everything and empties the state. Every event only
 * calls Schedule, which restarts a 150 ms one-shot timer, so a burst of events becomes one
 * RefreshAsync, and RefreshAsync lets only one read run at a time. Each read builds every track
 * with cover bytes cached per session id, and it brings the per-session event subscriptions into
 * line with the sessions it found. The dictionaries, timers, flags and manager are shared under
 * one lock.
 */
using System.IO;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Windows.Foundation;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Media;

/// <summary>
/// What is playing on this PC.
///
/// Windows keeps a list of whatever is making sound — Spotify, a browser tab,
/// the Media Player — and lets anything read that list and tell it to play or
/// pause. This is that list, one step removed: it holds it, reports when it
/// changes, and exposes the buttons.
///
/// It only reads while someone wants it, and the periodic recheck is skipped
/// while nothing is watching.
/// </summary>
public sealed class MediaService : IDisposable
{
    /// <summary>What is playing now, and every player Windows can see.</summary>
    public MediaState State { get; private set; } = MediaState.Empty;

    /// <summary>Fires when the list changes.</summary>
    public event Action? Changed;

    /// <summary>The hub checks whether any widget is up before reading — nobody
    /// wants a payload every time something ticks while nobody is watching.</summary>
    public Func<bool>? Watched { get; set; }

    private readonly AppLog _log;
    /// <summary>
    /// Turns a session id into the base address for its cover; a "?v=" version is appended to it,
    /// for example "?v=7".
    /// </summary>
    private readonly Func<string, string> _artworkUrl;
    /// <summary>
    /// Guards the manager, both dictionaries, both timers, the refresh flags and the version
    /// counter; event handlers and timer callbacks reach it from other threads.
    /// </summary>
    private readonly Lock _gate = new();

    // The sessions being watched, with the id each one is offered under — two
    // players can host the same app, so the id carries a suffix.
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// Filled only by ReadAllAsync, which adds a session the first time it is seen and removes one
    /// once it stops being listed; ControlAsync looks up players here by id.
    /// </summary>
    private readonly Dictionary<GlobalSystemMediaTransportControlsSession, string> _subscribed = new();
    // The artwork last seen for each session, with a version to stop a stale
    // picture surfacing under a new track.
    private readonly Dictionary<string, (string Key, byte[] Bytes, string Type, int Version, string[] Colors)> _artwork = new();

    // One read at a time, with at most one waiting: a burst of events must not
    // start several, and the last burst must not be dropped.
    private bool _refreshing;
    /// <summary>
    /// Set when a refresh is asked for while one is running, so the running loop reads once more;
    /// many requests during one read still cause only one extra read.
    /// </summary>
    private bool _again;
    /// <summary>
    /// Only ever increases, so each stored picture gets its own number and its address differs from
    /// every earlier one.
    /// </summary>
    private int _artworkVersion;

    // A track flips title before the artist, and cover before either — one
    // change arrives as a string of events, so wait for them to stop.
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(150);
    private Timer? _settle;

    // Windows raises nothing when the position moves, so read again on a tick.
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(2);
    private Timer? _recheck;

    /// <summary>
    /// Written by SetWanted and Dispose, and checked by StartAsync after its await, so a stop that
    /// arrives during the request is respected.
    /// </summary>
    private bool _wanted;

    public MediaService(AppLog log, Func<string, string> artworkUrl)
    {
        _log = log;
        _artworkUrl = artworkUrl;
    }

    /// <summary>The cover bytes and content type for one player, or null.</summary>
    public (byte[] Bytes, string Type)? Artwork(string id)
    {
        lock (_gate)
        {
            // Reads only the cache; an id with no stored cover, or one dropped on stop, returns
            // null.
            return _artwork.TryGetValue(id, out var item) && item.Bytes.Length > 0 ? (item.Bytes, item.Type) : null;
        }
    }

    /// <summary>Whether anyone is reading — off entirely, not just the watching.</summary>
    public void SetWanted(bool wanted)
    {
        if (wanted == _wanted) return;
        _wanted = wanted;
        // Fire and forget: StartAsync catches its own failures and logs them, so nothing is lost
        // by not awaiting it.
        if (wanted) _ = StartAsync();
        else Stop();
    }

    private async Task StartAsync()
    {
        try
        {
            var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            lock (_gate)
            {
                // The request is awaited outside the lock, and the service may have been turned
                // off in the meantime; returning here leaves nothing hooked.
                if (!_wanted || _manager is not null) return;
                _manager = manager;
                manager.SessionsChanged += OnSessionsChanged;
                manager.CurrentSessionChanged += OnCurrentSessionChanged;
                // Its first tick comes after one Recheck interval, then one comes every two
                // seconds, until Stop disposes it.
                _recheck = new Timer(_ => OnRecheck(), null, Recheck, Recheck);
            }
            _log.Info("Reading what is playing, for the media widgets.");
            // Reads once straight away, because the list events only fire on later changes.
            Schedule();
        }
        catch (Exception e)
        {
            _log.Warn($"Windows did not give the media sessions: {e.Message}");
        }
    }

    private void Stop()
    {
        lock (_gate)
        {
            if (_manager is not null)
            {
                _manager.SessionsChanged -= OnSessionsChanged;
                _manager.CurrentSessionChanged -= OnCurrentSessionChanged;
            }
            // Unsubscribe leaves the dictionary untouched, so it is safe to enumerate the keys
            // here and clear them afterwards.
            foreach (var session in _subscribed.Keys) Unsubscribe(session);
            _subscribed.Clear();
            _artwork.Clear();
            _manager = null;
            _settle?.Dispose();
            _settle = null;
            _recheck?.Dispose();
            _recheck = null;
        }
        // Set outside the lock, so Changed handlers never run while the lock is held.
        State = MediaState.Empty;
        Changed?.Invoke();
    }

    private void OnSessionsChanged(GlobalSystemMediaTransportControlsSessionManager sender,
        SessionsChangedEventArgs args) => Schedule();

    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender,
        CurrentSessionChangedEventArgs args) => Schedule();

    private void OnSessionEvent(GlobalSystemMediaTransportControlsSession sender, object args) => Schedule();

    private void Unsubscribe(GlobalSystemMediaTransportControlsSession session)
    {
        session.MediaPropertiesChanged -= OnSessionEvent;
        session.PlaybackInfoChanged -= OnSessionEvent;
        session.TimelinePropertiesChanged -= OnSessionEvent;
    }

    private void Schedule()
    {
        lock (_gate)
        {
            if (_manager is null) return;
            // Made once with no due time; a null _manager above means that nothing is scheduled
            // after Stop.
            _settle ??= new Timer(_ => _ = RefreshAsync(), null, Timeout.Infinite, Timeout.Infinite);
            // Each call pushes the single shot back by 150 ms. Events at 0, 50 and 100 ms give one
            // refresh at about 250 ms.
            _settle.Change(Settle, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnRecheck()
    {
        try
        {
            // The position moves and nothing else does, so without this the
            // timeline would only update when some other event arrives.
            if (Watched?.Invoke() ?? true) _ = RefreshAsync();
        }
        catch
        {
        }
    }

    private async Task RefreshAsync()
    {
        lock (_gate)
        {
            // A refresh is already reading, so this call leaves a note for it and returns at once.
            if (_refreshing) { _again = true; return; }
            _refreshing = true;
        }

        while (true)
        {
            await ReadAllAsync();
            lock (_gate)
            {
                // Ends when no new request came in, or when Stop cleared the manager while the
                // read was running. Both flags are reset together, so the next call starts a fresh
                // loop.
                if (!_again || _manager is null) { _refreshing = false; _again = false; break; }
                _again = false;
            }
        }
    }

    private async Task ReadAllAsync()
    {
        GlobalSystemMediaTransportControlsSessionManager? manager;
        // Copied under the lock and used without it, because C# does not allow an await inside a
        // lock block.
        lock (_gate) manager = _manager;
        if (manager is null) return;

        try
        {
            var sessions = manager.GetSessions();
            var current = manager.GetCurrentSession();

            var tracks = new List<MediaTrack>();
            var ids = new Dictionary<GlobalSystemMediaTransportControlsSession, string>();
            string? currentId = null;

            foreach (var session in sessions)
            {
                // Two browsers, or a player Windows has two sessions for, can
                // share an id — so the second one gets its own.
                var source = session.SourceAppUserModelId ?? "";
                var id = source;
                // Takes the first free suffix. Three sessions from source "A" become "A", "A#2"
                // and "A#3", in the order GetSessions lists them.
                for (int n = 2; ids.ContainsValue(id); n++) id = $"{source}#{n}";
                ids[session] = id;

                // The reference test can miss when Windows hands back a different wrapper for the
                // same session; the match by app below covers that case.
                if (current is not null && ReferenceEquals(session, current)) currentId = id;
                tracks.Add(await ReadAsync(session, id, source));
            }

            // If the current session was not matched by reference, match it by app.
            if (currentId is null && current is not null)
                foreach (var (s, id) in ids)
                    if (s.SourceAppUserModelId == current.SourceAppUserModelId) { currentId = id; break; }

            lock (_gate)
            {
                if (_manager != manager) return;
                // A session that is gone must be let go of, or its events keep
                // arriving for a player that is no longer listed.
                foreach (var session in _subscribed.Keys.Where(s => !ids.ContainsKey(s)).ToList())
                {
                    Unsubscribe(session);
                    _subscribed.Remove(session);
                }
                foreach (var (session, id) in ids)
                {
                    // TryAdd fails for a session that is already tracked, so handlers are attached
                    // only once per session, whatever the number of reads.
                    if (!_subscribed.TryAdd(session, id)) { _subscribed[session] = id; continue; }
                    session.MediaPropertiesChanged += OnSessionEvent;
                    session.PlaybackInfoChanged += OnSessionEvent;
                    session.TimelinePropertiesChanged += OnSessionEvent;
                }
                // Drops cached covers whose id was not offered in this read, so a vanished
                // player's bytes stop being served.
                foreach (var k in _artwork.Keys.Where(k => !ids.ContainsValue(k)).ToList())
                    _artwork.Remove(k);
            }

            var next = new MediaState(currentId, tracks);
            // Compares the current id, then the tracks in order, using their own equality. A read
            // that finds nothing new raises no event, and that is the common case on the
            // two-second tick.
            if (Same(next, State)) return;
            State = next;
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            // The next Schedule still arrives: one failure is not the end.
            _log.Warn($"Reading what is playing failed: {e.Message}");
        }
    }

    private async Task<MediaTrack> ReadAsync(GlobalSystemMediaTransportControlsSession session,
        string id, string source)
    {
        var playback = session.GetPlaybackInfo();
        var timeline = session.GetTimelineProperties();

        GlobalSystemMediaTransportControlsSessionMediaProperties? props = null;
        // If props stays null, the title, artist and album become empty strings and no cover is
        // read; the track is still listed.
        try { props = await session.TryGetMediaPropertiesAsync(); }
        catch (Exception) { /* a session can die between the list and the read */ }

        var title = props?.Title ?? "";
        // Falls back to the album artist when the artist is null or empty, then to "".
        var artist = !string.IsNullOrEmpty(props?.Artist) ? props!.Artist! : props?.AlbumArtist ?? "";
        var album = props?.AlbumTitle ?? "";

        // The key joins title, artist and album with newlines, so the cover is read again only
        // when one of them changes. Any change, even a change of album alone, replaces the cached
        // picture.
        var (artworkUrl, colors) = await ArtworkAsync(id, $"{title}\n{artist}\n{album}", props?.Thumbnail);

        var status = playback?.PlaybackStatus switch
        {
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => "playing",
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => "paused",
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => "stopped",
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing => "changing",
            GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened => "opened",
            _ => "closed",
        };

        // Both values are measured from StartTime. A timeline from 0:00 to 3:30 at 1:15 gives a
        // duration of 210000 and a position of 75000.
        long duration = timeline == null ? 0 : (long)(timeline.EndTime - timeline.StartTime).TotalMilliseconds;
        long position = timeline == null ? 0 : (long)(timeline.Position - timeline.StartTime).TotalMilliseconds;
        long updated = timeline?.LastUpdatedTime.ToUnixTimeMilliseconds() ?? 0;
        // Apps that never report the clock leave it at zero, which would read as
        // 1 January 1970 — so say now instead.
        if (updated <= 0) updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Negative values, such as a position reported before StartTime, are clamped to zero;
        // "playing" is the only status that sets the boolean.
        return new MediaTrack(id, AppName(source), source, title, artist, album,
            status, status == "playing", Math.Max(0, position), Math.Max(0, duration),
            updated, artworkUrl, colors);
    }

    private async Task<(string? ArtworkUrl, string[]? Colors)> ArtworkAsync(
        string id, string key, IRandomAccessStreamReference? thumbnail)
    {
        lock (_gate)
        {
            // A cover counts as the same when its key matches, so the cached version and colours
            // are reused without opening the stream.
            if (_artwork.TryGetValue(id, out var cached) && cached.Key == key)
                return cached.Bytes.Length == 0 ? (null, null) : ($"{_artworkUrl(id)}?v={cached.Version}", cached.Colors);
        }

        if (thumbnail is null)
        {
            // A track that now has no thumbnail must not keep serving the previous track's cover
            // under its id.
            lock (_gate) _artwork.Remove(id);
            return (null, null);
        }

        try
        {
            using var stream = await thumbnail.OpenReadAsync();

            // Empty, or larger than 8 MB — not a cover worth keeping.
            if (stream.Size is 0 or > 8 * 1024 * 1024) { NoArtwork(id, key); return (null, null); }

            using var memory = new MemoryStream();
            await stream.AsStreamForRead().CopyToAsync(memory);

            // Falls back to "image/png" when Windows gives no content type.
            var type = string.IsNullOrEmpty(stream.ContentType) ? "image/png" : stream.ContentType;
            var bytes = memory.ToArray();
            var colors = CoverColors.From(bytes);

            int version;
            lock (_gate)
            {
                // The number is taken and the entry stored in one locked step, so two reads for
                // the same id never share a version.
                if (_manager is null) return (null, null);
                version = ++_artworkVersion;
                _artwork[id] = (key, bytes, type, version, colors);
            }
            return ($"{_artworkUrl(id)}?v={version}", colors);
        }
        catch (Exception)
        {
            NoArtwork(id, key);
            return (null, null);
        }
    }

    private void NoArtwork(string id, string key)
    {
        lock (_gate)
        {
            if (_manager is not null) _artwork[id] = (key, Array.Empty<byte>(), "", 0, Array.Empty<string>());
        }
    }

    public async Task<bool> ControlAsync(string id, bool play)
    {
        GlobalSystemMediaTransportControlsSession? session;
        lock (_gate)
        {
            // Finds the session by the id it was offered under; an unknown id yields the default
            // pair, whose null key returns false without asking Windows.
            session = _subscribed.FirstOrDefault(p => p.Value == id).Key;
            if (session is null) return false;
        }
        try
        {
            var ok = play ? await session.TryPlayAsync() : await session.TryPauseAsync();
            // Not a state change until the player reports one — but ask again
            // now rather than wait for the next event.
            Schedule();
            // Passes on the player's own answer to TryPlayAsync or TryPauseAsync, not the new
            // state.
            return ok;
        }
        catch (Exception e)
        {
            _log.Warn($"Could not {(play ? "play" : "pause")} {id}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only used to decide whether Changed should fire after a read.
    /// </summary>
    private static bool Same(MediaState a, MediaState b) =>
        a.Current == b.Current && a.Sessions.SequenceEqual(b.Sessions);

    /// <summary>What a player is called, from the id Windows gives it — a
    /// desktop program goes by its executable name, a Store app by its package.</summary>
    public static string AppName(string source)
    {
        var lower = source.ToLowerInvariant();
        if (lower.Contains("spotif")) return "Spotify";
        if (lower.Contains("yandex")) return "Yandex Music";
        if (lower.Contains("chrome")) return "Chrome";
        if (lower.Contains("msedge")) return "Edge";
        if (lower.Contains("firefox") || lower.Contains("308046b0af4a39cb")) return "Firefox";
        if (lower.Contains("opera")) return "Opera";
        if (lower.Contains("brave")) return "Brave";
        if (lower.Contains("vivaldi")) return "Vivaldi";
        if (lower.Contains("zunemusic") || lower.Contains("zunevideo")) return "Media Player";
        if (lower.Contains("applemusic") || lower.Contains("itunes")) return "Apple Music";
        if (lower.Contains("telegram")) return "Telegram";
        if (lower.Contains("vlc")) return "VLC";
        if (lower.Contains("aimp")) return "AIMP";
        if (lower.Contains("foobar")) return "foobar2000";
        if (lower.Contains("musicbee")) return "MusicBee";
        if (lower.Contains("soundcloud")) return "SoundCloud";
        if (lower.Contains("deezer")) return "Deezer";
        if (lower.Contains("tidal")) return "TIDAL";
        if (lower.Contains("discord")) return "Discord";
        // Any other source is cut at '!' and stripped of its extension. For example, "player.exe"
        // becomes "player".
        var pkg = source.Split('!')[0];
        return Path.GetFileNameWithoutExtension(pkg);
    }

    public void Dispose()
    {
        // Cleared first, so a StartAsync still awaiting the manager sees it false and hooks
        // nothing. Stop then empties the state and raises Changed one last time.
        _wanted = false;
        Stop();
    }
}

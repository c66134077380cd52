/*
 * Turns a spoken moment into a Twitch clip and reports how it went. MakeClipAsync records an
 * attempt in the session history and checks sign-in and clip scope. It then cuts the clip from the
 * stream's VOD (CreateAsync) or from the live stream (CreateLiveAsync), as the ExactClips setting
 * says at that moment. It polls until Twitch lists the clip, and only a finished clip is posted to
 * chat and the webhook. Each step updates both the ClipAttempt, which callers read through
 * History, and the StatusChanged event that drives the cards.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Voice;

/// <summary>What a clip attempt is doing, for the desktop card and the moment's own card.</summary>
public sealed record ClipStatus(string Text, string? Url, bool Busy);

/// <summary>One clip attempt and how it ended, for the Download links panel.</summary>
public sealed class ClipAttempt
{
    public DateTimeOffset At { get; init; }

    /// <summary>What asked for the clip.</summary>
    public string Trigger { get; init; } = "";

    /// <summary><c>working</c> until the attempt finishes, then ready, or why it was not made.</summary>
    public string Outcome { get; set; } = "working";

    /// <summary>
    /// Filled in by MakeClipAsync: the link once ready, then how chat and the webhook went, "off"
    /// when a setting or announce skipped them. All three stay null for an attempt that ended
    /// before the clip was ready.
    /// </summary>
    public string? Url { get; set; }
    public string? Chat { get; set; }
    public string? Webhook { get; set; }
}

/// <summary>
/// Makes the clip. The default asks Twitch for one cut from the stream's own VOD, so it lands
/// on the moment that was spoken. The live path stays behind a setting as the fallback for a
/// broadcast Twitch is not storing.
/// </summary>
public sealed class ClipService
{
    private readonly AppLog _log;
    private readonly HelixClient _helix;
    private readonly Func<HubConfig> _config;
    /// <summary>
    /// The broadcaster id and the clip permission are read through delegates on every call, so a
    /// sign-in made after construction is picked up without rebuilding the service.
    /// </summary>
    private readonly Func<string> _broadcasterId;
    private readonly Func<bool> _canClip;

    /// <summary>How long to wait for Twitch to decide whether a clip came out.</summary>
    private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long to keep asking for a VOD clip while Twitch is not ready to cut it.</summary>
    private static readonly TimeSpan VodRetryTimeout = TimeSpan.FromSeconds(20);

    /// <summary>How long to wait for Twitch to say who is live.</summary>
    private static readonly TimeSpan StreamLookupTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Used only for webhook posts; its 15 second timeout surfaces as an exception that
    /// SendWebhookAsync turns into a failed result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const int HistoryLimit = 20;

    /// <summary>
    /// Guarded by locking the list itself. Begin adds at the front and trims, so the newest attempt
    /// is first and at most HistoryLimit are kept.
    /// </summary>
    private readonly LinkedList<ClipAttempt> _history = new();

    public event Action<ClipStatus>? StatusChanged;

    public ClipService(AppLog log, HelixClient helix, Func<HubConfig> config,
        Func<string> broadcasterId, Func<bool> canClip)
    {
        _log = log;
        _helix = helix;
        _config = config;
        _broadcasterId = broadcasterId;
        _canClip = canClip;
    }

    /// <summary>The attempts made this session, newest first.</summary>
    public IReadOnlyList<ClipAttempt> History()
    {
        lock (_history) return [.. _history];
    }

    /// <summary>
    /// The attempt is registered before any work, so a refused or slow attempt still shows in
    /// History; once 20 are held, each new one pushes out the oldest.
    /// </summary>
    private ClipAttempt Begin(string trigger)
    {
        var attempt = new ClipAttempt { At = DateTimeOffset.Now, Trigger = trigger };
        lock (_history)
        {
            _history.AddFirst(attempt);
            while (_history.Count > HistoryLimit) _history.RemoveLast();
        }
        return attempt;
    }

    /// <summary>
    /// Ask Twitch for a clip around the moment <paramref name="spokenAt"/>.
    /// <paramref name="length"/> overrules the configured default length.
    /// </summary>
    public async Task<(string? Id, string? Url, string? Error)> MakeClipAsync(
        DateTimeOffset spokenAt, string trigger, string? title = null, double? length = null,
        bool announce = true)
    {
        var attempt = Begin(trigger);
        try
        {
            // An empty id means Twitch is not signed in, and the attempt stops before any request
            // with neither Id nor Url.
            var id = _broadcasterId();
            if (string.IsNullOrEmpty(id))
            {
                attempt.Outcome = "not made: Twitch is not signed in";
                Report(Strings.Get("clip.notSignedIn"), null);
                return (null, null, Strings.Get("clip.notSignedIn"));
            }
            if (!_canClip())
            {
                attempt.Outcome = "not made: the Twitch token lacks the clip scopes";
                _log.Warn("Not making a clip: the Twitch token lacks channel:manage:clips. Sign out and connect Twitch again.");
                Report(Strings.Get("voice.scope"), null);
                return (null, null, Strings.Get("voice.scope"));
            }

            Report(Strings.Get("clip.making"), null, busy: true);
            // A null length falls back to the configured default, and the result is held to 5 to
            // 60 seconds: a request for 90 becomes 60, one for 2 becomes 5.
            var seconds = Math.Clamp(length ?? _config().Voice.ClipSeconds, 5, 60);
            // The live path is given only the length, so spokenAt plays no part when ExactClips is
            // off.
            var (clipId, reason) = _config().Voice.ExactClips
                ? await CreateAsync(id, spokenAt, seconds, title)
                : await CreateLiveAsync(id, seconds);
            if (clipId is null)
            {
                attempt.Outcome = $"Twitch refused ({(_config().Voice.ExactClips ? "from VOD" : "live")}): {reason}";
                _log.Warn($"Twitch would not make a clip ({reason}).");
                Report(string.Format(Strings.Get("clip.failed"), reason), null);
                return (null, null, reason);
            }

            // A clip id alone is not treated as a clip; only a link returned by the poll counts as
            // ready.
            var url = await WaitForClipAsync(clipId);
            // This branch returns the Id without a Url, so callers can tell a started but
            // unfinished clip from a refused one.
            if (url is null)
            {
                attempt.Outcome = $"started but not finished in time: https://clips.twitch.tv/{clipId}";
                _log.Warn($"Twitch started a clip but did not finish it within {FinishTimeout.TotalSeconds:0} seconds, " +
                    $"which usually means it refused the moment (copyrighted music, for one). " +
                    $"If it turns up later it will be at https://clips.twitch.tv/{clipId}");
                Report(string.Format(Strings.Get("clip.failed"), Strings.Get("clip.notFinished")), null);
                return (clipId, null, Strings.Get("clip.notFinished"));
            }

            _log.Info($"Clip ready: {url}");
            attempt.Outcome = "ready";
            attempt.Url = url;
            Report(Strings.Get("clip.ready"), url);

            // Settings are read again after the wait, so switching chat or the webhook during the
            // poll affects this clip.
            var voice = _config().Voice;
            // Each field goes from "off" to its result, and a failed chat message does not stop
            // the webhook.
            attempt.Chat = "off";
            if (voice.ClipsToChat && announce)
            {
                attempt.Chat = "sending";
                attempt.Chat = await _helix.SendChatMessageAsync(id, url) ? "sent" : "failed (see log)";
            }
            attempt.Webhook = "off";
            if (voice.WebhookEnabled && announce)
            {
                // Only an absolute https address is posted to; anything else, an empty setting
                // included, is recorded as not sent without a request.
                if (Uri.TryCreate(voice.WebhookUrl.Trim(), UriKind.Absolute, out var hook)
                    && hook.Scheme == Uri.UriSchemeHttps)
                {
                    attempt.Webhook = $"{await SendWebhookAsync(hook, url)} -> {hook}";
                }
                else attempt.Webhook = $"not sent: not an https address ({voice.WebhookUrl})";
            }
            return (clipId, url, null);
        }
        catch (Exception ex)
        {
            // Any exception thrown above, from chat or the webhook as well, ends here and replaces
            // the outcome; nothing is rethrown to the caller.
            attempt.Outcome = $"failed: {ex.Message}";
            _log.Error("Could not make a clip", ex);
            Report(string.Format(Strings.Get("clip.failed"), ex.Message), null);
            return (null, null, ex.Message);
        }
    }

    /// <summary>A clip of the live stream, retried on server errors and rate limits.</summary>
    private async Task<(string? id, string? reason)> CreateLiveAsync(string broadcasterId, double seconds)
    {
        for (var attempt = 1; ; attempt++)
        {
            var result = await _helix.CreateClipAsync(broadcasterId, seconds);
            // At most three calls a second apart: the loop continues only for a missing id with a
            // 5xx or 429 status, so 503, 503, 503 returns the third error.
            if (result.Id is not null || result.Status is not (>= 500 or 429) || attempt == 3)
                return (result.Id, result.Status == 404 ? Strings.Get("clip.offline") : result.Error);
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Whether Twitch stores past broadcasts for the channel, or null when it cannot be checked.
    /// </summary>
    public async Task<bool?> RecordingsOnAsync()
    {
        // Null separates "cannot tell" (not signed in, or a request failed) from a real false.
        var id = _broadcasterId();
        if (string.IsNullOrEmpty(id)) return null;
        try
        {
            // While live, whether the stream has a VOD; otherwise whether any archives exist.
            var stream = await _helix.GetLiveStreamAsync(id);
            if (stream is not null)
                return await _helix.GetVodOfStreamAsync(id, stream) is not null;
            return await _helix.HasArchivesAsync(id);
        }
        catch (Exception ex)
        {
            _log.Warn("Could not check whether past broadcasts are stored: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The clip Twitch cuts from the stretch of VOD that ends at the moment. A moment less than
    /// five seconds into the VOD is too early to clip.
    /// </summary>
    private async Task<(string? id, string? reason)> CreateAsync(string broadcasterId,
        DateTimeOffset spokenAt, double seconds, string? title)
    {
        var (stream, vod) = await FindVodAsync(broadcasterId);
        if (stream is null)
            return (null, Strings.Get("clip.offline"));
        if (vod is null)
        {
            _log.Warn("Not making a clip: this stream has no VOD. Turn on \"Store past broadcasts\" " +
                      "in the Twitch creator dashboard (Settings > Stream); clips are cut from the VOD " +
                      "so they land on the moment.");
            return (null, Strings.Get("clip.noVod"));
        }

        // The moment is moved onto Twitch's clock and measured from the VOD's creation, rounded
        // down: a VOD created at 20:00:00, a moment at 20:00:42.7 and an offset of +1.5 s give
        // 44.2, so end is 44.
        var end = (int)Math.Floor((spokenAt + _helix.ServerClockOffset - vod.CreatedAt).TotalSeconds);
        if (end < 5)
            return (null, Strings.Get("clip.tooEarly"));
        // The length is capped at end so the cut never starts before the VOD: end 44 with 30
        // requested covers 14 to 44, while end 8 gives an 8 second clip.
        _log.Info($"Making a clip from the VOD: {Math.Min(seconds, end):0.#}s ending {end}s in.");
        // A caller's own title is kept through retries; otherwise the stream title is used.
        var ownTitle = !string.IsNullOrEmpty(title);
        var clip = await CreateFromVodAsync(
            broadcasterId, vod.Id, end, Math.Min(seconds, end),
            ownTitle ? title! : stream.Title, ownTitle);
        // A 401 means the token does not allow clipping.
        return clip.Status == 401 ? (null, Strings.Get("voice.scope")) : (clip.Id, clip.Error);
    }

    /// <summary>
    /// Find the live stream and its VOD, waiting a while for the VOD to appear.
    /// </summary>
    private async Task<(HelixClient.StreamInfo? stream, HelixClient.VideoInfo? vod)>
        FindVodAsync(string broadcasterId)
    {
        // With no live stream the loop still runs out the full 20 seconds before CreateAsync
        // reports offline.
        var give = DateTimeOffset.UtcNow + StreamLookupTimeout;
        while (true)
        {
            var stream = await _helix.GetLiveStreamAsync(broadcasterId);
            var vod = stream is null ? null
                : await _helix.GetVodOfStreamAsync(broadcasterId, stream);
            // The stream is returned even without a VOD, so CreateAsync can tell offline apart
            // from live but not stored.
            if (vod is not null || DateTimeOffset.UtcNow >= give)
                return (stream, vod);
            await Task.Delay(TimeSpan.FromSeconds(4));
        }
    }

    /// <summary>
    /// Asks Twitch to clip the VOD, retrying while it answers that it is not ready yet. A title
    /// that is not the moment's own falls back to a plain one on a retry.
    /// </summary>
    private async Task<HelixClient.ClipResult> CreateFromVodAsync(string broadcasterId, string vodId,
        int end, double seconds, string streamTitle, bool ownTitle = false)
    {
        var deadline = DateTimeOffset.UtcNow + VodRetryTimeout;
        var trimmed = streamTitle.Trim();
        // Titles are trimmed and cut to 100 characters, and a blank one becomes "Clip".
        var title = !string.IsNullOrEmpty(trimmed) ? trimmed[..Math.Min(trimmed.Length, 100)] : "Clip";
        while (true)
        {
            var clip = await _helix.CreateClipFromVodAsync(broadcasterId, vodId, end, seconds, title);
            // 400 and 404 are retried along with 5xx and 429; a 401 or any other status returns at
            // once for CreateAsync to interpret.
            var retry = clip.Status is >= 500 or 400 or 404 or 429;
            // The deadline is checked only after a call, so with 5 second pauses up to about five
            // calls fit in the 20 seconds, the last starting near the deadline.
            if (clip.Id is not null || !retry || DateTimeOffset.UtcNow >= deadline)
                return clip;
            _log.Info($"Twitch is not ready to clip the VOD yet ({clip.Error}); trying again shortly.");
            // After the first retryable answer a stream title is replaced by the plain "Clip" for
            // every later call.
            if (!ownTitle) title = "Clip";
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Polls the clip until Get Clips reports it, which is when it becomes reachable, or until
    /// the deadline passes.
    /// </summary>
    private async Task<string?> WaitForClipAsync(string clipId)
    {
        // The first lookup comes after two seconds, and lookups repeat about every two seconds
        // plus request time until the 30 seconds run out.
        var deadline = DateTimeOffset.UtcNow + FinishTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            try
            {
                var url = await _helix.GetClipUrlAsync(clipId);
                if (url is not null) return url;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Keep polling; a lookup can fail before Get Clips first sees the clip,
                // and only the 30 second deadline above ends the wait.
            }
        }
        return null;
    }

    /// <summary>Posts the clip link as a discord.com incoming webhook.</summary>
    private async Task<string> SendWebhookAsync(Uri hook, string url)
    {
        try
        {
            // The payload carries only a fixed sender name and the clip link as the message.
            var body = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["username"] = "Lanlevan",
                ["content"] = url,
            });
            using var response = await Http.PostAsync(hook,
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
                _log.Warn($"The webhook answered {(int)response.StatusCode}.");
            // A non-success status is logged and returned as text, not thrown, and the using
            // disposes the response either way.
            return response.IsSuccessStatusCode
                ? $"sent ({(int)response.StatusCode})"
                : $"failed ({(int)response.StatusCode})";
        }
        catch (Exception ex)
        {
            // Timeouts and network errors also become a result string, so a webhook problem never
            // fails the clip.
            _log.Warn("Could not reach the webhook: " + ex.Message);
            return "failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Raised synchronously from inside the clip attempt, on whatever thread it is running on after
    /// its awaits.
    /// </summary>
    private void Report(string text, string? url, bool busy = false) =>
        StatusChanged?.Invoke(new ClipStatus(text, url, busy));
}

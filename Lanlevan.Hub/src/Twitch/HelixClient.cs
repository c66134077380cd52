/*
 * The Hub's client of Twitch's Helix API, signed in as the broadcaster. Every call goes through
 * SendAsync, which adds the access token and the client id of the app the token belongs to, and
 * notes Twitch's clock from the Date header so clips cut from the VOD land on the right second.
 * The calls follow how their callers read failure: the reward and stream reads throw on an error
 * answer, the moderation and chat calls return Twitch's message (null when it went through), and
 * the creates return null. Error codes in Helix's answers ("message", or "error" for a 403) are
 * passed on as they stand.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Platforms;

namespace Lanlevan.Hub.Twitch;

public sealed class HelixClient
{
    private const string DefaultBase = "https://api.twitch.tv/helix/";

    private readonly AppLog _log;
    private readonly TwitchAuthService _auth;
    private readonly string _base;
    private readonly HttpClient _http;
    /// <summary>The configured app's client id, sent when the tokens do not name their own.</summary>
    private string _clientId = "";

    /// <param name="baseUrl">Helix's address; Twitch's own by default.</param>
    public HelixClient(AppLog log, TwitchAuthService auth, string baseUrl = DefaultBase)
    {
        _log = log;
        _auth = auth;
        _base = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
        _http = DownloadClient.Create();
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>Twitch's clock minus this PC's, from the last answer's Date header.</summary>
    public TimeSpan ServerClockOffset { get; private set; }

    /// <summary>Takes the settings the client reads: the Twitch app's client id.</summary>
    public void UpdateConfig(HubConfig config) => _clientId = config.TwitchClientId?.Trim() ?? "";

    // ------------------------------------------------------------------
    //  Custom rewards and redemptions.
    // ------------------------------------------------------------------

    /// <summary>A custom reward as Helix describes it.</summary>
    public sealed record CustomReward(
        string Id,
        string Title,
        int Cost,
        string Prompt,
        string BackgroundColor,
        bool IsEnabled,
        bool IsPaused,
        bool IsUserInputRequired,
        bool SkipQueue,
        int CooldownSeconds,
        Limit MaxPerStream,
        Limit MaxPerUser,
        string? ImageUrl);

    /// <summary>A per-stream or per-user redemption limit.</summary>
    public sealed record Limit(bool IsEnabled, int Max);

    /// <summary>Every custom reward on the channel. Throws when Twitch refuses.</summary>
    public Task<IReadOnlyList<CustomReward>> GetAllCustomRewardsAsync(string broadcasterId, CancellationToken ct) =>
        RewardsAsync(broadcasterId, false, ct);

    /// <summary>The rewards this app created, the only ones it may change. Throws when Twitch refuses.</summary>
    public Task<IReadOnlyList<CustomReward>> GetOwnCustomRewardsAsync(string broadcasterId, CancellationToken ct) =>
        RewardsAsync(broadcasterId, true, ct);

    private async Task<IReadOnlyList<CustomReward>> RewardsAsync(string broadcasterId, bool own, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Get,
            $"channel_points/custom_rewards?broadcaster_id={E(broadcasterId)}{(own ? "&only_manageable_rewards=true" : "")}",
            null, ct);
        using (answer.Data)
        {
            Ensure(answer, "read the channel's rewards");
            return Items(answer.Data).Select(Reward).ToList();
        }
    }

    /// <summary>Creates a reward that asks for input (the player it is meant for). Null when Twitch refuses.</summary>
    public async Task<CustomReward?> CreateCustomRewardAsync(string broadcasterId, string title, int cost,
        string prompt, string colour, int cooldown, bool disabled, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["title"] = title,
            ["cost"] = cost,
            ["prompt"] = prompt,
            ["background_color"] = colour,
            ["is_enabled"] = !disabled,
            ["is_user_input_required"] = true,
            ["is_global_cooldown_enabled"] = cooldown > 0,
        };
        // Sent only for a real cooldown, as the sync does when it changes one.
        if (cooldown > 0) body["global_cooldown_seconds"] = cooldown;
        var (reward, error) = await SaveCustomRewardAsync(broadcasterId, null, body, ct);
        if (reward is null) _log.Warn($"Twitch would not create the reward \"{title}\": {error}");
        return reward;
    }

    /// <summary>Changes the named fields of one of this app's rewards. Null when Twitch refuses.</summary>
    public async Task<CustomReward?> UpdateCustomRewardAsync(string broadcasterId, string rewardId,
        Dictionary<string, object?> changes, CancellationToken ct)
    {
        var (reward, error) = await SaveCustomRewardAsync(broadcasterId, rewardId, changes, ct);
        if (reward is null) _log.Warn($"Twitch would not change a reward: {error}");
        return reward;
    }

    /// <summary>
    /// Creates a reward (no <paramref name="rewardId"/>) or changes one, with <paramref name="body"/>
    /// sent as Helix's fields. On refusal the reward is null and the error is Twitch's code
    /// (CREATE_CUSTOM_REWARD_DUPLICATE_REWARD, Forbidden, ...).
    /// </summary>
    public async Task<(CustomReward? Reward, string? Error)> SaveCustomRewardAsync(string broadcasterId,
        string? rewardId, object body, CancellationToken ct)
    {
        var answer = rewardId is null
            ? await SendAsync(HttpMethod.Post, $"channel_points/custom_rewards?broadcaster_id={E(broadcasterId)}", body, ct)
            : await SendAsync(HttpMethod.Patch,
                $"channel_points/custom_rewards?broadcaster_id={E(broadcasterId)}&id={E(rewardId)}", body, ct);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) return (null, ErrorOf(answer));
            return Items(answer.Data).Select(Reward).FirstOrDefault() is { } reward ? (reward, null) : (null, null);
        }
    }

    /// <summary>Deletes one of this app's rewards; true when Twitch confirmed it.</summary>
    public async Task<bool> DeleteCustomRewardAsync(string broadcasterId, string rewardId, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Delete,
            $"channel_points/custom_rewards?broadcaster_id={E(broadcasterId)}&id={E(rewardId)}", null, ct);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) _log.Warn($"Twitch would not delete a reward: {ErrorOf(answer)}");
            return Ok(answer.Status);
        }
    }

    /// <summary>Settles a redemption: fulfilled keeps the points, cancelled returns them.</summary>
    public async Task<bool> UpdateRedemptionStatusAsync(string broadcasterUserId, string rewardId,
        string redemptionId, RedemptionStatus status, CancellationToken ct = default)
    {
        var answer = await SendAsync(HttpMethod.Patch,
            $"channel_points/custom_rewards/redemptions?broadcaster_id={E(broadcasterUserId)}&reward_id={E(rewardId)}&id={E(redemptionId)}",
            new { status = status == RedemptionStatus.Fulfilled ? "FULFILLED" : "CANCELED" }, ct);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) _log.Warn($"Twitch would not settle a redemption: {ErrorOf(answer)}");
            return Ok(answer.Status);
        }
    }

    // ------------------------------------------------------------------
    //  EventSub.
    // ------------------------------------------------------------------

    /// <summary>
    /// Subscribes the EventSub WebSocket session to one event type. Throws when Twitch refuses; an
    /// answer that the subscription already exists counts as done.
    /// </summary>
    public async Task CreateEventSubSubscriptionAsync(string type, string version, object condition,
        string sessionId, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "eventsub/subscriptions", new
        {
            type,
            version,
            condition,
            transport = new { method = "websocket", session_id = sessionId },
        }, ct);
        using (answer.Data)
        {
            if (!Ok(answer.Status) && answer.Status != (int)HttpStatusCode.Conflict)
                throw new HttpRequestException($"Twitch refused {type}: {ErrorOf(answer)}", null, (HttpStatusCode)answer.Status);
        }
    }

    // ------------------------------------------------------------------
    //  Chat and moderation. These return Twitch's complaint, or null when it went through.
    // ------------------------------------------------------------------

    /// <summary>Writes in the channel's chat as the signed-in user, optionally as a reply.</summary>
    public async Task<string?> PostChatMessageAsync(string broadcasterId, string text, string? replyTo,
        CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "chat/messages", new Dictionary<string, object?>
        {
            ["broadcaster_id"] = broadcasterId,
            ["sender_id"] = _auth.Tokens.UserId,
            ["message"] = text,
            ["reply_parent_message_id"] = string.IsNullOrEmpty(replyTo) ? null : replyTo,
        }, ct);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) return Complaint(answer);
            // Twitch can take the request and still drop the message (AutoMod, slow mode, ...).
            var sent = Items(answer.Data).FirstOrDefault();
            if (sent.ValueKind == JsonValueKind.Object && sent.TryGetProperty("is_sent", out var s) && s.ValueKind == JsonValueKind.False)
                return sent.TryGetProperty("drop_reason", out var why) && Str(why, "message") is { } reason
                    ? reason : "dropped";
            return null;
        }
    }

    /// <summary>Writes in chat; true when Twitch sent it.</summary>
    public async Task<bool> SendChatMessageAsync(string broadcasterId, string text, CancellationToken ct = default)
    {
        var error = await PostChatMessageAsync(broadcasterId, text, null, ct);
        if (error is not null) _log.Warn($"Twitch did not send the chat message: {error}");
        return error is null;
    }

    /// <summary>Removes one chat message.</summary>
    public Task<string?> DeleteChatMessageAsync(string broadcasterId, string messageId, CancellationToken ct) =>
        ActAsync(HttpMethod.Delete,
            $"moderation/chat?broadcaster_id={E(broadcasterId)}&moderator_id={E(_auth.Tokens.UserId)}&message_id={E(messageId)}",
            null, ct);

    /// <summary>Bans a user, or times them out for <paramref name="seconds"/>.</summary>
    public Task<string?> BanAsync(string broadcasterId, string userId, int? seconds, string? reason,
        CancellationToken ct = default)
    {
        var data = new Dictionary<string, object?> { ["user_id"] = userId };
        if (seconds is { } s) data["duration"] = s;
        if (!string.IsNullOrWhiteSpace(reason)) data["reason"] = reason;
        return ActAsync(HttpMethod.Post,
            $"moderation/bans?broadcaster_id={E(broadcasterId)}&moderator_id={E(_auth.Tokens.UserId)}",
            new { data }, ct);
    }

    /// <summary>Lifts a ban or a timeout.</summary>
    public Task<string?> UnbanAsync(string broadcasterId, string userId, CancellationToken ct) =>
        ActAsync(HttpMethod.Delete,
            $"moderation/bans?broadcaster_id={E(broadcasterId)}&moderator_id={E(_auth.Tokens.UserId)}&user_id={E(userId)}",
            null, ct);

    /// <summary>Gives a user the VIP badge: null, "already-vip", or Twitch's complaint.</summary>
    public async Task<string?> AddVipAsync(string broadcasterId, string userId)
    {
        var answer = await SendAsync(HttpMethod.Post,
            $"channels/vips?broadcaster_id={E(broadcasterId)}&user_id={E(userId)}", null, CancellationToken.None);
        using (answer.Data)
        {
            // 422: the user already is a VIP.
            if (answer.Status == 422) return "already-vip";
            return Ok(answer.Status) ? null : Complaint(answer);
        }
    }

    /// <summary>Takes the VIP badge away; a user who no longer has it counts as done.</summary>
    public async Task<string?> RemoveVipAsync(string broadcasterId, string userId)
    {
        var answer = await SendAsync(HttpMethod.Delete,
            $"channels/vips?broadcaster_id={E(broadcasterId)}&user_id={E(userId)}", null, CancellationToken.None);
        using (answer.Data)
        {
            // 422: the user is not a VIP (any more).
            return Ok(answer.Status) || answer.Status == 422 ? null : Complaint(answer);
        }
    }

    /// <summary>One of the channel's blocked terms.</summary>
    public sealed record BlockedTerm(string Id, string Text);

    /// <summary>The channel's blocked terms, every page; null when Twitch does not answer 2xx.</summary>
    public async Task<IReadOnlyList<BlockedTerm>?> GetBlockedTermsAsync(string broadcasterId, CancellationToken ct)
    {
        var terms = new List<BlockedTerm>();
        string? after = null;
        do
        {
            var answer = await SendAsync(HttpMethod.Get,
                $"moderation/blocked_terms?broadcaster_id={E(broadcasterId)}&moderator_id={E(_auth.Tokens.UserId)}&first=100"
                + (after is null ? "" : "&after=" + E(after)), null, ct);
            using (answer.Data)
            {
                if (!Ok(answer.Status)) return null;
                terms.AddRange(Items(answer.Data).Select(t => new BlockedTerm(Str(t, "id") ?? "", Str(t, "text") ?? "")));
                after = Cursor(answer.Data);
            }
        }
        while (after is not null);
        return terms;
    }

    /// <summary>
    /// Who is in the channel's chat now, each with when the account was made and whether its
    /// profile is empty (no description, Twitch's default picture); null when Twitch refuses.
    /// </summary>
    public async Task<IReadOnlyList<BotWatch.Chatter>?> GetChattersAsync(string broadcasterId, CancellationToken ct)
    {
        var ids = new List<string>();
        string? after = null;
        do
        {
            var answer = await SendAsync(HttpMethod.Get,
                $"chat/chatters?broadcaster_id={E(broadcasterId)}&moderator_id={E(_auth.Tokens.UserId)}&first=1000"
                + (after is null ? "" : "&after=" + E(after)), null, ct);
            using (answer.Data)
            {
                if (!Ok(answer.Status)) return null;
                ids.AddRange(Items(answer.Data).Select(c => Str(c, "user_id")).OfType<string>());
                after = Cursor(answer.Data);
            }
        }
        while (after is not null);

        var chatters = new List<BotWatch.Chatter>();
        foreach (var chunk in ids.Chunk(100))
        {
            var answer = await SendAsync(HttpMethod.Get, "users?" + string.Join('&', chunk.Select(id => "id=" + E(id))), null, ct);
            using (answer.Data)
            {
                if (!Ok(answer.Status)) return null;
                chatters.AddRange(Items(answer.Data).Select(u => new BotWatch.Chatter(Str(u, "id") ?? "", Str(u, "login") ?? "",
                    DateTimeOffset.TryParse(Str(u, "created_at"), CultureInfo.InvariantCulture, out var made) ? made : DateTimeOffset.UtcNow,
                    string.IsNullOrEmpty(Str(u, "description")) && (Str(u, "profile_image_url") ?? "").Contains("user-default-pictures"))));
            }
        }
        return chatters;
    }

    /// <summary>Lets a message AutoMod held through, or rejects it.</summary>
    public Task<string?> DecideAutoModAsync(string broadcasterId, string messageId, bool allow, CancellationToken ct) =>
        ActAsync(HttpMethod.Post, "moderation/automod/message",
            new { user_id = _auth.Tokens.UserId, msg_id = messageId, action = allow ? "ALLOW" : "DENY" }, ct);

    /// <summary>The message pinned in the channel's chat: ok false when Twitch refused, a null pin when none is pinned.</summary>
    public async Task<(bool Ok, JsonElement? Pinned)> GetPinnedChatMessageAsync(string broadcasterId)
    {
        var answer = await SendAsync(HttpMethod.Get,
            $"chat/pinned?broadcaster_id={E(broadcasterId)}&moderator_id={E(_auth.Tokens.UserId)}", null, CancellationToken.None);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) return (false, null);
            var pin = Items(answer.Data).FirstOrDefault();
            return (true, pin.ValueKind == JsonValueKind.Object ? pin.Clone() : null);
        }
    }

    // ------------------------------------------------------------------
    //  Users, the stream and its audience.
    // ------------------------------------------------------------------

    /// <summary>A Twitch user as Get Users gives it.</summary>
    public sealed record Profile(string Id, string Login, string DisplayName);

    /// <summary>The users behind the logins, keyed by login (any case); null when Twitch refused.</summary>
    public async Task<IReadOnlyDictionary<string, Profile>?> GetProfilesAsync(IEnumerable<string> logins,
        CancellationToken ct)
    {
        var query = string.Join('&', logins.Where(l => l.Length > 0).Take(100).Select(l => "login=" + E(l.ToLowerInvariant())));
        var found = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
        if (query.Length == 0) return found;
        var answer = await SendAsync(HttpMethod.Get, "users?" + query, null, ct);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) return null;
            foreach (var user in Items(answer.Data))
                if (Str(user, "login") is { } login)
                    found[login] = new Profile(Str(user, "id") ?? "", login, Str(user, "display_name") ?? login);
            return found;
        }
    }

    /// <summary>The live stream as Get Streams gives it.</summary>
    public sealed record StreamInfo(string Id, DateTimeOffset StartedAt, string Title, string GameName, int ViewerCount);

    /// <summary>The channel's live stream, or null when it is offline. Throws when Twitch refuses.</summary>
    public async Task<StreamInfo?> GetLiveStreamAsync(string broadcasterId)
    {
        var answer = await SendAsync(HttpMethod.Get, $"streams?user_id={E(broadcasterId)}", null, CancellationToken.None);
        using (answer.Data)
        {
            Ensure(answer, "read the stream");
            var stream = Items(answer.Data).FirstOrDefault();
            if (stream.ValueKind != JsonValueKind.Object) return null;
            return new StreamInfo(Str(stream, "id") ?? "",
                DateTimeOffset.TryParse(Str(stream, "started_at"), out var started) ? started : DateTimeOffset.UtcNow,
                Str(stream, "title") ?? "", Str(stream, "game_name") ?? "", Int(stream, "viewer_count"));
        }
    }

    /// <summary>How many watch the stream now; 0 offline.</summary>
    public async Task<int> GetViewerCountAsync(string broadcasterId) =>
        (await GetLiveStreamAsync(broadcasterId))?.ViewerCount ?? 0;

    /// <summary>How many follow the channel; null when Twitch refused.</summary>
    public async Task<int?> GetFollowerTotalAsync(string broadcasterId)
    {
        var answer = await SendAsync(HttpMethod.Get, $"channels/followers?broadcaster_id={E(broadcasterId)}&first=1",
            null, CancellationToken.None);
        using (answer.Data)
            return Ok(answer.Status) && answer.Data is not null ? Int(answer.Data.RootElement, "total") : null;
    }

    /// <summary>The channel's subscriber count and sub points.</summary>
    public sealed record SubscriberTotal(int Total, int Points);

    /// <summary>The subscriber count and points; null when Twitch refused.</summary>
    public async Task<SubscriberTotal?> GetSubscriberTotalAsync(string broadcasterId)
    {
        var answer = await SendAsync(HttpMethod.Get, $"subscriptions?broadcaster_id={E(broadcasterId)}&first=1",
            null, CancellationToken.None);
        using (answer.Data)
            return Ok(answer.Status) && answer.Data is not null
                ? new SubscriberTotal(Int(answer.Data.RootElement, "total"), Int(answer.Data.RootElement, "points"))
                : null;
    }

    // ------------------------------------------------------------------
    //  Clips and markers.
    // ------------------------------------------------------------------

    /// <summary>What a clip request came to: the clip's id, or the HTTP status and Twitch's complaint.</summary>
    public sealed record ClipResult(string? Id, int Status, string? Error);

    /// <summary>A past broadcast as Get Videos gives it.</summary>
    public sealed record VideoInfo(string Id, DateTimeOffset CreatedAt);

    /// <summary>Clips the last <paramref name="seconds"/> of the live stream.</summary>
    public Task<ClipResult> CreateClipAsync(string broadcasterId, double seconds) =>
        ClipAsync($"clips?broadcaster_id={E(broadcasterId)}&duration={Seconds(seconds)}");

    /// <summary>
    /// Clips a stretch of a VOD that ends <paramref name="endOffsetSeconds"/> into it and lasts
    /// <paramref name="seconds"/>.
    /// </summary>
    public Task<ClipResult> CreateClipFromVodAsync(string broadcasterId, string vodId, int endOffsetSeconds,
        double seconds, string title) =>
        ClipAsync($"videos/clips?editor_id={E(_auth.Tokens.UserId)}&broadcaster_id={E(broadcasterId)}&vod_id={E(vodId)}"
                  + $"&vod_offset={endOffsetSeconds}&duration={Seconds(seconds)}&title={E(title)}");

    private async Task<ClipResult> ClipAsync(string route)
    {
        var answer = await SendAsync(HttpMethod.Post, route, null, CancellationToken.None);
        using (answer.Data)
        {
            var id = Ok(answer.Status) ? Items(answer.Data).Select(c => Str(c, "id")).FirstOrDefault() : null;
            return new ClipResult(id, answer.Status, id is null ? ErrorOf(answer) : null);
        }
    }

    /// <summary>The archived VOD of this live stream, or null when it is not stored.</summary>
    public async Task<VideoInfo?> GetVodOfStreamAsync(string broadcasterId, StreamInfo stream)
    {
        var answer = await SendAsync(HttpMethod.Get, $"videos?user_id={E(broadcasterId)}&type=archive&first=5",
            null, CancellationToken.None);
        using (answer.Data)
        {
            Ensure(answer, "read the channel's videos");
            return Items(answer.Data)
                .Where(v => Str(v, "stream_id") == stream.Id)
                .Select(v => new VideoInfo(Str(v, "id") ?? "",
                    DateTimeOffset.TryParse(Str(v, "created_at"), out var at) ? at : stream.StartedAt))
                .FirstOrDefault();
        }
    }

    /// <summary>Whether the channel has any archived broadcast, i.e. stores past broadcasts.</summary>
    public async Task<bool> HasArchivesAsync(string broadcasterId)
    {
        var answer = await SendAsync(HttpMethod.Get, $"videos?user_id={E(broadcasterId)}&type=archive&first=1",
            null, CancellationToken.None);
        using (answer.Data)
        {
            Ensure(answer, "read the channel's videos");
            return Items(answer.Data).Any();
        }
    }

    /// <summary>The clip's address once Get Clips lists it, null before. Throws when Twitch refuses.</summary>
    public async Task<string?> GetClipUrlAsync(string clipId)
    {
        var answer = await SendAsync(HttpMethod.Get, $"clips?id={E(clipId)}", null, CancellationToken.None);
        using (answer.Data)
        {
            Ensure(answer, "read the clip");
            return Items(answer.Data).Select(c => Str(c, "url")).FirstOrDefault(u => !string.IsNullOrEmpty(u));
        }
    }

    /// <summary>Puts a stream marker: its position in seconds, or Twitch's complaint with the status.</summary>
    public async Task<(int? Position, string? Error, int Status)> CreateStreamMarkerAsync(string userId, string description)
    {
        var answer = await SendAsync(HttpMethod.Post, "streams/markers",
            new { user_id = userId, description }, CancellationToken.None);
        using (answer.Data)
        {
            var marker = Ok(answer.Status) ? Items(answer.Data).FirstOrDefault() : default;
            return marker.ValueKind == JsonValueKind.Object
                ? (Int(marker, "position_seconds"), null, answer.Status)
                : (null, ErrorOf(answer), answer.Status);
        }
    }

    // ------------------------------------------------------------------
    //  Chat pictures.
    // ------------------------------------------------------------------

    /// <summary>Badge art and titles, global then the channel's, keyed "set/version"; empty when Twitch refused.</summary>
    public async Task<Dictionary<string, (string Url, string Title)>> GetChatBadgesAsync(string broadcasterId)
    {
        var badges = new Dictionary<string, (string Url, string Title)>(StringComparer.Ordinal);
        foreach (var route in new[] { "chat/badges/global", $"chat/badges?broadcaster_id={E(broadcasterId)}" })
        {
            var answer = await SendAsync(HttpMethod.Get, route, null, CancellationToken.None);
            using (answer.Data)
            {
                if (!Ok(answer.Status)) continue;
                foreach (var set in Items(answer.Data))
                {
                    if (Str(set, "set_id") is not { } setId || !set.TryGetProperty("versions", out var versions)
                        || versions.ValueKind != JsonValueKind.Array) continue;
                    foreach (var version in versions.EnumerateArray())
                        if (Str(version, "id") is { } id && Str(version, "image_url_2x") is { } image)
                            badges[setId + "/" + id] = (image, Str(version, "title") ?? setId);
                }
            }
        }
        return badges;
    }

    /// <summary>Cheermote tiers by prefix (any case), lowest first: the bits each tier starts at, its art and colour.</summary>
    public async Task<Dictionary<string, List<(int Bits, string Url, string Color)>>> GetCheermotesAsync(string broadcasterId)
    {
        var cheers = new Dictionary<string, List<(int Bits, string Url, string Color)>>(StringComparer.OrdinalIgnoreCase);
        var answer = await SendAsync(HttpMethod.Get, $"bits/cheermotes?broadcaster_id={E(broadcasterId)}", null,
            CancellationToken.None);
        using (answer.Data)
        {
            if (!Ok(answer.Status)) return cheers;
            foreach (var cheer in Items(answer.Data))
            {
                if (Str(cheer, "prefix") is not { } prefix || !cheer.TryGetProperty("tiers", out var tiers)
                    || tiers.ValueKind != JsonValueKind.Array) continue;
                var list = new List<(int Bits, string Url, string Color)>();
                foreach (var tier in tiers.EnumerateArray())
                {
                    // The dark theme's animated art at 2x, as chat shows it.
                    var url = tier.TryGetProperty("images", out var images)
                              && images.TryGetProperty("dark", out var dark)
                              && dark.TryGetProperty("animated", out var animated)
                        ? Str(animated, "2") : null;
                    if (url is not null) list.Add((Int(tier, "min_bits"), url, Str(tier, "color") ?? ""));
                }
                if (list.Count > 0) cheers[prefix] = [.. list.OrderBy(t => t.Bits)];
            }
        }
        return cheers;
    }

    // ------------------------------------------------------------------
    //  Plumbing.
    // ------------------------------------------------------------------

    /// <summary>Runs a moderation call: null when it went through, else Twitch's complaint.</summary>
    private async Task<string?> ActAsync(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        var answer = await SendAsync(method, route, body, ct);
        using (answer.Data)
            return Ok(answer.Status) ? null : Complaint(answer);
    }

    /// <summary>
    /// Sends one request as the signed-in user: the status, the body as JSON (null when empty or
    /// not JSON) and Twitch's clock noted from the Date header.
    /// </summary>
    private async Task<(int Status, JsonDocument? Data)> SendAsync(HttpMethod method, string route, object? body,
        CancellationToken ct)
    {
        var token = await _auth.GetAccessTokenAsync(ct);
        using var request = DownloadClient.Request(method, _base + route);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        request.Headers.TryAddWithoutValidation("Client-Id",
            _auth.Tokens.ClientId is { Length: > 0 } own ? own : _clientId);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var sent = DateTimeOffset.UtcNow;
        using var response = await _http.SendAsync(request, ct);
        // The Date header has whole seconds, so the offset is good to about a second.
        if (response.Headers.Date is { } date)
            ServerClockOffset = date - (sent + (DateTimeOffset.UtcNow - sent) / 2);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonDocument? data = null;
        if (text.Length > 0)
        {
            try { data = JsonDocument.Parse(text); }
            catch (JsonException) { }
        }
        return ((int)response.StatusCode, data);
    }

    private static bool Ok(int status) => status is >= 200 and < 300;

    /// <summary>Throws with Twitch's complaint unless the answer is 2xx.</summary>
    private static void Ensure((int Status, JsonDocument? Data) answer, string what)
    {
        if (!Ok(answer.Status))
            throw new HttpRequestException($"Twitch would not {what}: {ErrorOf(answer)}", null, (HttpStatusCode)answer.Status);
    }

    /// <summary>
    /// Twitch's error code: the "error" title for a 403 (Forbidden), otherwise the "message"
    /// (CREATE_CUSTOM_REWARD_DUPLICATE_REWARD and the like), then the title, then the status.
    /// </summary>
    private static string ErrorOf((int Status, JsonDocument? Data) answer)
    {
        var root = answer.Data?.RootElement ?? default;
        var title = Str(root, "error");
        if (answer.Status == 403 && title is { Length: > 0 }) return title;
        return Str(root, "message") is { Length: > 0 } message ? message : title ?? $"HTTP {answer.Status}";
    }

    /// <summary>What a chat or moderation call tells the dock: a sign-in without the scope, or Twitch's complaint.</summary>
    private static string Complaint((int Status, JsonDocument? Data) answer) =>
        answer.Status == 401 ? "missing-scope" : ErrorOf(answer);

    /// <summary>The entries of Helix's "data" array.</summary>
    private static IEnumerable<JsonElement> Items(JsonDocument? document) =>
        document is not null && document.RootElement.ValueKind == JsonValueKind.Object
        && document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray()
            : [];

    /// <summary>The cursor of the next page, or null on the last.</summary>
    private static string? Cursor(JsonDocument? document) =>
        document is not null && document.RootElement.TryGetProperty("pagination", out var page)
        && Str(page, "cursor") is { Length: > 0 } cursor ? cursor : null;

    private static CustomReward Reward(JsonElement r)
    {
        Limit LimitOf(string setting, string max) =>
            r.TryGetProperty(setting, out var s) && s.ValueKind == JsonValueKind.Object
                ? new Limit(s.TryGetProperty("is_enabled", out var on) && on.ValueKind == JsonValueKind.True, Int(s, max))
                : new Limit(false, 0);
        // The reward's own art, else Twitch's default picture for it.
        string? Image(string name) =>
            r.TryGetProperty(name, out var i) && i.ValueKind == JsonValueKind.Object
                ? Str(i, "url_4x") ?? Str(i, "url_2x") ?? Str(i, "url_1x") : null;
        var cooldown = LimitOf("global_cooldown_setting", "global_cooldown_seconds");
        return new CustomReward(
            Str(r, "id") ?? "", Str(r, "title") ?? "", Int(r, "cost"), Str(r, "prompt") ?? "",
            Str(r, "background_color") ?? "", Bool(r, "is_enabled"), Bool(r, "is_paused"),
            Bool(r, "is_user_input_required"), Bool(r, "should_redemptions_skip_request_queue"),
            cooldown.IsEnabled ? cooldown.Max : 0,
            LimitOf("max_per_stream_setting", "max_per_stream"),
            LimitOf("max_per_user_per_stream_setting", "max_per_user_per_stream"),
            Image("image") ?? Image("default_image"));
    }

    private static string E(string value) => Uri.EscapeDataString(value);

    /// <summary>A clip length as Helix takes it: seconds to a tenth.</summary>
    private static string Seconds(double seconds) => seconds.ToString("0.#", CultureInfo.InvariantCulture);

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n) ? n : 0;

    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

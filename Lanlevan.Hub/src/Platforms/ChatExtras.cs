/*
 * Adds pictures and links to incoming chat messages from lookups that Refresh fills in the
 * background. Refresh loads badges first, from Helix or else a public badge list, then the
 * channel-point icon, then cheermotes, then third-party emotes. Each result replaces its whole
 * dictionary field only when it is non-empty, so an earlier good set survives a failed lookup.
 * Apply reads those fields for each message: it fills in badge art, then runs every text part
 * through Split, which cuts out emotes, cheers and links. The Loaded event tells listeners that
 * newer pictures are ready.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Lanlevan.Hub.Twitch;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Platforms;

/// <summary>What is added to a Twitch chat message: the badges on the name,
/// the pictures behind cheer numbers, and the BTTV/FFZ/7TV emotes.</summary>
public sealed class ChatExtras
{
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(30);
    /// <summary>
    /// One shared client serves every lookup; the 15-second timeout surfaces as
    /// TaskCanceledException, which each fetch catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly HelixClient _helix;
    private readonly AppLog _log;
    private string? _pointsIcon;
    /// <summary>
    /// Keyed by badge Id, for example "set/version" as PublicBadgesAsync builds it. Like the other
    /// lookup fields, it is replaced as a whole and never changed in place.
    /// </summary>
    private IReadOnlyDictionary<string, (string Url, string Title)> _badges = new Dictionary<string, (string, string)>();
    private IReadOnlyDictionary<string, string> _emotes = new Dictionary<string, string>();
    private IReadOnlyDictionary<string, List<(int Bits, string Url, string Color)>> _cheers
        = new Dictionary<string, List<(int, string, string)>>();
    private string? _loadedFor;
    private DateTime _loadedAt;
    /// <summary>
    /// Set to 1 while a background load runs and 0 otherwise; Interlocked keeps two calls from both
    /// starting a load.
    /// </summary>
    private int _loading;

    public ChatExtras(HelixClient helix, AppLog log)
    {
        _helix = helix;
        _log = log;
    }

    /// <summary>Raised when the lists refresh.</summary>
    public event Action? Loaded;

    /// <summary>Reads the badge, channel-point, cheer and emote pictures for this channel,
    /// at most once every half hour.</summary>
    public void Refresh(string? broadcasterId)
    {
        // The cheap checks come before the Interlocked exchange. Because || short-circuits, the
        // flag is only taken when a load will really start, so no early return can leave it stuck
        // at 1.
        if (string.IsNullOrEmpty(broadcasterId)
            || (broadcasterId == _loadedFor && DateTime.UtcNow - _loadedAt < RefreshEvery)
            || Interlocked.Exchange(ref _loading, 1) == 1)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var badges = await _helix.GetChatBadgesAsync(broadcasterId);
                // An empty Helix result falls back to the public list.
                if (badges.Count == 0)
                {
                    badges = await PublicBadgesAsync(broadcasterId);
                }
                if (badges.Count > 0)
                {
                    _badges = badges;
                    // Raised early so badges show before the slower icon, cheer and emote lookups
                    // finish; Loaded fires again at the end.
                    Loaded?.Invoke();
                }
                _pointsIcon = await PointsIconAsync(broadcasterId);
                var cheers = await _helix.GetCheermotesAsync(broadcasterId);
                if (cheers.Count > 0)
                {
                    _cheers = cheers;
                }
                var emotes = await ThirdPartyEmotesAsync(broadcasterId);
                if (emotes.Count > 0)
                {
                    _emotes = emotes;
                }
                _log.Info($"Chat extras: {badges.Count} badges, {emotes.Count} BTTV/FFZ/7TV emotes.");
                Loaded?.Invoke();
            }
            catch (Exception ex)
            {
                _log.Warn("Chat badges and emotes could not be read: " + ex.Message);
            }
            finally
            {
                // Runs even after an exception, so the half-hour check applies to failed loads
                // too.
                _loadedFor = broadcasterId;
                // Without badges, the load time is backdated so a retry opens after one minute: 30
                // minutes ago plus 1 is 29 minutes ago, leaving 1 minute of the 30-minute window.
                _loadedAt = _badges.Count > 0 ? DateTime.UtcNow : DateTime.UtcNow - RefreshEvery + TimeSpan.FromMinutes(1);
                Interlocked.Exchange(ref _loading, 0);
            }
        });
    }

    /// <summary>The message with whatever is added: badge artwork, BTTV, FFZ and 7TV emotes,
    /// links, the channel-point icon, and cheer numbers drawn as the cheermote they stand for.</summary>
    public LiveChatMessage Apply(LiveChatMessage message)
    {
        var user = message.User;
        if (message.Platform == "twitch" && user.Badges is { Count: > 0 } badges && _badges.Count > 0)
        {
            // Badges that already have a Url are kept; the rest get art and title from _badges
            // when their Id is known, and stay unchanged otherwise.
            user = user with
            {
                Badges = badges.Select(b => b.Url is { } ? b : _badges.TryGetValue(b.Id, out var a)
                    ? b with { Url = a.Url, Title = a.Title } : b).ToList()
            };
        }
        // Reads the field once so every part of this message uses the same emote set even if a
        // refresh swaps it meanwhile.
        var emotes = _emotes;
        // Cheer words are only parsed in messages that carry bits, so "Cheer100" in an ordinary
        // message stays text.
        var cheers = message.Platform == "twitch" && message.Tip?.Currency == "bits"
            ? _cheers : null;
        // Only text parts are split; emote, link and other parts pass through as they are.
        var parts = message.Parts.SelectMany(p => p.Type == "text" ? Split(p.Text, emotes, cheers) : [p]).ToList();
        // The icon goes on notices that carry a point amount or are redemptions, and only once an
        // icon has been loaded.
        var notice = message.Notice is { } reward && (reward.Reward > 0 || reward.Type == "redemption")
                     && _pointsIcon is { } icon
            ? reward with { Icon = icon }
            : message.Notice;
        return message with { User = user, Parts = parts, Notice = notice };
    }

    /// <summary>The channel-point icon, which the badge list does not include.</summary>
    private async Task<string?> PointsIconAsync(string broadcasterId)
    {
        try
        {
            // GraphQL query for the channel's points image at three sizes.
            var query = "query($id: ID!) { user(id: $id) { channel { communityPointsSettings { image { url url2x url4x } } } } }";
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://gql.twitch.tv/gql")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { query, variables = new { id = broadcasterId } }), System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Client-Id", "YOUR_TWITCH_CLIENT_ID");
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // Failures return the icon already held, so a brief outage does not clear it.
                return _pointsIcon;
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync());
            if (!document.RootElement.TryGetProperty("data", out var data)
                || !data.TryGetProperty("user", out var owner) || owner.ValueKind != JsonValueKind.Object
                || !owner.TryGetProperty("channel", out var channel) || channel.ValueKind != JsonValueKind.Object
                || !channel.TryGetProperty("communityPointsSettings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            {
                return _pointsIcon;
            }
            if (!settings.TryGetProperty("image", out var image) || image.ValueKind != JsonValueKind.Object)
            {
                // The channel data was read, but it has no image object, so the icon is cleared.
                return null;
            }
            // Prefers the largest image: url4x, then url2x, then url.
            return Str(image, "url4x") ?? Str(image, "url2x") ?? Str(image, "url");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return _pointsIcon;
        }
    }

    /// <summary>Twitch's badge list from a public one, used when Helix gives none.</summary>
    private static async Task<Dictionary<string, (string Url, string Title)>> PublicBadgesAsync(string id)
    {
        var badges = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        // Global badges load first and channel badges second. The indexer assignment lets a
        // channel badge replace a global one with the same key.
        string[] addresses =
        [
            "https://api.ivr.fi/v2/twitch/badges/global",
            $"https://api.ivr.fi/v2/twitch/badges/channel?id={Uri.EscapeDataString(id)}",
        ];
        foreach (var address in addresses)
        {
            // Each address fails on its own, so a missing channel list still leaves the global
            // badges.
            try
            {
                using var document = JsonDocument.Parse(await Http.GetStringAsync(address));
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (var set in document.RootElement.EnumerateArray())
                {
                    var setId = Str(set, "set_id");
                    if (setId is null || !set.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }
                    foreach (var version in versions.EnumerateArray())
                    {
                        var versionId = Str(version, "id");
                        if (versionId is null)
                        {
                            continue;
                        }
                        var image = Str(version, "image_url_2x");
                        if (image is not null)
                        {
                            // The key joins set and version, for example "subscriber/12"; the
                            // title falls back to the set id.
                            badges[setId + "/" + versionId] = (image, Str(version, "title") ?? setId);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        }
        return badges;
    }

    /// <summary>Emote pictures from BTTV, FrankerFaceZ and 7TV. The channel's own lists win
    /// over the global ones.</summary>
    private async Task<Dictionary<string, string>> ThirdPartyEmotesAsync(string id)
    {
        // Ordinal keys make emote codes case-sensitive: "kappa" does not match "Kappa".
        var emotes = new Dictionary<string, string>(StringComparer.Ordinal);
        var channel = Uri.EscapeDataString(id);
        // Any fetch or parse failure simply adds nothing from that source. The extra exception
        // types cover JsonElement calls on values of the wrong kind inside the callbacks.
        static async Task LoadAsync(string url, Action<JsonElement> take)
        {
            try
            {
                using var response = await Http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }
                using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync());
                take(document.RootElement);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                or InvalidOperationException or KeyNotFoundException) { }
        }
        void betterttv(JsonElement list)
        {
            if (list.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            foreach (var emote in list.EnumerateArray())
            {
                var code = Str(emote, "code");
                // The id is only read when a code exists, so a null code never reaches the key.
                var id = code is null ? null : Str(emote, "id");
                if (id is not null)
                {
                    emotes[code!] = "https://cdn.betterttv.net/emote/" + id + "/2x";
                }
            }
        }
        void frankerFaceZ(JsonElement list)
        {
            if (list.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            foreach (var emote in list.EnumerateArray())
            {
                var code = Str(emote, "code");
                if (code is null || !emote.TryGetProperty("images", out var images))
                {
                    continue;
                }
                var image = Str(images, "2x") ?? Str(images, "1x");
                if (image is not null)
                {
                    emotes[code] = image;
                }
            }
        }
        void sevenTv(JsonElement set)
        {
            if (!set.TryGetProperty("emotes", out var list) || list.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            foreach (var emote in list.EnumerateArray())
            {
                var name = Str(emote, "name");
                if (name is null || !emote.TryGetProperty("data", out var data) || !data.TryGetProperty("host", out var host))
                {
                    continue;
                }
                var files = Str(host, "url");
                if (files is not null)
                {
                    // The host url carries no scheme, so one is put in front and the 2x WebP file
                    // is chosen.
                    emotes[name] = "https:" + files + "/2x.webp";
                }
            }
        }
        // Load order decides conflicts, because later writes overwrite the same code. Globals go
        // FFZ, BTTV, then 7TV; the channel lists follow, so the channel's own emotes win over
        // global ones.
        await LoadAsync("https://api.betterttv.net/3/cached/frankerfacez/emotes/global", frankerFaceZ);
        await LoadAsync("https://api.betterttv.net/3/cached/emotes/global", betterttv);
        await LoadAsync("https://7tv.io/v3/emote-sets/global", sevenTv);
        await LoadAsync("https://api.betterttv.net/3/cached/frankerfacez/users/twitch/" + channel, frankerFaceZ);
        await LoadAsync("https://api.betterttv.net/3/cached/users/twitch/" + channel, user =>
        {
            if (user.TryGetProperty("channelEmotes", out var own))
            {
                betterttv(own);
            }
            // Shared emotes load after the channel's own and overwrite them on a name clash.
            if (user.TryGetProperty("sharedEmotes", out var shared))
            {
                betterttv(shared);
            }
        });
        await LoadAsync("https://7tv.io/v3/users/twitch/" + channel, user =>
        {
            if (user.TryGetProperty("emote_set", out var set) && set.ValueKind == JsonValueKind.Object)
            {
                sevenTv(set);
            }
        });
        return emotes;
    }

    /// <summary>Cuts a message into pieces, splitting off the words that are emotes, cheers or links.</summary>
    private static IEnumerable<LivePart> Split(string text, IReadOnlyDictionary<string, string> emotes,
        IReadOnlyDictionary<string, List<(int Bits, string Url, string Color)>>? cheers = null)
    {
        // start marks the first character not yet emitted as a part; index walks word by word.
        var start = 0;
        var index = 0;
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index]))
            {
                index++;
                continue;
            }
            var at = index;
            while (at < text.Length && !char.IsWhiteSpace(text[at]))
            {
                at++;
            }
            // A word is a maximal run of non-whitespace characters. Cheers are checked first, then
            // emotes, then links.
            var word = text[index..at];
            if (cheers is not null && Cheer(word, cheers) is { } cheer)
            {
                if (index > start)
                {
                    // Pending text keeps its whitespace. For "hi Kappa there", "hi " comes out as
                    // text, then the Kappa emote, then " there" at the end.
                    yield return new LivePart("text", text[start..index]);
                }
                yield return cheer;
                start = at;
            }
            else if (emotes.TryGetValue(word, out var image))
            {
                if (index > start)
                {
                    yield return new LivePart("text", text[start..index]);
                }
                yield return new LivePart("emote", word, image);
                start = at;
            }
            else if (word.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || word.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                     || word.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                var link = word.TrimEnd('.', ',', '!', '?', ')', ']', '"', '\'', ':', ';');
                var target = LinkPreviews.Normalize(link);
                // When Normalize gives no target, the word stays in the surrounding text.
                if (target is not null)
                {
                    if (index > start)
                    {
                        yield return new LivePart("text", text[start..index]);
                    }
                    LinkPreviews.Allow(target);
                    yield return new LivePart("link", link, target);
                    // Starting after the trimmed link leaves the stripped punctuation in the next
                    // text part.
                    start = index + link.Length;
                }
            }
            index = at;
        }
        if (start < text.Length)
        {
            yield return new LivePart("text", text[start..]);
        }
    }

    /// <summary>The pictures behind a cheer number, the tier the number reaches and the
    /// colour the number is shown in.</summary>
    private static LivePart? Cheer(string word,
        IReadOnlyDictionary<string, List<(int Bits, string Url, string Color)>> cheers)
    {
        // Scans back from the end to find where the trailing digits begin. For "Cheer100", digits
        // ends at 5, the prefix is "Cheer" and bits is 100.
        var digits = word.Length;
        while (digits > 0 && char.IsAsciiDigit(word[digits - 1])) digits--;
        // Rejects words that are all digits, have no digits, or have a number that is zero or too
        // large for int.
        if (digits == 0 || digits == word.Length
            || !int.TryParse(word[digits..], out var bits) || bits <= 0
            || !cheers.TryGetValue(word[..digits], out var tiers))
        {
            return null;
        }
        // Takes the last tier in list order whose threshold is at most the number; with tiers 1,
        // 100 and 1000, a cheer of 250 picks 100. When no tier qualifies, the default tuple has a
        // null Url and the first tier is used.
        var tier = tiers.LastOrDefault(t => t.Bits <= bits);
        if (tier.Url is null)
        {
            tier = tiers[0];
        }
        return new LivePart("cheer", word, tier.Url, bits.ToString(), tier.Color);
    }

    /// <summary>A string property of a JSON object, or null.</summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}

/*
 * Twitch as one platform of the merged chat room. The sign-in, chat client and event link belong
 * to the hub; this class reads their state through the callbacks it is built with and turns it
 * into a PlatformStatus, links and unlinks through the hub's own connect and sign-out, and maps
 * what the chat client receives (IRC messages and their tags, removals; USERNOTICE announcements
 * when it hands them on) into the room's records while started; cheers, subs, gifts and raids
 * also go out as events. Channel-point titles for redemption notices come from SetRewards; the pinned
 * message, read from Helix by the hub, comes in through SetPin (mapped by MapPin).
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Platforms;

/// <summary>Twitch, as the hub's sign-in and chat client have it.</summary>
public sealed class TwitchPlatform : IStreamPlatform
{
    private readonly Func<string?> _account;
    private readonly Func<bool> _connected;
    private readonly Func<(bool Live, int Viewers)> _stream;
    private readonly Func<bool> _reconnect;
    private readonly Func<CancellationToken, Task> _link;
    private readonly Func<Task> _unlink;

    private bool _linking;
    private string? _suggested;
    private volatile bool _running;
    private LivePin? _pin;
    private int? _viewers;

    /// <param name="account">The signed-in login, null when signed out.</param>
    /// <param name="connected">Whether the event link is up.</param>
    /// <param name="stream">Whether the channel is live, and its viewers.</param>
    /// <param name="reconnect">Whether the sign-in must be made again (an old or short grant).</param>
    /// <param name="link">The hub's connect: stored tokens first, else the browser.</param>
    /// <param name="unlink">The hub's sign-out.</param>
    public TwitchPlatform(Func<string?> account, Func<bool> connected, Func<(bool Live, int Viewers)> stream,
        Func<bool> reconnect, Func<CancellationToken, Task> link, Func<Task> unlink)
    {
        _account = account;
        _connected = connected;
        _stream = stream;
        _reconnect = reconnect;
        _link = link;
        _unlink = unlink;
    }

    public string Id => "twitch";
    public string Name => "Twitch";

    public PlatformStatus Status
    {
        get
        {
            var account = _account();
            var state = _linking ? PlatformState.Linking
                : account is null ? PlatformState.NotLinked
                : _connected() ? PlatformState.Connected : PlatformState.Connecting;
            return new PlatformStatus(Id, Name, state, account, account is null ? null : _stream().Live, null,
                Reconnect: account is not null && _reconnect(), Suggested: account is null ? _suggested : null);
        }
    }

    public event Action<LiveChatMessage>? ChatReceived;
    public event Action<IReadOnlyList<LiveChatMessage>>? BacklogReceived;
    public event Action<LiveChatRemoval>? ChatRemoved;
    public event Action<LivePin?>? PinChanged;
    public event Action<LiveEvent>? EventReceived;
    public event Action? StatusChanged;
    public event Action? ViewersChanged;

    public int? Viewers => _viewers;
    public Func<bool>? ViewersWanted { get; set; }

    /// <summary>Signs in through the hub; the browser opens only when nothing stored is valid.</summary>
    public async Task<string?> LinkAsync(string? input, CancellationToken ct)
    {
        await _link(ct);
        return null;
    }

    public Task UnlinkAsync() => _unlink();

    /// <summary>The room hears Twitch's chat from now on.</summary>
    public void Start() => _running = true;

    /// <summary>The room stops hearing Twitch's chat; its pin goes.</summary>
    public Task StopAsync()
    {
        _running = false;
        SetPin(null);
        return Task.CompletedTask;
    }

    /// <summary>The hub's browser sign-in is running (or is over).</summary>
    public void SetLinking(bool linking)
    {
        _linking = linking;
        StatusChanged?.Invoke();
    }

    /// <summary>The channel the site account names, shown on the button while signed out.</summary>
    public void Suggest(string? channel)
    {
        if (_suggested == channel) return;
        _suggested = channel;
        StatusChanged?.Invoke();
    }

    /// <summary>The sign-in, event link or stream changed: status and viewers are read again.</summary>
    public void NotifyChanged()
    {
        var (live, viewers) = _account() is null ? (false, 0) : _stream();
        int? count = live ? viewers : null;
        if (count != _viewers)
        {
            _viewers = count;
            ViewersChanged?.Invoke();
        }
        StatusChanged?.Invoke();
    }

    /// <summary>The pinned message now (null: none). A repeat of the pin on show raises nothing.</summary>
    public void SetPin(LivePin? pin)
    {
        if (pin?.Message.Id == _pin?.Message.Id && pin?.EndsAt == _pin?.EndsAt) return;
        _pin = pin;
        PinChanged?.Invoke(pin);
    }

    private static volatile IReadOnlyDictionary<string, (string Title, int Cost)> _rewards =
        new Dictionary<string, (string, int)>();

    /// <summary>The channel's rewards, so a redemption in chat can name its reward and cost.</summary>
    public static void SetRewards(IEnumerable<(string Id, string Title, int Cost)> rewards) =>
        _rewards = rewards.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => (g.First().Title, g.First().Cost));

    /// <summary>A chat message from the chat client, into the room while started.</summary>
    public void Receive(ChatMessage message)
    {
        if (!_running) return;
        var m = Map(message);
        ChatReceived?.Invoke(m);
        if (EventOf(m, message.Tags) is { } e) EventReceived?.Invoke(e);
    }

    /// <summary>What a message means for the event feed: a cheer is a tip; a sub, a gift (one
    /// that is not part of a community gift) and a raid are events of their own.</summary>
    private static LiveEvent? EventOf(LiveChatMessage m, IReadOnlyDictionary<string, string>? tags)
    {
        var words = m.Text.Length > 0 ? m.Text : null;
        return m.Notice switch
        {
            null when m.Tip is { } tip => new LiveEvent("twitch", "tip", m.User, tip, Message: words, At: m.At),
            { Type: "sub" } n => new LiveEvent("twitch", "subscribe", m.User, Count: n.Count, Tier: n.Tier, Message: words, At: m.At),
            { Type: "subgift" } n when tags?.ContainsKey("msg-param-community-gift-id") != true =>
                new LiveEvent("twitch", "gift", m.User, Count: 1, Tier: n.Tier, At: m.At),
            { Type: "giftbomb" } n => new LiveEvent("twitch", "gift", m.User, Count: n.Count, Tier: n.Tier, At: m.At),
            { Type: "raid" } n => new LiveEvent("twitch", "raid", m.User, Count: n.Count, At: m.At),
            _ => null,
        };
    }

    /// <summary>A removal from the chat client (CLEARMSG names one message, CLEARCHAT a person or
    /// the whole chat), into the room while started.</summary>
    public void Remove(string command, IReadOnlyDictionary<string, string> tags)
    {
        if (!_running) return;
        var user = tags.GetValueOrDefault("target-user-id") ?? "";
        ChatRemoved?.Invoke(command == "CLEARMSG"
            ? new LiveChatRemoval(Id, "delete", tags.GetValueOrDefault("target-msg-id") ?? "", user)
            : new LiveChatRemoval(Id, user.Length > 0 ? "timeout" : "clear", "", user,
                int.TryParse(tags.GetValueOrDefault("ban-duration"), out var seconds) ? seconds : null));
    }

    /// <summary>An IRC chat message and its tags as the room's message.</summary>
    public static LiveChatMessage Map(ChatMessage message)
    {
        var tags = message.Tags ?? new Dictionary<string, string>();
        var badges = (tags.GetValueOrDefault("badges") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(b => new LiveBadge(b.Contains('/') ? b : b + "/1")).ToList();
        bool Has(string set) => badges.Any(b => b.Id.StartsWith(set + "/", StringComparison.Ordinal));
        var login = message.Login.Length > 0 ? message.Login : tags.GetValueOrDefault("login") ?? message.UserName.ToLowerInvariant();
        var user = new LiveViewer("twitch", message.UserId, login, message.UserName,
            tags.GetValueOrDefault("color") is { Length: > 0 } color ? color : null, null,
            Has("broadcaster"), tags.GetValueOrDefault("mod") == "1" || Has("moderator"), Has("vip"),
            tags.GetValueOrDefault("subscriber") == "1", badges);
        // Shared chat brings another channel's cheers along: those are not this channel's bits.
        var tip = !message.FromOtherChannel && int.TryParse(tags.GetValueOrDefault("bits"), out var bits) && bits > 0
            ? new LiveTip(bits, "bits", bits.ToString(CultureInfo.InvariantCulture) + " bits") : null;
        var notice = tags.GetValueOrDefault("custom-reward-id") is { Length: > 0 } reward
            ? _rewards.TryGetValue(reward, out var r)
                ? new LiveNotice("redemption", message.Text, Reward: r.Cost, Title: r.Title)
                : new LiveNotice("redemption", message.Text)
            : Notice(tags);
        var reply = tags.GetValueOrDefault("reply-parent-msg-id") is { Length: > 0 } parent
            ? new LiveReply(parent, tags.GetValueOrDefault("reply-parent-display-name") ?? "",
                tags.GetValueOrDefault("reply-parent-user-login"), tags.GetValueOrDefault("reply-parent-msg-body") ?? "")
            : null;
        return new LiveChatMessage("twitch", tags.GetValueOrDefault("id") ?? "", user, message.Text,
            Parts(message.Text, tags.GetValueOrDefault("emotes")), tip,
            long.TryParse(tags.GetValueOrDefault("tmi-sent-ts"), out var sent) ? sent : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            First: tags.GetValueOrDefault("first-msg") == "1",
            Highlighted: tags.GetValueOrDefault("msg-id") == "highlighted-message",
            Notice: notice, Action: message.Action, Reply: reply,
            Animation: tags.GetValueOrDefault("animation-id") is { Length: > 0 } animation ? animation : null);
    }

    /// <summary>What a USERNOTICE announces (its msg-id), with Twitch's own words for it; null
    /// for an ordinary message.</summary>
    private static LiveNotice? Notice(IReadOnlyDictionary<string, string> tags)
    {
        string? Tag(string name) => tags.GetValueOrDefault("msg-param-" + name);
        int Number(string name) => int.TryParse(Tag(name), out var n) ? n : 0;
        var id = tags.GetValueOrDefault("msg-id") ?? "";
        var type = id switch
        {
            "sub" or "resub" => "sub",
            "subgift" or "anonsubgift" => "subgift",
            "submysterygift" or "anonsubmysterygift" => "giftbomb",
            "giftpaidupgrade" or "anongiftpaidupgrade" or "primepaidupgrade" => "upgrade",
            "paybackforward" or "communitypayforward" => "payforward",
            "bitsbadgetier" => "bitsbadge",
            "onetapgiftredeemed" => "onetap",
            "charitydonation" => "charity",
            "viewermilestone" => Tag("category") == "watch-streak" ? "watch-streak" : "milestone",
            "rewardgift" or "raid" or "unraid" or "ritual" or "announcement" => id,
            _ => null,
        };
        if (type is null) return null;
        var text = tags.GetValueOrDefault("system-msg") ?? "";
        var count = type switch
        {
            "sub" => Number("cumulative-months"),
            "giftbomb" => Number("mass-gift-count"),
            "raid" => Number("viewerCount"),
            "bitsbadge" => Number("threshold"),
            "watch-streak" or "milestone" => Number("value"),
            _ => 0,
        };
        return new LiveNotice(type, text, count, Number("copoReward"), Color: Tag("color"), Tier: Tag("sub-plan"),
            Recipient: Tag("recipient-display-name"), Anonymous: id.StartsWith("anon", StringComparison.Ordinal));
    }

    /// <summary>The text cut at the emotes tag's ranges ("25:0-4,12-16/1902:6-10"), which count
    /// characters, not UTF-16 units.</summary>
    private static IReadOnlyList<LivePart> Parts(string text, string? emotes)
    {
        var runes = text.EnumerateRunes().Select(r => r.ToString()).ToArray();
        var ranges = (emotes ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split(':', 2)).Where(p => p.Length == 2)
            .SelectMany(p => p[1].Split(',').Select(range => range.Split('-'))
                .Where(ends => ends.Length == 2 && int.TryParse(ends[0], out _) && int.TryParse(ends[1], out _))
                .Select(ends => (Id: p[0], Start: int.Parse(ends[0]), End: int.Parse(ends[1]))))
            .Where(e => e.Start <= e.End && e.End < runes.Length)
            .OrderBy(e => e.Start).ToList();
        var parts = new List<LivePart>();
        var at = 0;
        foreach (var (id, start, end) in ranges)
        {
            if (start < at) continue;
            if (start > at) parts.Add(new LivePart("text", string.Concat(runes[at..start])));
            parts.Add(new LivePart("emote", string.Concat(runes[start..(end + 1)]),
                $"https://static-cdn.jtvnw.net/emoticons/v2/{id}/default/dark/2.0", id));
            at = end + 1;
        }
        if (at < runes.Length) parts.Add(new LivePart("text", string.Concat(runes[at..])));
        return parts;
    }

    /// <summary>Helix's pinned chat message as the room's pin: the message (id, sender, text and
    /// its fragments) and the time the pin ends, when it does.</summary>
    public static LivePin MapPin(JsonElement pin)
    {
        var message = pin.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.Object ? m : pin;
        string Field(params string[] names) =>
            names.Select(n => Str(pin, n) ?? Str(message, n)).FirstOrDefault(v => v is not null) ?? "";
        var user = new LiveViewer("twitch", Field("sender_id", "user_id", "chatter_user_id"),
            Field("sender_login", "user_login", "chatter_user_login"), Field("sender_name", "user_name", "chatter_user_name"));
        var parts = new List<LivePart>();
        if (message.TryGetProperty("fragments", out var fragments) && fragments.ValueKind == JsonValueKind.Array)
            foreach (var f in fragments.EnumerateArray())
            {
                var text = Str(f, "text") ?? "";
                parts.Add(Str(f, "type") == "emote" && f.TryGetProperty("emote", out var emote) && Str(emote, "id") is { } id
                    ? new LivePart("emote", text, $"https://static-cdn.jtvnw.net/emoticons/v2/{id}/default/dark/2.0", id)
                    : new LivePart("text", text));
            }
        var body = Str(message, "text") ?? string.Concat(parts.Select(p => p.Text));
        if (parts.Count == 0) parts.Add(new LivePart("text", body));
        long? Time(string name) => DateTimeOffset.TryParse(Str(pin, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUnixTimeMilliseconds() : null;
        return new LivePin(new LiveChatMessage("twitch", Field("message_id", "id"), user, body, parts, null,
            Time("starts_at") ?? Time("sent_at") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), Time("ends_at"));
    }

    private static string? Str(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

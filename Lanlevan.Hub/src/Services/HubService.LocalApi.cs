/*
 * Answers the local widget API by checking the widget, profile, setting and optional list row in
 * the query, working out the new value and storing it through SetPackSetting. It also turns live
 * chat messages and raw Twitch IRC tags into anonymous payloads for widgets, and rebuilds the
 * session's list of linked platforms under _sessionGate before republishing it. Tips go to the
 * wanted slot while it (or, for a group, a companion it covers) is online, and otherwise to the
 * streamer. TwitchSync reports the signed-in Twitch identity and signs out here when the linked
 * web account names another channel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>The local API: /api/widgets lists the installed widgets, /api/set and /api/do change one of their settings.</summary>
    object ApiCall(string action, NameValueCollection query)
    {
        // The widgets listing needs no other query values and returns before any of the checks
        // below.
        if (action == "widgets")
        {
            return new
            {
                ok = true,
                widgets = Packs.List().Select(p => new
                {
                    widget = p.Id,
                    name = p.Manifest.Name.Current,
                    profiles = Packs.ProfilesOf(p).Prepend(null).Select(profile => new { profile, settings = Packs.SettingsFor(p, profile) }),
                }),
            };
        }

        // An unknown action gets through all of these lookups and is rejected only at the default
        // case of the switch.
        string widgetId = query["widget"] ?? throw new ArgumentException("Which widget? Add widget=... (its id, as /api/widgets lists it).");
        // An empty profile is treated like an absent one: null selects the default profile.
        string profile = string.IsNullOrEmpty(query["profile"]) ? null : query["profile"];
        string key = query["setting"] ?? throw new ArgumentException("Which setting? Add setting=... (its key, as /api/widgets lists it).");
        InstalledPack pack = Packs.Find(widgetId) ?? throw new ArgumentException("There is no widget \"" + widgetId + "\" installed.");
        if (!Packs.HasProfile(pack, profile))
            throw new ArgumentException($"\"{widgetId}\" has no profile \"{profile}\".");

        // A row addresses one field inside a list setting. It can be a 1-based position or the
        // row's own id, and key is then rewritten by RowKey from the list key, the row id and the
        // field.
        string row = query["row"];
        if (!string.IsNullOrEmpty(row))
        {
            string fieldKey = query["field"] ?? throw new ArgumentException("Which field of the row? Add field=...");
            StyleOption list = pack.Manifest.Settings.FirstOrDefault(o => o.Key == key);
            if (list == null || !PackLibrary.HasRowIds(list))
                throw new ArgumentException("\"" + key + "\" is not a list with buttons in its rows.");
            if (list.Fields.All(f => f.Key != fieldKey))
                throw new ArgumentException($"\"{key}\" rows have no field \"{fieldKey}\".");

            JsonElement rows = Packs.SettingsFor(pack, profile)[key];
            string rowId = null;
            // Example: with three rows, row=2 takes the "_row" id of rows[1], while row=0 or row=4
            // leaves rowId null and the throw below fires.
            if (int.TryParse(row, out int number))
            {
                if (number >= 1 && number <= rows.GetArrayLength())
                    rowId = rows[number - 1].GetProperty("_row").GetString();
            }
            else if (PackLibrary.RowAt(rows, row).HasValue)
            {
                rowId = row;
            }
            key = PackLibrary.RowKey(key, rowId ?? throw new ArgumentException($"\"{key}\" has no row {row}."), fieldKey);
        }

        // OptionAt has to resolve both plain keys and the row keys composed above.
        StyleOption option = PackLibrary.OptionAt(pack, key) ?? throw new ArgumentException($"\"{widgetId}\" has no setting \"{key}\".");
        if (PackLibrary.IsReadout(option))
            throw new ArgumentException("\"" + key + "\" is shown by the widget and only the widget changes it.");

        JsonElement value;
        switch (action)
        {
            case "set":
                string text = query["value"] ?? throw new ArgumentException("To what? Add value=...");
                try
                {
                    // Clone makes the element independent of the parsed document, so it stays
                    // valid after this block.
                    value = JsonDocument.Parse(text).RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Text that is not valid JSON is kept as a JSON string. For example, value=red
                    // becomes "red", while value=5 and value=true parse as a number and a boolean.
                    value = JsonSerializer.SerializeToElement(text);
                }
                if (!PackLibrary.Accepts(option, value))
                    throw new ArgumentException(text + " is not a value \"" + key + "\" takes.");
                break;
            case "do":
                // The verb is lower-cased, so matching against BindActions ignores case, and a
                // missing action becomes the empty verb.
                string verb = (query["action"] ?? "").ToLowerInvariant();
                if (!PackLibrary.BindActions(option).Contains(verb))
                    throw new ArgumentException($"\"{key}\" can do: {string.Join(", ", PackLibrary.BindActions(option))}.");
                // A null from ValueAfter is reported as nothing to change, and nothing is written.
                value = Packs.ValueAfter(pack, profile, key, verb) ?? throw new ArgumentException("Nothing to change.");
                break;
            default:
                throw new ArgumentException("The API has /api/widgets, /api/set and /api/do.");
        }

        // The reply reads the value back with ValueOf after the write, instead of echoing the
        // value that was parsed.
        SetPackSetting(widgetId, profile, key, value, true, false);
        return new { ok = true, value = Packs.ValueOf(pack, profile, key) };
    }

    object LiveChatEvent(LiveChatMessage message)
    {
        // The extras are refreshed for the current broadcaster before Apply, and nothing is
        // applied when _chatExtras is null.
        _chatExtras?.Refresh(BroadcasterId);
        if (_chatExtras != null)
            message = _chatExtras.Apply(message);
        return LiveChatPayload(message, HeldMark(message));
    }

    /// <summary>
    /// automod stays null unless a held-message mark is passed in, as LiveChatEvent does.
    /// </summary>
    static object LiveChatPayload(LiveChatMessage message, object automod = null)
    {
        return new
        {
            type = "message",
            message.Platform,
            message.Id,
            user = Viewer(message.User),
            message.Text,
            parts = message.Parts.Select(p => p.Type == "link" ? p : p with { Url = PlatformImages.Link(p.Url) }),
            message.Tip,
            message.First,
            message.Highlighted,
            notice = message.Notice is { Icon: { } icon } notice ? notice with { Icon = PlatformImages.Link(icon) } : message.Notice,
            message.Action,
            message.Reply,
            message.Effect,
            message.Animation,
            message.At,
            automod,
        };
    }

    static object Viewer(LiveViewer user)
    {
        return new
        {
            user.Platform,
            user.Id,
            user.Key,
            user.Login,
            user.Name,
            user.Color,
            avatar = PlatformImages.Link(user.Avatar),
            user.Broadcaster,
            user.Mod,
            user.Vip,
            user.Member,
            badges = (user.Badges ?? []).Select(b => b with { Url = PlatformImages.Link(b.Url) }),
        };
    }

    static object ChatEvent(ChatMessage message)
    {
        // Missing tags are handled as an empty set, so every field falls back to its default.
        IReadOnlyDictionary<string, string> tags = message.Tags ?? new Dictionary<string, string>();
        // Example: "broadcaster/1,subscriber/12" gives {broadcaster: "1", subscriber: "12"}, and a
        // badge with no slash gets "1".
        var badges = (tags.GetValueOrDefault("badges") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(b => b.Split('/', 2))
            .ToDictionary(b => b[0], b => b.Length > 1 ? b[1] : "1");
        // Example: "25:0-4,12-16/1902:6-10" gives three entries sorted by start: 25 at 0–4, 1902
        // at 6–10 and 25 at 12–16. An entry with no colon is dropped, and a range with no dash
        // gets start equal to end through ends[^1].
        var emotes = (tags.GetValueOrDefault("emotes") ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split(':', 2))
            .Where(parts => parts.Length >= 2)
            .SelectMany(parts => parts[1].Split(',').Select(range =>
            {
                string[] ends = range.Split('-');
                return new { id = parts[0], start = int.Parse(ends[0]), end = int.Parse(ends[^1]) };
            }))
            .OrderBy(e => e.start)
            .ToList();

        return new
        {
            type = "message",
            id = tags.GetValueOrDefault("id"),
            userId = message.UserId,
            user = message.UserName,
            login = tags.GetValueOrDefault("login") ?? message.UserName.ToLowerInvariant(),
            color = tags.GetValueOrDefault("color") is { Length: > 0 } color ? color : null,
            text = message.Text,
            badges,
            emotes,
            bits = !message.FromOtherChannel && int.TryParse(tags.GetValueOrDefault("bits"), out int bits) ? bits : 0,
            broadcaster = badges.ContainsKey("broadcaster"),
            mod = tags.GetValueOrDefault("mod") == "1" || badges.ContainsKey("broadcaster"),
            vip = badges.ContainsKey("vip"),
            subscriber = tags.GetValueOrDefault("subscriber") == "1",
            first = tags.GetValueOrDefault("first-msg") == "1",
            at = long.TryParse(tags.GetValueOrDefault("tmi-sent-ts"), out long sent) ? sent : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
    }

    /// <summary>
    /// Only linked platforms are listed. Twitch takes its live flag and viewers from the passed
    /// session, with viewers forced to 0 when offline; the others use their own status, with null
    /// read as false or 0.
    /// </summary>
    IReadOnlyList<SessionPlatform> SessionPlatforms(StreamSession twitch)
    {
        return
        [
            .. Platforms.All.Where(p => p.Status.Linked).Select(p => p.Id == "twitch"
                ? new SessionPlatform(p.Id, twitch.Live, twitch.Live ? twitch.Viewers : 0)
                : new SessionPlatform(p.Id, p.Status.Live.GetValueOrDefault(), p.Viewers.GetValueOrDefault())),
        ];
    }

    void RepublishPlatforms()
    {
        StreamSession session;
        lock (_sessionGate)
        {
            IReadOnlyList<SessionPlatform> platforms = SessionPlatforms(_session);
            // When the new list matches the current one element by element, the method returns
            // early, so unchanged data never republishes the feed or the dock.
            if (_session.Platforms is { } current && current.SequenceEqual(platforms))
                return;
            session = _session = _session with { Platforms = platforms };
        }
        // Publishing happens outside the lock, using the session captured inside it.
        Widget.SetFeed("session", session);
        PublishDock();
    }

    public bool InputAlways(string widgetId)
    {
        // All four conditions must hold: the widget is in both config lists, the pack is installed
        // and its manifest's uses permit it.
        return Config.WidgetPacks.InputAllowed.Contains(widgetId) && Config.WidgetPacks.InputAlways.Contains(widgetId)
            && Packs.Find(widgetId) is { } pack && PackPermissions.MayInputAlways(pack.Manifest.Uses);
    }

    public IReadOnlyList<string> AllowedFolders(string widgetId)
    {
        InstalledPack pack = Packs.Find(widgetId);
        // It is all or nothing: the pack must declare "files", and every manifest folder must
        // appear in its allowed list, compared without case; otherwise no folder is returned.
        if (pack is null || !pack.Manifest.Uses.Contains("files")
            || !Config.WidgetPacks.FoldersAllowed.TryGetValue(widgetId, out List<string> allowed)
            || !pack.Manifest.Folders.All(f => allowed.Contains(f, StringComparer.OrdinalIgnoreCase)))
            return [];
        // Folders that PageFiles.Expand turns into null are dropped.
        return [.. pack.Manifest.Folders.Select(folder => PageFiles.Expand(folder)).OfType<string>()];
    }

    object DockLayout(int dock)
    {
        return new { sections = DockSectionsOf(dock), sizes = DockSizesOf(dock) };
    }

    internal static string Str(JsonElement e, string name)
    {
        // Returns null for a missing or non-string property.
        if (!e.TryGetProperty(name, out JsonElement property) || property.ValueKind != JsonValueKind.String)
            return null;
        return property.GetString();
    }

    TargetSlot EffectiveTarget(EffectDefinition effect, TargetSlot wanted)
    {
        // A streamer request, or an effect on the streamer-only list, always goes to the streamer
        // without checking who is online.
        if (wanted == TargetSlot.Streamer || Config.DonationStreamerOnly.Contains(effect.Id))
            return TargetSlot.Streamer;
        // A group target stands while a companion it covers is online; the activation resolves it.
        if (Targets.IsOnline(wanted) || !wanted.IsConcrete() &&
            Targets.OnlineSlots().Any(s => s != TargetSlot.Streamer && s != wanted.Excluded()))
            return wanted;
        // An offline target, or a group with no companion online, is logged and sent to the streamer
        // instead.
        Log.Info($"Donations: {Roster.NameFor(wanted)} is offline - \"{effect.DisplayName}\" goes to the streamer.");
        return TargetSlot.Streamer;
    }

    void DonationsListening()
    {
        // The log line is written only on the change into "ok", while the menu is sent on every
        // call.
        if (_donationsState != "ok")
            Log.Info("Donations: listening for tips from lanlevan.gg.");
        SetDonationsState("ok");
        SendDonationMenuAsync(true);
    }

    internal static string NonEmptyString(JsonElement e, string key)
    {
        // Unlike Str, this also returns null for an empty string.
        if (e.TryGetProperty(key, out JsonElement property) && property.ValueKind == JsonValueKind.String
            && property.GetString() is { Length: > 0 } text)
            return text;
        return null;
    }

    internal static void CopySetting<T>(Dictionary<string, T> map, string from, string to)
    {
        // TryAdd keeps any value already under the target key, and a missing source key does
        // nothing.
        if (map.TryGetValue(from, out T value))
            map.TryAdd(to, value);
    }

    void PublishActivation(ActivationEvent activation)
    {
        Widget.SendEvent("lanlevan", new
        {
            type = "effect",
            effect = activation.Effect.Id,
            name = activation.Effect.DisplayName,
            targets = activation.Targets.Select(Roster.NameFor).ToList(),
            source = activation.Source switch
            {
                ActivationSource.ChannelPoints => "points",
                ActivationSource.ChatVote => "vote",
                ActivationSource.Owner => "owner",
                ActivationSource.Widget => "widget",
                _ => "manual",
            },
            by = activation.Instigator,
            amount = activation.Amount,
        }, null);
    }

    internal static string SettingText(JsonElement e)
    {
        // Returns null for every non-string kind, including null and numbers.
        if (e.ValueKind != JsonValueKind.String)
            return null;
        return e.GetString();
    }

    /// <summary>A chat message AutoMod holds back until a moderator decides on it.</summary>
    sealed class HeldMessage
    {
        public required string Id { get; init; }
        public required string UserId { get; init; }
        public required string Login { get; init; }
        public required string Name { get; init; }
        public required string Text { get; init; }
        public required string Reason { get; init; }
        public string Category { get; init; }
        public long At { get; init; }
        /// <summary>
        /// By and Status are the only settable members, so a moderator's decision updates the held
        /// message in place while the rest stays fixed.
        /// </summary>
        public string By { get; set; }

        /// <summary>
        /// Each call builds a new payload from the current Status and By.
        /// </summary>
        public object Payload()
        {
            return new
            {
                type = "automod",
                platform = "twitch",
                id = Id,
                user = new { id = UserId, login = Login, name = Name },
                text = Text,
                reason = Reason,
                category = Category,
                terms = Terms,
                status = Status,
                by = By,
                at = At,
            };
        }

        public IReadOnlyList<string> Terms { get; init; } = [];
        public string Status { get; set; } = "held";
    }

    sealed class TwitchSync : ISyncedPlatform
    {
        HubService _hub;

        public TwitchSync(HubService hub)
        {
            _hub = hub;
        }

        public string Id => "twitch";

        /// <summary>The signed-in Twitch user's id, "" when signed out, or null while the sign-in is not yet confirmed.</summary>
        public string CurrentId
        {
            get
            {
                // Having no tokens means signed out, whatever the check state.
                if (!_hub._auth.Tokens.HasTokens)
                    return "";
                // Tokens that are not yet checked, or that have no user id, count as unconfirmed.
                if (!_hub._auth.Checked || _hub._auth.Tokens.UserId.Length <= 0)
                    return null;
                return _hub._auth.Tokens.UserId;
            }
        }

        public async Task<SyncedSide> SideAsync(CancellationToken ct)
        {
            // An unconfirmed sign-in gives no side at all, and a signed-out one gives a side with
            // an empty channel and no token.
            switch (CurrentId)
            {
                case null:
                    return null;
                case "":
                    return new SyncedSide(null, null, null);
            }
            // Tokens is read after the await, and the login fills both the name and the login of
            // the channel.
            string token = await _hub._auth.GetAccessTokenAsync(ct);
            TwitchTokens tokens = _hub._auth.Tokens;
            return new SyncedSide(new SyncedChannel(tokens.UserId, tokens.Login, tokens.Login), token, null);
        }

        public async Task AdoptAsync(SyncedChannel channel, string feed)
        {
            string current = CurrentId;
            // Nothing is adopted until the sign-in is confirmed.
            if (current == null)
                return;
            // Same channel on both sides: any suggestion is cleared and the sign-in stays.
            if (channel is not null && channel.Id == current)
            {
                _hub._twitchPlatform.Suggest(null);
                return;
            }
            // When signed in to a different channel, or when the web account has unlinked Twitch,
            // this side signs out first.
            if (current.Length > 0)
            {
                _hub.Log.Info(channel is null
                    ? "Twitch was unlinked on lanlevan.gg: signed out here too."
                    : "The lanlevan.gg account has another Twitch channel (" + channel.Login + "): signed out here.");
                await _hub.SignOutAsync();
            }
            // After that, the web channel's name is suggested, or its login when the name is
            // empty, or nothing when unlinked.
            _hub._twitchPlatform.Suggest(channel is null ? null : channel.Name.Length > 0 ? channel.Name : channel.Login);
        }

        public void SetRefused(string reason)
        {
        }
    }

    sealed partial record RunningEffect(double Total, DateTimeOffset At, int Instance);
}

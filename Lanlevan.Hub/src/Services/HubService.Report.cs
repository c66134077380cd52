/*
 * Builds a plain-text support report and runs the dock's chat actions against the broadcaster's
 * channel. BuildState passes a row builder for each topic to Section, which formats the rows and
 * replaces a failing topic with a one-line error, so one unreadable part never loses the rest of
 * the report. PingsAsync probes every relay in parallel under a shared time limit and returns its
 * own block of text. WireDockChat subscribes to the widget server's chat commands. Each command
 * goes through RunDockChatAsync to DockChatAsync, which maps the "do" field to a Helix call and
 * always sends some answer back.
 */
using System.Net.Http;
using System.Text;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Slots;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Elevated;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Targeting;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Watchers;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;

namespace Lanlevan.Hub.Services;

/// <summary>Wires the Twitch API, EventSub, and the Hub stack.</summary>
public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>
    /// Everything about this install that is safe to show and useful when something is wrong: the
    /// accounts and what they are allowed, what each platform and server connection did last, whether
    /// Voice is armed, what it heard, the slots and what is in them, the widgets, and the settings
    /// with their tokens and keys masked.
    /// </summary>
    string BuildState()
    {
        // Every section appends to this one builder in the order called, so the report's section
        // order is the order of the calls below.
        var text = new StringBuilder();

        // A null Profile yields an empty list, so the section prints its header with no rows.
        Section(text, "Stream profile", () => Profile?.ReportLines() ?? new());

        // The account, its premium, and what that premium is allowed to use
        Section(text, "Accounts", () =>
        {
            var info = Account.Info;
            // PremiumUntil is Unix seconds, shown as a date only. Integrations is
            // newline-separated with empty entries dropped, so "a\n\nb" prints "a, b" and an empty
            // or null value prints "none".
            var rows = new List<(string, string)>
            {
                ("lanlevan.gg", info is null ? (Account.IsLinked ? "linked (not described yet)" : "not linked") : $"{info.Name} (login {info.Login}, id {info.Id})"),
                ("premium", info is null ? "-" : info.Premium ? (info.PremiumUntil is { } ts ? $"yes, until {DateTimeOffset.FromUnixTimeSeconds(ts):yyyy-MM-dd}" : "yes") : "no"),
                ("integrations", (info?.Integrations ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } i ? string.Join(", ", i) : "none")
            };
            // The expiry is converted to local time so it matches the clock of whoever reads the
            // report.
            rows.Add(("twitch", TwitchAccount is null ? "not signed in" : $"{TwitchAccount} (id {BroadcasterId}), app {(_auth.Tokens.IsLegacy ? "legacy" : "current")}, " +
                $"token expires {_auth.Tokens.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm}"));
            rows.Add(("twitch scopes", _auth.GrantedScopes.Count == 0 ? "not validated yet" : string.Join(" ", _auth.GrantedScopes)));
            // Only when scopes are known to be lacking, lists each scope of TwitchApp.ScopeList
            // that the validated grant does not contain, joined by spaces.
            rows.Add(("missing", TwitchLacksScopes ? string.Join(" ", TwitchApp.ScopeList.Where(s => !_auth.GrantedScopes.Contains(s))) : "nothing"));
            rows.Add(("eventsub", _eventSub.IsConnected ? "connected" : "not connected"));
            rows.Add(("chat", Chat.IsConnected ? "connected" : "not connected"));

            // A CheckedAt of zero means the stream was never checked, which is told apart from
            // offline. StartedAt is Unix milliseconds, shown as local hours and minutes.
            rows.Add(("stream", _session.CheckedAt == 0 ? "not checked yet"
                : !_session.Live ? "offline"
                : $"live since {DateTimeOffset.FromUnixTimeMilliseconds(_session.StartedAt).ToLocalTime():HH:mm}, {_session.Viewers} viewers, {_session.Game}: {_session.Title}"));

            // One row per platform. Each optional part (account, live state, reconnect flag,
            // detail) is appended only when present; a null Live adds nothing, rather than
            // "offline".
            foreach (var status in Platforms.Statuses())
                rows.Add((status.Id ?? "", $"{status.State}{(status.Account is null ? "" : " as " + status.Account)}{(status.Live is { } live ? (live ? ", live" : ", offline") : "")}" +
                    $"{(status.Reconnect ? ", should reconnect" : "")}{(string.IsNullOrEmpty(status.Detail) ? "" : " - " + status.Detail)}"));
            return rows;
        });

        // The relay and the slots
        Section(text, "Relay", () =>
        {
            // The "picked" row tells three cases apart: a server chosen by hand, noting when the
            // Hub is away from it; automatic with nothing saved; and automatic with a saved
            // ServerId that is not in force.
            var rows = new List<(string, string)>
            {
                ("connected", Relay.IsConnected ? "yes" : "no"),
                ("health", $"{Relay.Health().Level}: {Relay.Health().Text}"),
                ("server", $"{Servers.Current.Name} ({Servers.Current.Id}, {Servers.Current.Url})"),
                ("picked", Servers.Picked is { } p ? p.Name + " by hand" + (Servers.AwayFromPick ? ", but it is not working" : "")
                    : string.IsNullOrEmpty(Config.ServerId) ? "automatic"
                    : "automatic (" + Config.ServerId + " saved, needs premium)"),
                ("held by", Servers.HeldBy.Count == 0 ? "nobody" : "old companions in slots " + string.Join(", ", Servers.HeldBy)),
                ("default", $"{ServerDirectory.Shared.Default.Name} ({ServerDirectory.Shared.Default.Id})"),
                ("helper", Helper.IsConnected ? "running (admin games)" : "not running")
            };
            // Slot numbers are printed as their integer value, which is also the key used to look
            // up the companion version. A slot with no recorded version simply omits that part.
            foreach (var slot in Roster.Slots)
                rows.Add(($"slot {(int)slot.Slot}", $"{Roster.NameFor(slot.Slot)}, {(Targets.IsOnline(slot.Slot) ? "online" : "offline")}" +
                    (Config.CompanionVersions.TryGetValue((int)slot.Slot, out var version) ? $", companion {version}" : "")));
            return rows;
        });

        // The voice listener - its state, not the token
        Section(text, "Voice", () =>
        {
            var voice = Config.Voice;
            // The speech model is resolved from the engine and the shown language, so the row
            // reports the exact path and install state Voice would use.
            var model = SpeechModels.For(voice.Engine, voice.ShownLanguage);
            var rows = new List<(string, string)>
            {
                ("feature", Config.VoiceCommandsEnabled ? "on" : "off"),
                ("listening", Voice.IsListening ? "yes, on " + Voice.ListeningOn : "no"),
                ("last failure", Voice.LastFailure ?? "none"),
                ("engine", $"{voice.Engine}, language {voice.ShownLanguage}"),
                ("model", $"{model.Name} ({(model.IsInstalled ? "installed" : "NOT installed")}) at {model.Path}"),
                ("microphone", string.IsNullOrEmpty(Config.MainMicrophoneId) ? "system default" : Config.MainMicrophoneId),
                ("phrases", string.Join(" | ", voice.ClipPhrases)),
                ("clip length", $"{voice.ClipSeconds:0.#}s, {(voice.ExactClips ? "from the VOD (exact)" : "live clip")}"),
                ("clip key", string.IsNullOrEmpty(voice.ClipHotkey) ? "none" : voice.ClipHotkey),
                ("can clip", CanClip ? "yes" : "no - token lacks clip/chat scopes"),
                ("to chat", voice.ClipsToChat ? "yes" : "no"),
                ("webhook", voice.WebhookEnabled ? "on" : "off"),
                ("webhook url", string.IsNullOrWhiteSpace(voice.WebhookUrl) ? "(empty)" : voice.WebhookUrl)
            };
            // Phrase rows are numbered from one, in the order PhraseReport returns them.
            var report = Voice.PhraseReport;
            for (var i = 0; i < report.Count; i++)
                rows.Add(($"phrase {i + 1}", report[i]));
            return rows;
        });

        // What it heard, newest first, with the words, so a report answers
        // "it did not hear me" rather than leaving the operator to guess
        Section(text, "Heard (newest first)", () =>
        {
            List<(DateTimeOffset at, HeardLine heard)> heard;
            // Copies the list under its lock so formatting runs without holding it. The rows
            // follow the order _heard stores them in.
            lock (_heard) heard = _heard.ToList();
            // An empty history still gives one row, so the section never reads as missing.
            return heard.Count == 0 ? [("nothing", "nothing heard since the Hub started")]
            : heard.Select(h => (h.at.ToString("HH:mm:ss"),
                $"{(h.heard.IsCommand ? "[CLIP] " : "")}{h.heard.Language}: {h.heard.Text}{(h.heard.Note is null ? "" : " [" + h.heard.Note + "]")}")).ToList();
        });

        // The clips it asked for
        Section(text, "Clips (newest first)", () =>
        {
            // Each clip row appends URL, chat and webhook outcomes only when they are set.
            var clips = Clips.History();
            return clips.Count == 0 ? [("none", "no clip asked for since the Hub started")]
            : clips.Select(c => (c.At.ToString("HH:mm:ss"),
                $"{c.Trigger} -> {c.Outcome}{(c.Url is null ? "" : " " + c.Url)}{(c.Chat is null ? "" : "; chat " + c.Chat)}{(c.Webhook is null ? "" : "; webhook " + c.Webhook)}")).ToList();
        });

        // The widget server - what it is and what is open against it. This is the answer to "the dock
        // says it cannot connect" for someone who is not the operator
        Section(text, "Widget server", () =>
        {
            // Connections returns the open widget pages and a count of all other sockets.
            var (pages, other) = Widget.Connections();
            var rows = new List<(string, string)>
            {
                ("running", Widget.IsRunning ? "yes, " + Widget.Url : $"no (port {Config.WidgetPort})"),
                ("other sockets", $"{other} (dock, overlays)")
            };
            foreach (var page in pages)
                rows.Add((page.Slot, $"open since {page.Since:HH:mm:ss} in {(page.Agent.Length == 0 ? "unknown" : page.Agent)}"));
            // Stated explicitly when zero, since an absent row would look like the list failed.
            if (pages.Count == 0) rows.Add(("pages", "no widget page is open anywhere"));

            rows.AddRange(SiteDataLines());
            return rows;
        });

        // The widgets: what is installed, where it is open right now, and what it is switched to.
        // This answers "the dock says it is open, the screen shows nothing".
        WidgetsSection(text);

        // The settings, minus what is secret
        Section(text, "Settings", () =>
        {
            // The settings object serialized the way it is saved, with its keys and tokens masked
            var node = System.Text.Json.JsonSerializer.SerializeToNode(Config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })!.AsObject();
            // Each secret is overwritten with its masked form. A missing key comes back as null
            // and is written as an empty string. A non-string value makes GetValue throw, and
            // Section then prints the error line.
            foreach (var secret in new[] { "ApiKey", "RoomKey", "RelaySecret" })
                node[secret] = Mask(node[secret]?.GetValue<string>());

            // The Kick feed token lives one level down, inside the Platforms object, so it is
            // masked separately.
            if (node["Platforms"] is System.Text.Json.Nodes.JsonObject platforms)
                platforms["KickFeedToken"] = Mask(platforms["KickFeedToken"]?.GetValue<string>());

            // The widget packs' values and change counters are left out, and their stored
            // page data is shown by size only
            if (node["WidgetPacks"] is System.Text.Json.Nodes.JsonObject packs)
            {
                // Removing these keys only changes the serialized copy, not Config itself.
                packs.Remove("Values");
                packs.Remove("Changed");
                // Each stored page entry is replaced by its text length, so an entry of 1200
                // characters shows as "1200 chars".
                if (packs["PageStore"] is System.Text.Json.Nodes.JsonObject pageStore)
                    packs["PageStore"] = new System.Text.Json.Nodes.JsonObject(pageStore.Select(e => KeyValuePair.Create(e.Key, (System.Text.Json.Nodes.JsonNode?)$"{e.Value?.ToString().Length ?? 0} chars")));
            }
            var json = node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // Each JSON line becomes a row with an empty key, so Section keeps the JSON
            // indentation. The trim drops the '\r' left behind when the indented output uses CRLF
            // line endings.
            return json.Split('\n', StringSplitOptions.None).Select(l => ("", l.TrimEnd('\r'))).ToList();
        });

        return text.ToString();
    }

    /// <summary>The widgets in the support report: for each installed widget and each of its profiles,
    /// whether a page shows it, whether its watcher runs and what it reported last, and its settings;
    /// then the keys bound to them.</summary>
    void WidgetsSection(StringBuilder text)
    {
        // A page counts as open when its slot name from PackLibrary.Slot is among the page names
        // the widget server reports.
        Section(text, "Widgets", () =>
        {
            var rows = new List<(string, string)>();
            var open = Widget.Connections().Items.Select(p => p.Slot).ToHashSet();
            foreach (var pack in Packs.List())
            {
                // A pending update is mentioned only when UpdateFor returns one. A pack with no
                // Listing was installed from a file.
                var update = Packs.UpdateFor(pack) is { } u ? $", update to v{u.Version} available" : "";
                rows.Add((pack.Id, $"{pack.Manifest.Name.Current} v{pack.Manifest.Version} by {pack.Manifest.Author}{(pack.Listing is null ? " (installed from a file)" : "")}{update}"));

                // The default profile first, then the ones with their own values
                foreach (var profile in new string?[] { null }.Concat(Packs.ProfilesOf(pack)))
                {
                    // The null profile stands for the default and is listed before the named
                    // profiles. Its page slot is computed the same way as theirs.
                    var page = PackLibrary.Slot(pack.Id, profile);
                    var name = profile is null ? "  default" : "  " + profile;
                    // Packs whose manifest has no watcher get no watcher text. A running watcher
                    // with no reported status shows "on".
                    var watch = pack.Manifest.Watcher is null ? "" : ", watcher " + (Packs.IsWatching(pack, profile) ? (Watchers.StatusOf(pack, profile) ?? "on") : "off");
                    rows.Add((name, (open.Contains(page) ? "OPEN" : "not open") + watch));

                    // What has been changed - the answer to "why does it look different from the pack"
                    var changed = Packs.ChangedFor(pack, profile);
                    foreach (var (key, value) in Packs.SettingsFor(pack, profile))
                    {
                        var shown = value.ToString();
                        // Long values are cut to 300 characters and the full length is appended,
                        // so a 1000-character value shows its first 300 and "(1000 chars)".
                        if (shown.Length > 300) shown = shown[..300] + $"... ({shown.Length} chars)";
                        // A key absent from ChangedFor is marked "(default)".
                        rows.Add(("    " + key, shown + (changed.ContainsKey(key) ? "" : "  (default)")));
                    }
                }
            }
            // This check runs before the key bindings are added, so the "none" row depends only on
            // installed packs; bindings may still follow it.
            if (rows.Count == 0) rows.Add(("none", "no widgets installed"));

            // What each bound key does
            foreach (var (binding, pack, profile) in Packs.Bindings())
                rows.Add(("key", $"{binding.Chord} -> {PackLibrary.Slot(pack.Id, profile)} {binding.Key} {binding.Action}"));
            return rows;
        });
    }

    /// <summary>Which relays answer, and how quickly. Absent relays are the point - a support
    /// report that cannot tell "we are down" from "your route to us is being blocked" is useless.</summary>
    static async Task<string> PingsAsync()
    {
        // The client timeout bounds each single request at five seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Lanlevan/1.8.0");

        // Each relay gets five seconds and all of them twelve together, so a report
        // that waits on slow relays never holds the Hub up for long
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(12));

        // Every probe shares the budget token, so any probe still running when the twelve seconds
        // run out is cancelled.
        async Task<(RelayServerInfo, string)> Probe(RelayServerInfo server)
        {
            var answer = await http.PingServerAsync(server, budget.Token);
            // A null answer is reported with the last recorded ping error, shortened, or "no
            // answer" when none is recorded.
            return (server, answer is null ? "no answer (" + TrimExceptionMessage.From(PingRelayServer.LastError ?? "no answer") + ")" : $"{answer.RoundTripMs} ms, {answer.Clients} slots");
        }

        var text = new StringBuilder().AppendLine().AppendLine("== Relays ==");
        // All relays are probed at once. Task.WhenAll returns results in the directory's order, so
        // the rows keep that order whatever finishes first.
        foreach (var (server, result) in await Task.WhenAll(ServerDirectory.Shared.Servers.Select(Probe)))
            text.AppendLine($"  {server.Name + " (" + server.Id + ")",-22}{result}");
        return text.ToString();
    }

    /// <summary>Enough of the token to recognise it in a report, as far as it goes.</summary>
    static string Mask(string? secret) => string.IsNullOrEmpty(secret) ? "" : secret.Length <= 4 ? "****" : secret[..4] + $"... ({secret.Length} chars)";

    /// <summary>
    /// Writes a titled block. The header is always written first; the rows are built inside the
    /// try, so a throwing builder leaves the header plus one "could not be read" line.
    /// </summary>
    static void Section(StringBuilder text, string title, Func<List<(string, string)>> build)
    {
        text.AppendLine();
        text.AppendLine($"== {title} ==");

        try
        {
            // Keys are padded to 13 characters. An empty key prints the value after two spaces
            // only.
            foreach (var (key, value) in build())
                text.AppendLine(key.Length == 0 ? "  " + value : $"  {key,-13}{value}");
        }
        catch (Exception e)
        {
            text.AppendLine($"  (could not be read: {e.Message})");
        }
    }

    /// <summary>
    /// The command is started and not awaited, so the widget server's event handler returns at
    /// once.
    /// </summary>
    void WireDockChat() =>
        Widget.ChatCommandReceived += (command, answer) => _ = RunDockChatAsync(command, answer);

    /// <summary>
    /// Guarantees the dock always gets an answer. A failed command is logged and its exception
    /// message becomes the answer.
    /// </summary>
    async Task RunDockChatAsync(System.Text.Json.JsonElement command, Action<string> answer)
    {
        string result;
        try { result = await DockChatAsync(command); }
        catch (Exception e)
        {
            Log.Warn("The dock's chat command failed: " + e.Message);
            result = e.Message;
        }
        // A null result from DockChatAsync is passed on unchanged.
        answer(result);
    }

    /// <summary>Things the dock's chat panel asks for, run on the channel's own token. Only Twitch
    /// can be written to; every other platform is answered as not supported.</summary>
    async Task<string?> DockChatAsync(System.Text.Json.JsonElement command)
    {
        // A command with no platform is treated as Twitch.
        var platform = Str(command, "platform") ?? "twitch";

        // The Hub has no write access to any other platform's chat
        if (platform != "twitch")
            return "not-supported";

        // Without a signed-in channel there is nobody to act as
        if (BroadcasterLogin is null || string.IsNullOrEmpty(BroadcasterId))
            return "not-linked";

        // One fifteen-second limit covers whichever Helix call the command makes.
        using var tokens = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var cancel = tokens.Token;

        // A missing or unknown "do" value falls through every case and returns null.
        switch (Str(command, "do"))
        {
            case "send":
            {
                // A missing text counts as empty, and whitespace-only text is dropped without
                // calling the API.
                var text = (Str(command, "text") ?? "").Trim();
                if (text.Length == 0) return null;
                // Longer text is cut to ChatMessageLimit characters before sending.
                if (text.Length > ChatMessageLimit) text = text[..ChatMessageLimit];

                // Our own commands are generated as slash lines; Twitch does not
                // parse slash commands in the text of a sent message
                if (text.StartsWith('/'))
                    return await SlashCommandAsync(text, cancel);

                // The optional "reply" field is passed through as the message to reply to.
                return await _helix.PostChatMessageAsync(BroadcasterId, text, Str(command, "reply"), cancel);
            }
            case "delete":
            {
                var id = Str(command, "id");
                // An absent or empty id returns null without calling the API.
                return id is { Length: > 0 } ? await _helix.DeleteChatMessageAsync(BroadcasterId, id, cancel) : null;
            }
            case "timeout":
            {
                // The widget says how long; ten minutes when it does not
                var seconds = command.TryGetProperty("seconds", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt32() : 600;
                // A seconds field that is a number but does not fit an int makes GetInt32 throw,
                // which RunDockChatAsync answers with the error message.
                var user = Str(command, "user");
                return user is { Length: > 0 } ? await _helix.BanAsync(BroadcasterId, user, seconds, null, cancel) : null;
            }
            case "ban":
            {
                var user = Str(command, "user");
                // Uses the same call as timeout but passes no duration where timeout passes
                // seconds.
                return user is { Length: > 0 } ? await _helix.BanAsync(BroadcasterId, user, null, null, cancel) : null;
            }
            case "automod":
            {
                // A message Twitch's automod held for review; permitting releases it, denying rejects it
                var id = Str(command, "id");
                if (id is not { Length: > 0 }) return null;
                // Only a JSON true permits the message; false, a string "true" or a missing field
                // all deny it.
                var allow = command.TryGetProperty("allow", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.True;
                return await DecideHeldAsync(id!, allow, cancel);
            }
            case "unban":
            {
                var user = Str(command, "user");
                return user is { Length: > 0 } ? await _helix.UnbanAsync(BroadcasterId, user, cancel) : null;
            }
        }

        // Reached only when no case matched.
        return null;
    }
}

/*
 * Lets installed widget packs act through the host and keeps the host's widget feeds current.
 * IsGranted and SetGranted read and write the per-widget consent kept in Config.WidgetPacks, and
 * each change is saved, then the pack is reloaded and the widget refreshed. A page's call enters
 * CallAsync, which handles network, chat, moderation, OBS, media, speech and reward calls on the
 * calling thread; every other name goes to Call on the UI thread. PublishLanlevanFeeds builds
 * plain snapshots of effects, history and trigger switches, and PublishFeed sends only the ones
 * whose JSON changed. The reward members fetch the channel's rewards, drop assignments to rewards
 * that no longer exist, and cache the result that CanChange and TakeRewardFor read.
 */
using System.Text.Json;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Rewards;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Media;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    /// Whether a widget may use a permission. A permission that needs no grant
    /// always passes; otherwise the streamer must have granted it to this widget.
    /// net:read and net:write each reach only the hosts the pack declares, which
    /// the streamer granted it; embed reaches the declared embed origins likewise.
    public bool IsGranted(string widgetId, string permission)
    {
        // Permissions outside NeedsGrant pass at once, with no lookup of the widget at all.
        if (!PackPermissions.NeedsGrant.Contains(permission))
        {
            return true;
        }
        // A widget with no entry in Granted is refused every permission that needs a grant.
        if (!Config.WidgetPacks.Granted.TryGetValue(widgetId, out List<string>? set) || !set.Contains(permission))
        {
            return false;
        }
        // The grant alone is not enough here: every host the pack declares now must be in the list
        // stored when consent was given. A pack that later declares one more host loses net access
        // until the streamer grants it again.
        if (permission is "net:read" or "net:write")
        {
            // A pack that is no longer installed fails here even though the grant is still stored.
            return Packs.Find(widgetId) is { } onNet
                && Config.WidgetPacks.HostsAllowed.TryGetValue(widgetId, out List<string>? allowed)
                && onNet.Manifest.Hosts.All(allowed.Contains);
        }
        // Embed origins are checked the same way as hosts: every declared origin must be among
        // those stored at consent.
        if (permission == "embed")
        {
            return Packs.Find(widgetId) is { } onEmbed
                && Config.WidgetPacks.EmbedsAllowed.TryGetValue(widgetId, out List<string>? allowedEmbeds)
                && onEmbed.Manifest.Embeds.All(allowedEmbeds.Contains);
        }
        // Any other permission that needs a grant passes once the widget's set contains it.
        return true;
    }

    /// Grants or withdraws one of a pack's declared permissions.
    public void SetGranted(InstalledPack pack, string permission, bool on)
    {
        // The list is created on first use, so the Remove and Add below always have a set to work
        // on.
        if (!Config.WidgetPacks.Granted.TryGetValue(pack.Id, out List<string>? set))
        {
            set = Config.WidgetPacks.Granted[pack.Id] = [];
        }
        // Removing before adding keeps the permission in the set at most once, however often it is
        // granted again.
        set.Remove(permission);
        if (on)
        {
            set.Add(permission);
        }
        // An empty set is dropped from Granted rather than stored, so a pack with no grants has no
        // entry. The local set stays usable for the host check below.
        if (set.Count == 0)
        {
            Config.WidgetPacks.Granted.Remove(pack.Id);
        }
        if (permission is "net:read" or "net:write")
        {
            // The read and write lists are one consent: the hosts the pack declared,
            // whichever of the two the streamer tries first.
            if (on)
            {
                // Granting either permission copies the currently declared hosts, so a grant
                // covers only the hosts declared at that moment.
                Config.WidgetPacks.HostsAllowed[pack.Id] = [.. pack.Manifest.Hosts];
            }
            else if (!set.Any(p => p is "net:read" or "net:write"))
            {
                // The host list stays while the other of the two net permissions is still granted.
                // Example: granting read and write and then withdrawing write keeps the hosts for
                // read.
                Config.WidgetPacks.HostsAllowed.Remove(pack.Id);
            }
        }
        if (permission == "embed")
        {
            if (on)
            {
                Config.WidgetPacks.EmbedsAllowed[pack.Id] = [.. pack.Manifest.Embeds];
            }
            else
            {
                // Unlike the host list, the embed list belongs to one permission only, so
                // withdrawing embed removes it at once.
                Config.WidgetPacks.EmbedsAllowed.Remove(pack.Id);
            }
        }
        Log.Info(on ? $"Widget \"{pack.Manifest.Name.Current}\" may now use {permission}." : $"Widget \"{pack.Manifest.Name.Current}\" may no longer use {permission}.");
        // Consent is written to disk right away, while settings changed by pages wait for
        // SaveConfigSoon.
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        // A change of consent changes what the pack may do, so the pack is
        // reloaded and the widget refreshed.
        Packs.ForceReload(pack);
        Widget.Refresh();
    }

    /// The effects, the activation history and the trigger switches, published
    /// as feeds for widgets. The snapshots cross as freshly built values, never
    /// the live objects. An unchanged snapshot is not sent again.
    private void PublishLanlevanFeeds()
    {
        // Without a widget host there is nothing to send, and the stored last snapshots stay as
        // they are, so the next publish compares against what was really sent.
        if (Widget is null)
        {
            return;
        }
        Language language = Strings.Current; // one display language for feed names
        // An effect counts as instant when its duration is zero or less. It is disabled when its
        // id is switched off, or when it injects input and input injection is not allowed. Targets
        // list the streamer always and other slots only when their roster entry is enabled. An
        // icon path is given only for a positive icon version.
        PublishFeed("effects", new
        {
            effects = Lanlevan.Core.Effects.EffectCatalog.All
                .Select(e => new
                {
                    id = e.Id,
                    name = e.NameIn(language),
                    nameKey = e.NameKey,
                    description = e.Description,
                    group = Lanlevan.Core.Effects.EffectCatalog.GroupOf(e).ToString().ToLowerInvariant(),
                    duration = DurationFor(e).TotalSeconds,
                    instant = DurationFor(e) <= TimeSpan.Zero,
                    enabled = !Config.DisabledEffectIds.Contains(e.Id)
                        && (!e.InjectsInput || Config.AllowInputInjection),
                    custom = e.Custom is not null,
                    sound = e.StreamerOnly,
                    game = e.Game })
                .ToList(),
            targets = Lanlevan.Core.Targeting.TargetSlotExtensions.AllConcreteSlots
                .Where(s => s == TargetSlot.Streamer || (Roster.Find(s) is { Enabled: true }))
                .Select(s => new
                {
                    slot = (int)s,
                    name = Roster.NameFor(s),
                    colour = Roster.ColourFor(s),
                    icon = IconVersionFor(s) is > 0 ? $"/icon/{(int)s}?v={IconVersionFor(s)}" : null,
                    online = s == TargetSlot.Streamer || Targets.IsOnline(s),
                    streamer = s == TargetSlot.Streamer })
                .ToList()
        }, ref _lastEffectsFeed);
        // The display name falls back to the key when Strings.Get returns the key itself. The
        // source names ChannelPoints and ChatVote become "points" and "vote", and any other source
        // is lower-cased.
        PublishFeed("effects-log", _history.Select(h => new
        {
            id = h.Id,
            effectKey = h.EffectKey,    // the language-free id, a layout may group on it
            effect = Lanlevan.Core.Localization.Strings.Get(h.EffectKey) is var n && n != h.EffectKey
                ? n : h.EffectKey, // a display string, not a key
            targets = h.Targets,
            source = h.Source switch { "ChannelPoints" => "points", "ChatVote" => "vote", var s => s.ToLowerInvariant() },
            by = h.By,
            amount = h.Amount,
            delivery = h.Delivery,
            at = h.Since
        }).ToList(), ref _lastLogFeed);
        // The three switches are published as one feed, so turning any one of them sends all three
        // again.
        PublishFeed("triggers", new
        {
            armed = TriggersArmed,
            voting = Config.Triggers.Voting,
            rewards = Config.Triggers.ChannelPoints
        }, ref _lastTriggersFeed);
    }

    /// Sends a feed only when its serialised form changed since the last send.
    private void PublishFeed(string feed, object data, ref string? last)
    {
        // Comparing serialised text catches a change in any nested field. The first publish always
        // sends, because last starts out null and never equals a serialised value.
        string serialised = System.Text.Json.JsonSerializer.Serialize(data);
        // Because the stored string changes only when a send happens, a feed that flips to a new
        // value and back sends twice and then stays quiet.
        if (serialised == last)
        {
            return;
        }
        last = serialised;
        Widget!.SetFeed(feed, data);
    }

    /// A widget's pages ask the host things a page cannot: the host holds
    /// Twitch, the profiles and the effects.
    private async Task<object?> CallAsync(string widgetId, string slot, string name, JsonElement args)
    {
        // These cases await their work on the caller's thread. Every name not listed here falls
        // through to Call on the UI dispatcher, including names that exist nowhere, which Call
        // then refuses.
        switch (name)
        {
            case "net.fetch":
                // A page's network call reaches only the hosts the pack declares.
                List<string> netHosts = Packs.Find(widgetId)?.Manifest.Hosts ?? [];
                // An uninstalled widget passes an empty host list, so its fetch has no declared
                // host to reach.
                return await _pageNet.FetchAsync(args, netHosts, CancellationToken.None);

            case "chat.send":
                return await SendChatAsync(widgetId, args);

            case "moderation.timeout":
            case "moderation.vip":
                return await ModerationCallAsync(widgetId, name, args);

            case "obs.scene":
            case "obs.source":
                return await ObsControl.CallAsync(name, args, Log, Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId);

            case "media.play":
            case "media.pause":
                // A missing or non-string id is refused before anything is asked of Media.
                string session = Text(args, "id")
                    ?? throw new ArgumentException("Which session? Pass { id }, a session's id from the media feed.");
                bool worked = await Media.ControlAsync(session, name == "media.play");
                if (worked)
                {
                    // The part of the session id before '#' is what AppName receives for the log
                    // line.
                    Log.Info($"Widget \"{Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId}\" {(name == "media.play" ? "played" : "paused")} {MediaService.AppName(session.Split('#')[0])}.");
                }
                return new { done = worked };

            // Text-to-speech for a page.
            case "speech.say":
                return await PageSpeech.SayAsync(args);

            case "speech.voices":
                return PageSpeech.Voices();

            case "rewards.create":
            case "rewards.update":
            case "rewards.delete":
            case "rewards.settle":
            case "rewards.list":
                return await RewardCallAsync(widgetId, name, args);

            // Call's exceptions come back through the awaited dispatcher operation to the caller
            // of CallAsync.
            default:
                // The rest runs on the UI thread.
                return await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    () => Call(widgetId, slot, name, args));
        }
    }

    /// The profile named after the slot's '/', or null when the slot names none.
    private static string? ProfileOfSlot(string slot)
    {
        // Everything after the first '/' is the profile. Example: "main/alt" gives "alt", "a/b/c"
        // gives "b/c", "main/" gives an empty string and "main" gives null.
        int at = slot.IndexOf('/');
        return at < 0 ? null : slot[(at + 1)..];
    }

    /// Writes one message in the broadcaster's Twitch chat, at most ten per
    /// widget in 30 seconds.
    private async Task<object> SendChatAsync(string widgetId, JsonElement args)
    {
        // One line, and no longer than the limit: a line break would be read as
        // a second message.
        string text = (Text(args, "text") ?? "").ReplaceLineEndings(" ").Trim();
        // Text made only of spaces or line breaks counts as empty once it has been trimmed.
        if (text.Length == 0)
        {
            throw new ArgumentException("What to write? Pass { text }.");
        }
        // Longer text is cut off, not refused.
        if (text.Length > ChatMessageLimit)
        {
            text = text[..ChatMessageLimit];
        }
        // A missing platform defaults to Twitch, and any other value is refused.
        if ((Text(args, "platform") ?? "twitch") != "twitch")
        {
            throw new ArgumentException("unsupported: only Twitch chat can be written to.");
        }
        // The identifier is read again at the send below, so a sign-out between the two steps is
        // not caught here.
        if (string.IsNullOrEmpty(BroadcasterId))
        {
            throw new ArgumentException("not-connected");
        }
        // The lock makes the read, prune and enqueue of one widget's queue a single step, so two
        // calls cannot both take the tenth slot.
        lock (_chatSends)
        {
            // TickCount64 counts milliseconds since start-up and does not move when the wall clock
            // is changed.
            long now = Environment.TickCount64;
            if (!_chatSends.TryGetValue(widgetId, out Queue<long>? queue))
            {
                queue = _chatSends[widgetId] = new Queue<long>();
            }
            // A stamp leaves the window only when it is more than 30,000 ms old. One exactly
            // 30,000 ms old still counts.
            while (queue.Count > 0 && now - queue.Peek() > 30_000)
            {
                queue.Dequeue(); // older than the 30-second window
            }
            // Example: ten sends at 0, 1, …, 9 s; an eleventh at 20 s throws, while one at 30.5 s
            // first drops the stamp from 0 s and is then allowed.
            if (queue.Count >= 10)
            {
                throw new ArgumentException("too-fast");
            }
            // The stamp is queued before the Helix call, so a send that returns false still uses
            // up one of the ten.
            queue.Enqueue(now);
        }
        // The caller is told whether Helix reported success. The text is not returned.
        bool sent = await _helix.SendChatMessageAsync(BroadcasterId, text, CancellationToken.None);
        if (sent)
        {
            Log.Info($"Widget \"{Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId}\" wrote in chat.");
        }
        return new { sent };
    }

    /// <summary>
    /// Runs on the UI thread because CallAsync dispatches it there. A bad request is reported by
    /// throwing ArgumentException, whose message the page sees.
    /// </summary>
    private object Call(string widgetId, string slot, string name, JsonElement args)
    {
        // The pack's display name is used in log lines, falling back to the raw widget id for an
        // uninstalled pack.
        string who = Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId;
        switch (name)
        {
            case "settings.set":
                InstalledPack pack = Packs.Find(widgetId)
                    ?? throw new ArgumentException("The widget is not installed.");
                string key = Text(args, "key")
                    ?? throw new ArgumentException("Which setting? Pass { key, value }.");
                // A key must be both listed in the manifest's writes and defined in its settings.
                // Either one missing gives the same not-writable error.
                if (!pack.Manifest.Writes.Contains(key)
                    || pack.Manifest.Settings.FirstOrDefault(o => o.Key == key) is not { } option)
                {
                    throw new ArgumentException($"not-writable: \"{key}\" is not one of the settings the widget lists in \"writes\".");
                }
                // The value is checked by PackLibrary.Accepts against that setting's definition
                // before anything is stored.
                if (!args.TryGetProperty("value", out JsonElement value) || !PackLibrary.Accepts(option, value))
                {
                    throw new ArgumentException($"That value does not suit \"{key}\".");
                }
                // Set in the window's own profile, in memory only; the config is
                // saved soon after.
                string? profile = ProfileOfSlot(slot);
                // Clone gives a JsonElement that no longer depends on the request's JsonDocument,
                // so the stored value outlives the call.
                SetPackSetting(widgetId, profile, key, value.Clone(), save: false, force: false);
                SaveConfigSoon();
                // The reply reads the setting back, giving the value as stored for that profile.
                return new { key, value = Packs.SettingsFor(pack, profile)[key] };

            case "settings.choices":
                InstalledPack chosen = Packs.Find(widgetId)
                    ?? throw new ArgumentException("The widget is not installed.");
                string choiceKey = Text(args, "key")
                    ?? throw new ArgumentException("Which setting? Pass { key, choices }.");
                if (!args.TryGetProperty("choices", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException("Pass { key, choices: [{ value, label }] }.");
                }
                // Entries that are not objects, or whose value is missing or not a string, are
                // skipped without error. A missing label becomes an empty string.
                List<(string Value, string Label)> offered = [];
                foreach (JsonElement item in list.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string? v = Text(item, "value");
                    if (v is not null)
                    {
                        offered.Add((v, Text(item, "label") ?? ""));
                    }
                }
                // The choices go to the slot's profile. Whether anything changed is decided by
                // SetLiveChoices and passed straight back to the page.
                bool changed = Packs.SetLiveChoices(chosen, ProfileOfSlot(slot), choiceKey, offered);
                return new { changed };

            case "bus.emit":
            {
                string? message = Text(args, "name");
                // The name must not be blank and may be at most 64 characters, so "   " and a
                // 65-character name are both refused.
                if (string.IsNullOrWhiteSpace(message) || message.Length > 64)
                {
                    throw new ArgumentException("Name the message: { name } of up to 64 characters.");
                }
                // The data is cloned so that the event can be sent after the request's document is
                // gone. A missing data field sends null.
                JsonElement? data = args.TryGetProperty("data", out JsonElement d) ? d.Clone() : null;
                // The limit is measured on the length of the raw JSON text in characters, 16,384
                // at most.
                if (data is { } given && given.GetRawText().Length > 16384)
                {
                    throw new ArgumentException("too-big: a message carries up to 16 KB.");
                }
                // Each message goes out on the shared "bus" event, stamped with the sender's
                // widget id, its profile and the send time in Unix milliseconds.
                Widget!.SendEvent("bus", new
                {
                    widget = widgetId,
                    profile = ProfileOfSlot(slot),
                    name = message,
                    data,
                    at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                return new { sent = true };
            }

            case "effects.fire":
            {
                string effectId = Text(args, "effect")
                    ?? throw new ArgumentException("Which effect? Pass { effect: id }.");
                // An unknown or disabled effect (or an input effect while input
                // injection is off) does not fire.
                if (!EffectCatalog.Resolves(effectId, Config.DisabledEffectIds, Config.AllowInputInjection))
                {
                    throw new ArgumentException($"There is no effect \"{effectId}\" that can run.");
                }
                // The target is resolved before the effect fires, so a bad target throws and
                // nothing runs.
                TargetSlot target = TargetOf(args);
                // A numeric duration overrides the effect's own, clamped to 1-600
                // seconds; otherwise the effect's mapping decides.
                var applied = args.TryGetProperty("duration", out JsonElement held) && held.ValueKind == JsonValueKind.Number
                    && EffectCatalog.Find(effectId) is { } defined
                        ? Pipeline.Fire(defined, target, ActivationSource.Widget, who, 0,
                            duration: TimeSpan.FromSeconds(Math.Clamp(held.GetDouble(), 1, 600)))
                        : Pipeline.FireMapping(effectId, target, ActivationSource.Widget, who);
                // An empty list of applied targets is reported as fired false. The returned names
                // come from the roster for each slot that was hit.
                return new { fired = applied.Count > 0, targets = applied.Select(Roster.NameFor).ToList() };
            }

            case "effects.stop":
                // Every running effect is stopped, not only the ones this widget started.
                Engine.StopAll();
                return new { stopped = true };

            case "votes.start":
            {
                // VoteBlocker is asked first. Its reason takes priority over "running".
                string? refused = VoteBlocker();
                // StartVoteNow runs only when nothing blocks and no poll is running. If it then
                // returns false, started is false and the reason is null.
                return new { started = refused is null && !Polls.IsRunning && StartVoteNow(), reason = refused ?? (Polls.IsRunning ? "running" : null) };
            }

            case "votes.cancel":
                CancelVote();
                return new { cancelled = true };

            case "triggers.set":
            {
                string? which = Text(args, "which");
                // Only these three names are accepted. A missing or non-string which is null and
                // is refused too.
                if (which is not ("armed" or "voting" or "rewards"))
                {
                    throw new ArgumentException("Which switch? \"armed\", \"voting\" or \"rewards\".");
                }
                // Only JSON true or false is accepted. The string "true" or the number 1 is
                // refused.
                if (!args.TryGetProperty("on", out JsonElement on)
                    || on.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new ArgumentException("On or off? Pass { on: true } or { on: false }.");
                }
                Log.Info($"Widget \"{who}\" switched {which} {(on.GetBoolean() ? "on" : "off")}.");
                SetTriggerSwitch(which, on.GetBoolean());
                return new { which, on = on.GetBoolean() };
            }

            default:
                throw new ArgumentException($"There is no call \"{name}\".");
        }
    }

    /// <summary>
    /// Only JSON strings count. A number or boolean under the key reads as null, just like a
    /// missing key.
    /// </summary>
    private static string? Text(JsonElement args, string key) =>
        args.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Resolves a target from a slot number or a name, and throws ArgumentException for anything
    /// else.
    /// </summary>
    private static TargetSlot TargetOf(JsonElement args)
    {
        // A missing or null target aims at the streamer.
        if (!args.TryGetProperty("target", out JsonElement v) || v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return TargetSlot.Streamer;
        }
        // Only whole numbers that name a concrete slot pass here. Example: 2.5 fails TryGetInt32,
        // and 99 (if not a slot) is not contained; both reach the switch below with a null name
        // and throw.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && TargetSlotExtensions.AllConcreteSlots.Contains((TargetSlot)n))
        {
            return (TargetSlot)n;
        }
        // Only the three exact lower-case names are known, so "Streamer" throws.
        return (v.ValueKind == JsonValueKind.String ? v.GetString() : null) switch
        {
            "streamer" => TargetSlot.Streamer,
            "random" => TargetSlot.Random,
            "everyone" => TargetSlot.Everyone,
            _ => throw new ArgumentException("Aim at whom? \"streamer\", \"random\", \"everyone\" or a player's slot number.")
        };
    }

    // --------------------------------------------------------------------------
    // Channel-point rewards.
    //
    // Twitch lets each app manage only its own custom rewards; every other
    // reward on the channel is shown but never changed here. A reward this app
    // manages may be handed to a widget.

    /// Rewards need a signed-in broadcaster.
    public bool CanUseRewards => !string.IsNullOrEmpty(BroadcasterId);

    /// <summary>
    /// Fetches every custom reward on the channel, marks which ones this app may change, attaches
    /// their effects and assignments, and replaces the cache.
    /// </summary>
    public async Task<IReadOnlyList<ChannelReward>> ChannelRewardsAsync(CancellationToken ct = default)
    {
        // The identifier is read once, so both Helix calls ask about the same broadcaster.
        string id = BroadcasterId;
        if (string.IsNullOrEmpty(id))
        {
            throw new InvalidOperationException("not-connected");
        }
        // Two lists are fetched: every custom reward on the channel, and the ones this app owns.
        // Only the second decides whether a reward is Editable.
        IReadOnlyList<HelixClient.CustomReward> all = await _helix.GetAllCustomRewardsAsync(id, ct);
        IReadOnlyList<HelixClient.CustomReward> mine = await _helix.GetOwnCustomRewardsAsync(id, ct);
        // Ordinal comparison matches reward ids exactly, case included.
        HashSet<string> own = mine
            .Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // Each owned reward is indexed by id for the effect lookup. Duplicate ids in the reply
        // would make ToDictionary throw.
        Dictionary<string, string> effects = EffectRewardNames(
            mine.ToDictionary(r => r.Id, StringComparer.Ordinal));
        // A reward deleted in the dashboard leaves a stored assignment behind; the
        // reward list is the one place that can call it gone.
        if (all.Count > 0)
        {
            // Pruning happens only for a non-empty reply, so an empty list never clears every
            // assignment. The change runs on the UI dispatcher and is saved later through
            // SaveConfigSoon.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The keys are copied to a list before any removal, so the dictionary is not
                // changed while it is being enumerated.
                List<string> gone = Config.WidgetPacks.Rewards.Keys
                    .Where(k => all.All(r => r.Id != k)).ToList();
                foreach (string k in gone)
                {
                    Config.WidgetPacks.Rewards.Remove(k);
                }
                if (gone.Count > 0)
                {
                    SaveConfigSoon();
                }
            });
        }
        // The view is built after pruning, so an assignment dropped above no longer shows as the
        // reward's widget.
        List<ChannelReward> rewards = all.Select(r =>
            View(r, own.Contains(r.Id), effects.GetValueOrDefault(r.Id))).ToList();
        // CanChange and TakeRewardFor read only this cache and never call Twitch themselves, so
        // they see whatever this last fetch returned.
        CachedRewards = rewards;
        CachedRewardsAt = DateTime.UtcNow;
        return rewards;
    }

    /// The last draw, with when it was taken.
    public IReadOnlyList<ChannelReward>? CachedRewards { get; private set; }
    public DateTime CachedRewardsAt { get; private set; }

    /// <summary>
    /// The colour is used only when it is seven characters long, as in #RRGGBB, and is upper-cased;
    /// any other value shows as #9147FF. A per-stream or per-person limit reads 0 when Twitch has
    /// it switched off.
    /// </summary>
    private ChannelReward View(HelixClient.CustomReward r, bool manageable, string? effect = null) => new(
        Id: r.Id,
        Title: r.Title,
        Cost: r.Cost,
        Prompt: r.Prompt,
        Color: r.BackgroundColor is { Length: 7 } c ? c.ToUpperInvariant() : "#9147FF",
        Enabled: r.IsEnabled,
        Paused: r.IsPaused,
        NeedsInput: r.IsUserInputRequired,
        FrontOfQueue: r.SkipQueue,
        CooldownSeconds: r.CooldownSeconds,
        PerStream: r.MaxPerStream is { IsEnabled: true } ms ? ms.Max : 0,
        PerPerson: r.MaxPerUser is { IsEnabled: true } mu ? mu.Max : 0,
        Image: r.ImageUrl,
        Editable: manageable,
        Widget: Config.WidgetPacks.Rewards.GetValueOrDefault(r.Id),
        Effect: effect);

    /// The effect behind each effect reward, by reward id: this app's own
    /// rewards matched to an effect, then the reward plan's entries.
    private Dictionary<string, string> EffectRewardNames(IReadOnlyDictionary<string, HelixClient.CustomReward> own)
    {
        // Ordinal keys match the reward ids used everywhere else in this file.
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        // Each effect's own reward, as found by FindReward among this app's rewards, is named
        // first. A later effect that finds the same reward overwrites the earlier name.
        foreach (EffectDefinition effect in EffectCatalog.All)
        {
            HelixClient.CustomReward? reward = FindReward(effect, own);
            if (reward is not null)
            {
                names[reward.Id] = effect.DisplayName;
            }
        }
        // Plan entries only fill reward ids the first loop left empty, and only for entries with
        // an effect id. ToList takes a copy of the entries before the loop runs.
        foreach (RewardPlanEntry entry in Plan.Entries.ToList())
        {
            // An effect id that is neither a known effect nor a selector leaves the reward without
            // a name.
            if (entry.RewardId is { } mine && !names.ContainsKey(mine) && entry.EffectId.Length > 0)
            {
                if (EffectCatalog.Find(entry.EffectId) is { } defined)
                {
                    names[mine] = defined.DisplayName;
                }
                else if (EffectCatalog.IsSelector(entry.EffectId))
                {
                    // A selector rule names its selector.
                    names[mine] = entry.EffectId;
                }
            }
        }
        // A reward handed to a widget is the widget's, not an effect's.
        foreach (string gone in Config.WidgetPacks.Rewards.Keys.ToList())
        {
            // Removing widget-held rewards last means an assigned reward never shows an effect,
            // whatever the two loops above found.
            names.Remove(gone);
        }
        return names;
    }

    /// Whether a reward may be changed: one a widget holds, or one this app
    /// manages.
    private bool CanChange(string rewardId)
    {
        // A reward held by a widget may be changed even when the cache is empty or out of date.
        if (Config.WidgetPacks.Rewards.ContainsKey(rewardId))
        {
            return true;
        }
        // With no cache yet, only widget-held rewards pass. Otherwise the cached Editable flag
        // decides, so ChannelRewardsAsync must have run for the others.
        ChannelReward? reward = CachedRewards?.FirstOrDefault(r => r.Id == rewardId);
        return reward is { Editable: true };
    }

    /// Hands a reward this app manages to a widget, unless a widget already
    /// holds it.
    public void TakeRewardFor(string widgetId, string rewardId)
    {
        // Nothing happens, and no error is raised, when a widget already holds the reward or when
        // the cache does not show it as editable. A caller cannot tell that the hand-over was
        // refused.
        if (Config.WidgetPacks.Rewards.ContainsKey(rewardId)
            || (CachedRewards?.FirstOrDefault(r => r.Id == rewardId) is not { Editable: true } reward))
        {
            return;
        }
        // The assignment is changed in memory at once and saved to disk later by SaveConfigSoon.
        Config.WidgetPacks.Rewards[rewardId] = widgetId;
        SaveConfigSoon();
        // The cache is updated in place, so views built from it show the new owner without another
        // call to Twitch.
        if (CachedRewards is not null)
        {
            // Only the Widget field is replaced, and every other cached reward is copied across
            // unchanged.
            CachedRewards = CachedRewards.Select(r => r.Id == rewardId ? r with { Widget = widgetId } : r).ToList();
        }
        Log.Info($"The reward \"{reward.Title}\" is now the widget \"{Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId}\"'s.");
    }

}

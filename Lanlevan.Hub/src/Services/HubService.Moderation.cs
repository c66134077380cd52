/*
 * Lets widgets moderate the broadcaster's Twitch chat, records the chat's moderation actions for
 * the chat feed, runs relayed owner commands on the UI thread, keeps premium widgets in step with
 * the account, and manages effect presets. Moderation calls pass a per-widget rate window before
 * reaching the Helix client. Timed VIPs are kept and saved in Config.TimedVips, so TakeDueVips can
 * take them away in a later run. EventSub moderation notifications become ModAction records in a
 * capped, locked list that removed-chat payloads and feed queries read. Presets and the Hub config
 * are kept in agreement: the active preset is captured from Config before any switch or add, and
 * PreparePresets must run before the preset methods use Presets.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Presets;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Widget;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Services;

/// <summary>
/// The Hub: wires the streaming platforms to the effects, the widgets and the presets.
/// </summary>
public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>Runs a widget's moderation call — a timeout, or a VIP badge that the Hub
    /// takes away again when its time runs out — at most twenty a minute per widget.</summary>
    private async Task<object?> ModerationCallAsync(string widgetId, string name, JsonElement args)
    {
        // The user must be a non-empty run of ASCII digits no longer than 32;
        // anything else, a login name included, is refused before Twitch is asked.
        string user = Text(args, "user")?.Trim() ?? "";
        if (user.Length == 0 || user.Length > 32
            || !user.All(char.IsAsciiDigit))
            throw new ArgumentException("Whom? Pass { user }, the viewer's Twitch user id.");
        // A missing broadcaster id means there is no Twitch connection; the streamer may never be
        // the target.
        if (string.IsNullOrEmpty(BroadcasterId))
            throw new ArgumentException("not-connected");
        if (user == BroadcasterId)
            throw new ArgumentException("not-the-streamer");
        // A missing or non-integer seconds becomes 0, which the timeout branch refuses and the VIP
        // branch reads as a VIP for good.
        int seconds = args.TryGetProperty("seconds", out var s) && s.TryGetInt32(out var n)
            ? n : 0;
        // Falls back to the raw widget id when no installed pack has that id.
        string widgetName = Packs.Find(widgetId)?.Manifest.Name.Current ?? widgetId;
        lock (_moderationCalls)
        {
            // Sliding one-minute window per widget, under a lock since calls can overlap:
            // timestamps older than 60000 ms are dropped, then a full queue refuses. Example:
            // twenty calls between 0 s and 19 s fill it; a call at 30 s throws "too-fast"; at
            // 60.001 s the 0 s entry is dropped and the call passes. The slot is taken before the
            // seconds are checked, so a refused length still counts.
            long now = Environment.TickCount64;
            if (!_moderationCalls.TryGetValue(widgetId, out var recent))
                recent = _moderationCalls[widgetId] = [];
            while (recent.Count > 0 && now - recent.Peek() > 60000) recent.Dequeue();
            if (recent.Count >= 20) throw new ArgumentException("too-fast");
            recent.Enqueue(now);
        }
        // Any name other than moderation.timeout is handled as a VIP grant below.
        if (name == "moderation.timeout")
        {
            if (seconds is < 1 or > 1209600)
                throw new ArgumentException("How long? Pass { seconds }, 1 to 1209600.");
            string? reason = Text(args, "reason");
            // Helix reports failure as a returned message rather than an exception, and that
            // message reaches the widget as an ArgumentException. A blank reason is replaced by
            // the widget's name.
            string? error = await _helix.BanAsync(BroadcasterId, user, seconds,
                string.IsNullOrWhiteSpace(reason) ? widgetName : reason);
            if (error is not null) throw new ArgumentException(error);
            Log.Info($"Widget \"{widgetName}\" timed out a viewer for {seconds} s.");
            return new { done = true };
        }
        if (seconds is < 0 or > MaxVipSeconds)
            throw new ArgumentException(
                $"How long? Pass {{ seconds }}, 0 (for good) to {MaxVipSeconds}.");
        string who = (Text(args, "name") ?? "").Trim();
        // The display name is used only for the timed entry and log lines, capped at 64
        // characters.
        if (who.Length > 64) who = who[..64];
        // Looked up before Twitch is asked, so an "already-vip" answer can be told apart: a badge
        // this Hub granted versus one given elsewhere.
        TimedVip? mine = Config.TimedVips.FirstOrDefault(v => v.User == user);
        string? added = await _helix.AddVipAsync(BroadcasterId, user);
        // Already a VIP with no timed entry: the badge came from elsewhere, so it is left alone
        // and no expiry is attached. Already a VIP with an entry falls through and renews that
        // entry.
        if (added == "already-vip" && mine is null) return new { added = false, reason = "already-vip" };
        if (added is not null && added != "already-vip") throw new ArgumentException(added);
        if (seconds == 0)
        {
            // "For good" lifts a pending removal — that is what was asked for.
            if (mine is not null) Config.TimedVips.Remove(mine);
        }
        else
        {
            // Example: seconds 60 gives now plus 60000 ms; if the entry already ran until now plus
            // 600000, Math.Max keeps the later time, so a shorter grant never cuts a longer one
            // short.
            long until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + seconds * 1000L;
            if (mine is null)
                Config.TimedVips.Add(new TimedVip
                    { User = user, Name = who, Until = until, Widget = widgetId });
            else mine.Until = Math.Max(mine.Until, until);
        }
        // Saved so the expiry outlives a restart of the Hub.
        SaveConfig();
        Log.Info($"Widget \"{widgetName}\" made {(who.Length > 0 ? who : "a viewer")} a VIP" +
                 $"{(seconds > 0 ? $" for {seconds} s" : "")}.");
        return new { added = true };
    }

    /// <summary>
    /// Takes away the VIPs that have run out. A failed take is tried again later, since
    /// the entry is only dropped once the call succeeded.
    /// </summary>
    private async void TakeDueVips()
    {
        // The flag keeps a second run from starting while one run's awaits are pending, which
        // would try the same VIPs twice; nothing happens without a broadcaster id.
        if (_takingVips || Config.TimedVips.Count == 0 || string.IsNullOrEmpty(BroadcasterId))
            return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Copied to a list because entries are removed from Config.TimedVips inside the loop.
        var due = Config.TimedVips.Where(v => v.Until <= now).ToList();
        if (due.Count == 0) return;
        _takingVips = true;
        try
        {
            foreach (TimedVip vip in due)
            {
                // A null error means Twitch took the badge away.
                string? error = await _helix.RemoveVipAsync(BroadcasterId, vip.User);
                if (error is null)
                {
                    Config.TimedVips.Remove(vip);
                    Log.Info((vip.Name.Length > 0 ? vip.Name : "A viewer") +
                             "'s VIP from a widget ran out and was taken away.");
                }
                else
                {
                    // Kept, and tried again soon — Twitch may just have been asleep.
                    vip.Until = now + 60000L;
                }
            }
            // One save covers both the removed entries and the pushed-back times. If a call
            // throws, the loop stops, nothing is saved, and the remaining due entries keep their
            // old times, so the next run tries them again. The catch keeps the exception from
            // leaving this async void method.
            SaveConfig();
        }
        catch (Exception e) { Log.Warn($"Taking away VIPs that ran out failed: {e.Message}"); }
        finally { _takingVips = false; }
    }

    /// <summary>Listens to the moderation of the broadcaster's chat, so the chat feed can
    /// show it — what AutoMod held, who timed out whom, why chat is slow.</summary>
    private void WireModLog()
    {
        _eventSub.NotificationReceived += (type, raw) =>
        {
            // Other EventSub notification types arriving through the same event are ignored here.
            if (type != ModerateSubscriptionType) return;
            ModAction? action = ParseModAction(raw);
            if (action is null) return;
            lock (_modActions)
            {
                // The list holds at most ModActionLimit entries; the oldest surplus is cut away in
                // one RemoveRange.
                _modActions.Add(action);
                if (_modActions.Count > ModActionLimit)
                    _modActions.RemoveRange(0, _modActions.Count - ModActionLimit);
            }
            // The dock is republished only when it shows chat.
            if (DockShows("chat")) PublishDock();
        };
    }

    /// <summary>
    /// Turns one moderate notification into a ModAction, or null when it names no action. The data
    /// object is chosen by the full action name, before any shared_chat_ prefix is cut, so
    /// shared_chat_timeout reads the shared_chat_timeout property while the record says timeout.
    /// Examples: add_blocked_term reads automod_terms, approve_unban_request reads unban_request.
    /// When that property is missing or not an object, data stays default and the lookups on it
    /// find nothing.
    /// </summary>
    private ModAction? ParseModAction(JsonElement e)
    {
        string kind = Field(e, "action");
        if (string.IsNullOrEmpty(kind)) return null;
        // The term actions keep their data under automod_terms, the unban request ones
        // under unban_request, every other action under its own name.
        string field = kind.EndsWith("_term", StringComparison.Ordinal) ? "automod_terms"
            : kind.EndsWith("unban_request", StringComparison.Ordinal) ? "unban_request" : kind;
        JsonElement data = e.TryGetProperty(field, out var d) && d.ValueKind == JsonValueKind.Object
            ? d : default;
        // "shared_chat_timeout" and friends are the same action inside another channel —
        // the one word is what the feed reads.
        if (kind.StartsWith("shared_chat_", StringComparison.Ordinal))
            kind = kind["shared_chat_".Length..];
        DateTimeOffset now = DateTimeOffset.UtcNow;
        int? seconds = null;
        // The length is measured against the current time and never drops below 1, so an expiry
        // already passed still gives 1 second.
        if (kind == "timeout") // a timeout's length is "expires_at", not a duration
        {
            string expires = Field(data, "expires_at");
            if (expires is not null &&
                DateTimeOffset.TryParse(expires, out DateTimeOffset at))
                seconds = Math.Max(1, (int)Math.Round((at - now).TotalSeconds));
        }
        else if (kind == "slow" && data.ValueKind == JsonValueKind.Object &&
                 data.TryGetProperty("wait_time_seconds", out var ws) && ws.TryGetInt32(out int w))
            seconds = w;
        else if (kind == "followers" && data.ValueKind == JsonValueKind.Object &&
                 data.TryGetProperty("follow_duration_minutes", out var fw) &&
                 fw.TryGetInt32(out int m)) seconds = m * 60;
        // Within two seconds of whole minutes is taken as whole minutes.
        if (seconds is int raw && raw > 60)
        {
            // Rounds raw plus 2 down to a multiple of 60 and keeps it only
            // within two seconds of raw, so a value two short or two past a multiple lands on it
            // and anything further off is kept as is. Values not above 60 are
            // never changed.
            int whole = (raw + 2) / 60 * 60;
            if (Math.Abs(whole - raw) <= 2) seconds = whole;
        }
        // Only deletes, term changes and unban requests carry a detail; term lists are joined with
        // ", " and non-string items are skipped.
        string? detail = kind switch
        {
            "delete" => Field(data, "message_body"),
            "add_blocked_term" or "remove_blocked_term" or "add_permitted_term"
                or "remove_permitted_term" =>
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("terms", out var t) && t.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", t.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()))
                    : null,
            "deny_unban_request" or "approve_unban_request" or "unban_request" =>
                Field(data, "moderator_message"),
            _ => null,
        };
        // The counter is advanced with Interlocked, so notifications handled at the same time
        // still get distinct ids. The moderator's display name is preferred over the login, and an
        // empty reason or blank detail becomes null.
        return new ModAction(
            "mod-" + Interlocked.Increment(ref _modActionCount), kind,
            Field(e, "moderator_user_name") ?? Field(e, "moderator_user_login"),
            Field(data, "user_id"), Field(data, "user_name") ?? Field(data, "user_login"),
            Field(data, "message_id"), seconds, Field(data, "reason") is { Length: > 0 } r ? r : null,
            string.IsNullOrWhiteSpace(detail) ? null : detail, now.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// TargetId and MessageId are kept only for matching removed chat to its action in
    /// ModActionFor; Payload leaves them out.
    /// </summary>
    private sealed record ModAction(string Id, string Action, string? By,
        string? TargetId, string? Target, string? MessageId, int? Seconds, string? Reason,
        string? Detail, long At)
    {
        public object Payload() => new
        {
            type = "modAction", id = Id, action = Action, by = By,
            target = Target, seconds = Seconds, reason = Reason, detail = Detail, at = At,
        };
    }

    /// <summary>
    /// Finds the action behind a removed Twitch message: by message id when the removal has one,
    /// else the latest timeout, ban or unban aimed at the same user id or name. LastOrDefault makes
    /// the newest match win, and other platforms always get null.
    /// </summary>
    private ModAction? ModActionFor(RemovedChat removed)
    {
        if (removed.Removal.Platform != "twitch") return null;
        lock (_modActions)
            return _modActions.LastOrDefault(a =>
                removed.Removal.MessageId is not null &&
                    a.MessageId == removed.Removal.MessageId ||
                removed.Removal.MessageId is null &&
                    (a.Action is "timeout" or "ban" or "unban") &&
                    (a.TargetId == removed.Message.User.Id || a.Target == removed.Message.User.Name));
    }

    private object RemovedChatPayload(RemovedChat removed)
    {
        ModAction? action = ModActionFor(removed);
        // The removal's own length wins, and the matched action's fills in otherwise. Example: a
        // timeout removal with no length whose match is a ban goes out as "ban"; a match that is a
        // timeout without a length keeps it "timeout".
        int? seconds = removed.Removal.Seconds ?? action?.Seconds;
        // No length and no timeout behind it: that was a ban.
        string type = removed.Removal.Type == "timeout" && seconds is null &&
            action?.Action != "timeout" ? "ban" : removed.Removal.Type;
        return new
        {
            type = "removed", platform = removed.Removal.Platform,
            id = removed.Message.Id, how = type, seconds, by = action?.By,
            message = LiveChatEvent(removed.Message), at = removed.Message.At,
        };
    }

    /// <summary>The moderation actions since a moment, as the chat feed shows them.</summary>
    private IEnumerable<(long At, object Payload)> ModActionsSince(long since)
    {
        lock (_modActions)
        {
            // Built into a new collection while the lock is held, so the caller enumerates a copy
            // that later Add and RemoveRange calls can't change; the bound is inclusive.
            return [.. _modActions.Where(a => a.At >= since).Select(a => (a.At, a.Payload()))];
        }
    }

    /// <summary>
    /// Runs an owner command that came over the relay the way the Dock's own buttons do —
    /// on the UI thread.
    /// </summary>
    private async Task<OwnerCommandResult> RunRelayOwnerCommandAsync(string text)
    {
        // Empty entries are removed, so doubled spaces never produce empty words.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Off the main thread and the host is gone → give up cleanly rather than
        // throw out of a relay connection task into the app's dispatcher.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return new OwnerCommandResult(false, "failed",
                "The Hub is closing.");
        // InvokeAsync runs the command on the dispatcher's thread, and the relay task awaits its
        // result.
        return await dispatcher.InvokeAsync(() => _ownerCommands.Run(
            "deforce__", words));
    }

    private void NoteOwnerCommand(string key, string owner, bool worked)
    {
        // Adds the relayed command to the dock history with a fresh history id, its outcome as ok
        // or failed and the current time, then republishes the dock.
        InsertHistory(new DockEntry(key, "", "Owner", owner, 0, ++_historyId,
            worked ? "ok" : "failed",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            RelayService.DeliveryWindow.TotalSeconds));
        PublishDock();
    }

    /// <summary>Re-checked when the account changes: without premium the premium widgets
    /// are locked, and with it the locked ones are downloaded again.</summary>
    private void WatchPremiumWidgets()
    {
        // Re-run on every account change and once at once; the returned tasks are not awaited.
        Account.Changed += () => EnforcePremiumWidgetsAsync();
        EnforcePremiumWidgetsAsync();
    }

    private async Task EnforcePremiumWidgetsAsync()
    {
        // A call made while a pass runs returns at once instead of waiting; the flag is cleared in
        // finally on every path.
        if (Interlocked.Exchange(ref _premiumWidgetsBusy, 1) == 1) return;
        try
        {
            // Signed in but asleep: the premium check below has no answer, and a
            // widget that needs one is taken down and fetched back the minute the
            // account wakes — a sign-in that blinks shouldn't cost that much.
            if (Account.IsLinked && Account.Info is null) return;
            // An account that isn't linked at all counts as without premium.
            if (Account.Info?.Premium != true)
            {
                // Premium widgets without premium: locked until the account has it again.
                foreach (InstalledPack pack in Packs.List().Where(Packs.IsPremium).ToList())
                {
                    try
                    {
                        // Each pack is locked on its own, so one failure is logged and the rest
                        // still get locked.
                        Packs.Lock(pack);
                        Log.Info($"Widget \"{pack.Manifest.Name.Current}\" locked: it needs premium.");
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"Widget {pack.Id} could not be locked: {e.Message}");
                    }
                }
                PublishPacks();
                return;
            }
            // Premium is back — widgets taken down for the want of it come back.
            IReadOnlyList<InstalledPack> locked = Packs.ListLocked();
            // With nothing locked there is nothing to fetch.
            if (locked.Count == 0) return;
            // The catalog is needed to find each locked widget's entry; when it can't be read,
            // everything stays locked until the next pass.
            if (Packs.LastCatalog is null)
            {
                try { await Packs.FetchCatalogAsync(); }
                catch (Exception e)
                {
                    Log.Warn($"Locked premium widgets wait: the widget list could not be read ({e.Message}).");
                    return;
                }
            }
            foreach (InstalledPack pack in locked)
            {
                PackCatalogEntry? entry = Packs.Listed(pack.Id);
                if (entry is null) continue; // gone from the list; stays locked until it returns
                try
                {
                    // Installed with the account's token; a failed download leaves that widget
                    // locked and the loop moves on.
                    await Packs.InstallAsync(entry, Account.Token, CancellationToken.None);
                    Log.Info($"Widget \"{pack.Manifest.Name.Current}\" downloaded again: premium is back.");
                }
                catch (Exception e)
                {
                    Log.Warn($"Widget {pack.Id} could not be downloaded again: {e.Message}");
                }
            }
            PublishPacks();
        }
        finally { Interlocked.Exchange(ref _premiumWidgetsBusy, 0); }
    }

    /// <summary>Where lanlevan's list of presets is published.</summary>
    public static string PresetsUrl { get; } =
        Environment.GetEnvironmentVariable("LANLEVAN_HUB_PRESETS_URL")?.Trim()
        ?? "https://cdn.presets.example/presets/index.json";

    /// <summary>
    /// Read with Volatile.Read so a reader on any thread sees the list last stored in
    /// _lanlevanPresets.
    /// </summary>
    public IReadOnlyList<LanlevanPreset> LanlevanPresets => Volatile.Read(ref _lanlevanPresets);

    /// <summary>Raised when the presets, or which one is active, change.</summary>
    public event Action? PresetsChanged;

    // ------------------------------------------------------------- bootstrap --

    /// <summary>Load the presets, merge lanlevan's, and make sure there is an active one.</summary>
    private void PreparePresets()
    {
        // Entries that are null or have no id are dropped before anything looks presets up by id.
        Presets = JsonStore.Load<PresetStore>(PresetStore.FilePath);
        Presets.Presets.RemoveAll(p => p is null || string.IsNullOrWhiteSpace(p.Id));

        // Lanlevan's own presets, as last saved.
        MergeLanlevanPresets(LoadCachedLanlevanPresets());

        // Only when no preset is active: the first saved preset becomes active, or a new one is
        // made.
        if (Presets.Active is null)
        {
            UserPreset? active = Presets.Presets.FirstOrDefault();
            if (active is null)
            {
                // The migration: a broadcaster who already set the Hub up keeps what they
                // had; everyone else starts from lanlevan's default preset.
                bool existing = Config.SetupCompleted || Config.CustomEffects.Count > 0;
                // Example: a completed setup with no presets gives an empty preset named from
                // presets.mine whose contents are taken from Config at the end of this method. A
                // fresh install gets a copy of lanlevan's default preset, or of an empty preset
                // with id default when none is cached, and its contents are applied to Config.
                active = existing
                    ? new UserPreset { Id = UserPreset.NewId(), Name = Strings.Get("presets.mine") }
                    : CopyOf(LanlevanPresets.FirstOrDefault(p => p.Id == "default")
                             ?? new LanlevanPreset { Id = "default" });
                Presets.Presets.Add(active);
                // Existing settings were written to Hub.json when the broadcaster chose
                // them — adopting them into a preset must not change what Twitch is told.
                if (existing) Log.Info(
                    $"Your effects are now the preset \"{active.Name}\". Switch presets in the Effects tab.");
                else active.Contents.ApplyTo(Config);
            }
            else active.Contents.ApplyTo(Config);
            Presets.ActiveId = active.Id;
            // The config above is the state after this merge — written here so the two
            // never disagree on disk (the engine would otherwise start on the old one).
            EffectCatalog.SetCustom(Config.CustomEffects);
            JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        }
        // Adopted this run (an update changed the catalog) — store that truth.
        Presets.Active.Contents = PresetContents.From(Config);
        // Always saved, so the preset file on disk holds the active preset as taken from Config.
        SavePresets();
    }

    /// <summary>
    /// Writes the whole store to its file.
    /// </summary>
    private void SavePresets() => JsonStore.Save(PresetStore.FilePath, Presets);

    // ----------------------------------------------------------- switching --

    /// <summary>Before Hub.json changes out from under it (a switch): write the current
    /// preset back first, so a setting changed since the last snapshot is not lost to
    /// the switch.</summary>
    private void CaptureActivePreset()
    {
        // With no active preset there is nothing to capture.
        UserPreset? active = Presets.Active;
        if (active is null) return;
        active.Contents = PresetContents.From(Config);
        SavePresets();
    }

    /// <summary>Make a preset current: stop the running custom effects it doesn't have,
    /// apply its settings to Hub.json, and tell Twitch which rewards are to exist.</summary>
    public void SwitchPreset(string id)
    {
        UserPreset? next = Presets.Presets.FirstOrDefault(p => p.Id == id);
        // Unknown ids and the active one are ignored, so choosing the current preset never stops
        // or restarts anything.
        if (next is null || id == Presets.ActiveId) return;
        CaptureActivePreset();
        // Ids are compared ordinally; a preset with no effects list keeps nothing, so every
        // running custom effect stops. Built-in effects are never stopped here.
        HashSet<string> keep = (next.Contents.Effects ?? [])
            .Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // Only the running custom effects that the next preset doesn't have.
        foreach (string idLeft in Engine.ActiveEffectIds
                     .Where(e => CustomEffect.IsCustomId(e) && !keep.Contains(e)))
            Engine.Stop(idLeft);
        next.Contents.ApplyTo(Config);
        Presets.ActiveId = next.Id;
        // The catalog Twitch is told about (CustomEffectsChanged below) and every other
        // reader of it must agree before anyone asks
        EffectCatalog.SetCustom(Config.CustomEffects);
        Log.Info($"Switched to the preset \"{next.Name}\".");
        // The config is saved before any of the events below is raised.
        SaveConfig();
        RewardsChanged?.Invoke();
        CustomEffectsChanged?.Invoke();
        PresetsChanged?.Invoke();
    }

    /// <summary>Switches to one of lanlevan's presets — to your copy of it when there is one,
    /// else to a new copy.</summary>
    public void UseLanlevanPreset(string lanlevanId)
    {
        // A copy is found by its Origin, so a second use switches back to it rather than making
        // another.
        UserPreset? mine = Presets.Presets.FirstOrDefault(p => p.Origin == lanlevanId);
        if (mine is not null) { SwitchPreset(mine.Id); return; }
        LanlevanPreset? lanlevan = LanlevanPresets.FirstOrDefault(p => p.Id == lanlevanId);
        // An unknown lanlevan id does nothing.
        if (lanlevan is null) return;
        mine = CopyOf(lanlevan);
        Presets.Presets.Add(mine);
        SwitchPreset(mine.Id);
    }

    /// <summary>
    /// The name is lanlevan's in the current language, else its id. Origin and OriginRevision let
    /// OriginOf find the source later; the contents are cloned so editing the copy leaves
    /// lanlevan's preset as it was.
    /// </summary>
    private static UserPreset CopyOf(LanlevanPreset lanlevan) => new()
    {
        Id = UserPreset.NewId(),
        Name = lanlevan.Name.For(Strings.Current) is { Length: > 0 } name ? name : lanlevan.Id,
        Origin = lanlevan.Id,
        OriginRevision = lanlevan.Revision,
        Contents = lanlevan.Contents.Clone(),
    };

    // ------------------------------------------------------ lanlevan's presets --

    /// <summary>Add a preset, named, with a copy of another preset's contents, else of
    /// lanlevan's default preset.</summary>
    public UserPreset AddPreset(string name, string? copyOfId)
    {
        // Captured first, so copying the active preset copies its latest settings.
        CaptureActivePreset();
        // Example: a copyOfId of a deleted preset finds nothing and falls back to lanlevan's
        // default, and without that to an empty PresetContents. The new preset is not made active.
        PresetContents contents = (copyOfId is null ? null
                                      : Presets.Presets.FirstOrDefault(p => p.Id == copyOfId))?.Contents.Clone()
                               ?? LanlevanPresets.FirstOrDefault(p => p.Id == "default")?.Contents.Clone()
                               ?? new PresetContents();
        UserPreset preset = new()
        {
            Id = UserPreset.NewId(), Name = CleanPresetName(name), Contents = contents,
        };
        Presets.Presets.Add(preset);
        SavePresets();
        Log.Info($"Added the preset \"{preset.Name}\".");
        PresetsChanged?.Invoke();
        return preset;
    }

    /// <summary>Add a copy of one of lanlevan's presets, or return the copy already there.</summary>
    public UserPreset? AddLanlevanPreset(string lanlevanId)
    {
        // One copy per lanlevan preset: an existing copy is returned unchanged and nothing is
        // saved.
        UserPreset? mine = Presets.Presets.FirstOrDefault(p => p.Origin == lanlevanId);
        if (mine is not null) return mine;
        LanlevanPreset? lanlevan = LanlevanPresets.FirstOrDefault(p => p.Id == lanlevanId);
        // Null tells the caller the id is unknown.
        if (lanlevan is null) return null;
        UserPreset copy = CopyOf(lanlevan);
        Presets.Presets.Add(copy);
        SavePresets();
        Log.Info($"Added lanlevan's preset \"{copy.Name}\".");
        PresetsChanged?.Invoke();
        return copy;
    }

    public void RenamePreset(string id, string name)
    {
        UserPreset? preset = Presets.Presets.FirstOrDefault(p => p.Id == id);
        // Unknown ids are ignored.
        if (preset is null) return;
        preset.Name = CleanPresetName(name);
        SavePresets();
        PresetsChanged?.Invoke();
    }

    /// <summary>The last preset is never deleted: one always stays.</summary>
    public bool DeletePreset(string id)
    {
        // Returns false, changing nothing, for the only remaining preset or an unknown id.
        if (Presets.Presets.Count <= 1 ||
            Presets.Presets.FirstOrDefault(p => p.Id == id) is not { } preset) return false;
        if (id == Presets.ActiveId)
            // Current → land on another one (there is one: count > 1)
            SwitchPreset(Presets.Presets.First(p => p.Id != id).Id);
        // Removed only after the switch, which captured this preset while it was still in the
        // list.
        Presets.Presets.Remove(preset);
        // The sound cleanup below runs only after the preset has left the list and the store was
        // saved.
        SavePresets();
        // A preset's sounds go with it when nothing else uses them.
        DeleteUnusedSounds(preset.Contents.Effects);
        Log.Info($"Deleted the preset \"{preset.Name}\".");
        PresetsChanged?.Invoke();
        return true;
    }

    /// <summary>The lanlevan preset a copy came from, and whether it is newer than the copy —
    /// the broadcaster decides whether to take it.</summary>
    public LanlevanPreset? OriginOf(UserPreset preset, out bool newer)
    {
        LanlevanPreset? lanlevan = preset.Origin is null ? null
            : LanlevanPresets.FirstOrDefault(p => p.Id == preset.Origin);
        // Example: a copy made at revision 3 with lanlevan's preset now at revision 4 gives newer
        // true; equal revisions, no origin, or an origin no longer listed give false.
        newer = lanlevan is not null && lanlevan.Revision > preset.OriginRevision;
        return lanlevan;
    }
}

/*
 * Manages user effect presets, the shipped preset list, settings synced with the online account,
 * and cached account data for widgets. Resetting, importing and exporting presets write the preset
 * store, and the live config as well when the active preset changes. Sounds that no preset or live
 * effect still uses are then deleted. Shipped presets are merged from the built-in set, a cached
 * copy and a fetch. Account settings uploads stay off until CheckSavedSettingsAsync,
 * ApplySavedSettings or KeepThisPcSettings sets SettingsSyncChecked. Widget data passes through
 * the _site cache, keyed per account, source and arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Presets;
using Lanlevan.Hub.Themes;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    // ----- presets -----

    /// <summary>Puts a preset back to the revision it came from; a preset without an origin stays as it is.</summary>
    public void ResetPreset(string id)
    {
        // OriginOf supplies the revision the preset came from. An unknown id or a preset without
        // an origin returns before anything is changed or saved.
        var preset = Presets.Presets.FirstOrDefault(p => p.Id == id);
        var origin = preset is null ? null : OriginOf(preset, out _);
        if (preset is null || origin is null) return;
        // The old effects are kept so their sound files can be checked for deletion after the new
        // contents are in place.
        var before = preset.Contents.Effects;
        // Cloned so that later edits to the preset do not reach into the origin's objects.
        preset.Contents   = origin.Contents.Clone();
        preset.OriginRevision = origin.Revision;
        if (id == Presets.ActiveId)
        {
            // The active preset answers live: its effects leave first, then its contents go in
            var keep = preset.Contents.Effects.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
            // Only custom effects that the restored contents no longer define are stopped; effects
            // that survive the reset keep running.
            foreach (var effectId in Engine.ActiveEffectIds.Where(e => CustomEffect.IsCustomId(e) && !keep.Contains(e)))
                Engine.Stop(effectId);
            preset.Contents.ApplyTo(Config);
            EffectCatalog.SetCustom(Config.CustomEffects);
            SaveConfig();
            RewardsChanged?.Invoke();
            CustomEffectsChanged?.Invoke();
        }
        else SavePresets();
        // This runs after the contents are replaced, so a sound that the restored contents still
        // use counts as in use and survives.
        DeleteUnusedSounds(before);
        Log.Info($"The preset \"{preset.Name}\" is back to Lanlevan's revision {origin.Revision}.");
        PresetsChanged?.Invoke();
    }

    /// <summary>Writes a preset to a file - without the effects that play sound files, whose files stay on this PC.</summary>
    public void ExportPreset(string id, string path)
    {
        // For the active preset, CaptureActivePreset runs before the lookup, so the export reads
        // whatever that call leaves in the list.
        if (id == Presets.ActiveId) CaptureActivePreset();
        var preset = Presets.Presets.FirstOrDefault(p => p.Id == id);
        if (preset is null) return;
        var clean = preset.Contents.Clone();
        // The effects are removed from the clone only, so the stored preset keeps its sound
        // effects. The count feeds the log message.
        var removed = clean.Effects.RemoveAll(e => e.UsesFile);
        File.WriteAllText(path, JsonSerializer.Serialize(new PresetFile { Name = preset.Name, Contents = clean }, PresetJson.Options));
        Log.Info($"Exported the preset \"{preset.Name}\"" + (removed > 0
            ? $" - without its {removed} sound effect(s), whose files stay on this PC." : "."));
    }

    /// <summary>Brings a preset file into the list - checked, renamed and added, the active one untouched.</summary>
    public Lanlevan.Hub.Presets.UserPreset ImportPreset(string path)
    {
        // Malformed JSON throws from the deserializer. A document that deserializes to null
        // becomes an InvalidDataException, so callers get an exception in both cases.
        var file = JsonSerializer.Deserialize<PresetFile>(File.ReadAllText(path), PresetJson.Options)
            ?? throw new InvalidDataException("not a preset file");
        var contents = file.Contents ?? new PresetContents();
        // The same filter as for fetched presets: null entries, non-custom ids and effects that
        // need local sound files are dropped.
        contents.Effects = (contents.Effects ?? []).Where(e => e is not null
            && CustomEffect.IsCustomId(e.Id) && !e.UsesFile).ToList();
        // A fresh id means importing the same file twice gives two separate presets. The preset is
        // only added to the list and never applied to the live config.
        var preset = new UserPreset
        {
            Id       = UserPreset.NewId(),
            Name     = CleanPresetName(string.IsNullOrWhiteSpace(file.Name) ? Path.GetFileNameWithoutExtension(path) : file.Name),
            Contents = contents,
        };
        Presets.Presets.Add(preset);
        SavePresets();
        Log.Info($"Imported the preset \"{preset.Name}\".");
        PresetsChanged?.Invoke();
        return preset;
    }

    /// <summary>
    /// Example: "  My\tPreset  " loses the tab, a control character, and is trimmed to "MyPreset".
    /// A 50-character name is cut to its first 40 characters. A name left empty falls back to the
    /// localized untitled text.
    /// </summary>
    private static string CleanPresetName(string name)
    {
        var clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (clean.Length == 0) clean = Strings.Get("presets.untitled");
        return clean.Length <= 40 ? clean : clean[..40];
    }

    /// <summary>
    /// A sound counts as used if the live custom effects or any stored preset list it. Presets with
    /// null effects are treated as empty.
    /// </summary>
    private bool SoundInUse(string sound) =>
        Config.CustomEffects.Any(c => c.Files.Contains(sound)) ||
        Presets.Presets.Any(p => (p.Contents.Effects ?? []).Any(c => c.Files.Contains(sound)));

    /// <summary>Deletes the sounds of replaced effects that nothing uses any more.</summary>
    private void DeleteUnusedSounds(IEnumerable<CustomEffect>? effects)
    {
        // Distinct stops a file shared by several effects from being handled twice.
        foreach (var sound in (effects ?? []).SelectMany(e => e.Files).Distinct())
        {
            // Only files directly inside SoundsDirectory are deleted; paths elsewhere are skipped
            // even when unused. A failed delete is logged and the loop goes on.
            if (SoundInUse(sound) || Path.GetDirectoryName(sound) != SoundsDirectory) continue;
            try { File.Delete(sound); } catch (Exception e) { Log.Warn($"Could not delete the sound {Path.GetFileName(sound)}: {e.Message}"); }
        }
    }

    // ----- the shipped presets: cached, fetched, merged -----

    private static LanlevanPresetList LoadCachedLanlevanPresets()
    {
        // A missing, unreadable or malformed cache file all yield an empty list, so startup falls
        // back to the built-in presets alone.
        try
        {
            return File.Exists(PresetStore.CacheFile)
                ? JsonSerializer.Deserialize<LanlevanPresetList>(File.ReadAllText(PresetStore.CacheFile), PresetJson.Options) ?? new()
                : new LanlevanPresetList();
        }
        catch (Exception) { return new LanlevanPresetList(); }
    }

    /// <summary>The built-in presets, each replaced by a fetched one only where that is newer - the default one first.</summary>
    private void MergeLanlevanPresets(LanlevanPresetList fetched)
    {
        // Starts from the built-in presets keyed by id, so every built-in preset stays present
        // whatever the fetch returns.
        var byId = PresetJson.Builtin().Presets.ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (var preset in fetched.Presets.Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Id)))
        {
            preset.Contents ??= new PresetContents();
            preset.Contents.Effects = (preset.Contents.Effects ?? []).Where(e => e is not null
                && CustomEffect.IsCustomId(e.Id) && !e.UsesFile).ToList();
            // A fetched preset replaces a built-in one only with a strictly higher revision.
            // Example: built-in "default" at revision 3 against a fetched one at 2 or 3 keeps the
            // built-in one. An unknown id such as a new fetched preset is simply added.
            if (!byId.TryGetValue(preset.Id, out var known) || preset.Revision > known.Revision) byId[preset.Id] = preset;
        }
        // OrderBy is stable, so "default" comes first and the rest keep dictionary order.
        // Volatile.Write publishes the finished list to readers on other threads in one step.
        Volatile.Write(ref _lanlevanPresets, byId.Values.OrderBy(p => p.Id == "default" ? 0 : 1).ToList());
    }

    /// <summary>Fetches the shipped presets - a timeout, a failed connection or nothing in the file all change nothing.</summary>
    public async Task<bool> RefreshLanlevanPresetsAsync(CancellationToken ct)
    {
        try
        {
            // The body is cached only after it has parsed and merged, so a malformed answer throws
            // before it can overwrite the cache.
            using var request = DownloadClient.Request(HttpMethod.Get, PresetsUrl);
            using var response = await PresetHttp.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(ct);
            var list = JsonSerializer.Deserialize<LanlevanPresetList>(body, PresetJson.Options) ?? new LanlevanPresetList();
            MergeLanlevanPresets(list);
            File.WriteAllText(PresetStore.CacheFile, body);
            PresetsChanged?.Invoke();
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Info($"Could not fetch presets from lanlevan.gg ({e.Message}) - the built-in ones are still there.");
            return false;
        }
    }

    // ----- settings saved with the account -----

    /// <summary>The configuration saved with the lanlevan account, ready to offer.</summary>
    public event Action<JsonObject>? SavedSettingsFound;

    /// <summary>The settings that travel with the account - without the local-only keys and the feed token.</summary>
    public JsonObject ExportSettings()
    {
        // Serialized to a node so keys can be dropped by name. LocalOnly keys and the feed token
        // stay out of the upload.
        var config = JsonSerializer.SerializeToNode(Config, SavedJson)!.AsObject();
        foreach (var key in LocalOnly) config.Remove(key);
        if (config["Platforms"] is JsonObject platforms) platforms.Remove("KickFeedToken");
        return new JsonObject
        {
            ["format"]  = 1,
            ["version"] = "1.8.0",
            ["config"]  = config,
            ["presets"] = JsonSerializer.SerializeToNode(Presets, SavedJson),
        };
    }

    /// <summary>Takes over the settings saved with the account; this PC's own keys and the feed token stay.</summary>
    public void ApplySavedSettings(JsonObject saved)
    {
        // A missing or null config node aborts before anything is changed.
        var config = saved["config"] is { } configNode ? JsonSerializer.Deserialize<HubConfig>(configNode, SavedJson) : null;
        if (config is null) throw new InvalidDataException("The saved settings have no config.");
        var feedToken = Config.Platforms.KickFeedToken;
        // Copies every public readable, writable, non-indexed property except the LocalOnly ones.
        // Whole property values are replaced, not merged.
        foreach (var property in typeof(HubConfig).GetProperties())
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0 && !LocalOnly.Contains(property.Name))
                property.SetValue(Config, property.GetValue(config));
        }
        // The Platforms object was replaced by the saved one, which has no feed token, so the
        // value read before the copy is put back.
        Config.Platforms.KickFeedToken = feedToken;
        AppSkins.Apply(Config, Account.Info?.Premium ?? false);
        var presets = saved["presets"] is { } presetsNode ? JsonSerializer.Deserialize<PresetStore>(presetsNode, SavedJson) : null;
        // Saved presets replace the local store only when at least one is present; an empty or
        // missing list keeps this PC's presets.
        if (presets?.Presets is { Count: > 0 })
        {
            Presets = presets;
            SavePresets();
        }
        // Marking the check done stops CheckSavedSettingsAsync from offering again and lets
        // ScheduleSettingsUpload start uploading.
        Config.SettingsSyncChecked = true;
        SaveConfig();
        PresetsChanged?.Invoke();
        Log.Info("Loaded the settings saved with the lanlevan account.");
    }

    /// <summary>
    /// Keeping the local settings also just marks the check done, which enables uploads of this
    /// PC's settings from then on.
    /// </summary>
    public void KeepThisPcSettings()
    {
        Config.SettingsSyncChecked = true;
        SaveConfig();
    }

    /// <summary>Asks the linked account once whether it holds saved settings.</summary>
    public async Task CheckSavedSettingsAsync()
    {
        // Runs at most until a decision is recorded. When saved settings are found, the flag stays
        // unset until the event's handler calls ApplySavedSettings or KeepThisPcSettings.
        if (Config.SettingsSyncChecked || !Account.IsLinked) return;
        try
        {
            var saved = await Account.LoadSettingsAsync(CancellationToken.None);
            if (saved is not null)
            {
                SavedSettingsFound?.Invoke(saved);
                return;
            }
            // No saved settings means nothing to offer, so the local settings are kept. Setting
            // the flag and saving run on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(KeepThisPcSettings));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Warn("Could not check the lanlevan account for saved settings: " + e.Message);
        }
    }

    /// <summary>One upload per change - never one per keystroke.</summary>
    private void ScheduleSettingsUpload()
    {
        // Uploads wait for the check so that this PC's settings cannot overwrite the account's
        // copy before the user has chosen.
        if (!Config.SettingsSyncChecked || !Account.IsLinked) return;
        // The timer is created without a schedule. Change then sets a single due time with no
        // period, so each call pushes the upload back and a burst of changes ends in one upload.
        _uploadTimer ??= new System.Threading.Timer(state => _ = UploadSettingsAsync());
        _uploadTimer.Change(UploadAfter, Timeout.InfiniteTimeSpan);
    }

    private async Task UploadSettingsAsync()
    {
        try
        {
            // The callback runs on a timer thread, so the export is marshalled to the UI thread.
            var settings = await Application.Current.Dispatcher.InvokeAsync(new Func<JsonObject>(ExportSettings));
            if (!await Account.SaveSettingsAsync(settings, CancellationToken.None))
                Log.Warn("Could not save the settings to the lanlevan account; they go with the next change.");
        }
        catch (Exception e)
        {
            Log.Warn("Could not save the settings to the lanlevan account: " + e.Message);
        }
    }

    // ----- widget data -----

    private void WireSiteData()
    {
        Widget.KeepFeed(SiteFeed, SiteFeedNow());
        Widget.SiteData = SiteDataAsync;
        // On an account change the whole cache is cleared and the feed is republished with the new
        // account's state.
        Account.Changed += () =>
        {
            _site.Clear();
            Widget.SetFeed(SiteFeed, SiteFeedNow());
        };
    }

    private JsonObject SiteFeedNow()
    {
        var info = Account.Info;
        var integrations = new JsonObject();
        if (info is not null)
        {
            foreach (var (id, name) in info.LinkedIntegrations())
                integrations[id] = name;
        }
        // Example: a linked account with one integration gives {"linked": true, "integrations":
        // {id: name}}; no account gives linked false and an empty map.
        return new JsonObject { ["linked"] = info is not null, ["integrations"] = integrations };
    }

    /// <summary>A widget's data from the account - cached per account, source and arguments, the last good answer kept on failure.</summary>
    public async Task<JsonObject> SiteDataAsync(string source, JsonObject args, CancellationToken ct)
    {
        // Unknown sources, oversized arguments and a missing account get an answer at once,
        // without touching the cache.
        if (!PackLibrary.IsIntegrationId(source)) return SiteAnswer("nosource");
        var json = args.ToJsonString();
        if (json.Length > MaxSiteArgs) return SiteAnswer("failed");
        var info = Account.Info;
        if (info is null) return SiteAnswer("noaccount");
        Prune();
        // The key joins account id, source and argument JSON with newlines, so each account keeps
        // separate cache entries.
        var entry = _site.GetOrAdd($"{info.Id}\n{source}\n{json}", _ => new SiteEntry());
        // UsedAt is stamped before waiting so Prune does not remove an entry a caller is queued
        // on.
        entry.UsedAt = DateTime.UtcNow;
        // The per-entry gate lets one request fetch at a time. Callers queued behind it find the
        // fresh answer and skip the network.
        await entry.Gate.WaitAsync(ct);
        try
        {
            if (entry.Answer is not null && DateTime.UtcNow < entry.FreshUntil)
                return (JsonObject)entry.Answer.DeepClone();
            entry.AskedAt = DateTime.UtcNow;
            JsonObject? reply;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source fires on the caller's token or after 30 seconds, whichever
                // comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                reply = await Account.DataAsync(source, args, timeout.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or HttpRequestException or JsonException)
            {
                // If the caller cancelled, the cancellation is rethrown. A timeout alone is
                // treated as a failed reply.
                ct.ThrowIfCancellationRequested();
                Log.Warn($"Could not ask lanlevan.gg for the widget data \"{source}\": {e.Message}");
                reply = null;
            }
            entry.Answer = AnswerOf(entry, reply);
            return (JsonObject)entry.Answer.DeepClone();
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    private static JsonObject AnswerOf(SiteEntry entry, JsonObject? reply)
    {
        string state;
        try
        {
            // A null reply is failed, ok true is "ok", otherwise a non-empty status string becomes
            // the state. Example: {"ok": false, "status": "unlinked"} gives "unlinked". A value of
            // the wrong JSON type throws InvalidOperationException and counts as failed.
            state = reply is null ? "failed"
                : (reply["ok"]?.GetValue<bool>() ?? false) ? "ok"
                : reply["status"]?.GetValue<string>() is { Length: > 0 } status ? status : "failed";
        }
        catch (InvalidOperationException) { state = "failed"; }
        if (state == "failed")
        {
            // A failure stays cached for SiteRetry, so the source is not asked again at every
            // call.
            entry.FreshUntil = DateTime.UtcNow + SiteRetry;
            if (entry.Good is not null)
            {
                // The last good answer is returned as a copy marked stale, leaving the stored good
                // answer unmarked.
                var stale = (JsonObject)entry.Good.DeepClone();
                stale["stale"] = true;
                return stale;
            }
            return SiteAnswer("failed", reply?["data"]?.DeepClone());
        }
        // The state is not "failed" here, so reply is non-null.
        var data = reply!["data"]?.DeepClone();
        if (state == "ok" && reply["images"] is JsonArray images)
        {
            // At most MaxSitePictures image paths are followed, each non-empty, no longer than
            // 200 characters, and split on dots into steps.
            foreach (var image in images.Take(MaxSitePictures))
            {
                if (image is JsonValue value && value.TryGetValue<string>(out var picturePath)
                    && picturePath.Length > 0 && picturePath.Length <= 200)
                    LinkPictures(data, picturePath.Split('.'), 0);
            }
        }
        // Without a usable ttl the answer stays fresh for 60 seconds. Any ttl is then clamped
        // between SiteMinTtl and SiteMaxTtl.
        var ttl = 60d;
        try
        {
            if (reply["ttl"] is JsonValue ttlValue && ttlValue.TryGetValue<double>(out var seconds) && double.IsFinite(seconds))
                ttl = seconds;
        }
        catch (InvalidOperationException) { }
        entry.FreshUntil = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Clamp(ttl, SiteMinTtl.TotalSeconds, SiteMaxTtl.TotalSeconds));
        var answer = SiteAnswer(state, data);
        // Only "ok" answers become the fallback. Any other status clears it, so later failures no
        // longer serve older data.
        entry.Good = state == "ok" ? answer : null;
        return answer;
    }

    /// <summary>
    /// Every widget answer has the same shape: state, data, a stale flag and the time of the answer
    /// in Unix milliseconds.
    /// </summary>
    private static JsonObject SiteAnswer(string state, JsonNode? data = null) => new()
    {
        ["state"] = state,
        ["data"]  = data,
        ["stale"] = false,
        ["at"]    = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    /// <summary>Follows a dotted path ("*" for every item) through the answer's data to the pictures it names.</summary>
    private static void LinkPictures(JsonNode? node, string[] path, int at)
    {
        // Paths deeper than eight steps are ignored whole. Example: "items.*.icon" becomes
        // ["items", "*", "icon"].
        if (node is null || at >= path.Length || path.Length > 8) return;
        var step = path[at];
        var last = at == path.Length - 1;
        if (node is JsonArray array)
        {
            if (step == "*")
            {
                for (var i = 0; i < array.Count; i++)
                {
                    // Each lambda captures its own copy of the index; capturing the loop variable
                    // would give every setter the same final value.
                    var index = i;
                    // LinkPicture gets the node, a setter that replaces it in its parent, the
                    // path, the position and whether this is the last step.
                    LinkPicture(array[index], value => array[index] = value, path, at, last);
                }
            }
            else if (int.TryParse(step, out var position) && position >= 0 && position < array.Count)
                LinkPicture(array[position], value => array[position] = value, path, at, last);
        }
        else if (node is JsonObject obj)
        {
            if (step == "*")
            {
                // The keys are copied first so the setter can replace values without changing the
                // collection being enumerated.
                foreach (var key in obj.Select(p => p.Key).ToList())
                    LinkPicture(obj[key], value => obj[key] = value, path, at, last);
            }
            else if (obj.ContainsKey(step))
                LinkPicture(obj[step], value => obj[step] = value, path, at, last);
        }
    }

    private void Prune()
    {
        // Pruning starts only at MaxSiteEntries. It drops entries unused for ten minutes, so the
        // count can stay above the limit while all entries are recent.
        if (_site.Count < MaxSiteEntries) return;
        var unusedSince = DateTime.UtcNow - TimeSpan.FromMinutes(10);
        foreach (var (key, entry) in _site)
        {
            // The concurrent dictionary allows removal during enumeration.
            if (entry.UsedAt < unusedSince) _site.TryRemove(key, out _);
        }
    }

    private IEnumerable<(string, string)> SiteDataLines()
    {
        foreach (var (key, entry) in _site)
        {
            // Limited to three parts to split the key back into account id, source and arguments.
            var parts = key.Split('\n', 3);
            var state = entry.Answer?["state"]?.GetValue<string>() ?? "asking";
            var stale = (entry.Answer?["stale"]?.GetValue<bool>() ?? false) ? ", stale" : "";
            yield return ("site " + parts[1], $"{state}{stale}, asked {entry.AskedAt.ToLocalTime():HH:mm:ss}, args {parts[2]}");
        }
    }

    /// <summary>The bundled widget packs, installed once - a poll or history look's default options carried over.</summary>
    private void SeedBundledWidgets()
    {
        // SeedBundled is given the list of already-seeded ids and returns the packs it installed
        // now; none means nothing to carry over or save.
        var seeded = Packs.SeedBundled(Config.WidgetPacks.Seeded, new Action<string>(Log.Info));
        if (seeded.Count == 0) return;
        foreach (var id in seeded)
        {
            var choice = id == WidgetKind.Poll.Id ? Config.PollStyle
                : id == WidgetKind.History.Id ? Config.HistoryStyle : null;
            var pack = Packs.Find(id);
            // Only the poll and history packs take over options, and only from the "default" entry
            // of the old style choice.
            if (pack is null || choice is null || !choice.Options.TryGetValue("default", out var options)) continue;
            foreach (var (key, value) in options)
            {
                // Option keys the pack's manifest does not declare are skipped.
                if (pack.Manifest.Settings.Any(o => o.Key == key))
                    Packs.Set(pack, null, key, value, false);
            }
        }
        // Written once after all packs have been handled.
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
    }

    private void WireWidgetLanlevan()
    {
        _pageNet = new PageNet(Log);
        Widget.Granted = IsGranted;
        Widget.Calls = CallAsync;
        // The vote feed starts with the current poll state and then follows every state change.
        Widget.SetFeed("vote", Polls.Current);
        Polls.StateChanged += state => Widget.SetFeed("vote", state);
        Widget.SetFeed("effects-running", Array.Empty<object>());
        CustomEffectsChanged += PublishLanlevanFeeds;
        // Runs once now so the feeds are filled before the first change to custom effects.
        PublishLanlevanFeeds();
    }
}

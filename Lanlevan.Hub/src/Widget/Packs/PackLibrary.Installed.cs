/*
 * The pack library's instance side: the widget packs installed under Root (one folder per pack id,
 * holding widget.json, widget.html, its assets and the catalog listing), the premium packs taken
 * down under Root/.locked, and each pack's profiles, setting values, key bindings, dock entries,
 * watcher switches and part layouts, all kept in HubConfig.WidgetPacks under the slot key Slot
 * gives. Installs come from the catalog (checked against its SHA-256, refused with
 * PremiumRequiredException for a premium pack without premium) or from the bundled folder beside
 * the app. Reload rereads the folders and swaps the list in whole; Changed follows every change of
 * what is installed. The statics below read a manifest's options: which option a key (plain or a
 * list row's field) names, what a bound key does to it, and the row ids of list settings.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget.Packs;

public sealed partial class PackLibrary
{
    /// <summary>Where the store publishes its widget list; entry URLs are resolved against it.</summary>
    public const string DefaultCatalogUrl = "https://cdn.packstore.example/widgets/index.json";
    private const string ManifestFile = "widget.json";
    private const string PageFile = "widget.html";
    private const string ListingFile = "listing.json";
    /// <summary>Caps a downloaded pack, checked against the declared size, the header and the bytes read.</summary>
    private const long MaxPackageBytes = 50 * 1024 * 1024;

    /// <summary>Option types that keep no value: nothing to store, show on the dock or bind.</summary>
    private static readonly HashSet<string> NoValue = ["link", "account", "markdown"];

    /// <summary>Types the dock draws a control for.</summary>
    private static readonly HashSet<string> DockTypes =
        ["readout", "toggle", "choice", "dropdown", "button", "cycle", "slider", "int", "color", "date", "gradient", "text", "duration"];

    private static readonly HttpClient Http = DownloadClient.Create();

    /// <summary>Read through a delegate on every use, so a replaced configuration object is the one edited.</summary>
    private readonly Func<HubConfig> _config;
    /// <summary>Whether the account has premium now; asked before a premium pack is installed.</summary>
    private readonly Func<bool> _premium;
    private readonly string _bundled;
    private readonly string _catalogUrl;

    /// <summary>Replaced whole by Reload, so a reader on another thread always sees a complete list.</summary>
    private volatile IReadOnlyList<InstalledPack> _installed = [];
    private volatile IReadOnlyList<InstalledPack> _locked = [];
    /// <summary>ForceReload's count per pack, added to the revision so open pages start over.</summary>
    private readonly ConcurrentDictionary<string, int> _reloads = new();
    /// <summary>Choices a page offers for its live settings, per slot and key; not kept between runs.</summary>
    private readonly ConcurrentDictionary<(string Slot, string Key), List<PackControlChoice>> _live = new();
    private readonly Lock _seedGate = new();

    /// <param name="config">The hub settings the values, profiles and bindings are kept in.</param>
    /// <param name="premium">Whether the account has premium now.</param>
    /// <param name="root">The packs' folder; DataDirectory/Widgets unless given.</param>
    /// <param name="bundled">The packs shipped with the app; Widgets beside the app unless given.</param>
    /// <param name="catalogUrl">The store's widget list; DefaultCatalogUrl unless given.</param>
    public PackLibrary(Func<HubConfig> config, Func<bool> premium, string? root = null, string? bundled = null, string? catalogUrl = null)
    {
        _config = config;
        _premium = premium;
        Root = root ?? Path.Combine(LanlevanPaths.DataDirectory, "Widgets");
        _bundled = bundled ?? Path.Combine(AppContext.BaseDirectory, "Widgets");
        _catalogUrl = catalogUrl ?? DefaultCatalogUrl;
        Reload();
    }

    /// <summary>Each pack lives in Root/&lt;id&gt;; folders starting with a dot are working or locked ones.</summary>
    public string Root { get; }

    private string LockedRoot => Path.Combine(Root, ".locked");

    /// <summary>Raised after the installed packs or the fetched catalog change.</summary>
    public event Action? Changed;

    /// <summary>A page gave other live choices; the pack's id.</summary>
    public event Action<string>? LiveChoicesChanged;

    /// <summary>The catalog as last fetched, or null until it has been fetched.</summary>
    public PackCatalog? LastCatalog { get; private set; }

    /// <summary>The games running now, as the game detector names them; read by showWhen rules.</summary>
    public IReadOnlySet<string> RunningGames { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private WidgetPackSettings Settings => _config().WidgetPacks;

    // ---- Installed packs ----

    /// <summary>The usable packs, sorted by id; locked ones are left out.</summary>
    public IReadOnlyList<InstalledPack> List() => _installed.Select(Starred).ToList();

    /// <summary>Premium packs taken down for the want of premium.</summary>
    public IReadOnlyList<InstalledPack> ListLocked() => _locked.Select(Starred).ToList();

    public InstalledPack? Find(string id) => _installed.FirstOrDefault(p => p.Id == id) is { } pack ? Starred(pack) : null;

    public InstalledPack? FindLocked(string id) => _locked.FirstOrDefault(p => p.Id == id) is { } pack ? Starred(pack) : null;

    /// <summary>Installed, locked or not.</summary>
    public bool IsInstalled(string id) => Find(id) is not null || FindLocked(id) is not null;

    private InstalledPack Starred(InstalledPack pack) => pack with { Starred = Settings.Starred.Contains(pack.Id) };

    public bool IsStarred(string id) => Settings.Starred.Contains(id);

    /// <summary>The revision pages compare: the files', plus each ForceReload.</summary>
    public string RevisionOf(InstalledPack pack) =>
        _reloads.TryGetValue(pack.Id, out var count) ? pack.Revision + "." + count : pack.Revision;

    /// <summary>Rereads the packs' folders, as after a change made by hand.</summary>
    public void Rescan()
    {
        Reload();
        Changed?.Invoke();
    }

    /// <summary>Rereads the pack and makes every open page of it start over.</summary>
    public void ForceReload(InstalledPack pack)
    {
        _reloads.AddOrUpdate(pack.Id, 1, (_, n) => n + 1);
        Rescan();
    }

    /// <summary>
    /// Whether a pack belongs in the list now: this app can run it, and a pack under a legacy id
    /// ("poll", "history") gives way to the one under the current id when that is installed too.
    /// </summary>
    public bool AppliesNow(string id, IEnumerable<string>? installedIds = null)
    {
        var needs = Listed(id)?.MinAppVersion ?? (Find(id) ?? FindLocked(id))?.Manifest.MinAppVersion;
        if (!StyleLibrary.CanRun(needs)) return false;
        return !(WidgetKinds.IsLegacy(id) && WidgetKinds.Parse(id) is { } kind && installedIds?.Contains(kind.Id) == true);
    }

    private void Reload()
    {
        var found = new List<InstalledPack>();
        var locked = new List<InstalledPack>();
        if (Directory.Exists(Root))
            foreach (var folder in Directory.GetDirectories(Root))
                if (!Path.GetFileName(folder).StartsWith('.') && LoadFolder(folder, false) is { } pack) found.Add(pack);
        if (Directory.Exists(LockedRoot))
            foreach (var folder in Directory.GetDirectories(LockedRoot))
                // A pack installed again is not also locked.
                if (LoadFolder(folder, true) is { } pack && found.All(p => p.Id != pack.Id)) locked.Add(pack);
        _installed = found.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
        _locked = locked.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A folder that fails to read, names another id than its own or (unless locked) has no page is
    /// no pack. Options with a blank or repeated key are dropped, as StyleLibrary does for styles.
    /// </summary>
    private static InstalledPack? LoadFolder(string dir, bool locked)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<PackManifest>(File.ReadAllText(Path.Combine(dir, ManifestFile)), StyleLibrary.Json);
            if (manifest is null || !StyleLibrary.IsValidId(manifest.Id) || manifest.Id != Path.GetFileName(dir)) return null;
            var repeated = manifest.Settings.GroupBy(o => o.Key).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            manifest.Settings.RemoveAll(o => string.IsNullOrWhiteSpace(o.Key) || repeated.Contains(o.Key));
            var html = locked ? "" : File.ReadAllText(Path.Combine(dir, PageFile));
            var file = Path.Combine(dir, ListingFile);
            var listing = File.Exists(file) ? JsonSerializer.Deserialize<PackCatalogEntry>(File.ReadAllText(file), StyleLibrary.Json) : null;
            return new InstalledPack(manifest, html, dir, listing, Revision(dir), locked);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>12 hex digits over every file's name, length and write time: any replaced file changes it.</summary>
    private static string Revision(string dir)
    {
        var text = new StringBuilder();
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var info = new FileInfo(file);
            text.Append(Path.GetRelativePath(dir, file)).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..12];
    }

    /// <summary>A file of the pack's folder, or null if it lies outside it, is not an allowed asset type, or does not exist.</summary>
    public string? AssetPath(string id, string relative)
    {
        if (Find(id)?.Folder is not { } folder) return null;
        var root = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !StyleLibrary.AssetExtensions.Contains(Path.GetExtension(target)) || !File.Exists(target)) return null;
        return target;
    }

    /// <summary>
    /// Deletes the pack (locked or not) and everything kept for its profiles: values, bindings,
    /// dock entries, watcher switches and layouts. Its star stays with the catalog entry.
    /// </summary>
    public void Remove(InstalledPack pack)
    {
        if (Directory.Exists(pack.Folder)) Directory.Delete(pack.Folder, true);
        foreach (var profile in ProfilesOf(pack).ToList()) RemoveProfile(pack, profile);
        Forget(pack, null);
        Settings.Profiles.Remove(pack.Id);
        Rescan();
    }

    // ---- Premium ----

    /// <summary>The catalog lists it as premium: by its flag or in the premium list.</summary>
    public bool IsPremium(InstalledPack pack) => IsPremium(Listed(pack.Id) ?? pack.Listing);

    private bool IsPremium(PackCatalogEntry? entry) =>
        entry is not null && (entry.Premium || LastCatalog?.Premium.Any(e => e.Id == entry.Id) == true);

    /// <summary>
    /// Takes a premium pack down: its folder moves under .locked keeping only the manifest and
    /// listing, so the card still shows it. Its settings stay for when it is installed again.
    /// </summary>
    public void Lock(InstalledPack pack)
    {
        if (pack.Locked) return;
        var target = Path.Combine(LockedRoot, pack.Id);
        Directory.CreateDirectory(LockedRoot);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(pack.Folder, target);
        foreach (var file in Directory.GetFiles(target))
            if (Path.GetFileName(file) is not (ManifestFile or ListingFile)) File.Delete(file);
        foreach (var folder in Directory.GetDirectories(target)) Directory.Delete(folder, true);
        Rescan();
    }

    // ---- Profiles and settings ----

    /// <summary>The pack's named profiles; the default one (null) is not among them.</summary>
    public IEnumerable<string> ProfilesOf(InstalledPack pack) =>
        Settings.Profiles.TryGetValue(pack.Id, out var names) ? names : [];

    /// <summary>The default profile (null) always exists.</summary>
    public bool HasProfile(InstalledPack pack, string? profile) => profile is null || ProfilesOf(pack).Contains(profile);

    /// <summary>Adds a named profile starting from the defaults. False for a name taken or not fit for a URL segment.</summary>
    public bool AddProfile(InstalledPack pack, string profile)
    {
        if (!PackPart.IsId(profile) || HasProfile(pack, profile)) return false;
        if (!Settings.Profiles.TryGetValue(pack.Id, out var names)) Settings.Profiles[pack.Id] = names = [];
        names.Add(profile);
        return true;
    }

    public void RemoveProfile(InstalledPack pack, string profile)
    {
        if (Settings.Profiles.TryGetValue(pack.Id, out var names)) names.Remove(profile);
        Forget(pack, profile);
    }

    /// <summary>Back to the widget's first-run defaults for one profile: its values and layout go.</summary>
    public void Reset(InstalledPack pack, string? profile)
    {
        var slot = Slot(pack.Id, profile);
        Settings.Values.Remove(slot);
        Settings.Changed.Remove(slot);
        Settings.Layouts.Remove(slot);
    }

    /// <summary>Drops everything kept for one slot.</summary>
    private void Forget(InstalledPack pack, string? profile)
    {
        var slot = Slot(pack.Id, profile);
        Reset(pack, profile);
        Settings.Bindings.Remove(slot);
        Settings.Watching.Remove(slot);
        Settings.Dock.RemoveAll(e => e.StartsWith(slot + ":", StringComparison.Ordinal));
    }

    /// <summary>
    /// Every setting that keeps a value, at its stored value for this profile or else its default.
    /// A random colour without one is picked once and stored; an option without a default gets
    /// its type's blank value.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> SettingsFor(InstalledPack pack, string? profile)
    {
        var slot = Slot(pack.Id, profile);
        Settings.Values.TryGetValue(slot, out var saved);
        var values = new Dictionary<string, JsonElement>();
        foreach (var option in pack.Manifest.Settings.Where(o => !NoValue.Contains(o.Type)))
        {
            var own = Live(option, slot);
            values[option.Key] = saved is not null && saved.TryGetValue(option.Key, out var value) && Accepts(own, value) ? value
                : option is { Random: true, Type: "color" } ? SeedColour(slot, option)
                : option.Default.ValueKind != JsonValueKind.Undefined ? option.Default : Blank(option);
        }
        return values;
    }

    private JsonElement SeedColour(string slot, StyleOption option)
    {
        lock (_seedGate)
        {
            if (!Settings.Values.TryGetValue(slot, out var saved)) Settings.Values[slot] = saved = [];
            if (saved.TryGetValue(option.Key, out var value) && Accepts(option, value)) return value;
            return saved[option.Key] = JsonSerializer.SerializeToElement(RandomColour());
        }
    }

    /// <summary>What an option without a default starts at.</summary>
    private static JsonElement Blank(StyleOption option) => option.Type switch
    {
        "toggle" => JsonSerializer.SerializeToElement(false),
        "int" or "duration" or "slider" or "button" or "number" => JsonSerializer.SerializeToElement(option.Min ?? 0),
        "list" => JsonSerializer.SerializeToElement(Array.Empty<object>()),
        "choice" or "dropdown" or "cycle" => JsonSerializer.SerializeToElement(option.Choices.FirstOrDefault()?.Value ?? ""),
        "color" => JsonSerializer.SerializeToElement("#000000"),
        _ => JsonSerializer.SerializeToElement("")
    };

    /// <summary>The keys changed from their defaults, with when (Unix ms).</summary>
    public IReadOnlyDictionary<string, long> ChangedFor(InstalledPack pack, string? profile) =>
        Settings.Changed.TryGetValue(Slot(pack.Id, profile), out var changed) ? new Dictionary<string, long>(changed) : new Dictionary<string, long>();

    /// <summary>The value of a plain key or of a list row's field (see RowKey); null when there is none.</summary>
    public JsonElement? ValueOf(InstalledPack pack, string? profile, string key)
    {
        var values = SettingsFor(pack, profile);
        if (values.TryGetValue(key, out var value)) return value;
        if (SplitRowKey(key) is not { } row || !values.TryGetValue(row.List, out var rows)) return null;
        return RowAt(rows, row.Row) is { } found && found.TryGetProperty(row.Field, out var cell) ? cell : null;
    }

    /// <summary>
    /// Stores a value for a plain key or a list row's field when it fits the option; numbers are
    /// clamped. True when something changed; with force, storing the same value again counts as a
    /// change too, so its time moves (a stream start rule putting a value back).
    /// </summary>
    public bool Set(InstalledPack pack, string? profile, string key, JsonElement value, bool force)
    {
        var slot = Slot(pack.Id, profile);
        if (OptionAt(pack, key) is not { } found || NoValue.Contains(found.Type)) return false;
        var option = Live(found, slot);
        if (!Accepts(option, value)) return false;
        value = option.Type switch
        {
            "int" or "slider" or "duration" => JsonSerializer.SerializeToElement(Clamp(option, value.GetInt32())),
            "number" => JsonSerializer.SerializeToElement(ClampNumber(option, value.GetDouble())),
            _ => value.Clone()
        };
        if (ValueOf(pack, profile, key) is { } now && JsonElement.DeepEquals(now, value) && !force) return false;

        // A row's field is written into its row, and the whole list is stored.
        var stored = key;
        if (SplitRowKey(key) is { } row)
        {
            var rows = JsonNode.Parse(SettingsFor(pack, profile)[row.List].GetRawText())!.AsArray();
            if (rows.OfType<JsonObject>().FirstOrDefault(r => r["_row"]?.GetValueKind() == JsonValueKind.String
                && r["_row"]!.GetValue<string>() == row.Row) is not { } target) return false;
            target[row.Field] = JsonNode.Parse(value.GetRawText());
            stored = row.List;
            value = JsonSerializer.SerializeToElement(rows);
        }
        if (!Settings.Values.TryGetValue(slot, out var values)) Settings.Values[slot] = values = [];
        values[stored] = value;
        if (!Settings.Changed.TryGetValue(slot, out var changed)) Settings.Changed[slot] = changed = [];
        changed[stored] = changed[key] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return true;
    }

    /// <summary>
    /// The value a bound action gives: toggle flips, up and down step within the bounds, next
    /// moves to the following choice (wrapping), press counts one more. Null when it changes nothing.
    /// </summary>
    public JsonElement? ValueAfter(InstalledPack pack, string? profile, string key, string action)
    {
        if (OptionAt(pack, key) is not { } found || ValueOf(pack, profile, key) is not { } now) return null;
        var option = Live(found, Slot(pack.Id, profile));
        if (!BindActions(option).Contains(action)) return null;
        JsonElement? next = action switch
        {
            "toggle" when now.ValueKind is JsonValueKind.True or JsonValueKind.False => JsonSerializer.SerializeToElement(!now.GetBoolean()),
            "up" or "down" when now.ValueKind == JsonValueKind.Number => option.Type == "number"
                ? JsonSerializer.SerializeToElement(ClampNumber(option, now.GetDouble() + (action == "up" ? 1 : -1) * (option.Step ?? 1)))
                : JsonSerializer.SerializeToElement(Clamp(option, (int)Math.Round(now.GetDouble() + (action == "up" ? 1 : -1) * Math.Max(1, option.Step ?? 1)))),
            "next" when option.Choices.Count > 0 => JsonSerializer.SerializeToElement(
                option.Choices[(option.Choices.FindIndex(c => now.ValueKind == JsonValueKind.String && c.Value == now.GetString()) + 1) % option.Choices.Count].Value),
            "press" when now.ValueKind == JsonValueKind.Number => JsonSerializer.SerializeToElement(now.GetInt32() + 1),
            _ => null
        };
        return next is { } value && !JsonElement.DeepEquals(value, now) ? value : null;
    }

    /// <summary>The choices a page gave a live setting, after the option's own; changed tells whether they differ from the last.</summary>
    public bool SetLiveChoices(InstalledPack pack, string? profile, string key, List<(string Value, string Label)> choices)
    {
        var slot = Slot(pack.Id, profile);
        var list = choices.Select(c => new PackControlChoice(c.Value, c.Label)).ToList();
        if (_live.TryGetValue((slot, key), out var before) && before.SequenceEqual(list)) return false;
        _live[(slot, key)] = list;
        LiveChoicesChanged?.Invoke(pack.Id);
        return true;
    }

    /// <summary>The option with the live choices a page gave it added to its own.</summary>
    private StyleOption Live(StyleOption option, string slot)
    {
        if (!option.Live || !_live.TryGetValue((slot, option.Key), out var live)) return option;
        var copy = option.WithKey(option.Key);
        copy.Choices = [.. option.Choices, .. live.Where(l => option.Choices.All(c => c.Value != l.Value))
            .Select(l => new StyleChoice { Value = l.Value, Label = new Styles.LocalizedText { Values = { ["English"] = l.Label } } })];
        return copy;
    }

    // ---- showWhen and activeWhen ----

    /// <summary>Whether an option shows now: not hidden, and its showWhen holds (against the given row values, if any).</summary>
    public bool IsShown(InstalledPack pack, string? profile, StyleOption option, IReadOnlyDictionary<string, JsonElement>? values = null) =>
        !option.Hidden && Holds(option.ShowWhen, pack, profile, values);

    /// <summary>Whether an option's activeWhen holds now.</summary>
    public bool IsActive(InstalledPack pack, string? profile, StyleOption option, IReadOnlyDictionary<string, JsonElement>? values = null) =>
        Holds(option.ActiveWhen, pack, profile, values);

    /// <summary>Whether the preview belongs on screen: the manifest's preview showWhen holds.</summary>
    public bool IsPreviewShown(InstalledPack pack, string? profile) => Holds(pack.Manifest.Preview?.ShowWhen, pack, profile, null);

    /// <summary>The keys shown now, as one string: a different string means the page needs rebuilding.</summary>
    public string ShownKeys(InstalledPack pack, string? profile) =>
        string.Join("\n", pack.Manifest.Settings.Where(o => IsShown(pack, profile, o)).Select(o => o.Key));

    /// <summary>A missing rule holds; otherwise the watcher state, a running game and every named setting value must match.</summary>
    private bool Holds(ShowRule? rule, InstalledPack pack, string? profile, IReadOnlyDictionary<string, JsonElement>? values)
    {
        if (rule is null) return true;
        if (rule.Watching is { } watching && watching != IsWatching(pack, profile)) return false;
        if (rule.Games.Count > 0 && !rule.Games.Any(RunningGames.Contains)) return false;
        if (rule.Settings.Count == 0) return true;
        var own = SettingsFor(pack, profile);
        return rule.Settings.All(s => (values is not null && values.TryGetValue(s.Key, out var v) || own.TryGetValue(s.Key, out v))
            && JsonElement.DeepEquals(v, s.Value));
    }

    // ---- Watchers, layouts and what the pages get ----

    public bool IsWatching(InstalledPack pack, string? profile) =>
        pack.Manifest.Watcher is not null && Settings.Watching.Contains(Slot(pack.Id, profile));

    public void SetWatching(InstalledPack pack, string? profile, bool on)
    {
        var slot = Slot(pack.Id, profile);
        Settings.Watching.Remove(slot);
        if (on) Settings.Watching.Add(slot);
    }

    /// <summary>Every profile of an installed pack whose watcher is switched on.</summary>
    public IEnumerable<(InstalledPack Pack, string? Profile)> Watched() =>
        Slots().Where(s => IsWatching(s.Pack, s.Profile));

    /// <summary>Every installed pack with its default profile (null) and its named ones.</summary>
    private IEnumerable<(InstalledPack Pack, string? Profile)> Slots() =>
        List().SelectMany(p => ProfilesOf(p).Prepend(null).Select(profile => (p, profile)));

    public IReadOnlyDictionary<string, PartPlace>? LayoutFor(InstalledPack pack, string? profile) =>
        Settings.Layouts.TryGetValue(Slot(pack.Id, profile), out var layout) ? layout : null;

    /// <summary>
    /// Keeps the places of the pack's movable parts, each cleaned by PartPlace.Clean; null or an
    /// empty layout puts every part back. True when it differs from what was kept.
    /// </summary>
    public bool SetLayout(InstalledPack pack, string? profile, IReadOnlyDictionary<string, PartPlace>? layout)
    {
        var slot = Slot(pack.Id, profile);
        var movable = pack.Manifest.MovableParts.Select(p => p.Id).ToHashSet();
        var clean = new Dictionary<string, PartPlace>();
        foreach (var (id, place) in layout ?? new Dictionary<string, PartPlace>())
            if (movable.Contains(id) && PartPlace.Clean(place) is { } kept) clean[id] = kept;
        var before = LayoutFor(pack, profile) ?? new Dictionary<string, PartPlace>();
        if (before.Count == clean.Count && clean.All(c => before.TryGetValue(c.Key, out var b) && b.SameAs(c.Value))) return false;
        if (clean.Count == 0) Settings.Layouts.Remove(slot);
        else Settings.Layouts[slot] = clean;
        return true;
    }

    /// <summary>What every page and the dock get, keyed by slot. Locked packs have none, so their pages go blank.</summary>
    public IReadOnlyDictionary<string, PackState> Snapshot() => Slots().ToDictionary(
        s => Slot(s.Pack.Id, s.Profile),
        s => new PackState(s.Pack.Manifest.Version, RevisionOf(s.Pack), SettingsFor(s.Pack, s.Profile),
            ChangedFor(s.Pack, s.Profile), IsWatching(s.Pack, s.Profile), LayoutFor(s.Pack, s.Profile)));

    /// <summary>Each pack's settings marked shared, from its default profile, keyed by pack id and then key.</summary>
    public object Shared() => List()
        .Select(p => (p.Id, Values: SettingsFor(p, null).Where(v => p.Manifest.Settings.Any(o => o.Key == v.Key && o.Shared)).ToDictionary()))
        .Where(p => p.Values.Count > 0)
        .ToDictionary(p => p.Id, p => p.Values);

    /// <summary>The games the installed packs name: their own, their watchers' and those their rules wait for.</summary>
    public IReadOnlySet<string> NamedGames()
    {
        var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in List())
        {
            games.UnionWith(pack.Manifest.AllGames);
            if (pack.Manifest.Preview?.ShowWhen is { } preview) games.UnionWith(preview.Games);
            foreach (var option in pack.Manifest.Settings)
                games.UnionWith((option.ShowWhen?.Games ?? []).Concat(option.ActiveWhen?.Games ?? []));
        }
        games.Remove("");
        return games;
    }

    // ---- Stream start ----

    /// <summary>
    /// The values the settings' stream start rules give, for every profile. A rule naming a
    /// setting in "when" applies only while that setting is on.
    /// </summary>
    public IReadOnlyList<(InstalledPack Pack, string? Profile, string Key, JsonElement Value)> AtStreamStart()
    {
        var set = new List<(InstalledPack, string?, string, JsonElement)>();
        foreach (var (pack, profile) in Slots())
        {
            var values = SettingsFor(pack, profile);
            foreach (var option in pack.Manifest.Settings)
                if (option.OnStreamStart is { Value: { } value } rule
                    && (rule.When is null || values.TryGetValue(rule.When, out var when) && when.ValueKind == JsonValueKind.True))
                    set.Add((pack, profile, option.Key, value));
        }
        return set;
    }

    public bool AnyAtStreamStart() => List().Any(p => p.Manifest.Settings.Any(o => o.OnStreamStart?.Value is not null));

    /// <summary>Whether an installed pack uses a feed or permission.</summary>
    public bool AnyUses(string feed) => List().Any(p => p.Manifest.Uses.Contains(feed));

    // ---- Key bindings and the dock ----

    /// <summary>Every binding of an installed pack's existing profile.</summary>
    public IEnumerable<(PackBinding Binding, InstalledPack Pack, string? Profile)> Bindings() =>
        Slots().SelectMany(s => (Settings.Bindings.TryGetValue(Slot(s.Pack.Id, s.Profile), out var list) ? list : [])
            .Select(b => (b, s.Pack, s.Profile)));

    /// <summary>The chord bound to an action of a setting, or null.</summary>
    public string? Binding(InstalledPack pack, string? profile, string key, string action) =>
        Settings.Bindings.TryGetValue(Slot(pack.Id, profile), out var list)
            ? list.FirstOrDefault(b => b.Key == key && b.Action == action)?.Chord : null;

    /// <summary>The same as Binding, for the menus that show it.</summary>
    public string? BindingOf(InstalledPack pack, string? profile, string key, string action) => Binding(pack, profile, key, action);

    /// <summary>Binds a chord to an action of a setting; null unbinds it.</summary>
    public void SetBinding(InstalledPack pack, string? profile, string key, string action, string? chord)
    {
        var slot = Slot(pack.Id, profile);
        if (!Settings.Bindings.TryGetValue(slot, out var list)) Settings.Bindings[slot] = list = [];
        list.RemoveAll(b => b.Key == key && b.Action == action);
        if (chord is not null) list.Add(new PackBinding { Chord = chord, Key = key, Action = action });
        if (list.Count == 0) Settings.Bindings.Remove(slot);
    }

    /// <summary>A dock entry: the slot, a colon and the key ("key#field" for a reward's field).</summary>
    private static string DockEntry(InstalledPack pack, string? profile, string key) => Slot(pack.Id, profile) + ":" + key;

    public bool IsOnDock(InstalledPack pack, string? profile, string key) => Settings.Dock.Contains(DockEntry(pack, profile, key));

    public void SetOnDock(InstalledPack pack, string? profile, string key, bool on)
    {
        var entry = DockEntry(pack, profile, key);
        Settings.Dock.Remove(entry);
        if (on) Settings.Dock.Add(entry);
    }

    public bool IsRewardFieldOnDock(InstalledPack pack, string? profile, string key, string field) => IsOnDock(pack, profile, key + "#" + field);

    public void SetRewardFieldOnDock(InstalledPack pack, string? profile, string key, string field, bool on) => SetOnDock(pack, profile, key + "#" + field, on);

    /// <summary>
    /// The settings put on the dock, in the order they were put there, with their values now.
    /// Entries of packs or profiles that are gone, and reward fields (HubService's), are left out.
    /// </summary>
    public IReadOnlyList<PackControl> DockControls()
    {
        var controls = new List<PackControl>();
        foreach (var entry in Settings.Dock)
        {
            var colon = entry.LastIndexOf(':');
            if (colon < 0 || entry.IndexOf('#', colon) >= 0) continue;
            var (slot, key) = (entry[..colon], entry[(colon + 1)..]);
            var slash = slot.IndexOf('/');
            var profile = slash < 0 ? null : slot[(slash + 1)..];
            if (Find(slash < 0 ? slot : slot[..slash]) is not { } pack || !HasProfile(pack, profile)
                || OptionAt(pack, key) is not { } found || ValueOf(pack, profile, key) is not { } value) continue;
            var option = Live(found, slot);
            controls.Add(new PackControl(pack.Id, profile ?? "", pack.Manifest.Name.Current, key, option.Type, option.Label.Current,
                value, option.Min, option.Max, option.Choices.Select(c => new PackControlChoice(c.Value, c.Label.Current)).ToList(),
                option.Display ?? "", option.Alpha));
        }
        return controls;
    }

    // ---- Catalog and installs ----

    public async Task<PackCatalog> FetchCatalogAsync(CancellationToken ct = default)
    {
        using var request = DownloadClient.Request(HttpMethod.Get, _catalogUrl);
        request.Headers.CacheControl = new() { NoCache = true };
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var catalog = JsonSerializer.Deserialize<PackCatalog>(await response.Content.ReadAsStringAsync(ct), StyleLibrary.Json) ?? new();
        catalog.Widgets.RemoveAll(e => !StyleLibrary.IsValidId(e.Id));
        catalog.Premium.RemoveAll(e => !StyleLibrary.IsValidId(e.Id));
        // The listing saved beside each installed or locked pack follows the catalog.
        foreach (var pack in _installed.Concat(_locked))
            if (Listed(catalog, pack.Id) is { } entry) TryWriteListing(pack.Folder, entry);
        LastCatalog = catalog;
        Reload();
        Changed?.Invoke();
        return catalog;
    }

    /// <summary>The last fetched catalog's entry for a pack, free or premium, or null.</summary>
    public PackCatalogEntry? Listed(string id) => LastCatalog is { } catalog ? Listed(catalog, id) : null;

    private static PackCatalogEntry? Listed(PackCatalog catalog, string id) =>
        catalog.Widgets.FirstOrDefault(e => e.Id == id) ?? catalog.Premium.FirstOrDefault(e => e.Id == id);

    /// <summary>The catalog entry that updates an installed pack, or null when there is no newer one this app can run.</summary>
    public PackCatalogEntry? UpdateFor(InstalledPack pack) =>
        !pack.Locked && Listed(pack.Id) is { } entry && entry.Version > pack.Manifest.Version && StyleLibrary.CanRun(entry.MinAppVersion)
            ? entry : null;

    /// <summary>
    /// Downloads a catalog pack, checks its size and SHA-256, unpacks it beside the others and
    /// moves it into place, replacing an older copy or a locked one. A premium pack needs premium
    /// now: without it, or when the store refuses the account, PremiumRequiredException.
    /// </summary>
    public async Task<InstalledPack> InstallAsync(PackCatalogEntry entry, string? token, CancellationToken ct, IProgress<int>? progress = null)
    {
        if (!StyleLibrary.IsValidId(entry.Id))
            throw new InvalidOperationException("The catalog entry is not a widget this app can install.");
        var premium = IsPremium(entry);
        if (premium && !_premium()) throw new PremiumRequiredException();
        if (!StyleLibrary.CanRun(entry.MinAppVersion))
            throw new InvalidOperationException($"This widget needs Lanlevan {entry.MinAppVersion} or newer.");
        if (entry.Size > MaxPackageBytes) throw new InvalidOperationException("The widget package is too large.");
        // A relative URL is resolved against the catalog's; it must be HTTPS unless it is this machine.
        var url = new Uri(new Uri(_catalogUrl), entry.Url);
        if (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)
            throw new InvalidOperationException("Widgets are only downloaded over HTTPS.");

        using var request = DownloadClient.Request(HttpMethod.Get, url.ToString());
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (premium && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden)
            throw new PremiumRequiredException();
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength ?? (entry.Size > 0 ? entry.Size : null);
        if (length > MaxPackageBytes) throw new InvalidOperationException("The widget package is too large.");

        using var package = new MemoryStream();
        await using (var body = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                if (package.Length + read > MaxPackageBytes) throw new InvalidOperationException("The widget package is too large.");
                package.Write(buffer, 0, read);
                if (length > 0) progress?.Report((int)Math.Min(100, package.Length * 100 / length.Value));
            }
        }
        if (!Convert.ToHexString(SHA256.HashData(package.ToArray())).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The download did not match the catalog's checksum.");
        package.Position = 0;
        return InstallPackage(package, entry);
    }

    /// <summary>
    /// Installs a widget package file opened with or dropped on the Hub, replacing the same widget;
    /// the caller has checked premium. A file has no catalog listing.
    /// </summary>
    public InstalledPack InstallFile(string path)
    {
        string id;
        using (var zip = ZipFile.OpenRead(path))
        using (var manifest = (StyleLibrary.EntryNamed(zip, ManifestFile) ?? throw new InvalidOperationException("The file holds no widget.")).Open())
            id = JsonSerializer.Deserialize<PackManifest>(manifest, StyleLibrary.Json)?.Id ?? "";
        if (!StyleLibrary.IsValidId(id)) throw new InvalidOperationException("The widget in the file has no usable id.");
        using var file = File.OpenRead(path);
        return InstallPackage(file, new PackCatalogEntry { Id = id }, listed: false);
    }

    /// <summary>Unpacks into a hidden working folder, checks it is the pack expected, and moves it into place.</summary>
    private InstalledPack InstallPackage(Stream package, PackCatalogEntry listing, bool listed = true)
    {
        Directory.CreateDirectory(Root);
        var working = Path.Combine(Root, "." + Guid.NewGuid().ToString("N"));
        try
        {
            StyleLibrary.Unpack(package, working, ManifestFile, PageFile, styles: true);
            var manifest = JsonSerializer.Deserialize<PackManifest>(File.ReadAllText(Path.Combine(working, ManifestFile)), StyleLibrary.Json);
            if (manifest?.Id != listing.Id || !File.Exists(Path.Combine(working, PageFile)))
                throw new InvalidOperationException("The package does not contain the widget the catalog described.");
            if (listed) TryWriteListing(working, listing);
            var target = Path.Combine(Root, listing.Id);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(working, target);
            var locked = Path.Combine(LockedRoot, listing.Id);
            if (Directory.Exists(locked)) Directory.Delete(locked, true);
            Rescan();
            return Find(listing.Id) ?? throw new InvalidOperationException("The widget was installed but could not be read.");
        }
        finally
        {
            if (Directory.Exists(working)) Directory.Delete(working, true);
        }
    }

    private static void TryWriteListing(string folder, PackCatalogEntry entry)
    {
        try { File.WriteAllText(Path.Combine(folder, ListingFile), JsonSerializer.Serialize(entry, StyleLibrary.Json)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Installs the packs shipped with the app that were never installed: each folder of the
    /// bundled folder holding a readable pack whose id is not yet in seeded. A pack already there
    /// (from the catalog, say) is only marked seeded. Returns the ids installed now.
    /// </summary>
    public IReadOnlyList<string> SeedBundled(List<string> seeded, Action<string> log)
    {
        var installed = new List<string>();
        if (!Directory.Exists(_bundled)) return installed;
        foreach (var folder in Directory.GetDirectories(_bundled))
        {
            if (LoadFolder(folder, false) is not { } pack || seeded.Contains(pack.Id)) continue;
            if (!IsInstalled(pack.Id))
            {
                try { Copy(folder, Path.Combine(Root, pack.Id)); }
                catch (Exception e) { log($"The bundled widget {pack.Id} could not be installed: {e.Message}"); continue; }
                installed.Add(pack.Id);
                log($"Installed the bundled widget \"{pack.Manifest.Name.Current}\".");
            }
            seeded.Add(pack.Id);
        }
        if (installed.Count > 0) Rescan();
        return installed;
    }

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    // ---- Statics over a manifest's options ----

    /// <summary>A shared file that is a widget pack: a zip with widget.json at its root.</summary>
    public static bool IsPackFile(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return StyleLibrary.EntryNamed(zip, ManifestFile) is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The key of one field of one list row: "items[row].field".</summary>
    public static string RowKey(string key, string rowId, string field) => $"{key}[{rowId}].{field}";

    /// <summary>A row key taken apart, or null for any other key ("items[].name" included).</summary>
    private static (string List, string Row, string Field)? SplitRowKey(string key)
    {
        var open = key.IndexOf('[');
        var close = key.IndexOf("].", StringComparison.Ordinal);
        return open > 0 && close > open + 1 ? (key[..open], key[(open + 1)..close], key[(close + 2)..]) : null;
    }

    /// <summary>The option a key names: a setting of the pack, or the field a row key names in its list.</summary>
    public static StyleOption? OptionAt(InstalledPack pack, string key)
    {
        if (pack.Manifest.Settings.FirstOrDefault(o => o.Key == key) is { } option) return option;
        return SplitRowKey(key) is { } row && pack.Manifest.Settings.FirstOrDefault(o => o.Key == row.List && o.Type == "list") is { } list
            ? list.Fields.FirstOrDefault(f => f.Key == row.Field) : null;
    }

    /// <summary>The pack's own setting a key belongs to: the setting itself, or the list a row key is in.</summary>
    public static StyleOption? OwnerAt(InstalledPack pack, string key) =>
        pack.Manifest.Settings.FirstOrDefault(o => o.Key == key)
        ?? (SplitRowKey(key) is { } row && OptionAt(pack, key) is not null ? pack.Manifest.Settings.FirstOrDefault(o => o.Key == row.List) : null);

    /// <summary>A list whose rows have buttons, so each row needs an id to be pressed by.</summary>
    public static bool HasRowIds(StyleOption option) => option.Type == "list" && option.Fields.Any(f => f.Type == "button");

    /// <summary>The row of a list value whose "_row" is this id.</summary>
    public static JsonElement? RowAt(JsonElement rows, string id) => rows.ValueKind != JsonValueKind.Array ? null
        : rows.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object && r.TryGetProperty("_row", out var own)
            && own.ValueKind == JsonValueKind.String && own.GetString() == id).Select(r => (JsonElement?)r).FirstOrDefault();

    /// <summary>A fresh row id: 12 random hex digits.</summary>
    public static string NewRowId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));

    /// <summary>Gives every row without a string "_row" a fresh id; rows that have one keep it.</summary>
    public static void EnsureRowIds(List<JsonObject> rows)
    {
        foreach (var row in rows)
            if (row["_row"]?.GetValueKind() != JsonValueKind.String) row["_row"] = NewRowId();
    }

    /// <summary>A readout is the widget's to change, never the streamer's.</summary>
    public static bool IsReadout(StyleOption option) => option.Type == "readout";

    /// <summary>What a bound key can do to a setting of this type; empty for none.</summary>
    public static IReadOnlyList<string> BindActions(StyleOption option) => option.Type switch
    {
        "toggle" => ["toggle"],
        "int" or "slider" or "duration" or "number" => ["up", "down"],
        "choice" or "dropdown" or "cycle" => ["next"],
        "button" => ["press"],
        _ => []
    };

    /// <summary>Whether the dock draws a control for a setting of this type.</summary>
    public static bool CanDock(StyleOption option) => DockTypes.Contains(option.Type);

    /// <summary>Within the option's bounds; a missing bound is open.</summary>
    public static int Clamp(StyleOption option, int value) => StyleLibrary.Clamp(option, value);

    /// <summary>"HH:mm", as the time box writes it.</summary>
    public static bool IsTime(string? text) =>
        TimeOnly.TryParseExact(text, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    /// <summary>An id a widget may ask the account's site data for: the shape of an integration id.</summary>
    public static bool IsIntegrationId(string? id) => id is not null && StyleLibrary.IsValidId(id);
}

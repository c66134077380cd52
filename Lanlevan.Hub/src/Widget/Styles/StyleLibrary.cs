/*
 * Keeps the set of looks a widget can be drawn with and the per-profile choice of look and option
 * values stored in the hub configuration. Styles come from four places: the pack's own page as the
 * default, folders inside the installed pack, folders under Root unpacked from catalog downloads
 * or shared files, and preview folders kept aside for trying. Every read goes through Find and
 * Active, which fall back to the default look when a chosen id is gone or no longer fits the pack
 * version. Installs and removals rewrite the folders, then call Reload and raise Changed. Option
 * values are checked against each option's type before they are stored or used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget;

namespace Lanlevan.Hub.Widget.Styles;

/// Every style a widget can wear: its own built-in look, styles shipped inside
/// its pack, styles downloaded from the catalog, and ones installed from a
/// shared .lanlevan file.
///
/// Downloads are checked against the catalog's SHA-256 and against this app
/// version before anything is unpacked.
public sealed partial class StyleLibrary
{
   /// <summary>
   /// Each style lives in Root/&lt;kind id&gt;/&lt;style id&gt;; folders starting with a dot are
   /// working or preview folders that Reload skips.
   /// </summary>
   public static string Root { get; } = Path.Combine(LanlevanPaths.DataDirectory, "styles");

   /// <summary>
   /// Reserved for the pack's own look, so no downloaded, bundled or imported style may use it.
   /// </summary>
   public const string DefaultId = "default";
   /// <summary>
   /// Entry URLs in the catalog are resolved against this address, so they may be relative to it.
   /// </summary>
   public const string CatalogUrl = "https://styles-cdn.example/styles/index.json";
   public const string FileExtension = ".lanlevan";
   private const string ListingFile = "listing.json";

   /// Files a style may bring with it. Anything else in the archive is dropped.
   internal static readonly HashSet<string> AssetExtensions = new(StringComparer.OrdinalIgnoreCase)
   {
      ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".woff", ".woff2", ".ttf",
      ".otf", ".css", ".js", ".json", ".mp3", ".ogg", ".wav", ".webm", ".mp4"
   };

   /// <summary>
   /// Case-insensitive reading with camelCase writing lets hand-written manifests load, and saved
   /// listings come out in one consistent form.
   /// </summary>
   internal static readonly JsonSerializerOptions Json = new()
   {
      PropertyNameCaseInsensitive = true,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      WriteIndented = true
   };

   /// <summary>
   /// Option types a non-legacy manifest may declare; an option of any other type is dropped by
   /// Sanitize.
   /// </summary>
   private static readonly HashSet<string> WidgetStyleTypes =
   [
      "toggle", "duration", "text", "color", "gradient", "font", "choice", "int", "slider",
      "number", "date", "time", "dropdown", "list", "image", "sound", "file", "link"
   ];

   private static readonly HttpClient Http = DownloadClient.Create();
   /// <summary>
   /// Caps the downloaded or imported archive itself, checked against the declared size, the
   /// Content-Length header and the bytes actually read.
   /// </summary>
   private const long MaxPackageBytes = 20 * 1024 * 1024;
   /// <summary>
   /// Caps the sum of the declared sizes of the entries Unpack keeps, or Extract copies, so a small
   /// archive cannot expand without bound.
   /// </summary>
   private const long MaxUnpackedBytes = 50 * 1024 * 1024;

   /// <summary>
   /// Read through a delegate on every use rather than captured once, so a replaced configuration
   /// object is always the one edited.
   /// </summary>
   private readonly Func<HubConfig> _config;
   /// <summary>
   /// Returns the installed pack for a widget id, or null when none is installed; bundled styles,
   /// the default look and version fitting all depend on it.
   /// </summary>
   private readonly Func<string, InstalledPack?> _pack;

   public StyleLibrary(Func<HubConfig> config, Func<string, InstalledPack?> pack)
   {
      // The legacy steps run before Reload so folders moved into place are loaded in the same
      // pass, and before any choice is read so adopted choices are already present.
      _config = config;
      _pack = pack;
      MoveLegacyFolders();
      AdoptLegacyChoices();
      Reload();
   }

   /// Raised after the installed styles or the fetched catalog change.
   public event Action? Changed;

   /// <summary>
   /// Replaced whole by Reload rather than edited, and volatile so a reader on another thread
   /// always sees a complete list.
   /// </summary>
   private volatile IReadOnlyList<InstalledStyle> _installed = [];

   /// Styles a widget carries in its own pack, keyed by pack id, with the
   /// revision and folder they were read from.
   private readonly ConcurrentDictionary<string, (string Revision, string Folder, IReadOnlyList<InstalledStyle> Styles)> _bundled = new();

   /// The catalog as last fetched, or null until it has been fetched.
   public Catalog? LastCatalog { get; private set; }

   /// <summary>
   /// The default look always comes first; the rest are sorted by display name. Where a downloaded
   /// and a bundled style share an id, only the downloaded one is listed: with bundled "dark" and
   /// downloaded "dark", "dark" appears once, from the download.
   /// </summary>
   public IReadOnlyList<InstalledStyle> List(WidgetKind kind)
   {
      var downloaded = _installed.Where(s => s.Manifest.Kind == kind).ToList();
      var bundled = Bundled(kind).Where(b => downloaded.All(d => d.Id != b.Id));
      return [OwnLook(kind), .. bundled.Concat(downloaded).OrderBy(s => s.Manifest.Name.Current)];
   }

   /// <summary>
   /// Downloaded styles are searched before bundled ones, matching the shadowing in List. This does
   /// not check Fits, so a caller wanting a drawable style should use Active.
   /// </summary>
   public InstalledStyle? Find(WidgetKind kind, string id) =>
      id == DefaultId ? OwnLook(kind)
         : _installed.FirstOrDefault(s => s.Manifest.Kind == kind && s.Id == id) ?? Bundled(kind).FirstOrDefault(s => s.Id == id);

   /// The page the widget's own pack draws, offered as its default style.
   public InstalledStyle OwnLook(WidgetKind kind)
   {
      // With no pack installed the default look has an empty name and page, version 1 and no
      // folder, so AssetPath and Remove do nothing for it.
      var pack = _pack(kind.Id);
      return new InstalledStyle(new()
      {
         Id = DefaultId, Widget = kind.Id, Name = pack?.Manifest.Name ?? new(),
         Author = pack?.Manifest.Author ?? "", AuthorUrl = pack?.Manifest.AuthorUrl ?? "",
         Version = pack?.Manifest.Version ?? 1, Size = pack?.Manifest.Size, Sizes = pack?.Manifest.Sizes ?? []
      }, pack?.Html ?? "", null, null);
   }

   /// <summary>
   /// The widget's own setting that owns a key, when the widget's pack declares one: such a key is
   /// the pack's control rather than a style option. Null when no pack is installed or it has none.
   /// </summary>
   public StyleOption? FindControlOwner(WidgetKind kind, string key) =>
      _pack(kind.Id) is { } pack ? PackLibrary.OwnerAt(pack, key) : null;

   /// Whether a style may be drawn at the version the installed pack is now.
   /// Built-in styles always fit, and so does any style when no pack is installed.
   public bool Fits(WidgetKind kind, InstalledStyle style)
   {
      // When the pack is missing there is no version to test against, so every style is allowed.
      if (style.BuiltIn) return true;
      var pack = _pack(kind.Id);
      return pack is null || style.Manifest.Fits(pack.Manifest.Version);
   }

   /// <summary>
   /// A profile without its own entry inherits the widget's entry keyed by the bare kind id. The
   /// empty choice returned when neither exists is not stored, so changes to it are lost; writers
   /// use EditChoice instead.
   /// </summary>
   public WidgetStyleChoice ChoiceFor(WidgetKind kind, string? profile = null)
   {
      var styles = _config().WidgetPacks.Styles;
      if (styles.TryGetValue(PackLibrary.Slot(kind.Id, profile), out var choice)) return choice;
      return profile is not null && styles.TryGetValue(kind.Id, out var parent) ? parent : new();
   }

   /// <summary>
   /// Creates and stores the slot on first write. A profile starts from a deep copy of the widget's
   /// entry, so its edits never change the parent or other profiles that still inherit it.
   /// </summary>
   private WidgetStyleChoice EditChoice(WidgetKind kind, string? profile = null)
   {
      var styles = _config().WidgetPacks.Styles;
      var slot = PackLibrary.Slot(kind.Id, profile);
      if (!styles.TryGetValue(slot, out var choice))
         styles[slot] = choice = profile is not null && styles.TryGetValue(kind.Id, out var parent) ? Copy(parent) : new();
      return choice;
   }

   /// <summary>
   /// JsonElement.Clone detaches each value from the document it was parsed from, so the copy stays
   /// valid independently of the source.
   /// </summary>
   public static WidgetStyleChoice Copy(WidgetStyleChoice choice) => new()
   {
      StyleId = choice.StyleId,
      Options = choice.Options.ToDictionary(o => o.Key, o => o.Value.ToDictionary(v => v.Key, v => v.Value.Clone()))
   };

   /// The chosen style, falling back to the built-in one if it has been removed
   /// or no longer fits the installed pack.
   public InstalledStyle Active(WidgetKind kind, string? profile = null)
   {
      // A choice pointing at a removed style, or at one whose version range excludes the current
      // pack, is drawn as the default look but left unchanged in the configuration.
      var find = Find(kind, ChoiceFor(kind, profile).StyleId);
      return find is not null && Fits(kind, find) ? find : OwnLook(kind);
   }

   public void Select(WidgetKind kind, string id, string? profile = null)
   {
      // An unknown id is ignored rather than stored. Fits is not checked here, so a style that
      // does not fit can be selected and Active still draws the default.
      if (Find(kind, id) is not null) EditChoice(kind, profile).StyleId = id;
   }

   private void Reload()
   {
      // Built off to the side and swapped in once, so a reader never sees a half-filled list.
      var found = new List<InstalledStyle>();
      if (Directory.Exists(Root))
         foreach (var widget in Directory.GetDirectories(Root))
         {
            // Skips the hidden install working folders and the .previews folder, which also sit
            // under Root.
            if (Path.GetFileName(widget).StartsWith('.')) continue;
            if (WidgetKinds.Parse(Path.GetFileName(widget)) is not { } type) continue;
            foreach (var folder in Directory.GetDirectories(widget))
            {
               if (Path.GetFileName(folder).StartsWith('.')) continue;
               // A folder whose manifest names another widget than the folder it sits in is
               // ignored, as is any folder that fails to load.
               if (LoadFolder(folder) is { } style && style.Manifest.Kind == type) found.Add(style);
            }
         }
      _installed = found;
   }

   /// The styles a widget's pack ships inside itself, cached per pack.
   private IReadOnlyList<InstalledStyle> Bundled(WidgetKind kind)
   {
      // Only packs whose manifest sets Styled carry styles of their own; all others yield none.
      if (_pack(kind.Id) is not { Manifest.Styled: true } pack) return [];
      // The revision is what changes when the pack is updated; the folder is
      // where it lives. Either moving means the cached list is of a different pack.
      if (_bundled.TryGetValue(pack.Id, out var cached) && cached.Revision == pack.Revision && cached.Folder == pack.Folder) return cached.Styles;
      // A bundled style must sit in a folder named for its own id and may not claim the default
      // id; others are skipped.
      var found = new List<InstalledStyle>();
      var styles = Path.Combine(pack.Folder, "styles");
      if (Directory.Exists(styles))
         foreach (var folder in Directory.GetDirectories(styles))
            if (LoadFolder(folder, pack.Id, bundled: true) is { } style
                && style.Manifest.Kind == kind && style.Id != DefaultId
                && Path.GetFileName(folder) == style.Id)
               found.Add(style);
      // Replaces any entry for this pack, so a changed revision or folder is read once and then
      // served from the cache.
      _bundled[pack.Id] = (pack.Revision, pack.Folder, found);
      return found;
   }

   /// <summary>
   /// Merges the folders named "poll" and "history" into the folders named by the current kind ids.
   /// When a style id exists in both, the copy already under the kind id wins and the other is
   /// deleted with the old folder.
   /// </summary>
   private static void MoveLegacyFolders()
   {
      // Styles used to live in folders named by older ids. Move them under the
      // current ones, leaving any style already there in place.
      foreach (var (from, kind) in new[] { ("poll", WidgetKind.Poll), ("history", WidgetKind.History) })
      {
         var source = Path.Combine(Root, from);
         var target = Path.Combine(Root, kind.Id);
         try
         {
            // Any IO error in this pass is swallowed, so startup continues and a partly moved
            // folder is finished on a later start.
            if (!Directory.Exists(source)) continue;
            // When the target does not exist yet, the whole folder moves in one step and nothing
            // has to be merged.
            if (!Directory.Exists(target)) { Directory.Move(source, target); continue; }
            foreach (var style in Directory.GetDirectories(source))
            {
               var moved = Path.Combine(target, Path.GetFileName(style));
               if (!Directory.Exists(moved)) Directory.Move(style, moved);
            }
            Directory.Delete(source, true);
         }
         catch (Exception) { }
      }
   }

   /// <summary>
   /// Copies the older PollStyle and HistoryStyle settings into the per-widget map once. An
   /// existing entry wins, and an old choice that is still the default with no options is not
   /// copied because it would add nothing.
   /// </summary>
   private void AdoptLegacyChoices()
   {
      var config = _config();
      void Adopt(WidgetKind kind, WidgetStyleChoice old)
      {
         if (config.WidgetPacks.Styles.ContainsKey(kind.Id) || old is { StyleId: DefaultId, Options.Count: 0 }) return;
         config.WidgetPacks.Styles[kind.Id] = new()
         {
            StyleId = old.StyleId,
            Options = old.Options.ToDictionary(o => o.Key, o => new Dictionary<string, JsonElement>(o.Value))
         };
      }
      Adopt(WidgetKind.Poll, config.PollStyle);
      Adopt(WidgetKind.History, config.HistoryStyle);
   }

   /// <summary>
   /// Any read or parse failure, including a missing style.html, makes the folder count as no style
   /// rather than an error.
   /// </summary>
   private static InstalledStyle? LoadFolder(string dir, string? widget = null, bool bundled = false)
   {
      try
      {
         var manifest = JsonSerializer.Deserialize<StyleManifest>(File.ReadAllText(Path.Combine(dir, "style.json")), Json);
         // A pack's copies do not carry their kind: the pack said which widget
         // they are, and that is enough.
         if (manifest is not null && widget is not null) manifest.Widget = widget;
         // The widget override is applied before these checks so bundled manifests without a kind
         // still pass the Kind test.
         if (manifest is null || !IsValidId(manifest.Id) || manifest.Kind is null) return null;
         Sanitize(manifest);
         var html = File.ReadAllText(Path.Combine(dir, "style.html"));
         CatalogEntry? listing = null;
         var file = Path.Combine(dir, ListingFile);
         // The saved catalog listing is optional; a missing file leaves it null.
         if (File.Exists(file)) listing = JsonSerializer.Deserialize<CatalogEntry>(File.ReadAllText(file), Json);
         return new(manifest, html, dir, listing, bundled);
      }
      catch (Exception)
      {
         return null;
      }
   }

   /// Drops options with a blank or repeated key, links that are not web links,
   /// and options whose own default does not fit them.
   private static void Sanitize(StyleManifest manifest)
   {
      // Every copy of a repeated key is dropped, not only the later ones: two options keyed
      // "accent" both disappear, so neither can shadow the other.
      var repeated = manifest.Options.GroupBy(o => o.Key).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
      // Runs on the loaded manifest in place, so OptionsFor, SetOption and SeedColour only ever
      // see options that passed these tests.
      manifest.Options.RemoveAll(o => string.IsNullOrWhiteSpace(o.Key) || repeated.Contains(o.Key)
         || (o.Type == "link" ? !PackLibrary.IsWebLink(o.Url) : !Fits(manifest, o, o.Default)));
   }

   /// Legacy manifests are checked with the original validator; others with the
   /// wider set of widget option types.
   private static bool Fits(StyleManifest manifest, StyleOption option, JsonElement value)
   {
      // Non-legacy types outside WidgetStyleTypes fail even if PackLibrary.Accepts would take the
      // value.
      return manifest.Legacy
         ? Accepts(option, value)
         : WidgetStyleTypes.Contains(option.Type) && PackLibrary.Accepts(option, value);
   }

   /// The editor's current view of a style: every editable option at its chosen
   /// value, or its own default where nothing has been picked. "link" options
   /// carry nothing to set, so they are left out. Keys are the option keys.
   public IReadOnlyDictionary<string, JsonElement> OptionsFor(WidgetKind kind, InstalledStyle style, string? profile = null)
   {
      // Reads through ChoiceFor, so a profile without its own entry shows the widget's values
      // until it is edited.
      var choice = ChoiceFor(kind, profile);
      choice.Options.TryGetValue(style.Id, out var saved);
      var values = new Dictionary<string, JsonElement>();
      foreach (var option in style.Manifest.Options.Where(o => o.Type != "link"))
         // A value saved before the manifest changed is ignored rather than rendered broken.
         values[option.Key] = saved is not null && saved.TryGetValue(option.Key, out var value) && Fits(style.Manifest, option, value)
            ? value : option is { Random: true, Type: "color" } ? SeedColour(kind, profile, choice, style, option) : option.Default;
      return values;
   }

   /// Picks a random colour once and saves it, rather than rerolling on each draw.
   private JsonElement SeedColour(WidgetKind kind, string? profile, WidgetStyleChoice read, InstalledStyle style, StyleOption option)
   {
      // The lock makes concurrent draws agree on one seeded colour instead of each storing its
      // own.
      lock (_seedGate)
      {
         // A choice that is in the configuration is seeded in place; otherwise
         // an editable choice is made for it first.
         var choice = _config().WidgetPacks.Styles.ContainsValue(read) ? read : EditChoice(kind, profile);
         if (!choice.Options.TryGetValue(style.Id, out var values)) choice.Options[style.Id] = values = [];
         // A colour that was already seeded and still fits is returned unchanged, so repeated
         // draws see the same value.
         if (values.TryGetValue(option.Key, out var saved) && Fits(style.Manifest, option, saved)) return saved;
         return values[option.Key] = JsonSerializer.SerializeToElement(PackLibrary.RandomColour());
      }
   }

   /// Ignored when the value does not fit the option it is for, so a stale call
   /// from a removed option can never write junk into the configuration.
   public void SetOption(WidgetKind kind, InstalledStyle style, string key, JsonElement value, string? profile = null)
   {
      // The value is checked against the option's declared type before anything is written, and
      // link options have nothing to store.
      if (style.Manifest.Options.FirstOrDefault(o => o.Key == key) is not { } option || option.Type == "link" || !Fits(style.Manifest, option, value)) return;
      var values = EditChoice(kind, profile).Options;
      if (!values.TryGetValue(style.Id, out var options)) values[style.Id] = options = [];
      // Integer and slider values are clamped to the option's range, and numbers through
      // PackLibrary.ClampNumber; other types are cloned so the stored value does not depend on the
      // caller's document.
      options[key] = option.Type is "int" or "slider"
         ? JsonSerializer.SerializeToElement(Clamp(option, value.GetInt32()))
         : option.Type == "number"
            ? JsonSerializer.SerializeToElement(PackLibrary.ClampNumber(option, value.GetDouble()))
            : value.Clone();
   }

   /// <summary>
   /// Removing the style's entry makes OptionsFor fall back to the defaults for this slot only; a
   /// profile entry removed this way does not restore inheritance, since the slot itself stays.
   /// </summary>
   public void ResetOptions(WidgetKind kind, InstalledStyle style, string? profile = null)
      => EditChoice(kind, profile).Options.Remove(style.Id);

   /// <summary>
   /// A missing bound is open: with Min 0 and no Max, 15 stays 15 and -3 becomes 0; with Max 10, 15
   /// becomes 10.
   /// </summary>
   public static int Clamp(StyleOption option, int value)
      => Math.Clamp(value, option.Min ?? int.MinValue, option.Max ?? int.MaxValue);

   /// Whether a value fits a legacy option of its type.
   public static bool Accepts(StyleOption option, JsonElement value) => option.Type switch
   {
      "color" => value.ValueKind == JsonValueKind.String
         && (ColourPattern().IsMatch(value.GetString()!) || option.Alpha && AlphaColourPattern().IsMatch(value.GetString()!)),
      "font" => value.ValueKind == JsonValueKind.String && FontPattern().IsMatch(value.GetString()!),
      "choice" => value.ValueKind == JsonValueKind.String && option.Choices.Any(c => c.Value == value.GetString()),
      "int" => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _),
      _ => false
   };

   [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
   private static partial Regex ColourPattern();

   [GeneratedRegex("^#[0-9A-Fa-f]{8}$")]
   private static partial Regex AlphaColourPattern();

   internal static bool IsColour(string? text) => text is not null && ColourPattern().IsMatch(text);

   /// No quotes, backslashes, semicolons, braces or angle brackets, so a font
   /// name cannot break out of a stylesheet.
   [GeneratedRegex("^[^\"'\\\\;{}<>]{1,100}$")]
   private static partial Regex FontPattern();

   /// <summary>
   /// Lowercase letters and digits first, then also "_" and "-", at most 64 characters; dots and
   /// slashes can never match.
   /// </summary>
   [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,63}$")]
   private static partial Regex IdPattern();

   /// Ids end up in file paths, so nothing that could walk out of the styles folder.
   internal static bool IsValidId(string id) => IdPattern().IsMatch(id);

   public StylesState Snapshot()
   {
      // Uses the default profile only and covers just the poll and history widgets.
      StyleState For(WidgetKind kind) { var style = Active(kind); return new(style.Id, style.Manifest.Version, OptionsFor(kind, style)); }
      return new(For(WidgetKind.Poll), For(WidgetKind.History));
   }

   /// A file of the active, installed or previewed style, or null if it lies
   /// outside the style's folder, is not an allowed asset type, or does not exist.
   public string? AssetPath(WidgetKind kind, string relative, string? styleId = null)
   {
      // With no id the active style is used; with an id, installed, bundled and default styles are
      // tried before a preview. The default look has no folder, so its assets are never served.
      var folder = (styleId is null ? Active(kind) : Find(kind, styleId) ?? FindPreview(kind, styleId))?.Folder;
      if (folder is null) return null;
      // The trailing separator keeps a sibling folder from passing the prefix test: for folder
      // "abc" a target in "abc2" fails because the root is "abc\".
      var root = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
      // Forward slashes from page URLs are turned into separators before resolving, so
      // "../other/x.png" resolves outside the root and is refused.
      var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
      if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)
         || !AssetExtensions.Contains(Path.GetExtension(target)) || !File.Exists(target)) return null;
      return target;
   }

   public async Task<Catalog> FetchCatalogAsync(CancellationToken ct)
   {
      using var request = DownloadClient.Request(HttpMethod.Get, CatalogUrl);
      // Asks caches to revalidate so a newly published catalog is seen at once.
      request.Headers.CacheControl = new() { NoCache = true };
      using var response = await Http.SendAsync(request, ct);
      // Network and HTTP failures propagate to the caller; LastCatalog and the listings are then
      // left as they were.
      response.EnsureSuccessStatusCode();
      var catalog = JsonSerializer.Deserialize<Catalog>(await response.Content.ReadAsStringAsync(ct), Json) ?? new();
      // Drop entries with a bad id, the default id, or a widget this app does not draw.
      catalog.Styles.RemoveAll(e => !IsValidId(e.Id) || e.Id == DefaultId || WidgetKinds.Parse(e.Widget) is null);
      // Refresh the listing saved beside each installed style the catalog still lists.
      foreach (var style in _installed)
         if (catalog.Styles.FirstOrDefault(e => e.Id == style.Id && WidgetKinds.Parse(e.Widget) == style.Manifest.Kind) is { } entry
            && style.Folder is { } folder) TryWriteListing(folder, entry);
      LastCatalog = catalog;
      // Reloading rereads the listings just written, so installed styles carry the new catalog
      // data before Changed is raised.
      Reload();
      Changed?.Invoke();
      return catalog;
   }

   /// The last fetched catalog's entry for a style, or null.
   public CatalogEntry? Listed(WidgetKind kind, string id)
        => LastCatalog?.Styles.FirstOrDefault(e => e.Id == id && WidgetKinds.Parse(e.Widget) == kind);

   /// The catalog entry that updates an installed style, or null when there is
   /// no newer one this app version can run.
   public CatalogEntry? UpdateFor(InstalledStyle style)
      => style.Manifest.Kind is { } kind
         && Listed(kind, style.Id) is { } entry
         && entry.Version > style.Manifest.Version && CanRun(entry.MinAppVersion)
         ? entry : null;

   public async Task<InstalledStyle> InstallAsync(CatalogEntry entry, CancellationToken ct)
   {
      var (kind, package) = await DownloadAsync(entry, ct);
      // The downloaded buffer is disposed once installing has finished or failed.
      using var _ = package;
      // The id and kind inside the archive must match the catalog entry, so an archive cannot
      // install itself under another name or widget.
      return InstallPackage(package, entry, manifest => manifest.Id == entry.Id && manifest.Kind == kind
         ? null : "The package does not contain the style the catalog described.");
   }

   private async Task<(WidgetKind Kind, MemoryStream Package)> DownloadAsync(CatalogEntry entry, CancellationToken ct)
   {
      // Checks run before any network request: kind, id, app version, then the declared size.
      if (WidgetKinds.Parse(entry.Widget) is not { } kind || !IsValidId(entry.Id) || entry.Id == DefaultId)
         throw new InvalidOperationException("The catalog entry is not a style this app can install.");
      if (!CanRun(entry.MinAppVersion))
         throw new InvalidOperationException($"This style needs Lanlevan {entry.MinAppVersion} or newer.");
      if (entry.Size > MaxPackageBytes)
         throw new InvalidOperationException("The style package is too large.");
      // A relative entry URL is resolved against the catalog address; an absolute one replaces it,
      // and then must still be HTTPS.
      var url = new Uri(new Uri(CatalogUrl), entry.Url);
      if (url.Scheme != Uri.UriSchemeHttps)
         throw new InvalidOperationException("Styles are only downloaded over HTTPS.");
      using var request = DownloadClient.Request(HttpMethod.Get, url.ToString());

      // Reading only the headers first allows the declared length to be refused before the body is
      // downloaded.
      using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
      response.EnsureSuccessStatusCode();
      // A missing Content-Length compares as false, so such responses rely on the byte count
      // checked in the loop below.
      if (response.Content.Headers.ContentLength > MaxPackageBytes)
         throw new InvalidOperationException("The style package is too large.");

      var package = new MemoryStream();
      await using (var body = await response.Content.ReadAsStreamAsync(ct))
      {
         var buffer = new byte[81920];
         int read;
         while ((read = await body.ReadAsync(buffer, ct)) > 0)
         {
            // Checked before each write, so the buffer never grows past the limit even when the
            // header was absent or wrong.
            if (package.Length + read > MaxPackageBytes) throw new InvalidOperationException("The style package is too large.");
            package.Write(buffer, 0, read);
         }
      }
      // Hex case is ignored, so an upper or lower case checksum in the catalog both match.
      if (!Convert.ToHexString(SHA256.HashData(package.ToArray()))
            .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
         throw new InvalidOperationException("The download did not match the catalog's checksum.");
      package.Position = 0;
      // The stream is rewound so the caller's unpacking reads from the start.
      return (kind, package);
   }

   /// <summary>
   /// Starts with a dot so Reload never treats previews as installed styles.
   /// </summary>
   private static string PreviewRoot => Path.Combine(Root, ".previews");

   /// Download, verify and keep one catalog style aside so the editor can try
   /// it without installing it. Null if it cannot be previewed.
   public async Task<InstalledStyle?> PreviewAsync(CatalogEntry entry, CancellationToken ct = default)
   {
      // The default id is not refused here, but DownloadAsync throws for it and the catch below
      // turns that into null.
      if (WidgetKinds.Parse(entry.Widget) is not { } kind || !IsValidId(entry.Id)) return null;
      // One preview at a time, so two requests cannot write the same folder or the shared
      // dictionary together.
      await _previewing.WaitAsync(ct);
      try
      {
         // A preview already kept at the same version is reused without touching the disk.
         if (_previews.TryGetValue((kind, entry.Id), out var kept) && kept.Manifest.Version == entry.Version)
            return kept;
         var kindFolder = Path.Combine(PreviewRoot, kind.Id);
         // The version is part of the folder name, so a newer catalog version unpacks beside the
         // old one instead of over it.
         var folder = Path.Combine(kindFolder, $"{entry.Id}-{entry.Version}");
         if (!Directory.Exists(folder))
         {
            using var package = (await DownloadAsync(entry, ct)).Package;
            // Unpacking into a ".part" folder and then moving means a failed or cancelled unpack
            // never leaves a half-written preview folder.
            var partial = folder + ".part";
            try
            {
               Unpack(package, partial);
               if (Directory.Exists(folder)) Directory.Delete(folder, true);
               Directory.Move(partial, folder);
            }
            finally { if (Directory.Exists(partial)) Directory.Delete(partial, true); }
         }
         // Removes earlier versions of this preview, ignoring ones that cannot be deleted.
         foreach (var old in Directory.GetDirectories(kindFolder, entry.Id + "-*"))
            if (!string.Equals(old, folder, StringComparison.OrdinalIgnoreCase)
               && int.TryParse(Path.GetFileName(old)[(entry.Id.Length + 1)..], out _))
               try { Directory.Delete(old, true); } catch (Exception) { }
         // The unpacked manifest must match the entry's kind and id, or nothing is previewed.
         if (LoadFolder(folder) is not { } style || style.Manifest.Kind != kind || style.Id != entry.Id)
            return null;
         _previews[(kind, entry.Id)] = style;
         return style;
      }
      catch (OperationCanceledException) { throw; }
      catch (Exception) { return null; }
      finally { _previewing.Release(); }
   }

   /// A style kept aside by PreviewAsync, or null.
   public InstalledStyle? FindPreview(WidgetKind kind, string id)
      => _previews.GetValueOrDefault((kind, id));

   /// <summary>
   /// Keyed by kind and id; holds at most one version of each preview, the last one loaded.
   /// </summary>
   private readonly Dictionary<(WidgetKind Kind, string Id), InstalledStyle> _previews = [];
   private readonly SemaphoreSlim _previewing = new(1, 1);
   private readonly Lock _seedGate = new();

   /// Reads a .lanlevan file someone already has without installing it, one manifest
   /// per widget it carries a style for: a style.json at its root is one style,
   /// otherwise each top-level folder named for a widget holds one.
   public static IReadOnlyList<(StyleManifest Manifest, byte[] Package)> InspectFile(string path)
   {
      var file = new FileInfo(path);
      if (!file.Exists) throw new InvalidOperationException("The file is not there any more.");
      if (file.Length > MaxPackageBytes) throw new InvalidOperationException("The style file is too large.");
      // The bytes are read once and reused: a single-style file is returned as it is, and each
      // per-widget style becomes its own archive.
      var bytes = File.ReadAllBytes(path);
      var found = new List<(StyleManifest, byte[])>();
      try
      {
         using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
         // A root style.json decides the layout; otherwise only "widget/style.json" entries
         // exactly one folder deep count, and folder names that are not widget kinds are skipped.
         if (EntryNamed(zip, "style.json") is { } single)
            found.Add((ReadManifest(single, null), bytes));
         else
            foreach (var top in zip.Entries.Select(Normal).Select(n => n.Split('/')).Where(p => p.Length == 2 && p[1].Equals("style.json", StringComparison.OrdinalIgnoreCase)).Select(p => p[0]).Distinct(StringComparer.OrdinalIgnoreCase))
               if (WidgetKinds.Parse(top) is { } kind && EntryNamed(zip, top + "/style.json") is { } entry)
                  found.Add((ReadManifest(entry, kind), Extract(zip, top + "/")));
      }
      catch (InvalidDataException) { throw new InvalidOperationException("This is not a Lanlevan style file."); }
      // Also reached when every top-level folder named an unknown widget.
      if (found.Count == 0) throw new InvalidOperationException("This is not a Lanlevan style: it has no style.json.");
      return found;
   }

   /// <summary>
   /// When the style came from a widget-named folder, its manifest must name that widget too.
   /// </summary>
   private static StyleManifest ReadManifest(ZipArchiveEntry entry, WidgetKind? expected)
   {
      StyleManifest? manifest;
      try { using var reader = new StreamReader(entry.Open()); manifest = JsonSerializer.Deserialize<StyleManifest>(reader.ReadToEnd(), Json); }
      catch (JsonException exception) { throw new InvalidOperationException($"{entry.FullName} cannot be read: {exception.Message}"); }
      if (manifest is null || !IsValidId(manifest.Id) || manifest.Id == DefaultId || manifest.Kind is null)
         throw new InvalidOperationException($"{entry.FullName} does not say which style or widget it is.");
      // A "history" manifest inside the "poll" folder is refused rather than installed under the
      // wrong widget.
      if (expected is { } kind && manifest.Kind != kind) throw new InvalidOperationException($"{entry.FullName} is a {manifest.Widget} style in the {kind.Id} folder.");
      if (!CanRun(manifest.MinAppVersion)) throw new InvalidOperationException($"This style needs Lanlevan {manifest.MinAppVersion} or newer.");
      return manifest;
   }

   /// <summary>
   /// Archives written on Windows may use backslashes, so names are compared in one form.
   /// </summary>
   internal static string Normal(ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/');

   internal static ZipArchiveEntry? EntryNamed(ZipArchive zip, string name) => zip.Entries.FirstOrDefault(e => Normal(e).Equals(name, StringComparison.OrdinalIgnoreCase));

   /// <summary>
   /// Copies every file under a prefix into a new archive with the prefix removed, so
   /// "poll/style.json" becomes "style.json" and the result unpacks like a single-style file.
   /// </summary>
   private static byte[] Extract(ZipArchive zip, string prefix)
   {
      long unpacked = 0;
      using var buffer = new MemoryStream();
      using (var inner = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
         foreach (var entry in zip.Entries)
         {
            var name = Normal(entry);
            // Skips files outside the prefix, the prefix folder itself and other folder entries.
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || name.Length == prefix.Length || name.EndsWith('/')) continue;
            unpacked += entry.Length;
            if (unpacked > MaxUnpackedBytes) throw new InvalidOperationException("The style package unpacks too large.");
            using var source = entry.Open();
            using var target = inner.CreateEntry(name[prefix.Length..]).Open();
            source.CopyTo(target);
         }
      // The inner archive is disposed first so it finishes writing into the buffer; leaveOpen
      // keeps the buffer readable after that.
      return buffer.ToArray();
   }

   /// Install a style from a shared file, checking it against what the file
   /// said it would be rather than against a catalog entry.
   public InstalledStyle InstallFile(StyleManifest expected, byte[] package) => InstallPackage(new MemoryStream(package), null, manifest =>
         manifest.Id == expected.Id && manifest.Kind == expected.Kind
            ? null : "The style file is not the style it said it was.");

   /// Unpacks a style or pack archive into a folder. Files that are neither the
   /// manifest, the page, nor an allowed asset are skipped rather than refused;
   /// paths outside the folder and archives that are too large are refused.
   internal static void Unpack(Stream package, string destination, string manifest = "style.json", string page = "style.html", IReadOnlySet<string>? extra = null, bool styles = false)
   {
      using var zip = new ZipArchive(package, ZipArchiveMode.Read);
      // Counts every entry, kept or skipped, so an archive of many tiny files is refused before
      // any is written.
      if (zip.Entries.Count > 200) throw new InvalidOperationException("The style package has too many files.");
      var root = Path.GetFullPath(destination + Path.DirectorySeparatorChar);
      long unpacked = 0;
      Directory.CreateDirectory(destination);
      foreach (var entry in zip.Entries)
      {
         // Folder entries only create structure; the folders of kept files are created below.
         if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
         var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
         var name = Path.GetFileName(target);
         // Throws rather than skipping, so one escaping entry rejects the whole archive.
         if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The style package tries to write outside its folder.");
         var extension = Path.GetExtension(name);
         // When unpacking a pack, a page at exactly "styles/<valid id>/style.html" is kept as a
         // bundled style's page.
         var nested = styles && name == "style.html" && Normal(entry).Split('/') is [var folder, var nestedId, _]
            && folder == "styles" && IsValidId(nestedId);
         // Skipped files are not counted toward the unpacked limit.
         if (name != manifest && name != page && !nested && !AssetExtensions.Contains(extension) && (extra is null || !extra.Contains(extension))) continue;
         // Uses each entry's declared uncompressed length, summed before extraction.
         unpacked += entry.Length;
         if (unpacked > MaxUnpackedBytes) throw new InvalidOperationException("The style package unpacks too large.");
         Directory.CreateDirectory(Path.GetDirectoryName(target)!);
         // Overwrites an existing file at the same path.
         entry.ExtractToFile(target, true);
      }
   }

   /// <summary>
   /// A listing that cannot be written only loses catalog details; the style itself still works.
   /// </summary>
   private static void TryWriteListing(string folder, CatalogEntry entry)
   {
      try { File.WriteAllText(Path.Combine(folder, ListingFile), JsonSerializer.Serialize(entry, Json)); }
      catch (Exception) { }
   }

   /// Unpacks into a hidden working folder, checks the result, and moves it into
   /// place, replacing any copy of the same style.
   private InstalledStyle InstallPackage(Stream package, CatalogEntry? listing, Func<StyleManifest, string?> problem)
   {
      // Working folders are created under Root so the final move stays on the same volume.
      Directory.CreateDirectory(Root);
      // The dot prefix hides the working folder from Reload while it is incomplete.
      var working = Path.Combine(Root, "." + Guid.NewGuid().ToString("N"));
      try
      {
         Unpack(package, working);
         var manifest = JsonSerializer.Deserialize<StyleManifest>(File.ReadAllText(Path.Combine(working, "style.json")), Json);
         // An archive lacking a readable kind or style.html is refused before anything already
         // installed is touched.
         if (manifest?.Kind is not { } type || !File.Exists(Path.Combine(working, "style.html")))
            throw new InvalidOperationException("The package is not a complete style.");
         // The caller's own check that this is the style it expected.
         if (problem(manifest) is { } unacceptable) throw new InvalidOperationException(unacceptable);
         if (listing is not null) TryWriteListing(working, listing);
         var parent = Path.Combine(Root, type.Id);
         var target = Path.Combine(parent, manifest.Id);
         Directory.CreateDirectory(parent);
         // The old copy is deleted only after the new one passed every check, replacing a style of
         // the same id.
         if (Directory.Exists(target)) Directory.Delete(target, true);
         Directory.Move(working, target);
         Reload();
         Changed?.Invoke();
         // The just-moved folder is read through the same path as any other install, so a style
         // that fails to load is reported instead of returned.
         return Find(type, manifest.Id) ?? throw new InvalidOperationException("The style was installed but could not be read.");
      }
      finally
      {
         // Cleans up after any failure; after a successful move the working folder no longer
         // exists and nothing is deleted.
         if (Directory.Exists(working)) Directory.Delete(working, true);
      }
   }

   public void Remove(WidgetKind kind, string id)
   {
      // Only downloaded or imported styles are removed; the default look and bundled styles have
      // no removable folder, and an unknown id does nothing.
      if (Find(kind, id) is not { Folder: { } folder, Bundled: false }) return;
      Directory.Delete(folder, true);
      // Send anyone using it, in any profile of this widget, back to the
      // built-in look rather than leaving a dead id in their settings.
      foreach (var (slot, choice) in _config().WidgetPacks.Styles)
      {
         // Matches the bare kind id and entries beginning with the kind id and "/", and no other
         // widget's slots.
         if (slot != kind.Id && !slot.StartsWith(kind.Id + "/", StringComparison.Ordinal)) continue;
         choice.Options.Remove(id);
         // Saved options for the removed style are dropped too, so reinstalling it starts from its
         // defaults.
         if (choice.StyleId == id) choice.StyleId = DefaultId;
      }
      Reload();
      Changed?.Invoke();
   }

   /// Whether this app version, 1.8.0, is at least the version a style needs.
   public static bool CanRun(string? minAppVersion)
   {
      if (string.IsNullOrWhiteSpace(minAppVersion)) return true;
      // Compares against the fixed version string: a minimum of "1.10" needs 1.10.0, which is
      // higher, so it fails, while "1.8" passes.
      return Numbers("1.8.0").CompareTo(Numbers(minAppVersion)) >= 0;
   }

   /// Numeric prefix only, so a pre-release such as 1.9.0-2026.07.16 compares by
   /// the release it leads up to rather than failing the check outright.
   private static Version Numbers(string version)
   {
      // Anything after "-" or "+" is dropped and each part that is not a number counts as 0, so
      // "1.9.0-beta" becomes 1.9.0.
      var parts = version.Split('-', '+')[0].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0);
      var three = parts.Concat(new int[3]).Take(3).ToArray();
      return new(three[0], three[1], three[2]);
   }
}

/*
 * Keeps a local set of colour themes in step with an online list. RefreshAsync downloads the list,
 * stores it as index.json and caches preview pictures, and Catalog uses that stored copy until the
 * next refresh. Both install paths end in Unpack: InstallFile for a local zip, InstallAsync for a
 * download. Unpack reads theme.json, checks it with Problem, extracts into a hidden staging folder
 * and only then swaps that folder in for the installed copy. Installed themes are read lazily and
 * cached in _installed, and _gate serialises the cache, the catalog and the folder swaps. Every
 * change raises Changed.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Widget.Styles;
using LocalizedText = Lanlevan.Hub.Widget.Styles.LocalizedText;

namespace Lanlevan.Hub.Themes;

/// <summary>Themes in the app's data folder under "themes", one folder each, plus the catalog
/// fetched from the theme server. Everything in a theme is read, never run - only colours,
/// one picture and one font.</summary>
public sealed partial class ThemeLibrary
{
    public const string CatalogUrl = "https://cdn.example/themes/index.json";
    private const string DownloadUrl = "https://cdn.example/api/themes/download/";
    /// <summary>
    /// The cap is 16 × 1024 × 1024 = 16,777,216 bytes. It is checked against the local file size,
    /// the list's Size, the Content-Length header, the running download total and each extracted
    /// font or picture.
    /// </summary>
    private const long MaxPackageBytes = 16 * 1024 * 1024;
    private const long MaxPreviewBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Guards _catalog, _installed and the delete-then-move of theme folders, so a reader never
    /// sees the cache and the folder disagree halfway through a swap.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _folder = Path.Combine(Core.Configuration.LanlevanPaths.DataDirectory, "themes");
    /// <summary>
    /// Cache of manifests read from disk, keyed by id. A lookup that found nothing stores null, and
    /// that null is returned until Unpack or Remove changes the entry.
    /// </summary>
    private readonly Dictionary<string, InstalledTheme> _installed = new();
    /// <summary>
    /// Null until first read. After that, the getter serves it from disk and RefreshAsync replaces
    /// it.
    /// </summary>
    private IReadOnlyList<ThemeCatalogEntry>? _catalog;
    private string IndexPath => Path.Combine(_folder, "index.json");
    private string PreviewFolder => Path.Combine(_folder, ".previews");
    private static readonly HttpClient Http = DownloadClient.Create();
    public event Action? Changed;
    public static ThemeLibrary Shared { get; } = new();

    /// <summary>Every theme listed, including premium ones. Until a refresh, the list kept
    /// on disk from the last one is used.</summary>
    public IReadOnlyList<ThemeCatalogEntry> Catalog
    {
        // The stored index.json is parsed only on first access. Every later call returns the same
        // list until RefreshAsync swaps in a new one.
        get { lock (_gate) return _catalog ??= ReadCachedCatalog(); }
    }

    /// <summary>
    /// A linear, exact (case-sensitive) search of the current catalog. Themes dropped by Parse are
    /// never found here.
    /// </summary>
    public ThemeCatalogEntry? Listed(string id) => Catalog.FirstOrDefault(e => e.Id == id);

    /// <summary>The stored theme's manifest, for painting it, or null if there is none.</summary>
    public InstalledTheme? Installed(string id)
    {
        // Rejecting ids that fail IsValidId here means only accepted names are ever combined into
        // a folder path or cached.
        if (string.IsNullOrEmpty(id) || !StyleLibrary.IsValidId(id)) return null;
        lock (_gate) return _installed.TryGetValue(id, out var t) ? t : _installed[id] = ReadInstalled(id);
    }

    /// <summary>May the current user apply this theme: premium users any, others only a
    /// listed free one.</summary>
    public bool MayUse(string id, bool premium)
    {
        // Without premium, a theme must be in the list and marked free. An installed theme the
        // list does not name, as returned by FromFiles, is therefore refused.
        if (!premium)
        {
            var e = Listed(id);
            return e != null && !e.Premium;
        }
        return true;
    }

    /// <summary>
    /// Drops the cached manifest and deletes the folder recursively under _gate. Changed fires even
    /// when there was nothing to delete.
    /// </summary>
    public void Remove(string id)
    {
        if (!StyleLibrary.IsValidId(id)) return;
        lock (_gate)
        {
            _installed.Remove(id);
            var folder = Path.Combine(_folder, id);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        Changed?.Invoke();
    }

    /// <summary>The listed version is newer than the installed one, and the listed one runs here.</summary>
    public bool HasUpdate(string id)
    {
        var e = Listed(id);
        var t = Installed(id);
        // Versions are plain integers: listed 3 against installed 2 counts as an update, but only
        // if this app meets the listed MinAppVersion.
        return e != null && t != null && e.Version > t.Manifest.Version
            && StyleLibrary.CanRun(e.MinAppVersion);
    }

    /// <summary>The cached preview shown for a theme. Null until it is cached.</summary>
    public string? PreviewPath(ThemeCatalogEntry entry)
    {
        // PreviewFile returns null for a Preview path that fails PreviewPattern, so such an entry
        // never has a preview.
        var file = PreviewFile(entry);
        return file != null && File.Exists(file) ? file : null;
    }

    /// <summary>Fetches index.json, keeps it, and caches every preview that is not cached yet.
    /// Throws if the list cannot be reached or is unreadable. A preview that fails is skipped.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        using var request = DownloadClient.Request(HttpMethod.Get, CatalogUrl);
        // Asks caches along the way to revalidate, so a refresh does not receive a stale list.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct);
        // The text is parsed before anything is written. An unreadable list throws here, and the
        // stored index.json stays as it was.
        var catalog = Parse(text);
        Directory.CreateDirectory(_folder);
        // Writing to a .tmp file and then moving it over index.json means a crash mid-write leaves
        // the old file intact.
        await File.WriteAllTextAsync(IndexPath + ".tmp", text, ct);
        File.Move(IndexPath + ".tmp", IndexPath, true);
        lock (_gate) _catalog = catalog;
        // Listeners hear about the new list before previews arrive. Each preview that is cached
        // later raises Changed again.
        Changed?.Invoke();
        foreach (var entry in catalog)
        {
            var file = PreviewFile(entry);
            if (file == null || File.Exists(file)) continue;
            // A failed preview is skipped. When the token is cancelled, the filter does not match,
            // so the exception propagates and stops the refresh.
            try { await FetchPreviewAsync(entry, file, ct); Changed?.Invoke(); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        // Runs only after every preview has been tried, so a fresh download is never deleted.
        RemoveOldPreviews(catalog);
    }

    private IReadOnlyList<ThemeCatalogEntry> ReadCachedCatalog()
    {
        // A missing file gives an empty list, and a corrupt one gives an empty array. Either way
        // the getter caches the result until the next refresh.
        try { return File.Exists(IndexPath) ? Parse(File.ReadAllText(IndexPath)) : new List<ThemeCatalogEntry>(); }
        catch (Exception) { return Array.Empty<ThemeCatalogEntry>(); }
    }

    /// <summary>The list, reduced to what this app will use: no invalid id, and no minimum
    /// version above ours.</summary>
    private static List<ThemeCatalogEntry> Parse(string json)
    {
        var catalog = JsonSerializer.Deserialize<ThemeCatalog>(json, StyleLibrary.Json) ?? new ThemeCatalog();
        // Removes entries in place from the deserialised list, so Catalog and Listed only ever see
        // themes this build can install.
        catalog.Themes.RemoveAll(e => !StyleLibrary.IsValidId(e.Id) || !StyleLibrary.CanRun(e.MinAppVersion));
        return catalog.Themes;
    }

    /// <summary>
    /// Matches a path such as "previews/aurora-0123456789ab.jpg". PreviewFile keeps only the part
    /// after "previews/", so every cached file sits directly in PreviewFolder with no subfolders.
    /// </summary>
    [GeneratedRegex(@"^previews/[a-z0-9][a-z0-9_-]{0,63}-[0-9a-f]{12}\.(jpg|png)$")]
    private static partial Regex PreviewPattern();

    private string? PreviewFile(ThemeCatalogEntry entry)
    {
        if (!PreviewPattern().IsMatch(entry.Preview)) return null;
        return Path.Combine(PreviewFolder, entry.Preview["previews/".Length..]);
    }

    private static async Task FetchPreviewAsync(ThemeCatalogEntry entry, string file, CancellationToken ct)
    {
        // A relative Preview resolves against the list's address. An absolute one replaces it,
        // which is why the scheme is checked next.
        var uri = new Uri(new Uri(CatalogUrl), entry.Preview);
        if (uri.Scheme != Uri.UriSchemeHttps) return;
        using var request = DownloadClient.Request(HttpMethod.Get, uri.ToString());
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // The header check skips oversized pictures before their body is read. Without a header,
        // the length is checked again after reading.
        if (response.Content.Headers.ContentLength is > MaxPreviewBytes) return;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // Besides the size limit, the file must be longer than 12 bytes and start with one of the
        // signatures IsPicture tests. Otherwise nothing is written.
        if (bytes.Length > MaxPreviewBytes || !IsPicture(bytes)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file + ".tmp", bytes, ct);
        File.Move(file + ".tmp", file, true);
    }

    private void RemoveOldPreviews(IReadOnlyList<ThemeCatalogEntry> catalog)
    {
        try
        {
            if (!Directory.Exists(PreviewFolder)) return;
            // Keeps exactly the paths PreviewFile builds for the current list, compared
            // case-insensitively. Anything else in the folder is deleted, leftover .tmp files
            // included.
            var keep = catalog.Select(PreviewFile).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(PreviewFolder))
                if (!keep.Contains(file)) File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Whether the file is a zip with a theme.json in it.</summary>
    public static bool IsThemeFile(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return StyleLibrary.EntryNamed(zip, "theme.json") != null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Installs a local package. Returns null if replacing an installed theme was
    /// declined. Throws, naming why.</summary>
    public InstalledTheme? InstallFile(string path, Func<InstalledTheme, ThemeManifest, bool>? replace = null)
    {
        // Checked before the whole file is read into memory.
        if (new FileInfo(path).Length > MaxPackageBytes) throw new InvalidOperationException("The theme is too large.");
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        string id;
        ThemeManifest manifest;
        // leaveOpen keeps the memory stream usable, so Unpack can reread it from the start after
        // the id is known.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true))
        using (var s = (StyleLibrary.EntryNamed(zip, "theme.json")
            ?? throw new InvalidOperationException("The package has no theme.json.")).Open())
        {
            manifest = JsonSerializer.Deserialize<ThemeManifest>(s, StyleLibrary.Json)!;
            // A theme.json that deserialises to null leaves the id empty, and the next line tests
            // it like any other id.
            id = manifest?.Id ?? "";
        }
        if (!StyleLibrary.IsValidId(id)) throw new InvalidOperationException("theme.json has no usable id.");
        // The callback is asked only when a valid copy of this id is already installed. Returning
        // false stops the install before anything is written.
        if (replace != null && Installed(id) is { } existing && !replace(existing, manifest!)) return null;
        // Unpack parses theme.json again from the rewound stream and runs the full Problem check,
        // which was skipped here.
        stream.Position = 0;
        var installed = Unpack(stream, id);
        Changed?.Invoke();
        return installed;
    }

    /// <summary>The installed themes whose folders are here but which the list does not name,
    /// sorted by name.</summary>
    public IReadOnlyList<InstalledTheme> FromFiles()
    {
        try
        {
            if (!Directory.Exists(_folder)) return Array.Empty<InstalledTheme>();
            // Folders starting with '.' are skipped: the preview cache and leftover ".id.new"
            // staging folders. Folders that fail IsValidId or have an invalid theme.json come back
            // null from Installed and are dropped.
            return Directory.EnumerateDirectories(_folder).Select(Path.GetFileName)
                .Where(id => id != null && !id.StartsWith('.') && Listed(id) == null)
                .Select(Installed).OfType<InstalledTheme>()
                .OrderBy(t => t.Manifest.Name.Current, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (IOException) { return Array.Empty<InstalledTheme>(); }
    }

    /// <summary>The preview picture the theme came with - theme.json does not say its name, so
    /// it is found by what is there.</summary>
    public static string? OwnPreview(InstalledTheme theme) =>
        new[] { "preview.jpg", "preview.png" }.Select(n => Path.Combine(theme.Folder, n)).FirstOrDefault(File.Exists);

    public async Task<InstalledTheme> InstallAsync(ThemeCatalogEntry entry, string? token, CancellationToken ct)
    {
        if (!StyleLibrary.IsValidId(entry.Id))
            throw new InvalidOperationException("The list names a theme this app cannot use.");
        // A free theme with a Url is fetched from that file; anything else from the download
        // endpoint, with the token.
        bool open = !entry.Premium && entry.Url.Length > 0;
        if (!open && string.IsNullOrEmpty(token)) throw new ThemeNeedsPremiumException();
        // An entry with no Size reads as 0 and passes. The streamed download below enforces the
        // cap anyway.
        if (entry.Size > MaxPackageBytes) throw new InvalidOperationException("The theme is too large.");
        // The id is escaped before it is appended to the download endpoint, and a relative Url
        // resolves against the list's address.
        var uri = open ? new Uri(new Uri(CatalogUrl), entry.Url) : new Uri(DownloadUrl + Uri.EscapeDataString(entry.Id));
        if (uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("The list names a theme this app cannot use.");

        using var request = DownloadClient.Request(HttpMethod.Get, uri.ToString());
        if (!open) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // These statuses are turned into ThemeNeedsPremiumException before
        // EnsureSuccessStatusCode, so callers can tell a missing subscription from other HTTP
        // failures.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                                or System.Net.HttpStatusCode.PaymentRequired)
            throw new ThemeNeedsPremiumException();
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is > MaxPackageBytes)
            throw new InvalidOperationException("The theme is too large.");

        using var package = new MemoryStream();
        await using (var body = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                // The running total enforces the cap even when the server sends no Content-Length.
                // Example: at 16,777,200 bytes held, a further 81,920-byte read would exceed
                // 16,777,216 and aborts.
                if (package.Length + read > MaxPackageBytes) throw new InvalidOperationException("The theme is too large.");
                package.Write(buffer, 0, read);
            }
        }
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept a
        // lowercase checksum from the list.
        if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package.ToArray()))
                .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The download did not match the list's checksum.");

        package.Position = 0;
        var installed = Unpack(package, entry.Id);
        Changed?.Invoke();
        return installed;
    }

    /// <summary>Checks everything before touching the installed copy, so a bad update cannot
    /// leave a half-written theme behind.</summary>
    private InstalledTheme Unpack(Stream package, string id)
    {
        // Without leaveOpen, disposing the archive also disposes the package stream passed in.
        using var zip = new ZipArchive(package, ZipArchiveMode.Read);
        var manifestEntry = StyleLibrary.EntryNamed(zip, "theme.json")
            ?? throw new InvalidOperationException("The package has no theme.json.");
        ThemeManifest manifest;
        using (var s = manifestEntry.Open())
            manifest = JsonSerializer.Deserialize<ThemeManifest>(s, StyleLibrary.Json)
                ?? throw new InvalidOperationException("theme.json is empty.");
        // A download must contain the theme the list promised. For a local file, the id comes from
        // this same theme.json, so this check always passes.
        if (manifest.Id != id) throw new InvalidOperationException("The package is a different theme than the list said.");
        if (Problem(manifest) is { } problem) throw new InvalidOperationException(problem);

        // Staging lives inside the themes folder, so the later Directory.Move stays on one volume.
        // The leading dot hides it from FromFiles.
        var staging = Path.Combine(_folder, "." + id + ".new");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        manifestEntry.ExtractToFile(Path.Combine(staging, "theme.json"));
        // A font that is not a .ttf or .otf file name is treated as the name of an installed font,
        // and nothing is extracted for it.
        if (IsFontFile(manifest.Font))
        {
            var fontEntry = StyleLibrary.EntryNamed(zip, manifest.Font)
                ?? throw new InvalidOperationException("The package has no " + manifest.Font + ".");
            // ZipArchiveEntry.Length is the entry's uncompressed size as the archive states it.
            if (fontEntry.Length > MaxPackageBytes) throw new InvalidOperationException("The font is too large.");
            // Path.GetFileName drops any folder part of the entry name, so every extracted file
            // lands directly in the theme folder.
            fontEntry.ExtractToFile(Path.Combine(staging, Path.GetFileName(manifest.Font)));
        }
        if (manifest.Background.Image is { } pictureName)
        {
            var pictureEntry = StyleLibrary.EntryNamed(zip, pictureName)
                ?? throw new InvalidOperationException("The package has no " + pictureName + ".");
            if (pictureEntry.Length > MaxPackageBytes) throw new InvalidOperationException("The background picture is too large.");
            pictureEntry.ExtractToFile(Path.Combine(staging, Path.GetFileName(pictureName)));
        }
        // Takes preview.jpg if present and within 8 MiB, otherwise preview.png. OwnPreview later
        // looks for them in the same order.
        foreach (var name in new[] { "preview.jpg", "preview.png" })
            if (StyleLibrary.EntryNamed(zip, name) is { } preview && preview.Length <= MaxPreviewBytes)
            {
                preview.ExtractToFile(Path.Combine(staging, name), true);
                break;
            }

        var destination = Path.Combine(_folder, id);
        lock (_gate)
        {
            // The old copy is deleted only after every entry has been extracted. A failure above
            // leaves the installed theme and its cache entry untouched.
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            Directory.Move(staging, destination);
            return _installed[id] = new InstalledTheme(manifest, destination);
        }
    }

    private InstalledTheme? ReadInstalled(string id)
    {
        var folder = Path.Combine(_folder, id);
        var path = Path.Combine(folder, "theme.json");
        try
        {
            if (!File.Exists(path)) return null;
            var manifest = JsonSerializer.Deserialize<ThemeManifest>(File.ReadAllText(path), StyleLibrary.Json);
            // A folder whose manifest names another id, or fails Problem, counts as not installed.
            // Any read or parse error does too.
            return manifest != null && manifest.Id == id && Problem(manifest) == null ? new InstalledTheme(manifest, folder) : null;
        }
        catch (Exception) { return null; }
    }

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex Rgb();
    [GeneratedRegex("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")]
    private static partial Regex Argb();
    [GeneratedRegex(@"^[\w.-]{1,64}\.(jpe?g|png)$", RegexOptions.IgnoreCase)]
    private static partial Regex PictureName();
    [GeneratedRegex(@"^[\w.-]{1,64}\.(ttf|otf)$", RegexOptions.IgnoreCase)]
    private static partial Regex FontFileName();
    // What "font" may contain: a font file in the package or the name of an installed font.
    [GeneratedRegex(@"^[\p{L}\p{N} ._-]{1,64}$")]
    private static partial Regex FontName();
    /// <summary>
    /// A name like "Mono.ttf" also matches FontName, so Problem accepts it, and Unpack then expects
    /// that file in the package.
    /// </summary>
    internal static bool IsFontFile(string font) => FontFileName().IsMatch(font);

    /// <summary>Why this manifest cannot be applied, or null.</summary>
    internal static string? Problem(ThemeManifest m)
    {
        // Checks run in a fixed order and only the first failure is reported.
        if (m.Base is not ("dark" or "light")) return "base must be dark or light.";
        if (!Rgb().IsMatch(m.Highlight) || !Rgb().IsMatch(m.Panel)) return "highlight and panel must be #RRGGBB.";
        if (m.Opacity is < 0.3 or > 1) return "opacity must be from 0.3 to 1.";
        if (!StyleLibrary.CanRun(m.MinAppVersion)) return "This theme needs Lanlevan " + m.MinAppVersion + " or newer.";
        var b = m.Background;
        // Exactly one of the three must be set. A manifest with no background at all gives 0, and
        // one with both image and color gives 2, and both fail.
        if ((b.Image != null ? 1 : 0) + (b.Gradient != null ? 1 : 0) + (b.Color != null ? 1 : 0) != 1)
            return "background must be one of image, gradient or color.";
        if (b.Image != null && !PictureName().IsMatch(b.Image)) return "background.image must be a .jpg or .png.";
        if (b.Gradient is { } g && (g.Count is < 2 or > 6 || g.Any(c => !Rgb().IsMatch(c))))
            return "background.gradient must be 2 to 6 colours.";
        if (b.Color != null && !Rgb().IsMatch(b.Color)) return "background.color must be #RRGGBB.";
        if (m.Font != "" && !FontName().IsMatch(m.Font)) return "font must be a .ttf or .otf in the package, or a font's name.";
        if (m.Roundness is < 0 or > 2) return "roundness must be from 0 to 2.";
        // Unlike highlight and panel, entries here may carry alpha. At most 80 keys are allowed,
        // and the keys themselves are not checked.
        if (m.Colors.Count > 80 || m.Colors.Values.Any(c => !Argb().IsMatch(c))) return "colors must be #RRGGBB or #AARRGGBB.";
        return null;
    }

    /// <summary>
    /// Requires more than 12 bytes and compares the leading bytes against two fixed signatures.
    /// </summary>
    private static bool IsPicture(byte[] b) => b.Length > 12 &&
        ((b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) || (b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47));
}

/// <summary>theme.json: colours and one picture, never anything to run.</summary>
public sealed class ThemeManifest
{
    /// <summary>
    /// Properties missing from theme.json keep these initial values. The default Background has
    /// nothing set, so Problem rejects a manifest that leaves background out.
    /// </summary>
    public string Id { get; set; } = "";
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public int Version { get; set; } = 1;
    public string Author { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    public string MinAppVersion { get; set; } = "";

    public string Base { get; set; } = "dark";
    public string Highlight { get; set; } = "#63E3D6";
    public string Panel { get; set; } = "#191919";
    public double Opacity { get; set; } = 0.8;
    public ThemeBackground Background { get; set; } = new();
    public string Font { get; set; } = "";
    public double Roundness { get; set; } = 1;
    public Dictionary<string, string> Colors { get; set; } = new();
}

/// <summary>One of: Image (a file in the package), Gradient (2-6 colours), Color (one).
/// Exactly one must be set.</summary>
public sealed class ThemeBackground
{
    public string? Image { get; set; }
    public List<string>? Gradient { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Angle has a default but no range check in Problem.
    /// </summary>
    public int Angle { get; set; } = 135;
}

public sealed class ThemeCatalogEntry
{
    public string Id { get; set; } = "";
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public string Author { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    public int Version { get; set; } = 1;
    public string MinAppVersion { get; set; } = "";
    public string Base { get; set; } = "dark";
    public string Highlight { get; set; } = "#63E3D6";
    public string Panel { get; set; } = "#191919";
    /// <summary>
    /// Absent from the list, an entry counts as premium and needs a token to install.
    /// </summary>
    public bool Premium { get; set; } = true;
    public string Url { get; set; } = "";
    public string Preview { get; set; } = "";
    /// <summary>
    /// Compared against MaxPackageBytes before downloading. A missing value reads as 0.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Must equal the SHA-256 of the downloaded package in hex, in either case.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public DateTimeOffset? Released { get; set; }
    public DateTimeOffset? Updated { get; set; }
}

public sealed class ThemeCatalog
{
    /// <summary>
    /// Parse trims this list in place and returns it directly.
    /// </summary>
    public List<ThemeCatalogEntry> Themes { get; set; } = new();
}

/// <summary>One theme folder from the themes folder: what its theme.json says, and where it is.</summary>
public sealed record InstalledTheme(ThemeManifest Manifest, string Folder);

/// <summary>
/// Thrown by InstallAsync when a non-free theme is requested without a token, or when the server
/// answers 401, 402 or 403.
/// </summary>
public sealed class ThemeNeedsPremiumException : Exception
{
    public ThemeNeedsPremiumException() : base("Themes need premium.") { }
}

/*
 * Resolves a catalogue entry's preview address against the fixed catalogue origin, then serves the
 * picture from a disk cache or downloads it once. GetAsync does the checks and the cache lookup at
 * once, and shares one download task per target file through Asked under Gate, so callers asking
 * at the same time await the same work. DownloadAsync runs at most three at a time and writes each
 * file whole. An exception removes the task so a later call retries, while a refused response
 * stays stored as null for the rest of the run.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>
/// Preview pictures for the widget packs, fetched on demand and kept on disk.
/// </summary>
public static class PackPictures
{
    /// <summary>The largest picture accepted.</summary>
    private const long MaxBytes = 8L * 1024 * 1024;

    private static readonly HttpClient Http = Core.Updates.DownloadClient.Create();

    /// <summary>Three downloads at once, however many cards ask.</summary>
    private static readonly SemaphoreSlim Downloads = new(3);
    /// <summary>
    /// Keyed by full target path and keeps finished tasks, null results included.
    /// </summary>
    private static readonly Dictionary<string, Task<string?>> Asked = new();
    private static readonly Lock Gate = new();

    private static string Folder => Path.Combine(Core.Configuration.LanlevanPaths.DataDirectory, "cache", "widget-pictures");

    /// <summary>The screenshot on disk for this pack, fetched if it isn't already.
    /// Null: the pack has none, or it couldn't be fetched -- a page loading or failing
    /// must never take the shelf down with it, so exceptions are swallowed here.</summary>
    public static Task<string?> GetAsync(PackCatalogEntry entry)
    {
        // A preview must resolve to HTTPS on the catalog's own host.
        var origin = new Uri("https://cdn.packstore.example/widgets/index.json");
        // A relative preview resolves against the index's folder. An http address or another host
        // is refused, and the id is checked because it becomes part of a file name.
        if (entry.Preview.Length == 0 ||
            !Uri.TryCreate(origin, entry.Preview, out var url) ||
            url.Scheme != Uri.UriSchemeHttps ||
            url.Host != origin.Host ||
            !Styles.StyleLibrary.IsValidId(entry.Id))
            return Task.FromResult<string?>(null);

        // The file name carries a hash of the address, so a changed picture is fetched anew.
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url.AbsoluteUri)))[..12];
        // The name is always the id, a hyphen and 12 hex characters, which the stale-file check
        // relies on.
        var file = Path.Combine(Folder, entry.Id + "-" + name + ".webp");
        if (File.Exists(file)) return Task.FromResult<string?>(file);

        // One attempt per run, however many cards ask at once.
        lock (Gate) return Asked.TryGetValue(file, out var pending)
            ? pending
            : Asked[file] = DownloadAsync(entry.Id, url, file);
    }

    private static async Task<string?> DownloadAsync(string id, Uri url, string file)
    {
        // The wait sits outside the try, so Release in finally runs only after a slot was taken.
        await Downloads.WaitAsync();
        try
        {
            using var request = Core.Updates.DownloadClient.Request(HttpMethod.Get, url.AbsoluteUri);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // A missing ContentLength compares as false, so responses of unknown length go on and
            // are checked after reading.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes) return null;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;

            // Drop earlier pictures of this pack before writing the new one.
            Directory.CreateDirectory(Folder);
            // The length test keeps other packs that share the prefix. For id "foo",
            // "foo-0123456789ab" has 16 = 3 + 13 characters and is deleted, while
            // "foo-bar-0123456789ab" has 20 and stays.
            foreach (var stale in Directory.EnumerateFiles(Folder, id + "-*.webp"))
                if (Path.GetFileNameWithoutExtension(stale).Length == id.Length + 13) File.Delete(stale);
            // Writing to a temporary file and then moving it means the final path never holds a
            // half-written picture.
            await File.WriteAllBytesAsync(file + ".tmp", bytes);
            File.Move(file + ".tmp", file, overwrite: true);
            return file;
        }
        catch (Exception)
        {
            // Not forgotten for good: a card scrolled back into view asks again.
            lock (Gate) Asked.Remove(file);
            return null;
        }
        finally
        {
            Downloads.Release();
        }
    }
}

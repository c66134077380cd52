/*
 * Looks for a newer build in the published manifest, downloads its file in pieces and checks the
 * SHA-256 the manifest gives, then puts it in place of the running executable and starts it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Lanlevan.Core.Logging;

namespace Lanlevan.Core.Updates;

public sealed class UpdateService(AppLog log)
{
    /// <summary>The build this is; the same number the windows show.</summary>
    public const string CurrentVersion = "1.8.0";
    private const string ManifestBase = "https://cdn.lanlevan.example/api/lanlevan/updates/";

    /// <summary>The executable's name in the manifest, e.g. "Lanlevan.Hub.exe".</summary>
    public string ManifestName { get; init; } = "";
    /// <summary>The linked account's token, sent along with the manifest request when there is one.</summary>
    public Func<string?> AccountToken { get; init; } = () => null;

    /// <summary>The manifest of the last look; null when that look failed.</summary>
    public UpdateManifest? LastManifest { get; private set; }

    public static string? ExecutablePath => Environment.ProcessPath;

    private HttpClient _client = DownloadClient.Create();

    /// <summary>The newer build on offer, or null when there is none or the look failed.</summary>
    public async Task<AvailableUpdate?> CheckAsync(CancellationToken ct = default)
    {
        LastManifest = null;
        try
        {
            using var request = DownloadClient.Request(HttpMethod.Get, ManifestBase + Uri.EscapeDataString(ManifestName) + ".json");
            if (AccountToken() is { Length: > 0 } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _client.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            LastManifest = JsonSerializer.Deserialize(await response.Content.ReadAsStringAsync(ct), UpdateManifestJson.Default.UpdateManifest);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            log.Warn($"Update check failed: {ex.Message}");
            return null;
        }
        if (LastManifest is not { } manifest || !IsNewer(manifest.Version)) return null;
        if (manifest.FileNamed(ManifestName) is not { } file)
        {
            log.Warn($"Update {manifest.Version} lists no {ManifestName}.");
            return null;
        }
        return new AvailableUpdate(manifest.Version, file, manifest.Changelog, manifest.Required);
    }

    public static bool IsNewer(string version) =>
        Version.TryParse(version, out var offered) && offered > Version.Parse(CurrentVersion);

    /// <summary>The downloaded and checked file, or null when the download failed or did not match.</summary>
    public async Task<string?> DownloadAsync(AvailableUpdate update, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Lanlevan-update")).FullName;
        string path = Path.Combine(folder, Path.GetFileName(update.File.Name));
        var pieces = new PieceDownloader(() => _client, () => { _client.Dispose(); _client = DownloadClient.Create(); }, log.Info, log.Warn);
        try
        {
            // A file an earlier download left is used only when it is this build; else it starts fresh.
            if (File.Exists(path) && await MatchesAsync(path, update, ct)) return path;
            var result = await pieces.DownloadAsync(update.File.Url, path, progress, resume: false, ct);
            if (!result.Complete) { log.Warn($"Update download stopped at {result.Received} of {result.Total} bytes."); return null; }
            if (await MatchesAsync(path, update, ct)) return path;
            log.Warn($"Update {update.Version} does not match its SHA-256; discarded.");
            File.Delete(path);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            log.Warn($"Update download failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>Whether the file's SHA-256 is the one the manifest gives.</summary>
    private static async Task<bool> MatchesAsync(string path, AvailableUpdate update, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
        return digest.Equals(update.File.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Moves the running executable aside, puts the new one in its place and starts it.</summary>
    public bool ApplyAndRestart(string path)
    {
        if (ExecutablePath is not { } target) return false;
        string aside = target + ".old";
        try
        {
            File.Delete(aside);
            File.Move(target, aside);
            try
            {
                File.Copy(path, target, overwrite: true);
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
            }
            catch
            {
                File.Move(aside, target, overwrite: true);
                throw;
            }
            log.Info("Update in place; the new build is starting.");
            return true;
        }
        catch (Exception ex)
        {
            log.Error("Could not apply the update", ex);
            return false;
        }
    }
}

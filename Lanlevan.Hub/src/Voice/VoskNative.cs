/*
 * Fetches the speech engine as one archive, extracts it to a scratch folder, and checks each
 * library's SHA-256 against a pinned value; only when all four match are they moved into Folder.
 * IsInstalled is a quick length check of what Install left there. EnsureLoaded requires
 * IsInstalled to be true, so DownloadAsync must finish first. EnsureLoaded runs once per process:
 * it loads the libraries and routes the toolkit's imports to the loaded handle. The archive and
 * scratch folder are removed whether the download succeeds, fails or is cancelled.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Lanlevan.Core.Updates;
using Vosk;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// Everything <see cref="VoskEngine"/> stands on: the native recogniser's four libraries.
/// </summary>
internal static class VoskNative
{
    private const string ArchiveUrl =
        "https://cdn.speechfiles.example/releases/speech/vosk-engine-0.3.38.zip";

    public const long ApproximateBytes = 12_000_000;

    /// <summary>
    /// Bytes is the exact file length that IsInstalled compares, and Sha256 is hex text compared
    /// case-insensitively in Install.
    /// </summary>
    private sealed record Library(string Name, long Bytes, string Sha256);

    /// <summary>
    /// EnsureLoaded loads in this order, so the three support libraries are already in the process
    /// before libvosk.dll.
    /// </summary>
    private static readonly Library[] Libraries =
    [
        new("libwinpthread-1.dll", 592_104, "5b60907df42009f1ba437e7f2a6278651be97f4993869105d8a31086138e4570"),
        new("libgcc_s_seh-1.dll", 1_266_641, "e16de83d48247cde2581ec36279102dda00b7d7b36558cad72164e3c4caae0a4"),
        new("libstdc++-6.dll", 19_442_799, "1766f6e252410086c26400ab085e017e7ad5e8993f3d19dda87a13a1e978f0a2"),
        new("libvosk.dll", 25_989_632, "9ee0301e8c29ba7e2219e99664bcb687fe2575d0379b76b3d0be39ccc0112038"),
    ];

    /// <summary>
    /// DropConnections replaces this field, and the downloader reads it through a lambda, so it
    /// always gets the current client.
    /// </summary>
    private static HttpClient _http = DownloadClient.Create();

    public static string Folder =>
        Path.Combine(Lanlevan.Core.Configuration.LanlevanPaths.DataDirectory, "speech", "native");

    /// <summary>
    /// Compares lengths only, without hashing. A missing folder yields false because no file
    /// exists.
    /// </summary>
    public static bool IsInstalled =>
        Libraries.All(library =>
        {
            var file = new FileInfo(Path.Combine(Folder, library.Name));
            return file.Exists && file.Length == library.Bytes;
        });

    public static Task DownloadAsync(IProgress<double> progress, CancellationToken ct) =>
        DownloadFromAsync(ArchiveUrl, progress, ct);

    private static async Task DownloadFromAsync(
        string url, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(SpeechModels.Folder);
        var archive = Path.Combine(SpeechModels.Folder, "vosk-engine.part");
        var unpacked = Path.Combine(SpeechModels.Folder, "native.part");

        try
        {
            var attempt = await new PieceDownloader(
                () => _http,
                DropConnections,
                null,
                null)
                .DownloadAsync(url, archive,
                    new Fractions(progress), false, ct);
            // Received and Total are byte counts, and dividing by 1,048,576 gives whole megabytes,
            // so 5,242,880 of 12,582,912 reads "5 of 12 MB". When Total is not positive no size is
            // known, so the generic message is used.
            if (!attempt.Complete)
            {
                throw new IOException(attempt.Total > 0
                    ? $"The speech engine stopped at {attempt.Received / 1_048_576} of {attempt.Total / 1_048_576} MB."
                    : "The speech engine could not be reached.");
            }

            // Extraction and hashing run on a worker thread. The token stops a start that has not
            // happened yet, and Install checks it between files.
            await Task.Run(() => Install(archive, unpacked, ct), ct);
        }
        finally
        {
            // An abandoned attempt is never resumed.
            try
            {
                File.Delete(archive);
                if (Directory.Exists(unpacked)) Directory.Delete(unpacked, recursive: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Install(string archive, string unpacked, CancellationToken ct)
    {
        // ExtractToDirectory without overwrite throws on an existing file, so leftovers are
        // cleared first.
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, recursive: true);
        ZipFile.ExtractToDirectory(archive, unpacked);

        // A zip is not authenticated, and these load into this process.
        foreach (var library in Libraries)
        {
            ct.ThrowIfCancellationRequested();
            // A library missing from the archive makes OpenRead throw, which aborts the install
            // before anything is moved.
            using var stream = File.OpenRead(Path.Combine(unpacked, library.Name));
            var sha = Convert.ToHexString(SHA256.HashData(stream));
            if (!sha.Equals(library.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The downloaded {library.Name} is not the expected file.");
        }

        // No file reaches Folder unless every hash has passed.
        Directory.CreateDirectory(Folder);
        foreach (var library in Libraries)
        {
            File.Move(Path.Combine(unpacked, library.Name), Path.Combine(Folder, library.Name), overwrite: true);
        }
    }

    /// <summary>
    /// The downloader calls this. Swapping the field before disposing means the factory lambda
    /// hands out the new client, and any failure while disposing the old one is swallowed.
    /// </summary>
    private static void DropConnections()
    {
        var old = _http;
        _http = DownloadClient.Create();
        try
        {
            old.Dispose();
        }
        catch (Exception) { }
    }

    private sealed class Fractions(IProgress<double> fraction) : IProgress<DownloadProgress>
    {
        /// <summary>
        /// Only the Fraction of each DownloadProgress reaches the caller's progress.
        /// </summary>
        public void Report(DownloadProgress value) => fraction.Report(value.Fraction);
    }

    private static readonly Lock Gate = new();
    /// <summary>
    /// Holds the libvosk.dll handle. A nonzero value also marks that loading and resolver
    /// registration are done.
    /// </summary>
    private static nint _vosk;

    /// <summary>
    /// Hands every managed DLL import of the toolkit's assembly to the shipped library, and
    /// silences the engine's own logging.
    /// </summary>
    public static void EnsureLoaded()
    {
        using var _ = Gate.EnterScope();
        // SetDllImportResolver throws if an assembly already has a resolver, so this guard keeps
        // registration to a single call.
        if (_vosk != nint.Zero) return;
        if (!IsInstalled) throw new FileNotFoundException("The speech engine is not installed.", "libvosk.dll");

        foreach (var library in Libraries)
        {
            var loaded = NativeLibrary.Load(Path.Combine(Folder, library.Name));
            if (library.Name == "libvosk.dll") _vosk = loaded;
        }

        // Any import name starting with libvosk gets the loaded handle. Other names return zero,
        // so the runtime uses its default search for them.
        NativeLibrary.SetDllImportResolver(typeof(Model).Assembly, (name, _, _) =>
            name.StartsWith("libvosk", StringComparison.OrdinalIgnoreCase) ? _vosk : nint.Zero);

        Vosk.Vosk.SetLogLevel(-1);
    }
}

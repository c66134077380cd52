/*
 * Catalogues the speech models each engine runs, chooses an engine and model by language, and
 * fetches, unpacks or removes model files under one data folder. DownloadAsync drives a download
 * in order: an optional native-library step, then either each named part of a multi-part model or
 * the single archive or file. Stretch maps every step's 0..1 progress into its slice of one
 * overall bar. Downloads write to a ".part" file first and only move or extract it once the stream
 * ends, so an interrupted download never leaves a half-written model at its final path. All
 * requests share one static HttpClient.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;

namespace Lanlevan.Hub.Voice;

/// <summary>The speech models Lanlevan can run, and the download that fetches them. Whisper, Vosk and T-one
/// each have their models here; Vosk has one model per language, and T-one is offered for Russian.</summary>
public static class SpeechModels
{
    /// <summary>
    /// A single uncompressed file. Its ApproximateBytes stands in for the length when the server
    /// sends no Content-Length, and it is the model For falls back to.
    /// </summary>
    public static readonly SpeechModel Whisper = new(
        Name: "ggml-base.bin",
        Url: "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin",
        ApproximateBytes: 147_951_465,
        Zipped: false);

    /// <summary>Alpha Cephei's small English model, as a zip.</summary>
    public static readonly SpeechModel VoskEnglish = new(
        Name: "vosk-model-small-en-us-0.15",
        Url: "https://alphacephei.com/vosk/models/vosk-model-small-en-us-0.15.zip",
        ApproximateBytes: 40_000_000,
        Zipped: true);

    /// <summary>Alpha Cephei's small Russian model, as a zip.</summary>
    public static readonly SpeechModel VoskRussian = new(
        Name: "vosk-model-small-ru-0.22",
        Url: "https://alphacephei.com/vosk/models/vosk-model-small-ru-0.22.zip",
        ApproximateBytes: 45_000_000,
        Zipped: true);

    /// <summary>T-Tech's Russian model — 144 MB.</summary>
    public static readonly SpeechModel Tone = new(
        Name: "t-one",
        Url: "",
        ApproximateBytes: 144_193_371,
        Zipped: false,
        Parts: [("model.onnx", "https://huggingface.co/t-tech/T-one/resolve/main/model.onnx")]);

    /// <summary>
    /// Single-file models, extracted archives and the whole-model ".part" files all sit under this
    /// folder.
    /// </summary>
    public static string Folder => Path.Combine(LanlevanPaths.DataDirectory, "speech");

    /// <summary>The keyboard layouts the user has installed.</summary>
    [DllImport("user32.dll")]
    private static extern int GetKeyboardLayoutList(int count,
        [Out] nint[]? layouts);

    /// <summary>
    /// One client is reused by every download rather than created per request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The engines that can listen to a language, the preferred one first.</summary>
    /// <remarks>Russian puts T-one first, then Whisper and Vosk; every other language gets Whisper,
    /// then Vosk.</remarks>
    public static IReadOnlyList<SpeechEngine> EnginesFor(Language language) =>
        language == Language.Russian
            ? [SpeechEngine.Tone, SpeechEngine.Whisper, SpeechEngine.Vosk]
            : [SpeechEngine.Whisper, SpeechEngine.Vosk];

    /// <summary>The engine to install for a language — the first one it comes to.</summary>
    public static SpeechEngine BestFor(Language language) => EnginesFor(language)[0];

    /// <summary>Whether the system's culture or one of its keyboard layouts points to Russian.</summary>
    public static bool SystemSpeaksRussian()
    {
        // Matched against the two-letter ISO names of both the UI culture and the formatting
        // culture; a match on either returns true without checking keyboard layouts.
        string[] languages = ["ru", "uk", "be", "kk", "ky", "tg", "uz", "tk"];
        if (languages.Contains(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ||
            languages.Contains(CultureInfo.CurrentCulture.TwoLetterISOLanguageName))
            return true;

        // The languages the user has added will not show in the culture, but their keyboard layouts do.
        // 25 in the primary language bits of a layout is Russian.
        try
        {
            // At most 64 layouts are read, and the returned count limits the scan to the filled
            // entries, so unused zero slots are ignored.
            var layouts = new nint[64];
            var count = GetKeyboardLayoutList(layouts.Length, layouts);
            // The mask keeps the low ten bits of each layout handle before the comparison.
            return layouts.Take(count).Any(layout => (layout & 0x3FF) == 25);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not Windows.
            return false;
        }
    }

    /// <summary>
    /// Removes a model from disk; a model that is not there is left alone without error.
    /// </summary>
    public static void Delete(SpeechModel model)
    {
        // Zipped and multi-part models occupy a directory, which is deleted recursively with
        // everything in it; other models are one file.
        if (model.Zipped || model.Parts is not null)
        {
            if (Directory.Exists(model.Path))
                Directory.Delete(model.Path, true);
        }
        else if (File.Exists(model.Path))
        {
            File.Delete(model.Path);
        }
    }

    /// <summary>The model an engine runs for a language.</summary>
    public static SpeechModel For(SpeechEngine engine, Language language) =>
        engine switch
        {
            SpeechEngine.Vosk => language == Language.Russian ? VoskRussian : VoskEnglish,
            SpeechEngine.Tone => language == Language.Russian ? Tone : Whisper,
            _ => Whisper
        };

    /// <summary>Downloads a model, reporting 0..1.</summary>
    public static async Task DownloadAsync(SpeechModel model, IProgress<double> progress, CancellationToken ct)
    {
        // One number for the whole bar. The native library comes first, so it takes the part of it it
        // weighs.
        var engine = model.EngineBytesToDownload;
        // Clamped to at least 1 so the share below never divides by zero. Example: 10 MB of native
        // library in a 50 MB total gives it 0..0.2 of the bar and leaves 0.2..1.0 for the model.
        var total = Math.Max(1, model.BytesToDownload);

        if (engine > 0)
            await VoskNative.DownloadAsync(new Stretch(progress, 0, engine / (double)total), ct);

        // Each part gets an equal slice, i/n to (i+1)/n, whatever its size. Parts already on disk
        // are skipped, so a repeated call fetches only the missing ones. With two parts, the
        // second reports into 0.5..1.0.
        if (model.Parts is not null)
        {
            for (var i = 0; i < model.Parts.Count; i++)
            {
                var part = Path.Combine(model.Path, model.Parts[i].Path);
                if (!File.Exists(part))
                    await DownloadFileAsync(model.Parts[i].Url, part, 0,
                        new Stretch(progress, i / (double)model.Parts.Count, 1.0 / model.Parts.Count), ct);
            }
        }
        else if (!model.HasFiles)
        {
            // Skipped when the model's files are already present.
            await DownloadFilesAsync(model,
                new Stretch(progress, engine / (double)total, 1 - engine / (double)total), ct);
        }

        // Sent last so the bar ends full even when every step was skipped.
        progress.Report(1);
    }

    private async static Task DownloadFileAsync(
        string url, string path, long approximate, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The bytes go to a sibling ".part" file; the real path only appears once the whole body
        // is written.
        var part = path + ".part";
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                // Parts are passed 0 as approximate, so without a Content-Length the divisor
                // becomes 1 and the report reaches the Math.Min cap of 1 after the first chunk.
                var length = response.Content.Headers.ContentLength ?? approximate;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(part);

                var buffer = new byte[81_920];
                long read = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, count), ct);
                    read += count;
                    // Example: with a length of 1000 bytes and 250 read, this reports 0.25;
                    // Math.Min holds it at 1 if the body runs longer than announced.
                    progress.Report(Math.Min(1, read / (double)Math.Max(1, length)));
                }
            }

            // The using block above has closed the file by now, so it can be moved; true
            // overwrites an older copy at the target.
            File.Move(part, path, true);
        }
        finally
        {
            // Runs on success, failure or cancellation. After a successful move the ".part" file
            // is already gone, and an IOException here is swallowed so it cannot replace the
            // exception that ended the download.
            try { File.Delete(part); }
            catch (IOException) { }
        }
    }

    private async static Task DownloadFilesAsync(
        SpeechModel model, IProgress<double> progress, CancellationToken ct)
    {
        // Named after the model in the shared folder, not beside model.Path.
        var part = Path.Combine(Folder, model.Name + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(model.Path)!);

        try
        {
            using (var response = await Http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                var length = response.Content.Headers.ContentLength ?? model.ApproximateBytes;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(part);

                var buffer = new byte[81_920];
                long read = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, count), ct);
                    read += count;
                    progress.Report(Math.Min(1, read / (double)Math.Max(1, length)));
                }
            }

            if (model.Zipped)
            {
                // Any earlier copy is removed first so its files cannot mix with the new
                // extraction.
                if (Directory.Exists(model.Path))
                    Directory.Delete(model.Path, true);
                // Extracted into the shared folder rather than model.Path, so the archive's own
                // entry paths decide where the files land. Task.Run keeps the blocking extraction
                // off the caller's thread.
                await Task.Run(() => ZipFile.ExtractToDirectory(part, Folder, overwriteFiles: true), ct);
            }
            else
            {
                File.Move(part, model.Path, true);
            }
        }
        finally
        {
            try { File.Delete(part); }
            catch (IOException) { }
        }
    }

    /// <summary>A part of the bar, given by a report of 0..1.</summary>
    private sealed class Stretch(IProgress<double> whole, double start, double length) : IProgress<double>
    {
        /// <summary>
        /// Example: start 0.2 and length 0.8 turn a report of 0.5 into 0.2 + 0.4 = 0.6 on the whole
        /// bar.
        /// </summary>
        public void Report(double value) => whole.Report(start + value * length);
    }
}

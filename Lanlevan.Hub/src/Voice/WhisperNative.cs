/*
 * Copies the native Whisper libraries embedded in this assembly into runtimes/win-x64 under
 * Folder, then points the Whisper.net loader there and restricts it to the CPU runtime. The lock
 * and flag make this happen once per process, and later calls return at once.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Whisper.net.LibraryLoader;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// The native Whisper libraries, carried in this assembly as resources.
/// </summary>
internal static class WhisperNative
{
    private static readonly string[] Libraries =
    [
        "ggml-base-whisper.dll",
        "ggml-cpu-whisper.dll",
        "ggml-whisper.dll",
        "whisper.dll",
    ];

    public static string Folder =>
        Path.Combine(Lanlevan.Core.Configuration.LanlevanPaths.DataDirectory, "speech", "whisper", "native");

    private static readonly Lock Gate = new();
    private static bool _loaded;

    /// <summary>
    /// Puts the libraries where the loader looks and says where that is.
    /// </summary>
    public static void EnsureLoaded()
    {
        using var _ = Gate.EnterScope();
        if (_loaded) return;

        var folder = Path.Combine(Folder, "runtimes", "win-x64");
        Directory.CreateDirectory(folder);

        var assembly = Assembly.GetExecutingAssembly();
        foreach (var library in Libraries)
        {
            var destination = Path.Combine(folder, library);
            // Each resource is named "whisper-native/" plus the file name. A missing resource
            // throws before any later library in the list is copied.
            using var source = assembly.GetManifestResourceStream("whisper-native/" + library)
                ?? throw new FileNotFoundException("Speech library missing from the build.", library);
            // A file is rewritten only if it is missing or its length differs, so an earlier copy
            // of equal length is reused unchanged.
            if (!File.Exists(destination) || new FileInfo(destination).Length != source.Length)
            {
                using var output = File.Create(destination);
                source.CopyTo(output);
            }
        }

        RuntimeOptions.LibraryPath = Path.Combine(Folder, "whisper.dll");
        RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cpu];
        _loaded = true;
    }
}

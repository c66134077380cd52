/*
 * Describes a downloadable speech model and works out, from the files on disk, where it lives,
 * whether it is present and how much is left to download. A plain single file sits under a
 * "whisper" subfolder. A zipped model, or one made of parts, gets its own folder named after it. A
 * zipped model counts as installed only once the engine library is there too.
 */
using System.IO;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// A speech model the app can download, and whether its files are on this computer.
/// </summary>
public sealed record SpeechModel(string Name, string Url, long ApproximateBytes, bool Zipped,
    IReadOnlyList<(string Path, string Url)>? Parts = null)
{
    /// <summary>Where it lives.</summary>
    public string Path => !Zipped && Parts is null
        ? System.IO.Path.Combine(SpeechModels.Folder, "whisper", Name)
        : System.IO.Path.Combine(SpeechModels.Folder, Name);

    /// <summary>Whether the files it needs are there.</summary>
    internal bool HasFiles => Parts is null
        ? !Zipped ? File.Exists(Path) : File.Exists(System.IO.Path.Combine(Path, "am", "final.mdl"))
        : Parts.All(part => File.Exists(System.IO.Path.Combine(Path, part.Path)));

    /// <summary>Installed and usable, not just downloaded - a zipped model also needs the engine's library.</summary>
    public bool IsInstalled => HasFiles && (!NeedsEngine || VoskNative.IsInstalled);

    /// <summary>What getting this model costs, roughly, including the engine's library when the model needs it.</summary>
    public long BytesToDownload => (HasFiles ? 0 : ApproximateBytes) + EngineBytesToDownload;

    /// <summary>
    /// This size is added only while the library is missing, and never for a model that is not
    /// zipped.
    /// </summary>
    internal long EngineBytesToDownload => NeedsEngine && !VoskNative.IsInstalled ? 12_000_000L : 0;

    private bool NeedsEngine => Zipped;
}

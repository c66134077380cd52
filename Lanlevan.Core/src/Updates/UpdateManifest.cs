/*
 * Data model for a published update manifest: a version, the file to launch, an optional changelog
 * with two texts, and the downloadable files with their locations and digests. Settable properties
 * with non-null defaults mean a field missing from the JSON reads as an empty string or an empty
 * list. FileNamed finds a listed file regardless of case, and LocalizedText.For picks one of its
 * two texts, falling back to the other.
 */
using System.Linq;

using System.Text.Json.Serialization;

namespace Lanlevan.Core.Updates;

/// <summary>The published description of an update.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    /// <summary>What to start once the old build is gone — <see cref="ManifestFile.Name"/> of one of <see cref="Files"/>.</summary>
    public string Launch { get; set; } = "";
	public ManifestChangelog? Changelog { get; set; }
    public List<ManifestFile> Files { get; set; } = [];
    public bool Required { get; set; }

    /// <summary>
    /// Returns the first entry whose name matches ignoring case, or null when none does.
    /// </summary>
    public ManifestFile? FileNamed(string name)
        => Files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
}

public sealed class ManifestChangelog
{
    public LocalizedText? Short { get; set; }
    public LocalizedText? Long  { get; set; }
}

public sealed class LocalizedText
{
    [JsonConverter(typeof(ChangelogFile.TextConverter))]
    public string En { get; set; } = "";
    [JsonConverter(typeof(ChangelogFile.TextConverter))]
    public string Ru { get; set; } = "";

    /// <summary>The language the interface is showing, falling back to the other when that one is empty.</summary>
    public string For(bool russian)
    {
        string first  = russian ? Ru : En;
        string second = russian ? En : Ru;
        // With russian true, a blank Ru and an En of " New " give "New"; when both are blank the
        // result is an empty string.
        return (string.IsNullOrWhiteSpace(first) ? second : first).Trim();
    }
}

public sealed class ManifestFile
{
    public string Name { get; set; } = "";              // relative path under install root
    public string Url  { get; set; } = "";              // full URL
    public string Sha256 { get; set; } = "";            // hex-encoded SHA256 digest
}

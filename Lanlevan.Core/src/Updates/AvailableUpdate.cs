namespace Lanlevan.Core.Updates;

/// <summary>A newer build than this one: its version, the file to fetch, its changelog and whether it must be taken.</summary>
public sealed record AvailableUpdate(string Version, ManifestFile File, ManifestChangelog? Changelog, bool Required);

/*
 * Pairs a loaded manifest and its HTML and folder with its optional catalog listing. Tags and
 * HiddenTags fall back to new empty lists when there is no listing, so callers never get null.
 */
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>A Widget as it sits on disk, plus whatever the catalog lists for it.</summary>
/// <param name="Listing">The catalog entry, if any.</param>
/// <param name="Revision">Compared to spot a change.</param>
/// <param name="Locked">Premium widget on a machine without premium.</param>
public sealed record InstalledPack(
    PackManifest Manifest,
    string Html,
    string Folder,
    PackCatalogEntry? Listing,
    string Revision,
    bool Locked = false)
{
    public string Id => Manifest.Id;
    public IReadOnlyList<StyleTag> Tags => Listing?.Tags ?? new List<StyleTag>();
    public IReadOnlyList<string> HiddenTags => Listing?.HiddenTags ?? new List<string>();
    /// <summary>The streamer starred it; set by PackLibrary from the hub settings on each lookup.</summary>
    public bool Starred { get; init; }
}

/*
 * Models the store's catalog as two lists of entries, free and premium. Each entry repeats the
 * manifest's identity and text fields and adds what is needed to fetch and present the widget:
 * download location, hash, size, preview, tags and dates. PackRecommend optionally narrows which
 * apps, categories, platforms and playtime an entry suits.
 */
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>What a catalog entry adds on top of the manifest.</summary>
public sealed class PackCatalogEntry
{
    public string Id { get; set; } = "";
    public LocalizedText? Name { get; set; } = new();
    public LocalizedText? Description { get; set; } = new();
    public LocalizedText? ShortDescription { get; set; } = new();
    public string Author { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    public int Version { get; set; } = 1;
    public string MinAppVersion { get; set; } = "";
    public List<StyleTag> Tags { get; set; } = new();
    /// <summary>Tags that are not shown with the others.</summary>
    public List<string> HiddenTags { get; set; } = new();
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Preview { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// This is a premium flag on the entry itself, separate from which of the catalog's two lists
    /// the entry sits in.
    /// </summary>
    public bool Premium { get; set; }
    /// <summary>
    /// Release and update dates. Either can be left out.
    /// </summary>
    public DateTimeOffset? Released { get; set; }
    public DateTimeOffset? Updated { get; set; }
    public PackRecommend? Recommend { get; set; }
    /// <summary>
    /// Plain integer that stays 0 when the catalog leaves it out.
    /// </summary>
    public int Boost { get; set; }
}

/// <summary>
/// Apps this Widget suits and how strongly.
/// </summary>
public sealed class PackRecommend
{
    public string? Chat { get; set; }
    public List<string> Categories { get; set; } = new();
    public List<string> Apps { get; set; } = new();
    public List<string> Platforms { get; set; } = new();
    /// <summary>Minimum playtime in hours.</summary>
    public double? MinHours { get; set; }
    public bool Only { get; set; }
}

/// <summary>
/// Shape of the store's catalog.
/// </summary>
public sealed class PackCatalog
{
    public List<PackCatalogEntry> Widgets { get; set; } = new();
    public List<PackCatalogEntry> Premium { get; set; } = new();
}

/*
 * Describes a widget as read from its manifest and derives from it the parts the viewer may move
 * and the full set of game ids it applies to. PackManifest holds text, permission lists, size and
 * styling data, and optionally a PackWatcher, a PackPreview and PackPart entries. Styled,
 * MovableParts and AllGames are computed on every read from those fields, so they reflect later
 * changes to the lists. AllGames appends the watcher's Process to Games and drops repeats ignoring
 * case, keeping the first spelling seen. PackPart.IsId is the rule MovableParts uses to drop
 * unusable parts.
 */
using System.Text.Json;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>widget.json — name, intent, what it writes.</summary>
public sealed class PackManifest
{
    /// <summary>
    /// InstalledPack.Id reads this value, and it defaults to empty rather than null.
    /// </summary>
    public string Id { get; set; } = "";
    public LocalizedText? Name { get; set; } = new();
    public LocalizedText? Description { get; set; } = new();
    public LocalizedText? ShortDescription { get; set; } = new();
    public string Author { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    /// <summary>
    /// Stays 1 when the manifest gives no version, because the deserializer leaves the initializer
    /// in place for a missing property.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>Oldest app version it runs on. Empty means no requirement.</summary>
    public string MinAppVersion { get; set; } = "";
    public List<StyleSizeRule> Sizes { get; set; } = new();
    public List<StyleOption> Settings { get; set; } = new();
    /// <summary>Settings the widget reads.</summary>
    public List<string> Uses { get; set; } = new();
    /// <summary>Settings the widget writes.</summary>
    public List<string> Writes { get; set; } = new();
    /// <summary>Why each read and write is needed, keyed by setting id.</summary>
    public Dictionary<string, LocalizedText?> Reasons { get; set; } = new();
    /// <summary>Settings folders the widget can touch.</summary>
    public List<string> Folders { get; set; } = new();
    /// <summary>Sites the widget's code may talk to.</summary>
    public List<string> Hosts { get; set; } = new();
    /// <summary>Hosts the widget is allowed to show inside itself.</summary>
    public List<string> Embeds { get; set; } = new();
    /// <summary>Game ids this widget supports, like ["csgo2"].</summary>
    public List<string> Games { get; set; } = new();
    /// <summary>How the widget's .html is sized.</summary>
    public StyleSize? Size { get; set; }
    /// <summary>Optional helper that passes values from a running program to the widget.</summary>
    public PackWatcher? Watcher { get; set; }
    /// <summary>Pieces the widget lets the viewer move.</summary>
    public List<PackPart> Parts { get; set; } = new();
    /// <summary>Whether the preview takes pointer input.</summary>
    public bool PreviewPointer { get; set; }
    /// <summary>How the widget is previewed.</summary>
    public PackPreview? Preview { get; set; }
    /// <summary>A string or true turns styling on.</summary>
    public JsonElement? Styles { get; set; }

    /// <summary>True when Styles is a string or true.</summary>
    public bool Styled => Styles is { ValueKind: JsonValueKind.String or JsonValueKind.True };

    /// <summary>Up to 12 Parts with a valid id, one per id. Those are the ones the app lets you move.</summary>
    public IReadOnlyList<PackPart> MovableParts
    {
        // Builds a fresh list on every read, so callers may change the result without touching
        // Parts.
        get
        {
            var serve = new List<PackPart>();
            // Order matters: invalid ids are dropped first, then only the first part with each id
            // is kept, and only then are twelve taken, so duplicates and bad ids never use up a
            // slot. DistinctBy compares ids case-sensitively, so "a" and "A" both stay. Example:
            // ids a, a, "bad id!", b give a and b.
            serve.AddRange(Parts
                .Where(p => PackPart.IsId(p.Id))
                .DistinctBy(p => p.Id)
                .Take(12));
            return serve;
        }
    }

    /// <summary>The widget's games plus the watcher's process, without duplicates.</summary>
    public IEnumerable<string> AllGames => Games
        .Concat(Watcher is null ? Array.Empty<string>() : [Watcher.Process])
        .Distinct(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A helper script that watches a program and hands what it finds to the widget.
/// </summary>
public sealed class PackWatcher
{
    /// <summary>The helper script's file name.</summary>
    public string Script { get; set; } = "watcher.js";
    /// <summary>The game's Windows process name.</summary>
    public string Process { get; set; } = "";
    /// <summary>Settings the watcher writes.</summary>
    public List<string> Writes { get; set; } = new();
    /// <summary>Keys the watcher reports.</summary>
    public List<string> Keys { get; set; } = new();
    /// <summary>Shown above the list.</summary>
    public LocalizedText Title { get; set; } = new();
    /// <summary>A short note under the title.</summary>
    public LocalizedText Hint { get; set; } = new();
    /// <summary>Marks the watcher as experimental.</summary>
    public bool Experimental { get; set; }
}

/// <summary>Preview options of a widget.</summary>
public sealed class PackPreview
{
    /// <summary>When the preview is shown.</summary>
    public ShowRule? ShowWhen { get; set; }
}

/// <summary>A marked spot inside a widget that the app lets the viewer move.</summary>
public sealed class PackPart
{
    /// <summary>ASCII letters, digits, - and _, 1 to 32 characters.</summary>
    public static bool IsId(string id) => id is { Length: > 0 and <= 32 }
        && id.All(c => char.IsAsciiLetter(c) || char.IsAsciiDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// Has to pass IsId for the part to appear in MovableParts; the empty default and null both
    /// fail, since the length pattern never matches them.
    /// </summary>
    public string Id { get; set; } = "";
    public LocalizedText Name { get; set; } = new();
}

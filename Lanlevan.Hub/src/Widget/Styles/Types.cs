/*
 * Defines the JSON shapes that a style pack's manifest and the published catalogue deserialise
 * into, along with the widget ids they point at. Widget ids from manifests or pages go through
 * WidgetKinds.Parse. It maps the two singular stock ids onto the stock kinds and otherwise keeps
 * only ids that StyleLibrary.IsValidId accepts. Texts and tags use custom converters, so either a
 * bare string or a keyed object is read, and both are written back in a form their reader takes
 * again. StyleOption forms a tree through Fields, and its copy helpers are shallow, so a copy
 * shares nested lists, texts and rules with the original.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Lanlevan.Core.Localization;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// Identifies which stream widget a style is for. Open-ended: each installed
/// style pack declares its own id. Only the stock ids are members.
/// </summary>
public readonly record struct WidgetKind(string Id)
{
    /// <summary>
    /// Equality is by Id with ordinal string comparison, so the kind Parse returns for "poll"
    /// compares equal to Poll.
    /// </summary>
    public static readonly WidgetKind Poll = new("effects-voting");
    public static readonly WidgetKind History = new("effects-history");

    public override string ToString() => Id;
}

public static class WidgetKinds
{
    /// <summary>
    /// Matched with exact, case-sensitive comparison, so "Poll" or "POLL" is not legacy.
    /// </summary>
    private static readonly string[] Legacy = ["poll", "history"];

    /// <summary>
    /// A pack addressed by the pre-1.8 singular id.
    /// </summary>
    public static bool IsLegacy(string widget) => Legacy.Contains(widget);

    /// <summary>
    /// Resolves a widget id from a manifest, a store URL or the page query.
    /// The stock widgets keep their historical singular ids; any other id
    /// names its own folder under <c>Widgets/</c>. Null for ids that are not
    /// filesystem-safe, since one is used directly as a directory name.
    /// </summary>
    public static WidgetKind? Parse(string? id) => id switch
    {
        "poll" => WidgetKind.Poll,
        "history" => WidgetKind.History,
        _ when id is not null && StyleLibrary.IsValidId(id) => new(id),
        _ => null,
    };

    /// <summary>
    /// The id a widget's pages call themselves when they report their style.
    /// Distinct from <see cref="WidgetKind.Id"/>: every kind but the history
    /// widget reports itself as "poll".
    /// </summary>
    public static string LegacyId(this WidgetKind kind) =>
        kind == WidgetKind.History ? "history" : "poll";

    /// <summary>
    /// The widget a pack's skins belong on, keyed by the pack's manifest id.
    /// A widget is itself a folder under <c>Widgets/</c>, so its pack id is
    /// the widget id. Null for unstyled packs.
    /// </summary>
    public static WidgetKind? StyleKind(this Packs.InstalledPack pack) =>
        pack.Manifest.Styled ? new WidgetKind(pack.Id) : null;
}

/// <summary>
/// A string carrying per-language values. Deserialises from either a plain
/// JSON string (English) or a JSON object keyed by <see cref="Language"/>.
/// </summary>
[JsonConverter(typeof(LocalizedTextConverter))]
public sealed class LocalizedText
{
    /// <summary>
    /// Keys compare ignoring case, so an "english" key from JSON is still found by the English
    /// lookup in Get.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back from the asked language, to English, to whichever value the dictionary enumerates
    /// first, and skips empty strings in the first two steps. With {English: "Hi", German: ""},
    /// asking for German yields "Hi". An empty dictionary yields "", and the last step may also
    /// return an empty string.
    /// </summary>
    public string Get(Language language)
    {
        // The lookup key is the language's ToString() text, so stored keys must match those names,
        // ignoring case.
        if (Values.TryGetValue(language.ToString(), out var match) && match.Length > 0)
            return match;
        if (Values.TryGetValue(nameof(Language.English), out var english) && english.Length > 0)
            return english;
        return Values.Values.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Reads Strings.Current on every access, so the text follows a language switch without being
    /// parsed again.
    /// </summary>
    public string Current => Get(Strings.Current);

    public override string ToString() => Current;
}

/// <summary>Reads either a plain JSON string or a keyed-object form.</summary>
internal sealed class LocalizedTextConverter : JsonConverter<LocalizedText>
{
    public override LocalizedText Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = new LocalizedText();
        // A bare string is stored only as the English value, so every other language falls back to
        // it.
        if (reader.TokenType == JsonTokenType.String)
        {
            text.Values[nameof(Language.English)] = reader.GetString() ?? "";
            return text;
        }
        // ParseValue consumes the whole value and leaves the reader after it, as a converter must.
        // An array or number yields an empty text rather than an error, and non-string members are
        // dropped.
        using var document = JsonDocument.ParseValue(ref reader);
        if (document.RootElement.ValueKind == JsonValueKind.Object)
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String)
                    text.Values[property.Name] = property.Value.GetString() ?? "";
        return text;
    }

    /// <summary>
    /// Always writes the object form, even for a text that was read from a bare string, and Read
    /// accepts that form back.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, LocalizedText value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (key, text) in value.Values)
            writer.WriteString(key, text);
        writer.WriteEndObject();
    }
}

/// <summary>
/// A filter tag. Either a plain string (the exact tag text) or an object
/// separating its stored form (<see cref="Id"/>, what vote metadata carries)
/// from the label and colour shown for it.
/// </summary>
[JsonConverter(typeof(StyleTagConverter))]
public sealed partial class StyleTag
{
    public string Id { get; set; } = "";
    public LocalizedText? Text { get; set; }

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex ColourPattern();

    /// <summary>
    /// The display colour as written; <see cref="ValidColor"/> holds it only
    /// when it is well-formed.
    /// </summary>
    public string? Color { get; set; }
    /// <summary>
    /// Requires exactly six hex digits after #: "#FFaa00" passes, while "#FFF", "red" or a null
    /// Color give null.
    /// </summary>
    public string? ValidColor => Color is { } colour && ColourPattern().IsMatch(colour) ? colour : null;
}

/// <summary>Reads either a plain tag string or an object form.</summary>
internal sealed class StyleTagConverter : JsonConverter<StyleTag>
{
    public override StyleTag Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A bare string becomes the Id, with no label and no colour.
        if (reader.TokenType == JsonTokenType.String)
            return new StyleTag { Id = reader.GetString() ?? "" };
        using var document = JsonDocument.ParseValue(ref reader);
        var tag = new StyleTag();
        // A number, array or other non-object value yields an empty tag rather than an error.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return tag;
        // Property names match ignoring case and unknown ones are skipped. A non-string id or
        // color is ignored rather than failing the read.
        foreach (var property in document.RootElement.EnumerateObject())
            switch (property.Name.ToLowerInvariant())
            {
                case "id":
                    if (property.Value.ValueKind == JsonValueKind.String)
                        tag.Id = property.Value.GetString() ?? "";
                    break;
                case "text":
                    // Passed back through the serializer, so LocalizedTextConverter handles either
                    // text form here too.
                    tag.Text = property.Value.Deserialize<LocalizedText>(options);
                    break;
                case "color":
                    if (property.Value.ValueKind == JsonValueKind.String)
                        tag.Color = property.Value.GetString();
                    break;
            }
        // An object without an id falls back to its English label, lowercased.
        if (tag.Id.Length == 0 && tag.Text is not null)
            tag.Id = tag.Text.Get(Language.English).ToLowerInvariant();
        // An object {text: {English: "Fire"}} arrives here with Id "fire". One whose text holds no
        // values keeps an empty Id.
        return tag;
    }

    public override void Write(Utf8JsonWriter writer, StyleTag value, JsonSerializerOptions options)
    {
        // A tag with only an Id is written back as a bare string, so plain-string tags round-trip
        // unchanged.
        if (value.Text is null && value.Color is null)
        {
            writer.WriteStringValue(value.Id);
            return;
        }
        writer.WriteStartObject();
        // Property names are the lowercased member names, which Read matches case-insensitively.
        writer.WriteString(nameof(StyleTag.Id).ToLowerInvariant(), value.Id);
        if (value.Text is not null)
        {
            writer.WritePropertyName(nameof(StyleTag.Text).ToLowerInvariant());
            JsonSerializer.Serialize(writer, value.Text, options);
        }
        // Color is written as stored, even when ValidColor would reject it.
        if (value.Color is not null)
            writer.WriteString(nameof(StyleTag.Color).ToLowerInvariant(), value.Color);
        writer.WriteEndObject();
    }
}

/// <summary>One choice of an enumerated option.</summary>
public sealed class StyleChoice
{
    public string Value { get; set; } = "";
    public LocalizedText Label { get; set; } = new();
}

/// <summary>
/// An option the Hub exposes without knowing what it means.
/// </summary>
public sealed class StyleOption
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public LocalizedText Label { get; set; } = new();
    /// <summary>
    /// Stays the default JsonElement, whose ValueKind is Undefined, when the manifest gives no
    /// default. Check ValueKind before calling any accessor.
    /// </summary>
    public JsonElement Default { get; set; }
    public List<StyleChoice> Choices { get; set; } = [];

    /// <summary>
    /// A null bound leaves that side open.
    /// </summary>
    public int? Min { get; set; }
    public int? Max { get; set; }

    /// <summary>
    /// A colour that takes transparency as well as a hue.
    /// </summary>
    public bool Alpha { get; set; }

    /// <summary>What the number steps by, where a whole leap is too coarse.</summary>
    public double? Step { get; set; }

    /// <summary>
    /// Lets the group appear a second time, with its own values.
    /// </summary>
    public bool Duplicate { get; set; }

    /// <summary>
    /// On a group, names the bool child that switches the row.
    /// </summary>
    public string? RowSwitch { get; set; }

    public LocalizedText RowTitle { get; set; } = new();

    /// <summary>Preview-only: put the widget in a state where this is on.</summary>
    public bool Live { get; set; }

    /// <summary>One value for every style that declares it.</summary>
    public bool Shared { get; set; }

    /// <summary>
    /// A bool that decides what the page looks like.
    /// </summary>
    public bool Look { get; set; }

    /// <summary>
    /// Marks a thing the widget does that it was not made for.
    /// </summary>
    public bool Experimental { get; set; }

    /// <summary>Offers a button that fills the option in.</summary>
    public bool Random { get; set; }
    public LocalizedText Zero { get; set; } = new();
    public StreamStartRule? OnStreamStart { get; set; }
    public LocalizedText Hint { get; set; } = new();
    public LocalizedText Text { get; set; } = new();
    public List<string> Accept { get; set; } = [];
    public ShowRule? ShowWhen { get; set; }
    public bool Hidden { get; set; }
    public ShowRule? ActiveWhen { get; set; }
    public string? Group { get; set; }
    public string? Url { get; set; }
    public string? Service { get; set; }
    public JsonElement? Reward { get; set; }
    /// <summary>
    /// Child options of a group. Each child is itself a StyleOption, so nesting can go to any
    /// depth.
    /// </summary>
    public List<StyleOption> Fields { get; set; } = [];

    /// <summary>
    /// Makes a shallow copy: the clone shares Choices, Fields, the texts and the rules with the
    /// original, so editing one of those lists through the copy edits the original as well. Only
    /// Key belongs to the copy alone.
    /// </summary>
    public StyleOption WithKey(string key)
    {
        var copy = (StyleOption)MemberwiseClone();
        copy.Key = key;
        return copy;
    }

    /// <summary>
    /// Keeps the choices whose Value is in allowed, in their original order. Choices a, b, c with
    /// allowed {c, a} give a, c, and an empty allowed leaves none. Choices becomes a new list, but
    /// everything else is shared as in WithKey.
    /// </summary>
    public StyleOption Narrowed(IReadOnlyCollection<string> allowed)
    {
        var copy = (StyleOption)MemberwiseClone();
        copy.Choices = Choices.Where(c => allowed.Contains(c.Value)).ToList();
        return copy;
    }

    /// <summary>
    /// The key shown in the settings window, where it differs from the one
    /// the styles store.
    /// </summary>
    public string? Display { get; set; }

    /// <summary>A colour's original value, offered by the colour dialog to go back to.</summary>
    public string? Original { get; set; }

    /// <summary>Shows the option's rows as a list the streamer adds to and reorders.</summary>
    public bool List { get; set; }

    /// <summary>Which parts of a list fold away ("rows" folds each row under its header).</summary>
    public List<string> Collapse { get; set; } = [];

    /// <summary>The most rows a list takes; null leaves the editor's own cap.</summary>
    public int? ListMax { get; set; }

    /// <summary>The field a list's rows are told apart by.</summary>
    public string? Field { get; set; }
}

/// <summary>When an option shows, in terms of the state the widget reports.</summary>
public sealed class ShowRule
{
    public bool? Watching { get; set; }

    /// <summary>Which tracked game the option belongs to.</summary>
    public JsonElement? Game { get; set; }

    /// <summary>
    /// The names <see cref="Game"/> holds, whether it is one string or a list.
    /// </summary>
    public IReadOnlyList<string> Games =>
        Game is { } e
            ? e.ValueKind switch
            {
                JsonValueKind.Array => [.. e.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()!)],
                JsonValueKind.String => [e.GetString()!],
                _ => [],
            }
            : [];

    public Dictionary<string, JsonElement> Settings { get; set; } = new();
}

/// <summary>
/// Fills an option in when a stream starts.
/// </summary>
public sealed class StreamStartRule
{
    public JsonElement? Value { get; set; }

    public string? When { get; set; }
}

public sealed class StyleSize
{
    /// <summary>
    /// These defaults apply only when a size object is present but omits a side. A manifest with no
    /// size leaves StyleManifest.Size null.
    /// </summary>
    public int Width { get; set; } = 420;
    public int Height { get; set; } = 560;
}

/// <summary>A conditional size override: applies when every <c>when</c> pair matches.</summary>
public sealed class StyleSizeRule
{
    public int Width { get; set; }
    public int Height { get; set; }
    public Dictionary<string, JsonElement> When { get; set; } = new();
}

public sealed class StyleManifest
{
    public string Id { get; set; } = "";
    public string Widget { get; set; } = "";
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public string Author { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when the manifest omits a version.
    /// </summary>
    public int Version { get; set; } = 1;
    public string MinAppVersion { get; set; } = "";
    public StyleSize? Size { get; set; }
    public int? MinWidgetVersion { get; set; }
    public int? MaxWidgetVersion { get; set; }
    public List<StyleSizeRule> Sizes { get; set; } = [];
    public List<StyleOption> Options { get; set; } = [];
    public Dictionary<string, List<string>> Limits { get; set; } = new();

    /// <summary>
    /// Recomputed from the raw Widget string on every access. It is null when the string is neither
    /// a singular stock id nor accepted by IsValidId.
    /// </summary>
    public WidgetKind? Kind => WidgetKinds.Parse(Widget);
    public bool Legacy => WidgetKinds.IsLegacy(Widget);

    /// <summary>
    /// A missing bound always passes, and both bounds are inclusive. With Min 2 and Max null,
    /// versions 2 and 7 fit but 1 does not.
    /// </summary>
    public bool Fits(int widgetVersion) =>
        (MinWidgetVersion is not { } min || widgetVersion >= min) &&
        (MaxWidgetVersion is not { } max || widgetVersion <= max);
}

/// <summary>One entry in the published catalogue.</summary>
public sealed class CatalogEntry
{
    public string Id { get; set; } = "";
    public string Widget { get; set; } = "";
    public LocalizedText Name { get; set; } = new();
    public LocalizedText Description { get; set; } = new();
    public string Author { get; set; } = "";
    public string AuthorUrl { get; set; } = "";
    public int Version { get; set; } = 1;
    public string MinAppVersion { get; set; } = "";
    /// <summary>
    /// Each tag may be in plain or object form, while HiddenTags are plain strings only.
    /// </summary>
    public List<StyleTag> Tags { get; set; } = [];
    public List<string> HiddenTags { get; set; } = [];
    public int? MinWidgetVersion { get; set; }
    public int? MaxWidgetVersion { get; set; }
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class Catalog
{
    /// <summary>
    /// Stays an empty list rather than null when the catalogue JSON has no styles array.
    /// </summary>
    public List<CatalogEntry> Styles { get; set; } = [];
}

/// <summary>
/// A style that is installed and may be selected, together with where it came
/// from. Built-in styles have a <c>null</c> folder.
/// </summary>
public sealed record InstalledStyle(
    StyleManifest Manifest,
    string Html,
    string? Folder,
    CatalogEntry? Listing,
    bool Bundled = false)
{
    /// <summary>
    /// Derived from Folder alone. Bundled is a separate positional flag that defaults to false.
    /// </summary>
    public bool BuiltIn => Folder is null;
    public string Id => Manifest.Id;
    /// <summary>
    /// Tags come only from the catalogue listing, since StyleManifest carries none, so a style with
    /// no Listing has an empty list.
    /// </summary>
    public IReadOnlyList<StyleTag> Tags => Listing?.Tags ?? [];
}

/*
 * Loads a release manifest and pulls out its short and long changelog blocks in English and
 * Russian: Read parses, Localized picks each block, TryGet matches keys ignoring case, and Text
 * flattens values, for UpdateManifest's texts as well (TextConverter).
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlevan.Core.Updates;

/// <summary>
/// Reads the release manifest's changelog block (short card, long card) with
/// plain JsonDocument, no schema class.
/// </summary>
public static class ChangelogFile
{
    public static ManifestChangelog Read(string path)
    {
        // Drops a leading byte order mark so parsing starts at the JSON itself; a missing file
        // throws here.
        var text = File.ReadAllText(path).TrimStart('\uFEFF');
        using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        var root = doc.RootElement;
        return new ManifestChangelog
        {
            Short = Localized(root, "short"),
            Long = Localized(root, "long"),
        };
    }

    static LocalizedText? Localized(JsonElement root, string name)
    {
        // An absent or non-object block gives null, while a missing language inside a present
        // block gives an empty string.
        if (!TryGet(root, name, out var node) || node.ValueKind != JsonValueKind.Object) return null;
        return new LocalizedText
        {
            En = TryGet(node, "en", out var e) ? Text(e) : "",
            Ru = TryGet(node, "ru", out var r) ? Text(r) : "",
        };
    }

    // A string is taken as it is; an array is its lines joined by newlines.
    static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Array => string.Join("\n", value.EnumerateArray().Select(line => line.GetString() ?? "")),
        _ => "",
    };

    /// <summary>A changelog text of the manifest UpdateService reads, taken as Text takes it.</summary>
    internal sealed class TextConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            using var value = JsonDocument.ParseValue(ref reader);
            return Text(value.RootElement);
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value);
    }

    static bool TryGet(JsonElement node, string name, out JsonElement value)
    {
        // Needs an object node, so a non-object root throws here; when keys differ only in case,
        // the first one wins.
        foreach (var p in node.EnumerateObject())
        {
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}

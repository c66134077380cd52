/*
 * The pack library's static rules, which need no installed pack: the slot key a widget and profile
 * are stored and served under, which links count as web links, which JSON value each setting type
 * takes, how a number setting is stepped and bounded, and a fresh random colour. The settings page,
 * the local API, the watchers and the style library all check values through Accepts, so a value
 * any of them stores has the shape the editors and the page's script read back.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget.Packs;

public sealed partial class PackLibrary
{
    /// <summary>
    /// The key a widget's page, settings and watcher are kept under: the widget id for the default
    /// profile, "id/profile" for a named one. Readers split at the first '/', as the page's script
    /// does.
    /// </summary>
    public static string Slot(string widgetId, string? profile) =>
        profile is null ? widgetId : widgetId + "/" + profile;

    /// <summary>An absolute http or https link; anything else (javascript:, file:, relative) is not.</summary>
    public static bool IsWebLink(string? url) => url is not null && StyleAuthors.Link(url) is not null;

    /// <summary>
    /// Whether a value has the shape a setting of this type stores. Colour, font, choice and int
    /// follow the legacy rules of StyleLibrary.Accepts. Ranges are not checked here: writers clamp
    /// after accepting. A list takes an array of rows whose known fields each fit their field.
    /// Types that store nothing (link, account, markdown) and unknown types take no value.
    /// </summary>
    public static bool Accepts(StyleOption option, JsonElement value)
    {
        // "#RRGGBB", or "#RRGGBBAA" where the option takes transparency.
        bool Colour(JsonElement e) => e.ValueKind == JsonValueKind.String && e.GetString() is { } hex
            && (hex.Length == 7 || option.Alpha && hex.Length == 9) && hex[0] == '#' && hex.Skip(1).All(char.IsAsciiHexDigit);
        var text = value.ValueKind == JsonValueKind.String ? value.GetString()! : null;
        return option.Type switch
        {
            "color" or "font" or "choice" or "int" => StyleLibrary.Accepts(option, value),
            "toggle" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            // Whole seconds, a slider's position, a button's press count.
            "duration" or "slider" or "button" => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _),
            "number" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number),
            "text" or "readout" or "reward" or "voice" => text is not null,
            "dropdown" or "cycle" => text is not null && option.Choices.Any(c => c.Value == text),
            // The invariant forms the date picker and the time box write.
            "date" => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            "time" => TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            // Two colours and an optional angle in degrees, as the gradient editor writes it.
            "gradient" => value.ValueKind == JsonValueKind.Object
                && value.TryGetProperty("from", out var from) && Colour(from)
                && value.TryGetProperty("to", out var to) && Colour(to)
                && (!value.TryGetProperty("angle", out var angle) || angle.ValueKind == JsonValueKind.Number),
            // Nothing picked, or a file of the kind the option takes: an imported one or the pack's own.
            "image" or "sound" or "file" => text is not null && (text.Length == 0 || UserFiles.Suits(option, text)),
            // Unknown properties, "_row" among them, are left to the row builder.
            "list" => value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(row =>
                row.ValueKind == JsonValueKind.Object && option.Fields.All(field =>
                    !row.TryGetProperty(field.Key, out var cell) || Accepts(field, cell))),
            _ => false
        };
    }

    /// <summary>
    /// Snaps a number to the option's Step, counted from Min (or 0), then keeps it within Min and
    /// Max; a bound the option leaves out is open. With Min 0, Max 1 and Step 0.25, 0.3 gives 0.25
    /// and 1.2 gives 1. The result is rounded to 10 places so steps like 0.1 do not store 0.30000000000000004.
    /// </summary>
    public static double ClampNumber(StyleOption option, double value)
    {
        if (option.Step is > 0 and var step)
            value = (option.Min ?? 0) + Math.Round((value - (option.Min ?? 0)) / step) * step;
        return Math.Round(Math.Clamp(value, option.Min ?? double.MinValue, option.Max ?? double.MaxValue), 10);
    }

    /// <summary>An opaque colour picked at random, as "#RRGGBB" in upper case like the colour editors write.</summary>
    public static string RandomColour() => "#" + Random.Shared.Next(0x1000000).ToString("X6", CultureInfo.InvariantCulture);
}

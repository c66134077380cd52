/*
 * Resolves interface text by key, falling back from the chosen language to English and then to the
 * key, and picks the starting language from the system UI culture.
 */
namespace Lanlevan.Core.Localization;

public static partial class Strings
{
    public static Language Current
    {
        get => _current;
        set => _current = value;
    }

    public static Language DetectFromSystem()
    {
        // Two-letter code, so regional cultures such as ru-RU also give Russian; anything else
        // gives English.
        var cultureName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return cultureName.Equals("ru", System.StringComparison.OrdinalIgnoreCase)
            ? Language.Russian
            : Language.English;
    }

    public static string Get(string key) => Get(key, Current);

    public static string Get(string key, Language language)
    {
        if (Table.TryGetValue(language, out var bundle) && bundle.TryGetValue(key, out var value))
        {
            return value;
        }
        // Assumes the table always holds an English bundle; the indexer throws otherwise.
        if (Table[Language.English].TryGetValue(key, out var fallback))
        {
            return fallback; // Missing translations fall back to English.
        }
        return key; // Last resort: surface the raw key so the gap is visible.
    }

    /// <summary>
    /// Unknown languages get the whole English bundle.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> All(Language language) =>
        Table.TryGetValue(language, out var bundle) ? bundle : Table[Language.English];

    public static string NameOf(Language language) => language switch
    {
        Language.Russian => "Русский",
        _ => "English",
    };
}

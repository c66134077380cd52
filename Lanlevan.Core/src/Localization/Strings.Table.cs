/*
 * The other part of Strings: the starting language and the text bundles by language.
 */
namespace Lanlevan.Core.Localization;

public static partial class Strings
{
    private static Language _current = DetectFromSystem();

    /// <summary>The languages that have a bundle.</summary>
    public static IEnumerable<Language> Available => Table.Keys;

    /// <summary>The text of <paramref name="key"/> with its placeholders filled.</summary>
    public static string Format(string key, params object[] args) => string.Format(Get(key), args);

    private static readonly IReadOnlyDictionary<Language, Dictionary<string, string>> Table =
        new Dictionary<Language, Dictionary<string, string>>
        {
            [Language.English] = EnglishBundle(),
            [Language.Russian] = RussianBundle(),
        };
}

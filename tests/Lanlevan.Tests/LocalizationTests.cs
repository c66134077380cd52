/*
 * Interface text lookup: language, then English, then the key itself; Format over the result;
 * the starting language read off the system culture; the English and Russian bundles keeping the
 * same keys and placeholders; retired effects staying without a name of their own; and every
 * literal key that Core and the Companion ask for, and every {local:Text} label of the Hub's main
 * window, having English text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;

namespace Lanlevan.Tests;

/// <summary>
/// The tests read the static Strings tables directly. Only the culture test changes shared state,
/// and it puts the UI culture back in a finally block.
/// </summary>
public class LocalizationTests
{
    [Theory]
    [InlineData(Language.English)]
    [InlineData(Language.Russian)]
    [InlineData((Language)99)]
    public void An_unknown_key_comes_back_as_the_key(Language language)
    {
        Assert.Equal("tests.no.such.key", Strings.Get("tests.no.such.key", language));
        // (Language)99 has no bundle, so All falls back to the English dictionary itself.
        // Assert.Same checks this by reference, not by comparing contents.
        Assert.Same(Strings.All(Language.English), Strings.All((Language)99));
    }

    [Fact]
    public void A_key_is_looked_up_in_the_chosen_language_then_in_English()
    {
        Assert.Equal("Настройки", Strings.Get("Settings", Language.Russian));
        Assert.Equal("Settings", Strings.Get("Settings", Language.English));
        // A language without a bundle of its own reads the English text.
        Assert.Equal("Settings", Strings.Get("Settings", (Language)99));
        // Get hands back the Russian template with its {0} still in it, and the caller fills it.
        // Formatting with 3 gives the text above.
        Assert.Equal("Игрок 3", string.Format(Strings.Get("target.player", Language.Russian), 3));
    }

    [Fact]
    public void Format_fills_the_placeholders_of_the_text_it_finds()
    {
        // No bundle has these keys, so Format fills the key's own placeholders: {0} becomes 3 and
        // {1} becomes x. A text without placeholders ignores the extra argument.
        Assert.Equal("tests.3 of x", Strings.Format("tests.{0} of {1}", 3, "x"));
        Assert.Equal("tests.plain", Strings.Format("tests.plain", 3));
    }

    [Theory]
    [InlineData("ru-RU", Language.Russian)]
    [InlineData("ru", Language.Russian)]
    [InlineData("en-US", Language.English)]
    [InlineData("de-DE", Language.English)]
    public void DetectFromSystem_picks_Russian_only_for_a_Russian_interface(string culture, Language expected)
    {
        // CurrentUICulture belongs to the running thread, so the old value is saved and put back
        // even when the assertion fails.
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            // de-DE gives English. Only a Russian culture, with or without a region, gives
            // Russian.
            Assert.Equal(expected, Strings.DetectFromSystem());
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }

    [Fact]
    public void Russian_has_every_English_key_with_the_same_placeholders()
    {
        var english = Strings.All(Language.English);
        var russian = Strings.All(Language.Russian);
        // Both key sets are sorted ordinally, so dictionary order does not matter. A key missing
        // from either bundle, or extra in either, fails here.
        Assert.Equal(english.Keys.OrderBy(k => k, StringComparer.Ordinal), russian.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // Holes collects the distinct numbered placeholders, such as {0} or {1:N0}, then sorts and
        // joins them. A translation may reorder or repeat them, but dropping or changing one
        // fails.
        static string Holes(string text) =>
            string.Join(",", Regex.Matches(text, @"\{\d[^}]*\}").Select(m => m.Value).Distinct().Order());
        Assert.All(english, pair => Assert.Equal(Holes(pair.Value), Holes(russian[pair.Key])));
    }

    [Theory]
    [InlineData("gta_seatbelt")]
    [InlineData("block_forward")]
    public void A_retired_effect_keeps_only_the_name_its_action_gives_it(string id)
    {
        // The custom effect built from the retired entry must leave both names null, so any name
        // it shows comes from its action.
        var custom = EffectCatalog.Removed[id].ToCustom(id, 5);
        Assert.Null(custom.Name);
        Assert.Null(custom.NameRu);
    }

    [Fact]
    public void Every_literal_key_Core_the_Companion_and_the_Hub_window_ask_for_has_English_text()
    {
        // Walks up from the test output folder to the folder that holds Lanlevan.slnx. The sources
        // are read from there, so the test needs the repository on disk.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lanlevan.slnx"))) root = Path.GetDirectoryName(root)!;
        var window = File.ReadAllText(Path.Combine(root, "Lanlevan.Hub", "src", "MainWindow.xaml"));
        // Scans every .cs file under Lanlevan.Core and Lanlevan.Splash, skipping obj build output,
        // for Strings.Get or Strings.Format called with a string literal first. Keys built at run
        // time are not seen. The window's {local:Text key} markup adds its keys.
        var missing = new[] { "Lanlevan.Core", "Lanlevan.Splash" }
            .SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, part), "*.cs", SearchOption.AllDirectories))
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"Strings\.(?:Get|Format)\(""([^""]+)""").Select(m => m.Groups[1].Value))
            .Concat(Regex.Matches(window, @"\{local:Text ([^}\s]+)\}").Select(m => m.Groups[1].Value))
            .Where(key => !Strings.All(Language.English).ContainsKey(key))
            .Distinct();
        // Distinct makes each absent key appear once in the failure message.
        Assert.Empty(missing);
    }
}

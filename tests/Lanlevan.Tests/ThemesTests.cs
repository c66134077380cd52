/*
 * The theme library in the data folder: the list kept from the last refresh and who may use what
 * on it, a theme file installed, replaced and removed, the checks every theme.json passes, and the
 * catalog installs that are refused before any download. The list and the downloads sit at fixed
 * outside addresses (HTTPS only) and are not fetched here.
 */
using System.IO;
using Lanlevan.Core.Configuration;
using Lanlevan.Hub.Themes;

namespace Lanlevan.Tests;

/// <summary>
/// Tests share the themes folder in the data directory. Each one writes the stored list first and
/// then builds a library that reads it.
/// </summary>
public class ThemesTests
{
    private static readonly string Folder = Path.Combine(LanlevanPaths.DataDirectory, "themes");

    /// <summary>A library over the given stored list, as a refresh would have left it.</summary>
    private static ThemeLibrary Library(string index)
    {
        // The list is written before the ThemeLibrary is constructed, so the new library sees this
        // list, as if a refresh had just stored it.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "index.json"), index);
        return new ThemeLibrary();
    }

    /// <summary>
    /// The list holds a free ocean at version 2, a gold with no premium field, an id containing a
    /// space, and a theme needing 9.0. The expected catalog keeps only ocean and gold, and gold is
    /// usable only with premium.
    /// </summary>
    private const string Index = """
        {"themes":[{"id":"ocean","premium":false,"url":"ocean.zip","version":2},{"id":"gold"},
                   {"id":"Bad Id","premium":false},{"id":"future","premium":false,"minAppVersion":"9.0"}]}
        """;

    /// <summary>
    /// The extra text is pasted straight after the background object, so it must start with a
    /// comma. The background defaults to the image bg.jpg, which ThemeFile always packs.
    /// </summary>
    private static string Manifest(string id, string extra = "", string background = """{"image":"bg.jpg"}""") =>
        $$"""{"id":"{{id}}","name":"{{id}}","background":{{background}}{{extra}}}""";

    /// <summary>
    /// Always packs theme.json and bg.jpg, then any further entries, using the style tests' zip and
    /// file helpers.
    /// </summary>
    private static string ThemeFile(string manifest, params (string, string)[] more) =>
        StylesTests.FileOf(StylesTests.Zip([("theme.json", manifest), ("bg.jpg", "jpg"), .. more]));

    [Theory]
    [InlineData("ocean", false, true)]
    [InlineData("gold", false, false)]
    [InlineData("gold", true, true)]
    [InlineData("future", false, false)]
    [InlineData("mine", false, false)]
    public void Without_premium_only_a_listed_free_theme_may_be_used(string id, bool premium, bool may)
    {
        // "mine" is not on the list, and "future" was dropped from it, so neither may be used.
        var themes = Library(Index);
        Assert.Equal(["ocean", "gold"], themes.Catalog.Select(e => e.Id));
        Assert.Equal(may, themes.MayUse(id, premium));
    }

    [Fact]
    public void A_theme_file_installs_its_picture_font_and_preview_and_is_removed_whole()
    {
        var themes = Library(Index);
        var file = ThemeFile(Manifest("ocean", ""","font":"Mono.ttf" """), ("Mono.ttf", "ttf"), ("preview.png", "png"), ("run.exe", "MZ"));

        var installed = themes.InstallFile(file)!;

        // Only the declared font, the background, the preview and theme.json are installed; the
        // executable is left out.
        Assert.Equal(["Mono.ttf", "bg.jpg", "preview.png", "theme.json"], Directory.GetFiles(installed.Folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(Path.Combine(installed.Folder, "preview.png"), ThemeLibrary.OwnPreview(installed));
        // The installed theme.json gives no version, while the list offers ocean at version 2.
        Assert.True(themes.HasUpdate("ocean"));
        // The callback is asked before an installed theme is replaced. Here it answers false, so
        // the install gives null.
        Assert.Null(themes.InstallFile(file, (_, _) => false));

        themes.Remove("ocean");

        Assert.Null(themes.Installed("ocean"));
        Assert.False(Directory.Exists(installed.Folder));
    }

    [Fact]
    public void A_theme_whose_background_is_its_preview_picture_installs()
    {
        var installed = Library(Index).InstallFile(ThemeFile(Manifest("sky", "", """{"image":"preview.png"}"""), ("preview.png", "png")))!;

        Assert.Equal(Path.Combine(installed.Folder, "preview.png"), ThemeLibrary.OwnPreview(installed));
    }

    [Fact]
    public void An_unlisted_theme_file_is_offered_from_the_files_and_replaced_only_when_agreed()
    {
        var themes = Library(Index);
        // Nothing named "mine" is installed yet, so no callback is needed.
        themes.InstallFile(ThemeFile(Manifest("mine", ""","version":1""")));
        var newer = ThemeFile(Manifest("mine", ""","version":2,"highlight":"#000000" """));

        // The callback receives the installed theme and the offered manifest. Here it checks
        // whether 2 < 1, which is false, so the install gives null and version 1 stays.
        Assert.Null(themes.InstallFile(newer, (old, offered) => offered.Version < old.Manifest.Version));
        Assert.Equal(1, Assert.Single(themes.FromFiles()).Manifest.Version);
        Assert.Equal(2, themes.InstallFile(newer, (old, offered) => offered.Version > old.Manifest.Version)!.Manifest.Version);
        // A fresh library reads the folder again, which shows that the replacement was stored on
        // disk.
        Assert.Equal("#000000", new ThemeLibrary().Installed("mine")!.Manifest.Highlight);
    }

    /// <summary>
    /// Each case breaks one rule and expects the message to name it.
    /// </summary>
    [Theory]
    [InlineData(""","base":"blue" """, "base must be")]
    [InlineData(""","highlight":"#FFF" """, "highlight and panel")]
    [InlineData(""","opacity":0.2""", "opacity")]
    [InlineData(""","minAppVersion":"1.10" """, "needs Lanlevan 1.10")]
    [InlineData(""","font":"a;b" """, "font must be")]
    [InlineData(""","font":"Gone.otf" """, "has no Gone.otf")]
    [InlineData(""","roundness":3""", "roundness")]
    [InlineData(""","colors":{"accent":"red"}""", "colors must be")]
    public void A_theme_json_that_breaks_a_rule_is_refused_saying_which(string extra, string why)
    {
        var refused = Assert.Throws<InvalidOperationException>(() => Library(Index).InstallFile(ThemeFile(Manifest("rules", extra))));
        Assert.Contains(why, refused.Message);
        // A refused theme leaves no folder behind.
        Assert.False(Directory.Exists(Path.Combine(Folder, "rules")));
    }

    /// <summary>
    /// A background must be exactly one of the three kinds. Two kinds at once or none both fail. A
    /// .gif, a missing picture, a gradient of one colour and a named colour are also refused.
    /// </summary>
    [Theory]
    [InlineData("{}", "one of image, gradient or color")]
    [InlineData("""{"image":"bg.jpg","color":"#000000"}""", "one of image, gradient or color")]
    [InlineData("""{"image":"bg.gif"}""", "must be a .jpg or .png")]
    [InlineData("""{"image":"sky.png"}""", "has no sky.png")]
    [InlineData("""{"gradient":["#000000"]}""", "2 to 6 colours")]
    [InlineData("""{"color":"black"}""", "background.color")]
    public void A_theme_has_exactly_one_usable_background(string background, string why)
    {
        var refused = Assert.Throws<InvalidOperationException>(() => Library(Index).InstallFile(ThemeFile(Manifest("rules", "", background))));
        Assert.Contains(why, refused.Message);
    }

    [Theory]
    [InlineData("gold", true, "", null)]
    [InlineData("ocean", false, "", null)]
    [InlineData("ocean", false, "http://127.0.0.1:9/ocean.zip", "token")]
    [InlineData("Bad Id", false, "ocean.zip", null)]
    public async Task A_listed_theme_is_refused_before_downloading_when_it_needs_premium_or_a_safe_address(string id, bool premium, string url, string? token)
    {
        var entry = new ThemeCatalogEntry { Id = id, Premium = premium, Url = url };
        var install = Library(Index).InstallAsync(entry, token, CancellationToken.None);

        // Both cases with no token and no address, including the free ocean entry, expect
        // ThemeNeedsPremiumException. The plain http address and the id with a space expect
        // "cannot use".
        if (token is null && url.Length == 0) await Assert.ThrowsAsync<ThemeNeedsPremiumException>(() => install);
        else Assert.Contains("cannot use", (await Assert.ThrowsAsync<InvalidOperationException>(() => install)).Message);
    }
}

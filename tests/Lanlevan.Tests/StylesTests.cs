/*
 * The style library in the data folder: a shared .lanlevan file read and installed (one style per
 * widget folder), what it refuses, option values checked and kept per profile, a removed style's
 * choices reset, the catalog's pre-download checks and the move of pre-1.8 folders and choices.
 * The catalog itself sits at a fixed outside address and is not fetched here.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Tests;

/// <summary>
/// Each test builds its own StyleLibrary over a config supplier and a second delegate that returns
/// null. Packages are built in memory as zip bytes, and the static helpers are reused by
/// ThemesTests.
/// </summary>
public class StylesTests
{
    /// <summary>
    /// The assertions require a kind made from the text "clock" to equal the kind that a manifest
    /// with widget "clock" reports.
    /// </summary>
    private static readonly WidgetKind Clock = new("clock");

    /// <summary>
    /// Builds a minimal style.json whose name repeats its id. The $$ raw string keeps single braces
    /// as literal JSON and interpolates with double braces. With no options argument, the options
    /// become the empty JSON array.
    /// </summary>
    private static string Style(string id, string widget, string options = "[]") =>
        $$"""{"id":"{{id}}","widget":"{{widget}}","name":"{{id}}","options":{{options}}}""";

    internal static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The last argument, true, leaves the MemoryStream open when the archive is disposed, so
        // its bytes can still be read afterwards.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(Encoding.UTF8.GetBytes(text));
        // This runs only after the archive's using block has ended. Disposing the archive finishes
        // writing the zip, so bytes taken before that point would not form a complete archive.
        return buffer.ToArray();
    }

    internal static string FileOf(byte[] bytes)
    {
        // Each call gets a fresh temporary subdirectory, so files from different tests never
        // collide. The file name ends in StyleLibrary.FileExtension, like a shared style file. The
        // directory is not deleted afterwards.
        var path = Path.Combine(Directory.CreateTempSubdirectory("lanlevan-style-").FullName, "shared" + StyleLibrary.FileExtension);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void A_shared_file_installs_a_style_for_each_widget_it_carries()
    {
        var config = new HubConfig();
        var styles = new StyleLibrary(() => config, _ => null);
        // The file carries a poll and a clock style, an executable beside the poll assets, and a
        // "sparkle!" folder whose name is no widget kind. The expected result has only poll and
        // clock, in the order they appear in the file.
        var file = FileOf(Zip(
            ("poll/style.json", Style("neon", "poll")), ("poll/style.html", "<p>poll</p>"), ("poll/bg.png", "png"), ("poll/run.exe", "MZ"),
            ("clock/style.json", Style("neon", "clock")), ("clock/style.html", "<p>clock</p>"), ("clock/bg.png", "png"),
            ("sparkle!/style.json", Style("neon", "clock"))));

        var found = StyleLibrary.InspectFile(file);
        // InspectFile yields a manifest and a package for each widget. Each pair is installed
        // separately.
        foreach (var (manifest, package) in found) styles.InstallFile(manifest, package);
        styles.Select(WidgetKind.Poll, "neon");

        Assert.Equal([WidgetKind.Poll, Clock], found.Select(f => f.Manifest.Kind!.Value));
        Assert.Equal("<p>poll</p>", styles.Active(WidgetKind.Poll).Html);
        // Clock was never selected, yet its list shows the installed "neon" after the built-in
        // "default".
        Assert.Equal(["default", "neon"], styles.List(Clock).Select(s => s.Id));
        Assert.NotNull(styles.AssetPath(WidgetKind.Poll, "bg.png"));
        // Asset lookup gives null both for the executable and for a path that climbs out of the
        // style's folder with "..".
        Assert.Null(styles.AssetPath(WidgetKind.Poll, "run.exe"));
        Assert.Null(styles.AssetPath(WidgetKind.Poll, "../../clock/neon/bg.png"));
    }

    /// <summary>
    /// These are refused: a style claiming the id "default", one needing version 1.10, a history
    /// style inside a poll folder, a folder that is no widget kind, and a file with no style.json
    /// anywhere.
    /// </summary>
    [Theory]
    [InlineData("style.json=" + """{"id":"default","widget":"clock"}""", "does not say")]
    [InlineData("style.json=" + """{"id":"x","widget":"clock","minAppVersion":"1.10"}""", "needs Lanlevan 1.10")]
    [InlineData("poll/style.json=" + """{"id":"x","widget":"history"}""", "in the effects-voting folder")]
    [InlineData("sparkle!/style.json=" + """{"id":"x","widget":"clock"}""", "has no style.json")]
    [InlineData("readme.txt=hello", "has no style.json")]
    public void A_file_that_is_no_usable_style_is_refused_saying_why(string entry, string why)
    {
        // Splits at the first '='. For example, "readme.txt=hello" becomes ("readme.txt",
        // "hello"). The JSON after the name may contain '=' without harm.
        var (name, text) = (entry[..entry.IndexOf('=')], entry[(entry.IndexOf('=') + 1)..]);
        var refused = Assert.Throws<InvalidOperationException>(() => StyleLibrary.InspectFile(FileOf(Zip((name, text)))));
        Assert.Contains(why, refused.Message);
    }

    [Theory]
    [InlineData("../escape.css", "outside its folder")]
    [InlineData("style.htm", "not a complete style")]
    [InlineData("other.css", "not the style it said")]
    public void A_package_is_installed_only_whole_inside_its_folder_and_as_announced(string extra, string why)
    {
        var styles = new StyleLibrary(() => new HubConfig(), _ => null);
        // Only the "other.css" case announces the id "other", which disagrees with the "whole"
        // written in style.json.
        var expected = new StyleManifest { Id = extra == "other.css" ? "other" : "whole", Widget = "clock" };
        var html = extra == "style.htm" ? "style.htm" : "style.html";
        var package = Zip(("style.json", Style("whole", "clock")), (html, "<p/>"), (extra, "x"));

        var refused = Assert.Throws<InvalidOperationException>(() => styles.InstallFile(expected, package));

        Assert.Contains(why, refused.Message);
        // After any of these refusals, no style "whole" can be found, so a refused package leaves
        // nothing installed.
        Assert.Null(styles.Find(Clock, "whole"));
    }

    /// <summary>
    /// The only valid options are accent (colour, default #112233) and size (int 1–10, default 5).
    /// "dup" is declared twice, "site" links to a javascript: address and "broken" has a text
    /// default. The test expects only accent and size to survive.
    /// </summary>
    private const string Options = """
        [{"key":"accent","type":"color","default":"#112233"},
         {"key":"size","type":"int","min":1,"max":10,"default":5},
         {"key":"dup","type":"toggle","default":true},{"key":"dup","type":"toggle","default":false},
         {"key":"site","type":"link","url":"javascript:alert(1)"},
         {"key":"broken","type":"int","default":"five"}]
        """;

    [Fact]
    public void Options_are_checked_clamped_and_kept_per_profile_until_the_style_is_removed()
    {
        var config = new HubConfig();
        var styles = new StyleLibrary(() => config, _ => null);
        var style = styles.InstallFile(new StyleManifest { Id = "opts", Widget = "clock" },
            Zip(("style.json", Style("opts", "clock", Options)), ("style.html", "<p/>")));
        styles.Select(Clock, "opts");

        // 42 is above the declared maximum, so the test expects it clamped to 10.
        styles.SetOption(Clock, style, "size", JsonSerializer.SerializeToElement(42));
        // "red" is not in the form of the "#112233" default, and the default profile's accent is
        // expected to stay #112233.
        styles.SetOption(Clock, style, "accent", JsonSerializer.SerializeToElement("red"));
        // The test expects this dictionary to show size 10 even though size was set without naming
        // a profile. It also expects the dictionary to keep #112233 after the set on the next
        // line, while a fresh read for "night" gives #ABCDEF.
        var night = styles.OptionsFor(Clock, style, "night");
        styles.SetOption(Clock, style, "accent", JsonSerializer.SerializeToElement("#ABCDEF"), "night");

        Assert.Equal(["accent", "size"], night.Keys.Order());
        Assert.Equal((10, "#112233"), (night["size"].GetInt32(), night["accent"].GetString()));
        Assert.Equal("#112233", styles.OptionsFor(Clock, style)["accent"].GetString());
        Assert.Equal("#ABCDEF", styles.OptionsFor(Clock, style, "night")["accent"].GetString());
        // The style was selected without naming a profile, yet "night" also runs it.
        Assert.Equal("opts", styles.Active(Clock, "night").Id);

        styles.Remove(Clock, "opts");

        Assert.Equal("default", styles.Active(Clock, "night").Id);
        // Removing the style resets every stored choice to "default" with no options, in every
        // profile.
        Assert.All(config.WidgetPacks.Styles.Values, choice => Assert.Equal(("default", 0), (choice.StyleId, choice.Options.Count)));
    }

    /// <summary>
    /// These are refused before downloading: a version needing 9.0, a plain http address, the
    /// reserved id "default", and a widget that is no kind. Since the check comes first, the port-9
    /// address is never contacted.
    /// </summary>
    [Theory]
    [InlineData("clock", "x", "https://cdn.example/x.zip", "9.0", "needs Lanlevan 9.0")]
    [InlineData("clock", "x", "http://127.0.0.1:9/x.zip", "", "only downloaded over HTTPS")]
    [InlineData("clock", "default", "x.zip", "", "not a style this app can install")]
    [InlineData("sparkle!", "x", "x.zip", "", "not a style this app can install")]
    public async Task A_catalog_entry_is_refused_before_any_download_when_it_cannot_be_installed(string widget, string id, string url, string minApp, string why)
    {
        var styles = new StyleLibrary(() => new HubConfig(), _ => null);
        var entry = new CatalogEntry { Id = id, Widget = widget, Url = url, MinAppVersion = minApp };

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => styles.InstallAsync(entry, CancellationToken.None));
        Assert.Contains(why, refused.Message);
    }

    /// <summary>
    /// The comparison uses numbers, not text. "1.10" counts as newer than "1.9", although as text
    /// it sorts before "1.8". "1.8.0-beta.2" runs like "1.8", and an empty minimum always runs.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("1.8", true)]
    [InlineData("1.8.0-beta.2", true)]
    [InlineData("1.9.0-2026.07.16", false)]
    [InlineData("1.10", false)]
    public void A_style_runs_on_this_version_by_its_release_numbers(string minimum, bool runs) =>
        Assert.Equal(runs, StyleLibrary.CanRun(minimum));

    [Fact]
    public void Pre_1_8_poll_styles_and_choices_move_to_the_voting_widget()
    {
        // This lays out the pre-1.8 "poll" style folder under StyleLibrary.Root, plus separate
        // PollStyle and HistoryStyle fields in the config.
        var old = Path.Combine(StyleLibrary.Root, "poll", "retro");
        Directory.CreateDirectory(old);
        File.WriteAllText(Path.Combine(old, "style.json"), Style("retro", "poll"));
        File.WriteAllText(Path.Combine(old, "style.html"), "<p>retro</p>");
        var config = new HubConfig
        {
            PollStyle = new() { StyleId = "retro", Options = { ["retro"] = new() { ["accent"] = JsonSerializer.SerializeToElement("#000000") } } },
            HistoryStyle = new() { StyleId = "gone" },
        };
        // A History choice already stored in WidgetPacks must win over the old HistoryStyle value
        // "gone".
        config.WidgetPacks.Styles[WidgetKind.History.Id] = new() { StyleId = "kept" };

        // The move happens while the library is constructed. The assertions follow it directly,
        // with no other call in between.
        var styles = new StyleLibrary(() => config, _ => null);

        // The old "poll" folder is gone, yet WidgetKind.Poll still finds "retro", so the style now
        // lives under the voting widget's own folder.
        Assert.False(Directory.Exists(Path.Combine(StyleLibrary.Root, "poll")));
        Assert.Equal("<p>retro</p>", styles.Active(WidgetKind.Poll).Html);
        Assert.Equal("#000000", config.WidgetPacks.Styles[WidgetKind.Poll.Id].Options["retro"]["accent"].GetString());
        Assert.Equal("kept", config.WidgetPacks.Styles[WidgetKind.History.Id].StyleId);
    }
}

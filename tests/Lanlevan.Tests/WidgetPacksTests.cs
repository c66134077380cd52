/*
 * A widget as the pack library reads it from its folder (movable parts, games, styling, the catalog
 * listing kept beside it and the window size its settings pick), where a moved part may sit, and the
 * store of images and sounds the streamer imports for widget settings.
 */
using System.IO;
using System.Text.Json;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Tests;

/// <summary>
/// Each test builds its own throwaway folder or file under the temp directory and deletes it, so no
/// test depends on another's leftovers or on the streamer's real packs.
/// </summary>
public class WidgetPacksTests
{
    /// <summary>
    /// The parts hold a repeated "a", an id with a space and "!", and an empty id, so only a and b
    /// are expected to move. The expected sizes show that neither the 5000-wide rule nor the rule
    /// with an empty condition is ever picked.
    /// </summary>
    private const string Manifest = """
        {"id":"clock","styles":true,"games":["CS2"],"watcher":{"process":"cs2","script":"w.js"},
         "parts":[{"id":"a"},{"id":"a"},{"id":"bad id!"},{"id":"b"},{"id":""}],
         "size":{"width":300,"height":200},
         "sizes":[{"width":5000,"height":100,"when":{"mode":"wide"}},
                  {"width":600,"height":100,"when":{}},
                  {"width":640,"height":120,"when":{"mode":"wide","dark":true}},
                  {"width":640,"height":360,"when":{"mode":"wide"}}]}
        """;

    /// <summary>
    /// Writes a manifest, page and listing into root/clock, reads "clock" through the library, then
    /// deletes the folder before returning, so every assertion runs against what the pack already
    /// holds in memory.
    /// </summary>
    private static InstalledPack Read(string manifest)
    {
        var dir = Directory.CreateTempSubdirectory("lanlevan-pack-").FullName;
        var folder = Path.Combine(dir, "root", "clock");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "widget.json"), manifest);
        File.WriteAllText(Path.Combine(folder, "widget.html"), "<html></html>");
        // One tag is a plain string and one is an object; the expected ids "timer" and "fire" show
        // the object's id comes from its text, lowercased.
        File.WriteAllText(Path.Combine(folder, "listing.json"), """{"id":"clock","tags":["timer",{"text":"Fire","color":"#FF0000"}]}""");
        var pack = new PackLibrary(() => new HubConfig(), () => false, Path.Combine(dir, "root"), Path.Combine(dir, "bundled"), "http://127.0.0.1:9/none").Find("clock")!;
        Directory.Delete(dir, true);
        return pack;
    }

    [Fact]
    public void A_pack_read_from_its_folder_offers_its_parts_games_tags_and_sizes()
    {
        var pack = Read(Manifest);

        Assert.Equal(["a", "b"], pack.Manifest.MovableParts.Select(p => p.Id));
        Assert.Equal(["CS2"], pack.Manifest.AllGames);
        Assert.True(pack.Manifest.Styled);
        Assert.Equal(["timer", "fire"], pack.Tags.Select(t => t.Id));
        // With dark false, the 640x120 rule fails on dark and the later 640x360 rule is the first
        // that matches.
        Assert.Equal((640, 360), WidgetSizes.For(pack, Settings("""{"mode":"wide","dark":false}""")));
    }

    private static Dictionary<string, JsonElement> Settings(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;

    [Theory]
    [InlineData("""{"mode":"wide","dark":true}""", 640, 120)]
    [InlineData("""{"mode":"Wide"}""", 300, 200)]
    public void The_first_rule_whose_settings_all_match_picks_the_size_else_the_manifests(string settings, int width, int height) =>
        Assert.Equal((width, height), WidgetSizes.For(Read(Manifest), Settings(settings)));

    [Fact]
    public void Only_twelve_parts_move_and_bad_or_repeated_ids_take_no_place()
    {
        // A 33-character id, "bad id!", then p0 to p14 each twice: the expected p0 to p11 show
        // that too-long, malformed and repeated ids are dropped before the cap of twelve applies.
        string[] ids = [new string('x', 33), "bad id!", .. Enumerable.Range(0, 15).SelectMany(i => new[] { "p" + i, "p" + i })];
        var manifest = new PackManifest { Parts = ids.Select(id => new PackPart { Id = id }).ToList() };
        Assert.Equal(Enumerable.Range(0, 12).Select(i => "p" + i), manifest.MovableParts.Select(p => p.Id));
    }

    /// <summary>
    /// Traced from the rows: x and y are clamped to -1..1 and rounded to five places (0.1234567 to
    /// 0.12346, -3 to -1), and the scale is kept within 0.6..2 and rounded to three places (0.1 to
    /// 0.6, 2.5 to 2.0, 1.23456 to 1.235).
    /// </summary>
    [Theory]
    [InlineData("l", "t", 0.1234567, -3, 2.5, 0.12346, -1.0, 2.0)]
    [InlineData("r", "b", 1, 0.5, 0.1, 1.0, 0.5, 0.6)]
    [InlineData("c", "c", 0, 0, 1.23456, 0.0, 0.0, 1.235)]
    public void A_place_is_kept_within_bounds_and_rounded(string h, string v, double x, double y, double s, double cx, double cy, double cs)
    {
        var clean = PartPlace.Clean(new PartPlace { H = h, V = v, X = x, Y = y, S = s })!;
        Assert.True(clean.SameAs(new PartPlace { H = h, V = v, X = cx, Y = cy, S = cs }));
    }

    /// <summary>
    /// Anchors compare case-sensitively ("L" fails), and an unknown vertical anchor, NaN or
    /// infinity makes Clean return null rather than a corrected place.
    /// </summary>
    [Theory]
    [InlineData("L", "t", 0)]
    [InlineData("l", "x", 0)]
    [InlineData("l", "t", double.NaN)]
    [InlineData("l", "t", double.PositiveInfinity)]
    public void A_place_with_an_unknown_anchor_or_no_number_is_refused(string h, string v, double x) =>
        Assert.Null(PartPlace.Clean(new PartPlace { H = h, V = v, X = x }));

    [Fact]
    public void An_imported_file_is_kept_once_under_its_hash_and_found_again()
    {
        // The .wav copy has the same four bytes as the .MP3 source, so the two imports differ only
        // in extension.
        var source = Path.Combine(Directory.CreateTempSubdirectory("lanlevan-import-").FullName, "Ding.MP3");
        File.WriteAllBytes(source, [1, 2, 3, 4]);
        var copy = Path.ChangeExtension(source, ".wav");
        File.Copy(source, copy);

        var name = UserFiles.Import(source);

        // The name is a sixteen-hex-digit stem fixed by the file's bytes plus the extension in
        // lower case.
        Assert.Matches("^9f64a747e1b97f13\\.mp3$", name);
        // Importing the same file again gives back the same name rather than a second copy.
        Assert.Equal(name, UserFiles.Import(source));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(UserFiles.PathOf(name)!));
        // Same bytes under another extension keep the stem and take the new extension.
        Assert.Equal("9f64a747e1b97f13.wav", UserFiles.Import(copy));
        // The four-byte file exceeds a three-byte limit, and a missing source also throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => UserFiles.Import(source, maxBytes: 3));
        Assert.Throws<InvalidOperationException>(() => UserFiles.Import(source + ".gone"));
        Directory.Delete(Path.GetDirectoryName(source)!, true);
    }

    [Fact]
    public void A_file_with_a_one_letter_extension_is_found_again_after_import()
    {
        var source = Path.Combine(Directory.CreateTempSubdirectory("lanlevan-import-").FullName, "notes.z");
        File.WriteAllBytes(source, [8, 9]);
        Assert.NotNull(UserFiles.PathOf(UserFiles.Import(source)));
        Directory.Delete(Path.GetDirectoryName(source)!, true);
    }

    /// <summary>
    /// Upper-case hex and a path that climbs out of the folder are refused, and a name of the kept
    /// shape gives null when no stored file has it.
    /// </summary>
    [Theory]
    [InlineData("9F64A747E1B97F13.mp3")]
    [InlineData("../9f64a747e1b97f13.mp3")]
    [InlineData("0000000000000000.mp3")]
    public void Only_a_kept_name_of_a_file_that_is_there_gives_a_path(string name) =>
        Assert.Null(UserFiles.PathOf(name));

    [Theory]
    [InlineData(".exe", false)]
    [InlineData(".PNG", true)]
    public void A_runnable_kind_is_refused_in_words_and_an_image_is_imported(string extension, bool acceptable)
    {
        var folder = Directory.CreateTempSubdirectory("lanlevan-import-").FullName;
        var source = Path.Combine(folder, "file" + extension);
        File.WriteAllBytes(source, [5, 6, 7]);
        try
        {
            // ".PNG" passes, so the extension check ignores case; ".exe" fails with the localized
            // packs.fileRefused text as the exception message.
            if (acceptable) Assert.NotNull(UserFiles.PathOf(UserFiles.Import(source)));
            else Assert.Equal(Strings.Get("packs.fileRefused"), Assert.Throws<InvalidOperationException>(() => UserFiles.Import(source)).Message);
        }
        finally { Directory.Delete(folder, true); }
    }
}

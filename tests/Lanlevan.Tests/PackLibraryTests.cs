/*
 * The rules a pack setting's value passes before the Hub stores it (the settings page, the local
 * API, watchers and styles all ask PackLibrary.Accepts), how a number setting is stepped and
 * bounded, and the slot key a widget's profile is kept under. Then the library itself, in a temp
 * folder: installs from a catalogue served by a loopback listener (hash and premium checked),
 * settings per profile, key bindings and the bundled packs seeded once.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Tests;

/// <summary>
/// The first tests call PackLibrary's static checks directly. The rest build a Store, write or
/// serve packs, and drive a PackLibrary over its temp folders.
/// </summary>
public class PackLibraryTests
{
    /// <summary>
    /// Case-insensitive matching lets the lowercase keys in the rows bind to StyleOption's
    /// properties.
    /// </summary>
    private static StyleOption Option(string json) =>
        JsonSerializer.Deserialize<StyleOption>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>
    /// Toggles take JSON booleans, not strings. Colours need six hex digits unless alpha allows
    /// eight. Dates must exist and times need two-digit hours. Image and file types check the
    /// name's extension. A slider refuses 2.5 where a number takes it. List rows are checked field
    /// by field, and _row is allowed. A link and an unknown type take nothing.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"toggle"}""", "true", true)]
    [InlineData("""{"type":"toggle"}""", "\"true\"", false)]
    [InlineData("""{"type":"color"}""", "\"#12abEF\"", true)]
    [InlineData("""{"type":"color"}""", "\"#12ABEF80\"", false)]
    [InlineData("""{"type":"color","alpha":true}""", "\"#12ABEF80\"", true)]
    [InlineData("""{"type":"duration","min":10}""", "5", true)]
    [InlineData("""{"type":"slider"}""", "2.5", false)]
    [InlineData("""{"type":"number"}""", "2.5", true)]
    [InlineData("""{"type":"cycle","choices":[{"value":"a"},{"value":"b"}]}""", "\"b\"", true)]
    [InlineData("""{"type":"dropdown","choices":[{"value":"a"}]}""", "\"c\"", false)]
    [InlineData("""{"type":"date"}""", "\"2026-02-28\"", true)]
    [InlineData("""{"type":"date"}""", "\"2026-02-30\"", false)]
    [InlineData("""{"type":"time"}""", "\"09:30\"", true)]
    [InlineData("""{"type":"time"}""", "\"9:30\"", false)]
    [InlineData("""{"type":"gradient"}""", """{"from":"#FFFFFF","to":"#000000"}""", true)]
    [InlineData("""{"type":"gradient"}""", """{"from":"#FFFFFF","to":"black","angle":90}""", false)]
    [InlineData("""{"type":"sound"}""", "\"\"", true)]
    [InlineData("""{"type":"sound"}""", "\"0123456789abcdef.mp3\"", true)]
    [InlineData("""{"type":"image"}""", "\"0123456789abcdef.mp3\"", false)]
    [InlineData("""{"type":"file","accept":[".csv"]}""", "\"0123456789abcdef.txt\"", false)]
    [InlineData("""{"type":"list","fields":[{"key":"n","type":"int"}]}""", """[{"n":1,"_row":"x"},{}]""", true)]
    [InlineData("""{"type":"list","fields":[{"key":"n","type":"int"}]}""", """[{"n":"one"}]""", false)]
    [InlineData("""{"type":"link","url":"https://example.com"}""", "\"https://example.com\"", false)]
    [InlineData("""{"type":"sparkle"}""", "1", false)]
    public void A_setting_takes_only_values_of_its_types_shape(string option, string value, bool accepted) =>
        Assert.Equal(accepted, PackLibrary.Accepts(Option(option), JsonDocument.Parse(value).RootElement));

    /// <summary>
    /// RandomColour, serialized as JSON, has to pass the plain colour check without alpha.
    /// </summary>
    [Fact]
    public void A_random_colour_fits_a_colour_setting() =>
        Assert.True(PackLibrary.Accepts(Option("""{"type":"color"}"""), JsonSerializer.SerializeToElement(PackLibrary.RandomColour())));

    /// <summary>
    /// Steps count from min, or from 0 without one. For min 1 and step 2 the steps are 1, 3, 5…,
    /// and 4.2 snaps to 5. For max 10 and step 3, 11 snaps to 12 and is capped at 10. Without a
    /// step only the bounds apply.
    /// </summary>
    [Theory]
    [InlineData("""{"min":0,"max":1,"step":0.25}""", 0.3, 0.25)]
    [InlineData("""{"min":0,"max":1,"step":0.25}""", 1.2, 1.0)]
    [InlineData("""{"step":0.1}""", 0.29, 0.3)]
    [InlineData("""{"min":1,"step":2}""", 4.2, 5.0)]
    [InlineData("""{"max":10,"step":3}""", 11, 10.0)]
    [InlineData("""{"min":-5}""", -7.5, -5.0)]
    [InlineData("""{}""", 123.456, 123.456)]
    public void A_number_snaps_to_its_step_from_min_and_stays_within_bounds(string option, double value, double expected) =>
        Assert.Equal(expected, PackLibrary.ClampNumber(Option(option), value));

    /// <summary>
    /// n is bounded 0 to 10 with default 5. The default row of items carries _row a1, which RowKey
    /// addresses below.
    /// </summary>
    private const string Manifest = """
        {"id":"clock","name":"Clock","settings":[
          {"key":"n","type":"int","min":0,"max":10,"default":5},
          {"key":"items","type":"list","fields":[{"key":"go","type":"button"}],"default":[{"go":0,"_row":"a1"}]}]}
        """;

    /// <summary>A temp root, a bundled folder and a loopback server that serves the given files.</summary>
    private sealed class Store : IDisposable
    {
        /// <summary>
        /// A fresh temp folder for each test, deleted with everything in it on Dispose.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("lanlevan-packs-").FullName;
        public readonly HubConfig Config = new();
        /// <summary>
        /// Keyed by the absolute request path, such as /widgets/index.json.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = [];
        public readonly HttpListener Listener = new();
        public readonly string Url;

        public Store()
        {
            Url = $"http://127.0.0.1:{Loopback.FreePort()}/";
            Listener.Prefixes.Add(Url);
            Listener.Start();
            _ = Task.Run(async () =>
            {
                while (Listener.IsListening)
                {
                    var context = await Listener.GetContextAsync();
                    // Serves the body for a known path and answers 404 otherwise. Each response is
                    // closed, so the client sees the end of the body.
                    if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body)) await context.Response.OutputStream.WriteAsync(body);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Each call builds a new PackLibrary over the same folders and catalogue address. Premium
        /// is fixed for that library.
        /// </summary>
        public PackLibrary Library(bool premium = false) =>
            new(() => Config, () => premium, Path.Combine(Dir, "root"), Path.Combine(Dir, "bundled"), Url + "widgets/index.json");

        /// <summary>Writes a pack folder, as the bundled folder or Root holds them.</summary>
        public static void Write(string folder, string manifest)
        {
            // A pack folder is a widget.json manifest beside a widget.html page.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "widget.json"), manifest);
            File.WriteAllText(Path.Combine(folder, "widget.html"), "<html></html>");
        }

        public void Dispose()
        {
            Listener.Close();
            Directory.Delete(Dir, true);
        }
    }

    private static byte[] Zip(string manifest)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps buffer usable after the archive is disposed. Disposing the archive
        // finishes writing it, so ToArray runs after the using block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, text) in new[] { ("widget.json", manifest), ("widget.html", "<html></html>") })
                using (var entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write(text);
        return buffer.ToArray();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_catalogue_pack_installs_only_when_its_download_matches_the_hash(bool matches)
    {
        using var store = new Store();
        var zip = Zip(Manifest);
        store.Files["/widgets/clock.zip"] = zip;
        // When matches is true, the catalogue's sha256 is the uppercase hex of the exact zip bytes
        // served.
        var hash = matches ? Convert.ToHexString(SHA256.HashData(zip)) : new string('0', 64);
        // The url is relative: clock.zip is found at /widgets/clock.zip, next to the index.
        store.Files["/widgets/index.json"] = Encoding.UTF8.GetBytes($$"""{"widgets":[{"id":"clock","url":"clock.zip","sha256":"{{hash}}"}]}""");
        var packs = store.Library();

        var catalog = await packs.FetchCatalogAsync();
        // The task is started without awaiting, so each branch can await it or expect its
        // exception. No token is passed.
        var install = packs.InstallAsync(catalog.Widgets[0], null, CancellationToken.None);

        if (matches) Assert.Equal("clock", (await install).Id);
        else await Assert.ThrowsAsync<InvalidOperationException>(() => install);
        // After a refused download Find sees no clock pack, so nothing was left installed.
        Assert.Equal(matches, packs.Find("clock") is not null);
    }

    [Fact]
    public async Task A_premium_pack_is_refused_without_premium()
    {
        using var store = new Store();
        // The pack is listed only under premium. The refusal is the premium exception even though
        // clock.zip is not served.
        store.Files["/widgets/index.json"] = Encoding.UTF8.GetBytes("""{"premium":[{"id":"clock","url":"clock.zip"}]}""");
        var packs = store.Library(premium: false);

        var catalog = await packs.FetchCatalogAsync();

        await Assert.ThrowsAsync<PremiumRequiredException>(() => packs.InstallAsync(catalog.Premium[0], "token", CancellationToken.None));
        Assert.False(packs.IsInstalled("clock"));
    }

    [Fact]
    public void Settings_are_kept_per_profile_and_a_row_key_sets_its_rows_field()
    {
        using var store = new Store();
        // Written straight into Root, so Find sees the pack without an install.
        Store.Write(Path.Combine(store.Dir, "root", "clock"), Manifest);
        var packs = store.Library();
        var pack = packs.Find("clock")!;
        Assert.True(packs.AddProfile(pack, "night"));

        // 12 is outside 0 to 10. Set stores the capped 10 (checked below) and returns true because
        // the value changed from 5.
        Assert.True(packs.Set(pack, "night", "n", JsonSerializer.SerializeToElement(12), false));
        // Setting the same 10 again changes nothing, so Set returns false.
        Assert.False(packs.Set(pack, "night", "n", JsonSerializer.SerializeToElement(10), false));
        // Text for an int setting is refused and leaves the stored value alone.
        Assert.False(packs.Set(pack, "night", "n", JsonSerializer.SerializeToElement("ten"), false));
        // A null profile is the default one. RowKey names field go in row a1 of items, so 3 is
        // written into that row.
        Assert.True(packs.Set(pack, null, PackLibrary.RowKey("items", "a1", "go"), JsonSerializer.SerializeToElement(3), false));

        Assert.Equal(10, packs.SettingsFor(pack, "night")["n"].GetInt32());
        // The default profile keeps the manifest's 5 while night holds 10.
        Assert.Equal(5, packs.SettingsFor(pack, null)["n"].GetInt32());
        Assert.Equal(3, packs.SettingsFor(pack, null)["items"][0].GetProperty("go").GetInt32());
        // ChangedFor lists only keys whose value in that profile differs from the manifest
        // default.
        Assert.Contains("n", packs.ChangedFor(pack, "night").Keys);
        Assert.DoesNotContain("n", packs.ChangedFor(pack, null).Keys);
        // OwnerAt maps a row key back to the list setting that owns it.
        Assert.Equal("items", PackLibrary.OwnerAt(pack, PackLibrary.RowKey("items", "a1", "go"))!.Key);
    }

    [Fact]
    public void A_bound_key_is_listed_with_its_profile_and_steps_the_setting()
    {
        using var store = new Store();
        Store.Write(Path.Combine(store.Dir, "root", "clock"), Manifest);
        var packs = store.Library();
        var pack = packs.Find("clock")!;
        packs.AddProfile(pack, "night");
        // Ctrl+F1 steps n up in the night profile only.
        packs.SetBinding(pack, "night", "n", "up", "Ctrl+F1");
        // Setting the default profile to 10 leaves night at its own value.
        packs.Set(pack, null, "n", JsonSerializer.SerializeToElement(10), false);

        var (binding, bound, profile) = Assert.Single(packs.Bindings());
        Assert.Equal(("Ctrl+F1", "clock", "night"), (binding.Chord, bound.Id, profile));
        // night still holds the default 5, so one step up gives 6.
        Assert.Equal(6, packs.ValueAfter(pack, "night", "n", "up")!.Value.GetInt32());
        // The default profile is at 10 and has no binding, and ValueAfter gives null.
        Assert.Null(packs.ValueAfter(pack, null, "n", "up"));
    }

    [Fact]
    public void A_bundled_pack_is_installed_once()
    {
        using var store = new Store();
        Store.Write(Path.Combine(store.Dir, "bundled", "clock"), Manifest);
        var packs = store.Library();
        var seeded = new List<string>();
        var log = new List<string>();

        // The first seeding copies the bundled clock pack into Root, returns its id and records it
        // in seeded.
        Assert.Equal(["clock"], packs.SeedBundled(seeded, log.Add));
        packs.Remove(packs.Find("clock")!);

        // clock is already in seeded, so it is not copied again even though it was removed. The
        // list decides, not whether the pack is installed.
        Assert.Empty(packs.SeedBundled(seeded, log.Add));
        Assert.Equal(["clock"], seeded);
        Assert.Null(packs.Find("clock"));
    }
}

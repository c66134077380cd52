/*
 * The Hub's settings: the dock layout rules (status spots and section sizes), and Hub.json loaded
 * through JsonStore the way the Hub loads it, with a fresh install's defaults for whatever the
 * file leaves out, and saved back.
 */
using Lanlevan.Core.Configuration;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Tests;

/// <summary>
/// Each instance has its own GUID folder, removed in Dispose, so every test writes a fresh
/// Hub.json.
/// </summary>
public sealed class HubConfigTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"lanlevan-tests-{Guid.NewGuid():N}");
    private string FilePath => Path.Combine(_dir, "Hub.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Writes the JSON and loads it through JsonStore, as the Hub does at start-up.
    /// </summary>
    private HubConfig Load(string json)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(FilePath, json);
        return JsonStore.Load<HubConfig>(FilePath);
    }

    /// <summary>
    /// The result always has four slots. Unknown kinds and repeats after the first become "none",
    /// short lists are padded with "none", and entries past the fourth are cut. In the third row,
    /// "gone" and the second "viewers" become "none", and "follows", sixth in the list, falls away.
    /// </summary>
    [Theory]
    [InlineData(new[] { "live", "viewers", "bots", "warnings" }, new[] { "live", "viewers", "bots", "warnings" })]
    [InlineData(new[] { "rate" }, new[] { "rate", "none", "none", "none" })]
    [InlineData(new[] { "viewers", "gone", "viewers", "none", "none", "follows" }, new[] { "viewers", "none", "none", "none" })]
    [InlineData(new string[0], new[] { "none", "none", "none", "none" })]
    public void Dock_slots_are_four_known_kinds_each_shown_once(string[] stored, string[] shown) =>
        Assert.Equal(shown, HubConfig.CleanDockSlots(stored));

    [Fact]
    public void Dock_slots_missing_from_the_file_read_as_four_empty_spots() =>
        Assert.Equal(["none", "none", "none", "none"], HubConfig.CleanDockSlots(null));

    /// <summary>
    /// Sizes are padded with 1.0 or cut to count, and values that are not positive or finite become
    /// 1.0. All of them are then scaled so their average is one. For example, [2.0] with count 3
    /// becomes [2, 1, 1], whose sum of 4 is scaled by 3/4 to [1.5, 0.75, 0.75]. [3, 1] averages 2
    /// and becomes [1.5, 0.5].
    /// </summary>
    [Theory]
    [InlineData(new[] { 3.0, 1.0 }, 2, new[] { 1.5, 0.5 })]
    [InlineData(new[] { 2.0 }, 3, new[] { 1.5, 0.75, 0.75 })]
    [InlineData(new[] { 0.0, -1.0, double.NaN, double.PositiveInfinity }, 4, new[] { 1.0, 1.0, 1.0, 1.0 })]
    [InlineData(new[] { 1.0, 2.0, 3.0 }, 1, new[] { 1.0 })]
    [InlineData(new[] { 1.0, 2.0 }, 0, new double[0])]
    public void Section_sizes_fit_the_sections_and_average_one(double[] stored, int count, double[] expected) =>
        Assert.Equal(expected, HubConfig.CleanDockSectionSizes([.. stored], count));

    [Fact]
    public void Section_sizes_that_were_never_dragged_are_equal() =>
        Assert.Equal([1.0, 1.0], HubConfig.CleanDockSectionSizes(null, 2));

    /// <summary>
    /// An empty object must give the same values as a fresh install, down to nested sections such
    /// as Voice and WidgetPacks.
    /// </summary>
    [Fact]
    public void An_empty_file_loads_a_fresh_install()
    {
        var config = Load("{}");

        Assert.Equal((4747, 100, 1, 1.0, true), (config.WidgetPort, config.MasterVolume, config.WidgetQuality, config.DockScale, config.KeepDockReady));
        Assert.Equal(["live", "viewers", "bots", "warnings"], config.DockSlots);
        Assert.Equal(["history", "controls"], config.DockSections);
        Assert.Equal((RewardAutoMode.AutoManage, true, false), (config.RewardMode, config.Triggers.ChannelPoints, config.Triggers.Voting));
        Assert.Equal((30.0, 10.0, "clip that"), (config.Voice.ClipSeconds, config.Voice.EditSeconds, config.Voice.ClipPhrases.Single()));
        Assert.Equal(("recommended", "default"), (config.WidgetPacks.Sort, config.PollStyle.StyleId));
        // These two stay null when absent, not empty, so an untouched file can be told apart from
        // one that lists nothing.
        Assert.Null(config.KnownEffectIds);
        Assert.Null(config.WatchersUseObs);
    }

    [Fact]
    public void A_partial_file_keeps_what_it_says_and_defaults_the_rest_then_saves_back()
    {
        // Theme and RewardMode are stored as numbers, 1 and 0 here. Nested objects list only some
        // fields, so the rest must keep their defaults.
        var config = Load("""
            { "WidgetPort": 5000, "Theme": 1, "RewardMode": 0,
              "Voice": { "ClipSeconds": 45 },
              "Overlay": { "Items": [ { "Widget": "@poll", "X": 0.25 } ] },
              "WidgetPacks": { "Styles": { "poll": { "StyleId": "neon", "Options": { "neon": { "size": 3 } } } } } }
            """);

        Assert.Equal((5000, Lanlevan.Core.Ui.AppTheme.Light, RewardAutoMode.DoNothing), (config.WidgetPort, config.Theme, config.RewardMode));
        Assert.Equal((45.0, 10.0), (config.Voice.ClipSeconds, config.Voice.EditSeconds));
        var item = config.Overlay.Items.Single();
        // The overlay item gets 100 for Opacity and Zoom, which the file does not give.
        Assert.Equal(("@poll", 0.25, 100, 100), (item.Widget, item.X, item.Opacity, item.Zoom));
        // Style options are kept as raw JSON values and read back with GetInt32.
        Assert.Equal(3, config.WidgetPacks.Styles["poll"].Options["neon"]["size"].GetInt32());
        Assert.Equal(4, config.Voting.OptionCount);

        // Only the first two slots are set; CleanDockSlots fills the rest with "none".
        config.DockSlots = HubConfig.CleanDockSlots(["follows", "live"]);
        config.TimedVips.Add(new TimedVip { User = "42", Name = "sam", Until = 1_700_000_000_000 });
        JsonStore.Save(FilePath, config);
        var again = JsonStore.Load<HubConfig>(FilePath);

        Assert.Equal(["follows", "live", "none", "none"], again.DockSlots);
        Assert.Equal(("42", 1_700_000_000_000), (again.TimedVips.Single().User, again.TimedVips.Single().Until));
        // The reload keeps the item's Id. Whatever Id the first load gave it is saved and read
        // back unchanged.
        Assert.Equal((5000, 45.0, item.Id), (again.WidgetPort, again.Voice.ClipSeconds, again.Overlay.Items.Single().Id));
        // Theme is saved as a number, so Peek reads 1 from the written file.
        Assert.Equal(1, JsonStore.Peek(FilePath, nameof(HubConfig.Theme)));
    }
}

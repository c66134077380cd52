/*
 * Settings files through JsonStore: save and load, the fresh object for a missing or unreadable
 * file, and Peek's read of one whole number.
 */
using Lanlevan.Core.Configuration;

namespace Lanlevan.Tests;

/// <summary>
/// Each test gets its own folder: the GUID in _dir is drawn per instance, and xUnit makes a new
/// instance for every test, so no test sees another's Hub.json. Dispose removes the folder and
/// everything under it.
/// </summary>
public sealed class ConfigurationTests : IDisposable
{
    /// <summary>
    /// A small settings shape. Its defaults, "fresh" and 4747, are what the missing or unreadable
    /// file tests expect Load to return.
    /// </summary>
    public sealed class Settings
    {
        public string Name { get; set; } = "fresh";
        public int Port { get; set; } = 4747;
        public List<string> Tags { get; set; } = [];
    }

    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"lanlevan-tests-{Guid.NewGuid():N}");
    /// <summary>
    /// The file sits under an extra "sub" folder that no test creates beforehand. Save must
    /// therefore make the missing folders itself, or the round-trip test throws.
    /// </summary>
    private string FilePath => Path.Combine(_dir, "sub", "Hub.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// A null content writes nothing. This leaves the file absent, which is how the null rows test
    /// a missing file.
    /// </summary>
    private void Write(string? content)
    {
        if (content is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, content);
    }

    [Fact]
    public void Save_then_Load_round_trips_and_Peek_reads_what_Save_wrote()
    {
        JsonStore.Save(FilePath, new Settings { Name = "x", Port = 5000, Tags = ["a", "b"] });
        JsonStore.Save(FilePath, new Settings { Name = "y", Port = 6000, Tags = ["c"] });

        var loaded = JsonStore.Load<Settings>(FilePath);

        Assert.Equal(("y", 6000), (loaded.Name, loaded.Port));
        Assert.Equal(["c"], loaded.Tags);
        Assert.Equal(6000, JsonStore.Peek(FilePath, nameof(Settings.Port)));
        Assert.False(File.Exists(FilePath + ".tmp"));
    }

    [Fact]
    public void Load_reads_a_hand_edited_file()
    {
        // The text carries a comment, a trailing comma and names in a different case ("name",
        // "PORT"). Load must accept all three and still map them onto Name and Port.
        Write("{ // edited\n \"name\": \"z\", \"PORT\": 1, }");
        var loaded = JsonStore.Load<Settings>(FilePath);
        Assert.Equal(("z", 1), (loaded.Name, loaded.Port));
    }

    /// <summary>
    /// The rows are no file, an empty file, broken JSON, a JSON null, an array, and a Port of the
    /// wrong type. Each must fall back to the defaults.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{not json")]
    [InlineData("null")]
    [InlineData("[1, 2]")]
    [InlineData("{\"Port\": \"many\"}")]
    public void Load_of_a_missing_or_unreadable_file_gives_a_new_object(string? content)
    {
        Write(content);
        var loaded = JsonStore.Load<Settings>(FilePath);
        Assert.Equal(("fresh", 4747), (loaded.Name, loaded.Port));
    }

    /// <summary>
    /// Peek yields a value only for a top-level integer property. A fraction, a string, a nested
    /// match, a missing key, a non-object root or a missing or broken file all give null.
    /// </summary>
    [Theory]
    [InlineData("{\"Theme\": 1}", 1)]
    [InlineData("{\"Other\": 5, \"Theme\": -3}", -3)]
    [InlineData(null, null)]
    [InlineData("{broken", null)]
    [InlineData("[1]", null)]
    [InlineData("{\"Other\": 1}", null)]
    [InlineData("{\"Theme\": 1.5}", null)]
    [InlineData("{\"Theme\": \"1\"}", null)]
    [InlineData("{\"Nested\": {\"Theme\": 1}}", null)]
    public void Peek_gives_the_top_level_whole_number_or_null(string? content, int? expected)
    {
        Write(content);
        Assert.Equal(expected, JsonStore.Peek(FilePath, "Theme"));
    }
}

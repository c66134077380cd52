/*
 * The release manifest's changelog block as the update card reads it: short and long text,
 * English and Russian, each a string or an array of lines.
 */
using Lanlevan.Core.Updates;

namespace Lanlevan.Tests;

public sealed class UpdatesTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"lanlevan-tests-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void ChangelogFile_Read_takes_short_and_long_in_both_languages_from_a_string_or_lines()
    {
        File.WriteAllText(_file, """
            {
              // a hand-edited manifest
              "version": "1.4.0",
              "Short": { "EN": "Faster boot", "ru": ["Строка 1", "Строка 2"], },
              "long": { "en": ["a", "", "c"] },
            }
            """, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var changelog = ChangelogFile.Read(_file);

        Assert.Equal("Faster boot", changelog.Short!.En);
        Assert.Equal("Строка 1\nСтрока 2", changelog.Short.Ru);
        Assert.Equal("a\n\nc", changelog.Long!.En);
        Assert.Equal("", changelog.Long.Ru);
    }

    [Theory]
    [InlineData("{}")]
    [InlineData("{\"short\": \"not a block\", \"long\": null}")]
    public void ChangelogFile_Read_gives_null_for_an_absent_or_malformed_block(string json)
    {
        File.WriteAllText(_file, json);
        var changelog = ChangelogFile.Read(_file);
        Assert.Null(changelog.Short);
        Assert.Null(changelog.Long);
    }
}

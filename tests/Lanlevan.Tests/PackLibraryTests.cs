/*
 * The rules a pack setting's value passes before the Hub stores it (the settings page, the local
 * API, watchers and styles all ask PackLibrary.Accepts), how a number setting is stepped and
 * bounded, and the slot key a widget's profile is kept under.
 */
using System.Text.Json;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Tests;

public class PackLibraryTests
{
    private static StyleOption Option(string json) =>
        JsonSerializer.Deserialize<StyleOption>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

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

    [Fact]
    public void A_random_colour_fits_a_colour_setting() =>
        Assert.True(PackLibrary.Accepts(Option("""{"type":"color"}"""), JsonSerializer.SerializeToElement(PackLibrary.RandomColour())));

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

    [Theory]
    [InlineData("clock", null, "clock")]
    [InlineData("clock", "night", "clock/night")]
    public void A_profile_is_kept_under_id_slash_profile(string widget, string? profile, string slot) =>
        Assert.Equal(slot, PackLibrary.Slot(widget, profile));
}

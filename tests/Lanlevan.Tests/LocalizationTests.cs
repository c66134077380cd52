/*
 * Interface text lookup: language, then English, then the key itself; Format over the result;
 * and the starting language read off the system culture. The bundles may be empty, so only
 * what holds for any bundle contents is asserted.
 */
using System.Globalization;
using Lanlevan.Core.Localization;

namespace Lanlevan.Tests;

public class LocalizationTests
{
    [Theory]
    [InlineData(Language.English)]
    [InlineData(Language.Russian)]
    [InlineData((Language)99)]
    public void An_unknown_key_comes_back_as_the_key(Language language)
    {
        Assert.Equal("tests.no.such.key", Strings.Get("tests.no.such.key", language));
        Assert.Same(Strings.All(Language.English), Strings.All((Language)99));
    }

    [Fact]
    public void Format_fills_the_placeholders_of_the_text_it_finds()
    {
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
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            Assert.Equal(expected, Strings.DetectFromSystem());
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }
}

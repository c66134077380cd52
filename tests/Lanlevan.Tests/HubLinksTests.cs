/*
 * What the Hub reads from the arguments of a launch (a double-clicked .lanlevan file or a
 * lanlevan:// link a browser hands on): the file paths, the links, and what each link opens.
 */
using System.IO;
using Lanlevan.Hub.Services;

namespace Lanlevan.Tests;

/// <summary>
/// FilesIn and AppLinks.LinksIn take the same argument list and split it between them.
/// </summary>
public class HubLinksTests
{
    [Fact]
    public void A_launch_splits_its_arguments_into_style_files_and_links()
    {
        string[] args = ["--tray", "\"/tmp/packs/Neon Pack.lanlevan\"", "\"lanlevan://styles/clock/neon\"", "rel/x.LANLEVAN", "lanlevan://x.lanlevan", "notes.txt"];

        Assert.Equal(["/tmp/packs/Neon Pack.lanlevan", Path.GetFullPath("rel/x.LANLEVAN")], FileAssociation.FilesIn(args));
        Assert.Equal(["lanlevan://styles/clock/neon", "lanlevan://x.lanlevan"], AppLinks.LinksIn(args));
    }

    /// <summary>
    /// Page names are lowercased, and parts a page does not use are dropped. A widget id with a
    /// space is refused, and only the first tag and the first account are taken. A non-numeric
    /// account gives null.
    /// </summary>
    [Theory]
    [InlineData("lanlevan://effects/anything?tag=x", "effects", null, null, null, null)]
    [InlineData("lanlevan://Widgets/clock?tag=main", "widgets", "clock", "main", null, null)]
    [InlineData("lanlevan://widgets/bad%20id?tag=ok&tag=no%20way", "widgets", null, "ok", null, null)]
    [InlineData("lanlevan://styles/clock/neon", "styles", "clock", null, "neon", null)]
    [InlineData("lanlevan://twitch?account=2&account=-1", "twitch", null, null, null, 2)]
    [InlineData("lanlevan://twitch?account=two", "twitch", null, null, null, null)]
    public void A_link_opens_its_page_with_only_the_parts_that_check_out(string text, string page, string? widget, string? tag, string? style, int? account) =>
        Assert.Equal(new AppLink(page, widget, tag, style, account), AppLinks.Parse(text));

    /// <summary>
    /// Refused: a style link missing its style name, a path with "..", an unknown page, another
    /// scheme, or no scheme at all.
    /// </summary>
    [Theory]
    [InlineData("lanlevan://styles/clock")]
    [InlineData("lanlevan://styles/clock/../x")]
    [InlineData("lanlevan://shop")]
    [InlineData("https://effects")]
    [InlineData("lanlevan")]
    public void A_link_that_names_nothing_the_Hub_opens_is_refused(string text) =>
        Assert.Null(AppLinks.Parse(text));

    /// <summary>
    /// The whole link, not only the tag, counts toward the 512-character limit.
    /// </summary>
    [Fact]
    public void A_link_over_512_characters_is_refused() =>
        Assert.Null(AppLinks.Parse("lanlevan://widgets/clock?tag=" + new string('a', 500)));
}

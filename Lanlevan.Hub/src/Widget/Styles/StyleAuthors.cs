/*
 * Turns a manifest's free-form author fields into what a listing may show: a trimmed name cut to a
 * fixed length, and a link kept only for web schemes.
 */
namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// What a pack's listing shows of its author, and what it links to.
/// </summary>
public static class StyleAuthors
{
    /// <summary>
    /// The longest author name a listing shows.
    /// </summary>
    public const int NameMaxLength = 60;

    public static string Name(string author)
    {
        // Trims before cutting, so "  Ann  " shows as "Ann" and a 75-character name keeps its
        // first 60.
        var trimmed = author.Trim();
        return trimmed.Length <= NameMaxLength ? trimmed : trimmed[..NameMaxLength];
    }

    /// <summary>
    /// A link, only over https or http. A manifest is free-form JSON, so no
    /// other link is returned: a javascript:, file: or custom proto url ends
    /// in a null here.
    /// </summary>
    public static Uri? Link(string url)
    {
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri
            : null;
    }
}

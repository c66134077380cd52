/*
 * Keeps link previews and their pictures in memory for chat. An address must first be passed to
 * Allow, and usually to Normalize before that, so that the same written form reaches GetAsync.
 * GetAsync shares one lookup task per address through the bound Ask delegate and keeps any picture
 * returned. ServeImageAsync later answers the window's requests for that picture from the same
 * store, using the picture route that GetAsync writes into the preview. All three stores are
 * static and shared across threads, and each is emptied whole when it reaches its limit.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;

namespace Lanlevan.Hub.Platforms;

/// <summary>
/// Turns a link's address into a small card - its title, who it is from, and a little
/// picture - so chat can show a preview of what the link points to.
///
/// This is the only piece that goes online from chat, so its safety limits are kept in
/// plain view rather than hidden inside a helper: a preview is fetched only for an
/// address the person's own words already carried (checked before a fetch is ever made),
/// one lookup is kept per address until one comes back without a title, and a page that
/// could not be reached becomes an empty preview.
/// </summary>
public static class LinkPreviews
{
    /// <summary>
    /// The route the window serves a preview's own picture on - addresses the picture is
    /// not trusted enough to be handed to the browser for. Kept here rather than spelled
    /// out, since two pieces of code have to agree on it.
    /// </summary>
    public const string ImageRoute = "/link-img";

    /// <summary>
    /// How many distinct addresses to keep a preview for before forgetting them all
    /// rather than one - the cache only saves the same link being looked up again over
    /// a short conversation, so at the limit a forgotten one is simply looked up afresh.
    /// </summary>
    private const int MaxRemembered = 500;

    /// <summary>How many pictures are kept to be served on the window's own adress at once.</summary>
    private const int MaxImages = 100;

    /// <summary>Addresses of pages whose words were said in chat - the only ones ever fetched.</summary>
    private static readonly ConcurrentDictionary<string, byte> AllowedLinks = new();

    /// <summary>Each address to its preview, the lookup already under way or done - one first so the same address is only looked up once.</summary>
    private static readonly ConcurrentDictionary<string, Task<Preview>> Cache = new();

    /// <summary>Each picture kept back, to be served on the window's own adress - keyed by the page's address.</summary>
    private static readonly ConcurrentDictionary<string, (byte[] Data, string Type)> Images = new();

    /// <summary>
    /// How a preview is had - bound by the caller, and asked the address and any extra
    /// terms given along with it.
    /// </summary>
    public static Func<string, string[], Task<Answer>>? Ask { get; set; }

    /// <summary>Where note of a look is written to.</summary>
    public static Action<string>? Log { get; set; }

    /// <summary>
    /// Each line's trimmed text, once each - lines that came out empty are dropped, and
    /// only so many are kept.
    /// </summary>
    public static string[] Domains(IEnumerable<string> lines) => lines.Select(line => line.Trim()).Where(line => line.Length > 0).Distinct().Take(MaxImages).ToArray();

    /// <summary>
    /// Remembers an address as said in chat, so it may be previewed - called for every
    /// link a message is seen to carry, before the message is passed on.
    /// </summary>
    public static void Allow(string url)
    {
        // At the limit, every remembered address is dropped at once, so links said earlier must be
        // allowed again before they can be previewed.
        if (AllowedLinks.Count >= MaxRemembered) AllowedLinks.Clear();
        AllowedLinks[url] = 0;
    }

    /// <summary>
    /// Tidies a page's words so the same page written two ways is one address - an
    /// address starting with "www." is read as https. Nothing at all comes of an address
    /// that is not an http or https page.
    /// </summary>
    public static string? Normalize(string text)
    {
        var written = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + text : text;
        // Text that does not parse as an absolute address, or uses another scheme such as ftp,
        // gives null here.
        if (!Uri.TryCreate(written, UriKind.Absolute, out var link) || link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp) return null;
        // AbsoluteUri gives the canonical written form, so the allow list and the cache are both
        // keyed by the same string.
        return link.AbsoluteUri;
    }

    /// <summary>
    /// The preview of an address, looked up once and kept unless it came back without a
    /// title. Nothing is had at all for an address the words never carried - a page is
    /// never fetched on anything's say-so but the person's own. The picture is kept back
    /// so the window can hand it to the browser from its own adress, never from where it
    /// came.
    ///
    /// Any extra terms are handed to the lookup as they are given.
    /// </summary>
    public static Task<Preview>? GetAsync(string url, string[]? extra = null)
    {
        // The check compares exact strings, so the caller must pass the same form that was given
        // to Allow.
        if (!AllowedLinks.ContainsKey(url))
        {
            Log?.Invoke("Link preview: " + url + " asked for, but it was not said in chat - not asked.");
            return null;
        }
        // Clearing everything at the limit still leaves callers that already hold a task able to
        // finish with it.
        if (Cache.Count >= MaxRemembered) Cache.Clear();

        // The extra terms only reach the lookup when this call is the one that adds the entry;
        // later calls for a cached address share the first lookup.
        var task = Cache.GetOrAdd(url, u => FetchAsync(u, extra ?? []));
        // The removal matches both the address and this exact task, so a newer lookup stored under
        // the same address after a clear is not removed by mistake.
        task.ContinueWith(t => { if (t.Result.Title is null) Cache.TryRemove(new KeyValuePair<string, Task<Preview>>(url, task)); }, TaskScheduler.Default);
        return task;
    }

    private static async Task<Preview> FetchAsync(string url, string[] extra)
    {
        try
        {
            // With no lookup bound, the result is a failed preview without a title, so it is not
            // kept and is asked again next time.
            if (Ask is null) return new Preview(url, null, null, null, null, true);
            var answer = await Ask(url, extra);
            // Kept back so the window can serve it from its own address rather than hand
            // the browser the picture's own, which anyone saying a link could point this
            // machine at.
            string? image = null;
            // A picture is only kept when both its bytes and its content type are non-empty.
            if (answer.Image is { Length: > 0 } data && answer.ImageType is { Length: > 0 } type)
            {
                if (Images.Count >= MaxImages) Images.Clear();
                Images[url] = (data, type);
                image = ImageRoute + "?u=" + Uri.EscapeDataString(url);
            }
            return new Preview(url, answer.Title, answer.Description, answer.Site, image, answer.Failed);
        }
        catch (Exception e)
        {
            // Any failure of the lookup becomes an empty failed preview here, so the returned task
            // ends normally rather than faulting.
            Log?.Invoke("Link preview: " + url + " could not be had: " + e.Message);
            return new Preview(url, null, null, null, null, true);
        }
    }

    /// <summary>Serves a kept preview picture from the window's own address - 404 once it has been let go.</summary>
    public static async Task ServeImageAsync(HttpListenerContext context, CancellationToken ct)
    {
        // The query string comes back already decoded, so it matches the page address that the
        // picture was stored under.
        var url = context.Request.QueryString["u"];
        try
        {
            if (url is null || !Images.TryGetValue(url, out var image))
            {
                // A 404 also answers for a picture that was dropped when the store reached its
                // limit.
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = image.Type;
            // The browser may keep the picture for one day, which is 86400 seconds.
            context.Response.Headers["Cache-Control"] = "public, max-age=86400";
            context.Response.ContentLength64 = image.Data.Length;
            await context.Response.OutputStream.WriteAsync(image.Data, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Once the response headers have already been sent, setting the status throws, and
            // that throw is ignored.
            try { context.Response.StatusCode = 502; }
            catch (InvalidOperationException) { }
        }
        finally { context.Response.Close(); }
    }

    /// <summary>
    /// One link's preview: its address, the page's own title, description and site where
    /// they were had. Image is the chat's own adress for the page's picture, where there
    /// is one.
    ///
    /// A Failed preview is one that could not be had; a preview without a title is not
    /// kept, so the address is asked again the next time.
    /// </summary>
    public sealed record Preview(string Url, string? Title, string? Description, string? Site, string? Image, bool Failed = false);

    /// <summary>Everything a preview is had from - what the page says of itself and a picture to show it by.</summary>
    public sealed record Answer(string? Title, string? Description, string? Site, byte[]? Image, string? ImageType, bool Failed);
}

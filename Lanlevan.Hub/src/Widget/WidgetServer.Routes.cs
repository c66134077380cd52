/*
 * Answers each request to the local widget listener by its path alone. The embed port's gate comes
 * first. Then come the live-update socket, the API, user files, pictures, fonts and theme files,
 * pack widgets and thumbnails, and two pages: the layout viewer (PreviewViewer.Html) and the dock
 * (DockPage.Html). Both pages call back into routes here (/font/huninn.ttf, /title-logo.png, /w/..., /ws), so
 * those spellings must not change. Routes are tried in order and the first match ends the request.
 * A path nothing claims falls to the Poll or History pack, or to an empty page.
 */
using System.Net;
using System.Net.WebSockets;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget;

/// <summary>A local HTTP server that a stream tool renders in a browser source and reads events from.
/// It serves the built-in pages, widgets installed from packs, the Hub's logo and a live-update socket.</summary>
public sealed partial class WidgetServer : IAsyncDisposable
{
    /// <summary>
    /// Handles one request from start to finish. Every branch either sends a response through a
    /// helper or closes the response itself, then returns, so no request runs two handlers. All
    /// comparisons ignore case, so "/WS" and "/Logo.PNG" match too. The path never holds the query
    /// string, which is why "/dock?d=1" and "/ws?dock=1" still reach their branches. ct goes to
    /// every helper and write, so cancelling it can stop a request part-way.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        // Any exception from routing or from a helper, cancellation included, is caught below and
        // only logged, so a failing request never leaves this method as an exception.
        try
        {
            // AbsolutePath keeps its percent-escapes, so each branch unescapes only the pieces it
            // reads (a kind, a name) and not the whole path; an escaped slash inside a piece
            // therefore cannot split it. A missing Url reads as "/", which matches none of the
            // prefixes below and, past the embed-port check, reaches the fallback at the end.
            string path = context.Request.Url?.AbsolutePath ?? "/";

            // The embed port serves only its own pages: any other page and any control of the Hub reachable
            // there makes a URL runnable by whoever it is typed for.
            if (OnEmbedPort(context) && !ServedOnEmbedPort(path))
            {
                // A refused page gets a bare 404 with no body, the same answer every other
                // not-found case in this method gives.
                context.Response.StatusCode = 404;
                // Close ends the response and frees the connection; the browser would otherwise go
                // on waiting for a reply.
                context.Response.Close();
                // Returning here keeps every route below from seeing a request the embed port
                // refused.
                return;
            }
            // Exact match, so only this one path upgrades to a socket. The dock opens it as
            // "/ws?dock=1", and the query is not part of the path.
            if (path.Equals("/ws", StringComparison.OrdinalIgnoreCase))
            { await Connection(context, ct); return; }
            // path[5..] drops "/api/"; then the outer slashes go and the rest is lowercased.
            // "/api/Chat/Send/" becomes "chat/send", and "/api/" alone becomes an empty name that
            // SendApiAsync receives as it is. Inner slashes stay, so the API helper sees the whole
            // remaining route.
            if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            { await SendApiAsync(context, path[5..].Trim('/').ToLowerInvariant(), ct); return; }
            // User files: the rest of the path after "/files/" names one file, and only a path
            // that UserFiles.PathOf returns is ever sent.
            if (path.StartsWith("/files/", StringComparison.OrdinalIgnoreCase))
            {
                // path[7..] drops "/files/", and the name is unescaped before the lookup:
                // "/files/My%20Logo.png" asks for "My Logo.png". A null answer means there is
                // nothing to send.
                string? file = UserFiles.PathOf(Uri.UnescapeDataString(path[7..]));
                // A found file goes through the same sender as tile pictures; a null one becomes a
                // 404 with no body.
                if (file is not null) await SendAssetAsync(context, file, ct);
                else { context.Response.StatusCode = 404; context.Response.Close(); }
                // Returns in both cases, so a missing file never falls into the routes below.
                return;
            }
            // The artwork helper gets the whole path, prefix included, and reads the rest of it
            // itself.
            if (path.StartsWith("/media/art/", StringComparison.OrdinalIgnoreCase))
            { await SendArtworkAsync(context, path, ct); return; }
            // Exact match only: the link-preview image takes no pieces from the path, and whatever
            // it needs it reads from the request in the context.
            if (path.Equals("/link-img", StringComparison.OrdinalIgnoreCase))
            { await LinkPreviews.ServeImageAsync(context, ct); return; }
            // Exact match as well; the platform-image helper reads the request itself.
            if (path.Equals("/platform-img", StringComparison.OrdinalIgnoreCase))
            { await PlatformImages.ServeAsync(context, ct); return; }
            // The Hub's logo is sent by its own helper; the title-bar logo below is written inline
            // instead.
            if (path.Equals("/logo.png", StringComparison.OrdinalIgnoreCase))
            { await SendLogoAsync(context, ct); return; }
            // The dock's top bar loads this picture. It asks for it again with a timestamp query
            // whenever premium or the light theme changes; the query leaves the path unchanged, so
            // this same branch answers.
            if (path.Equals("/title-logo.png", StringComparison.OrdinalIgnoreCase))
            {
                // The title bar's logo.
                byte[] title = TitleLogo();
                // The bytes are sent exactly as Logo.TitleBytes holds them, marked as PNG.
                context.Response.ContentType = "image/png";
                // no-store stops the browser from reusing an older copy, so when the dock asks
                // again after a theme change, it gets the current bytes.
                context.Response.Headers["Cache-Control"] = "no-store";
                // The length goes out with the headers, so it is set before the first write, and
                // it equals the array's length exactly.
                context.Response.ContentLength64 = title.Length;
                // The whole array is written in one call. ct can stop it part-way, and the
                // exception that follows is caught and logged below.
                await context.Response.OutputStream.WriteAsync(title, ct);
                // Close sends whatever is buffered and ends the response.
                context.Response.Close();
                // Returns so the title logo is never followed by another route's answer.
                return;
            }
            // The dock's @font-face loads its Huninn family from exactly this path, so renaming
            // the route changes the dock's text face back to its fallbacks.
            if (path.Equals("/font/huninn.ttf", StringComparison.OrdinalIgnoreCase))
            { await SendFontAsync(context, ct); return; }
            // Only these two names get through. path[7..] drops "/theme/", so "/theme/background"
            // gives "background" and "/Theme/Font" gives "font" once lowercased. Any other /theme/
            // path skips this branch and ends at the fallback.
            if (path.Equals("/theme/background", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/theme/font", StringComparison.OrdinalIgnoreCase))
            { await SendThemeFileAsync(context, path[7..].ToLowerInvariant(), ct); return; }
            // The icon helper finds its file from the full path.
            if (path.StartsWith("/icon/", StringComparison.OrdinalIgnoreCase))
            { await SendIconAsync(context, path, ct); return; }
            // Style assets are also read from the full path by their own helper.
            if (path.StartsWith("/style/", StringComparison.OrdinalIgnoreCase))
            { await SendStyleAssetAsync(context, path, ct); return; }
            // Split('/', 2) keeps any further slashes in the second piece.
            // "/thumb/<kind>/Neon%20Bar" gives two pieces, "/thumb/<kind>/a/b" gives "<kind>" and
            // "a/b", and "/thumb/<kind>" gives one piece and so a 404. Each piece is unescaped
            // only after the split.
            if (path.StartsWith("/thumb/", StringComparison.OrdinalIgnoreCase))
            {
                // A widget's preview in a pack's list: an installed one's own picture when it has one,
                // else a style's own thumbnail page.
                string[] bits = path[7..].Split('/', 2);
                // Both a kind and a name are needed; a single piece skips straight to the 404
                // below.
                if (bits.Length == 2)
                {
                    // An unknown kind parses to null, and the tile-picture test on the next line
                    // is then skipped.
                    WidgetKind? onKind = WidgetKinds.Parse(Uri.UnescapeDataString(bits[0]));
                    // An installed widget's own picture wins over a style thumbnail. TilePicture
                    // runs first only as a test; TilePicturePage then builds the page for the same
                    // kind and name.
                    if (onKind is { } tileKind && TilePicture(tileKind, Uri.UnescapeDataString(bits[1])) is not null)
                    { await SendHtmlAsync(context, TilePicturePage(tileKind, Uri.UnescapeDataString(bits[1])), StylePolicy(false), ct); return; }
                    // Reached only when no picture of the widget's own matched; the same pieces
                    // are read again for the style route.
                    if (bits.Length == 2)
                    {
                        // Parsed again from the same first piece, so the kind is the same one as
                        // above.
                        WidgetKind? kind = WidgetKinds.Parse(Uri.UnescapeDataString(bits[0]));
                        // Three steps must all succeed: the kind, a thumbnail style for the name,
                        // and a page built from it with preview and thumbnail both true. A null
                        // at any step falls through to the 404, never to another route.
                        if (kind is { } tileStyleKind
                            && ThumbnailStyle(tileStyleKind, Uri.UnescapeDataString(bits[1])) is { } style
                            && StylePage(tileStyleKind, style, preview: true, thumbnail: true) is { } thumb)
                        { await SendHtmlAsync(context, thumb, StylePolicy(false), ct); return; }
                    }
                }
                // Every /thumb/ request that found nothing ends here, so none of them reaches the
                // pack routes or the fallback.
                context.Response.StatusCode = 404; context.Response.Close(); return;
            }
            // path[14..] drops "/tile-picture/" (14 characters), and the split and unescaping
            // follow /thumb/. Where /thumb/ sends a page around the picture, this branch sends the
            // file itself.
            if (path.StartsWith("/tile-picture/", StringComparison.OrdinalIgnoreCase))
            {
                // A widget's own tile picture from its folder, for its pack's preview.
                string[] bits = path[14..].Split('/', 2);
                // The kind and the name must both lead to a file; an unknown kind, or a widget
                // without a picture, gives a 404.
                if (bits.Length == 2 && WidgetKinds.Parse(Uri.UnescapeDataString(bits[0])) is { } kind
                    && TilePicture(kind, Uri.UnescapeDataString(bits[1])) is { } file)
                { await SendAssetAsync(context, file, ct); return; }
                // A missing or unreadable piece ends in a 404 with no body.
                context.Response.StatusCode = 404; context.Response.Close(); return;
            }
            // Pack widgets and their files. The dock's card icons load from "/w/<widget>/<icon
            // path>" with each piece escaped, so this helper gets the whole, still-escaped path.
            if (path.StartsWith("/w/", StringComparison.OrdinalIgnoreCase))
            { await SendPackAsync(context, path, ct); return; }

            // The source box the widget editor shows: the widget's URL in an iframe, zoomed about
            // the pointer, with the layout editor over it.
            if (path.StartsWith("/viewer", StringComparison.OrdinalIgnoreCase))
            {
                // Sent with null as the policy argument, where the style pages pass
                // StylePolicy(false). The page reads everything from its query: w and h (420 and
                // 560 when missing or zero), src for the iframe, hint, light=1, hl as six hex
                // digits, parts as JSON, and pointer=1. The host can call setLight, setAccent and
                // setSize without a reload; setSize refits only while the view is still fitted,
                // and otherwise keeps the streamer's zoom.
                await SendHtmlAsync(context, PreviewViewer.Html, null, ct);
                // Returns so the viewer is never followed by the dock or fallback routes.
                return;
            }

            // Prefix match, so the main dock and the extra ones ("/dock?d=1", "/dock?d=2") share
            // this branch. The page reads d from its own query and shows only sections for 1 or 2.
            if (path.StartsWith("/dock", StringComparison.OrdinalIgnoreCase))
            {
                // A missing header is null and skips the check below.
                string? agent = context.Request.Headers["User-Agent"];
                // Any agent string containing "OBS", in any letter case, counts as the dock being
                // open in that host.
                if (agent is not null && agent.Contains("OBS", StringComparison.OrdinalIgnoreCase))
                {
                    // Set again on every matching request; this method only ever sets it to true.
                    DockSeenInObs = true;
                    // Raised on each matching load, reloads included; with no subscribers,
                    // ?.Invoke does nothing.
                    DockOpenedInObs?.Invoke();
                }
                await SendHtmlAsync(context, BuildPage(DockPage.Html), null, ct);
                // Returns so the dock never falls through to the fallback below.
                return;
            }
            // path[9..] drops "/preview/", and TrimEnd removes a trailing slash, so
            // "/preview/<kind>/" reads the same as without the slash. The kind's active style,
            // asked for with null as the second argument, is drawn with preview true and
            // thumbnail false.
            if (path.StartsWith("/preview/", StringComparison.OrdinalIgnoreCase))
            {
                // The page a style's own Setup preview shows: the widget at full size in its own size.
                if (WidgetKinds.Parse(Uri.UnescapeDataString(path[9..].TrimEnd('/'))) is { } previewKind
                    && StylePage(previewKind, _styles.Active(previewKind, null), preview: true, thumbnail: false) is { } page)
                { await SendHtmlAsync(context, page, StylePolicy(false), ct); return; }
                // Covers both an unknown kind and a style that yields no page.
                context.Response.StatusCode = 404; context.Response.Close(); return;
            }
            // Every path nothing above claimed lands here, "/" included: one starting with
            // "/status" picks the History kind, and every other one picks Poll.
            WidgetKind pick = path.StartsWith("/status", StringComparison.OrdinalIgnoreCase) ? WidgetKind.History : WidgetKind.Poll;
            // The kind's id is looked up among the installed packs; an installed one takes the
            // request.
            if (_packs.Find(pick.Id) is { } installed)
            {
                // Redirect points the browser at the URL PackUrl builds from the installed pack's
                // id, so the browser asks for that address next.
                context.Response.Redirect(PackUrl(installed.Id));
                // Closed right away, with no body beyond what Redirect sets.
                context.Response.Close();
                // Returns so the blank page below is not sent as well.
                return;
            }
            // With no such pack installed, a blank HTML page goes out under the same style policy
            // as the thumbnails, so a browser source pointed here shows nothing and no error.
            await SendHtmlAsync(context, "<!doctype html><html><head><meta charset=\"utf-8\"></head><body></body></html>", StylePolicy(false), ct);
        }
        catch (Exception e)
        {
            // Only the message is logged, without a stack trace; the method then returns normally,
            // so the failure never reaches its caller.
            _log.Warn("Widget request failed: " + e.Message);
            // The response is dropped so the client is not left waiting on an unfinished answer.
            try { context.Response.Abort(); } catch (Exception) { }
        }
    }
}

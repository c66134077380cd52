/*
 * Answers requests the server has already routed by path: each handler sets a status, type and
 * length on the listener's response, writes the body and closes it. BuildPackPage gathers a
 * widget's settings, feeds, grants and keys, has PackRuntime.Inject put them into the markup, and
 * adds a base address under /w/ or /style/ so relative files resolve. SendPackAsync picks the
 * active skin, decides which port the page belongs on, redirects a request that came in on the
 * other port, and sends the page with its content policy. Files come from a style's folder first,
 * then from the installed widget's folder. Control calls are answered only when the key matches.
 */
namespace Lanlevan.Hub.Widget;

using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Themes;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

// The server side of Hub Widget: widget pages, the files they are made of, their artwork and the API.
public sealed partial class WidgetServer : IAsyncDisposable
{
	/// <summary>
	/// The same bytes SendFontAsync writes, read through Font.Value, for callers outside this
	/// class.
	/// </summary>
	internal static byte[] FontBytes => Font.Value;

	// The logo, so a pack page and the settings window look the same.
	private static async Task SendLogoAsync(HttpListenerContext context, CancellationToken ct)
	{
		var bytes = Logo.Bytes;
		context.Response.ContentType = "image/png";
		// A client may reuse the logo for an hour before asking again.
		context.Response.Headers["Cache-Control"] = "public, max-age=3600";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	// A page's own contents, as a document, with the content policy it is allowed when there is one.
	private static async Task SendHtmlAsync(HttpListenerContext context, string html, string? policy, CancellationToken ct)
	{
		// The length is taken from the encoded bytes, not from the string, because characters
		// outside ASCII take more than one byte in UTF-8.
		var bytes = Encoding.UTF8.GetBytes(html);
		context.Response.ContentType = "text/html; charset=utf-8";
		// With no-store, a page's injected settings, keys and feeds are fetched fresh each time
		// and never reused from a cache.
		context.Response.Headers["Cache-Control"] = "no-store";
		if (policy is not null)
			context.Response.Headers["Content-Security-Policy"] = policy;
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	// A file out of a skin, or out of the widget it belongs to.
	private async Task SendStyleAssetAsync(HttpListenerContext context, string path, CancellationToken ct)
	{
		// Everything after the prefix is unescaped up front. The first slash then separates the
		// widget kind from the file's path.
		var rest = Uri.UnescapeDataString(path["/style/".Length..]);
		var slash = rest.IndexOf('/');

		// An asset out of a specific style's own files — how a widget can show a chosen style. Keyed by its id,
		// so it serves whichever one that is, even off an installed pack.
		string? owner = null;
		// Example: "/style/clock/@neon/img/a.png" leaves rest "clock/@neon/img/a.png" with slash
		// at 5. The '@' sits at 6 and the next slash at 11, so owner is "neon" and rest becomes
		// "clock/img/a.png".
		if (slash > 0 && rest.Length > slash + 1 && rest[slash + 1] == '@')
		{
			var after = rest.IndexOf('/', slash + 2);
			// With no slash after the style id, no owner is taken and the "@…" segment stays part
			// of the file path.
			if (after > 0)
			{
				owner = rest[(slash + 2)..after];
				rest = rest[..slash] + rest[after..];
			}
		}

		// An unknown kind, or a path with no kind segment (slash of 0 or -1), goes straight to the
		// 404 below.
		if (slash > 0 && WidgetKinds.Parse(rest[..slash]) is { } kind)
		{
			var file = _styles.AssetPath(kind, rest[(slash + 1)..], owner);

			// An installed widget's own media — its art, fonts and sounds — by the id it was installed under.
			// The style's own files come first, so a style's art still wins; a legacy skin gets none of the widget's.
			if (file is null)
			{
				// With no owner, this is the kind's active style; otherwise it is the named one.
				// Only a non-legacy manifest lets the lookup fall back to the widget's folder,
				// keyed by kind.Id.
				var pageStyle = StyleAt(kind, owner);
				if (pageStyle?.Manifest is { Legacy: false })
					file = _packs.AssetPath(kind.Id, rest[(slash + 1)..]);
			}

			if (file is not null)
			{
				await SendAssetAsync(context, file, ct);
				return;
			}
		}

		// Reached for an unknown kind, a path without a kind, or a file found in neither folder.
		context.Response.StatusCode = 404;
		context.Response.Close();
	}

	// The skin a page of this kind would currently show on its own.
	private InstalledStyle? StyleAt(WidgetKind kind, string? styleId) =>
		styleId is null
			? _styles.Active(kind)
			: ThumbnailStyle(kind, styleId);

	/// <summary>
	/// Reads the whole file into memory and picks the type from its extension, ignoring case, so
	/// "A.PNG" is image/png and anything unlisted is octet-stream.
	/// </summary>
	private static async Task SendAssetAsync(HttpListenerContext context, string file, CancellationToken ct)
	{
		var bytes = await File.ReadAllBytesAsync(file, ct);
		context.Response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
		{
			".png" => "image/png",
			".jpg" or ".jpeg" => "image/jpeg",
			".gif" => "image/gif",
			".webp" => "image/webp",
			".svg" => "image/svg+xml",
			".woff" => "font/woff",
			".woff2" => "font/woff2",
			".ttf" => "font/ttf",
			".otf" => "font/otf",
			".css" => "text/css; charset=utf-8",
			".js" => "text/javascript; charset=utf-8",
			".json" => "application/json; charset=utf-8",
			".mp3" => "audio/mpeg",
			".ogg" => "audio/ogg",
			".wav" => "audio/wav",
			".m4a" => "audio/mp4",
			".webm" => "video/webm",
			".mp4" => "video/mp4",
			_ => "application/octet-stream",
		};
		// Any origin may read the file, so a page loaded from either port can use it.
		context.Response.Headers["Access-Control-Allow-Origin"] = "*";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}
	private async Task SendApiAsync(HttpListenerContext context, string action, CancellationToken ct)
	{
		var q = context.Request.QueryString;

		// A control is only answered for a request that carries the key.
		var key = q["key"] ?? context.Request.Headers["X-Lanlevan-Key"];
		// ApiKey is asked on every call, so a key changed in settings applies to the very next
		// request.
		var configured = ApiKey?.Invoke();

		object? result;
		// Refused with 403 when there is no handler, no configured key (null or empty) or no key
		// sent. FixedTimeEquals compares the UTF-8 bytes in a time that does not depend on where
		// they first differ, and gives false for different lengths.
		if (Api is null || string.IsNullOrEmpty(configured) || key is null ||
			!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(configured)))
		{
			context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
			result = new { ok = false, error = "The key is missing or wrong. It is in the Hub's Settings, under Other apps." };
		}
		else
		{
			// Whatever the handler returns becomes the JSON body. A handler that throws turns into
			// a 400 carrying the exception's message.
			try { result = await Api(action, q); }
			catch (Exception e) { context.Response.StatusCode = (int)HttpStatusCode.BadRequest; result = new { ok = false, error = e.Message }; }
		}

		// Every outcome, whether refused, failed or answered, is sent as JSON using the Json
		// options.
		var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result, Json));
		context.Response.ContentType = "application/json; charset=utf-8";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	// A source's artwork, behind a key that only the page being served knows.
	private async Task SendArtworkAsync(HttpListenerContext context, string path, CancellationToken ct)
	{
		// The split is at most two parts, so "/media/art/K/a/b" gives the key K and the name
		// "a/b".
		var rest = path["/media/art/".Length..].Split('/', 2);
		// A key other than ArtKey, a null Media, or no artwork for the name all give 404.
		if (rest.Length != 2 || rest[0] != ArtKey || Media?.Artwork(Uri.UnescapeDataString(rest[1])) is not (var bytes, var type))
		{
			context.Response.StatusCode = 404;
			context.Response.Close();
			return;
		}

		context.Response.ContentType = type;
		context.Response.Headers["Cache-Control"] = "public, max-age=86400";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	private async Task SendPackAsync(HttpListenerContext context, string path, CancellationToken ct)
	{
		// What is asked for — the widget, then its profile (`/w/<id>/<profile>`), or one of the widget's own files.
		var rest = path[3..];
		var slash = rest.IndexOf('/');
		// Without a slash, the whole rest is the id and asset stays empty, which asks for the page
		// itself.
		var id = Uri.UnescapeDataString(slash < 0 ? rest : rest[..slash]);
		var asset = slash < 0 ? "" : Uri.UnescapeDataString(rest[(slash + 1)..]);

		// An unknown id is 404 before any profile or file is looked at.
		var pack = _packs.Find(id);
		if (pack is null)
		{
			context.Response.StatusCode = 404;
			context.Response.Close();
			return;
		}

		// The first part of the rest names a profile — unless it is the page's own file, which is always plain.
		string? profile = null;
		// The trailing slash is trimmed so "night/" counts. A name with a dot or a slash is always
		// treated as a file, and only a profile the pack actually has becomes one.
		var first = asset.TrimEnd('/');
		if (first.Length > 0 && !first.Contains('/') && !first.Contains('.') && _packs.HasProfile(pack, first))
		{
			profile = first;
			// Clearing asset makes the request go on to build that profile's page.
			asset = "";
		}

		// Every other file looks only in this widget's own folder.
		if (asset.Length > 0)
		{
			// A file missing from the widget's folder is 404 here. It never falls back to a
			// style's files.
			var file = _packs.AssetPath(id, asset);
			if (file is not null)
			{
				await SendAssetAsync(context, file, ct);
				return;
			}
			context.Response.StatusCode = 404;
			context.Response.Close();
			return;
		}

		// A finished skin can be shown right here, under this widget's own contract. A legacy skin gets its own
		// style page instead; a built-in one leaves the widget's own markup as it is.
		var preview = context.Request.Url?.Query.Contains("preview", StringComparison.OrdinalIgnoreCase) == true;
		// A pack with no style kind gets no style and goes down the plain pack-page path.
		var style = WidgetKinds.StyleKind(pack) is {} styleKind ? _styles.Active(styleKind, profile) : null;
		var legacy = style is { BuiltIn: false, Manifest.Legacy: true };
		// A built-in style, even one marked legacy, reaches BuildPackPage with a null style, so
		// the widget's own markup is used.
		var page = legacy
			? BuildStylePage(WidgetKinds.StyleKind(pack)!.Value, preview, null)
			: BuildPackPage(pack, profile, preview, style is { BuiltIn: false } ? style : null, false, overlay: context.Request.Url?.Query.Contains("overlay", StringComparison.OrdinalIgnoreCase) == true);

		// A page that embeds sites is served on the embed port, everything else on the main one — a page on one
		// port is not an address on the other to a browser, so a request on the wrong one is sent on.
		var embed = EmbedRunning && style is not { BuiltIn: false } && pack.Manifest.Embeds.Count > 0 && Granted?.Invoke(pack.Id, "embed") == true;
		// Example: an embed page asked for on the main port is redirected to the same path and
		// query on EmbedPort, and an ordinary page asked for on the embed port is sent back to
		// Port.
		if (embed != OnEmbedPort(context))
		{
			var target = context.Response;
			target.Redirect($"http://localhost:{(embed ? EmbedPort : Port)}{context.Request.Url?.PathAndQuery}");
			context.Response.Close();
			return;
		}

		var wasm = pack.Manifest.Uses.Contains("wasm");
		// Both policies allow WebAssembly only when the manifest uses "wasm". EmbedPolicy only
		// ever sees at least one site, since embed needs one.
		await SendHtmlAsync(context, page, embed ? EmbedPolicy(pack.Manifest.Embeds, wasm) : StylePolicy(wasm), ct);
	}

	// Which port this request came in on.
	private bool OnEmbedPort(HttpListenerContext context)
	{
		// Checking 0 first means no request counts as arriving on an embed port that was never
		// set. An unknown local endpoint also gives false.
		if (EmbedPort == 0) return false;
		var arrived = context.Request.LocalEndPoint?.Port;
		return arrived == EmbedPort;
	}

	// What only ever reaches this port — what this page is made of and what it shows.
	private static bool ServedOnEmbedPort(string path) =>
	   	 path.Equals("/ws", StringComparison.OrdinalIgnoreCase)
	  	|| path.StartsWith("/w/", StringComparison.OrdinalIgnoreCase)
		|| path.StartsWith("/files/", StringComparison.OrdinalIgnoreCase)
		|| path.StartsWith("/media/art/", StringComparison.OrdinalIgnoreCase)
		|| path.StartsWith("/icon/", StringComparison.OrdinalIgnoreCase)
		|| path.Equals("/font/huninn.ttf", StringComparison.OrdinalIgnoreCase)
		|| path.Equals("/logo.png", StringComparison.OrdinalIgnoreCase)

		// The marks an entry in a feed shows as `<img>`s.
		|| path.Equals("/link-img", StringComparison.OrdinalIgnoreCase)
		|| path.Equals("/platform-img", StringComparison.OrdinalIgnoreCase);

	// What a page shown on the embed port may contain: scripts, images, fonts and sockets from either port,
	// and frames only of the sites a widget named.
	private string EmbedPolicy(IEnumerable<string> sites, bool wasm = false)
	{
		// Both local origins are listed for every kind of load, so the page can take files from
		// either port.
		var here = $"http://localhost:{EmbedPort} http://localhost:{Port}";
		var framed = string.Join(' ', sites.Select(s => "https://" + s));
		// The sandbox directive runs the page as a sandboxed document with scripts, its own origin
		// and presentation allowed. default-src 'none' blocks every load that is not allowed
		// below.
		var sandbox = "sandbox allow-scripts allow-same-origin allow-presentation; default-src 'none'; ";
		var script = $"script-src 'unsafe-inline'{(wasm ? " 'wasm-unsafe-eval'" : "")} {here}; style-src 'unsafe-inline' {here}; ";
		var assets = $"img-src {here} data: blob:; font-src {here} data:; media-src {here} data: blob:; ";
		return sandbox + script + assets + $"frame-src {framed}; connect-src ws://localhost:{EmbedPort} ws://localhost:{Port}";
	}

	// A page for a finished skin shown through a widget. Null when no widget of this kind is installed.
	private string? StylePage(WidgetKind kind, InstalledStyle? style, bool preview, bool thumbnail)
	{
		// A custom legacy skin gets its own style page. The style itself is passed along only for
		// a thumbnail.
		if (style is { BuiltIn: false, Manifest.Legacy: true })
			return BuildStylePage(kind, preview, thumbnail ? style : null);

		// Otherwise the installed widget for this kind, found by kind.Id, is shown with the skin
		// unless the skin is built-in.
		var widgetStyles = _packs.Find(kind.Id);
		return widgetStyles is null ? null : BuildPackPage(widgetStyles, null, preview, style is { BuiltIn: false } ? style : null, thumbnail);
	}

	private string BuildPackPage(InstalledPack pack, string? profile, bool preview, InstalledStyle? style, bool thumbnail, bool overlay = false)
	{
		// Slot names this widget-and-profile pair and keys the design, page key and feeds below.
		var slot = PackLibrary.Slot(pack.Id, profile);
		// Copied into a set for the feed, folder and grant lookups.
		var uses = pack.Manifest.Uses.ToHashSet();

		// For a skin, its options are laid over the widget's settings and the key is a style key
		// rather than a page key. A thumbnail is also flagged as a preview.
		var data = new
		{
			Widget = pack.Id,
			Profile = profile,
			Slot = slot,
			Version = pack.Manifest.Version,
			Revision = ShownRevision(pack, _packs.RevisionOf(pack), profile),
			Settings = style is null ? _packs.SettingsFor(pack, profile) : WithStyle(pack, style, _packs.SettingsFor(pack, profile), profile),
			Changed = _packs.ChangedFor(pack, profile),
			Watching = _packs.IsWatching(pack, profile),
			Layout = _packs.LayoutFor(pack, profile),
			Language = _language().ToString(),
			Volume = SoundEffects.Master,
			Design = DesignOf(slot),
			Preview = preview || thumbnail,
			Overlay = overlay,
			Build = Build,
			Style = style?.Id,
			Key = style is null ? PageKey(slot) : StyleKey(slot, style.Id),
			Feeds = FeedsFor(uses, slot),

			// Folders only for a widget that uses files, and only the permissions the person has granted.
			Folders = uses.Contains("files") ? AllowedFolders?.Invoke(pack.Id) ?? [] : [],
			Granted = uses.Where(p => PackPermissions.NeedsGrant.Contains(p) && Granted?.Invoke(pack.Id, p) == true).ToList(),
			Strings = PackPermissions.WantsStrings(uses) ? WidgetStrings() : null,
		};

		// A page is served from its own /w/<id>/ or /style/<id>/@<style>/ path, so its relative addresses
		// find everything beside it.
		var baseDirectory = style is null
			? "/w/" + Uri.EscapeDataString(pack.Id) + "/"
			: $"/style/{Uri.EscapeDataString(pack.Id)}/@{Uri.EscapeDataString(style.Id)}/";
		// The skin's markup replaces the widget's when there is a skin.
		var html = PackRuntime.Inject(style?.Html ?? pack.Html, data);

		// The base tag goes right after the first "<head>", matched without case. For a skin
		// "neon" on "clock" it is "/style/clock/@neon/", which SendStyleAssetAsync takes apart
		// again. A page without "<head>" gets no base tag.
		var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
		return head < 0 ? html : html.Insert(head + "<head>".Length, "\n<base href=\"" + baseDirectory + "\">");
	}

	// What a widget's own page is keyed by — its revision, and, for a widget shown through a skin, the active
	// style's id and version.
	private string ShownRevision(InstalledPack pack, string revision, string? profile)
	{
		// With a style kind, for example, revision "r7" with style "neon" at version 2 gives
		// "r7/neon.2", so switching or updating the skin changes the key.
		if (WidgetKinds.StyleKind(pack) is not { } styleKind)
			return revision;

		var style = _styles.Active(styleKind, profile);
		return $"{revision}/{style.Id}.{style.Manifest.Version}";
	}

	// A finished skin's settings, over the widget's own — what decides which look it wears when shown through one.
	private IReadOnlyDictionary<string, JsonElement> WithStyle(InstalledPack pack, InstalledStyle style, IReadOnlyDictionary<string, JsonElement> settings, string? profile)
	{
		if (WidgetKinds.StyleKind(pack) is not { } kind)
			return settings;

		// Copying leaves the widget's own dictionary untouched. A style option replaces the
		// setting of the same name (widget color=red, style color=blue gives blue), and names only
		// the style has are added.
		var values = new Dictionary<string, JsonElement>(settings);
		foreach (var (name, value) in _styles.OptionsFor(kind, style, profile))
			values[name] = value;
		return values;
	}

	// What each feed the widget uses currently shows — one per feed.
	private Dictionary<string, object> FeedsFor(IReadOnlySet<string> uses, string slot)
	{
		// A feed with neither a current value from SlotFeed nor an earlier one in _feeds is left
		// out entirely, not set to null.
		var feeds = new Dictionary<string, object>();
		foreach (var feed in PackPermissions.FeedsOf(uses))
		{
			// The application's own current feed, asked for now.
			if (SlotFeed?.Invoke(slot, feed) is { } now)
				feeds[feed] = now;

			// The last one it did show, in case the application can not be asked.
			else if (_feeds.TryGetValue(feed, out var last))
				feeds[feed] = last;
		}
		// What the widget kept last time (its "store"), which every page may read back.
		if (PageStorage.Read(slot) is { } stored)
		{
			try { feeds["storage"] = JsonSerializer.Deserialize<JsonElement>(stored); }
			catch (JsonException) { }
		}
		return feeds;
	}

	// A file of the window's app skin, by what it is.
	private static async Task SendThemeFileAsync(HttpListenerContext context, string what, CancellationToken ct)
	{
		// No file for this name from AppSkins.ShownFile gives 404.
		if (AppSkins.ShownFile(what) is not (var file, var type))
		{
			context.Response.StatusCode = 404;
			context.Response.Close();
			return;
		}

		// Read whole, cached for a day and readable from any origin, like the font below.
		var bytes = await File.ReadAllBytesAsync(file, ct);
		context.Response.ContentType = type;
		context.Response.Headers["Cache-Control"] = "public, max-age=86400";
		context.Response.Headers["Access-Control-Allow-Origin"] = "*";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	// The font pages are drawn in.
	private static async Task SendFontAsync(HttpListenerContext context, CancellationToken ct)
	{
		var bytes = Font.Value;
		context.Response.ContentType = "font/ttf";
		context.Response.Headers["Cache-Control"] = "public, max-age=86400";
		context.Response.Headers["Access-Control-Allow-Origin"] = "*";
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	// A media process's picture, by its index.
	private async Task SendIconAsync(HttpListenerContext context, string path, CancellationToken ct)
	{
		// Anything after a '?' is dropped before parsing, so "/icon/3?v=2" gives index 3. A
		// non-number, an empty path from _iconPath, or a file no longer on disk gives 404.
		if (!int.TryParse(path["/icon/".Length..].Split('?')[0], out var index)
			|| _iconPath(index) is not { Length: > 0 } file
			|| !File.Exists(file))
		{
			context.Response.StatusCode = 404;
			context.Response.Close();
			return;
		}

		var bytes = await File.ReadAllBytesAsync(file, ct);
		// Any extension not listed, including ".jpg", is sent as image/jpeg.
		context.Response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
		{
			".png" => "image/png",
			".gif" => "image/gif",
			".webp" => "image/webp",
			".svg" => "image/svg+xml",
			_ => "image/jpeg",
		};
		context.Response.ContentLength64 = bytes.Length;
		await context.Response.OutputStream.WriteAsync(bytes, ct);
		context.Response.Close();
	}

	// A link's preview, trusting only the domains the request lists under `trust`.
	private static Task<LinkPreviews.Preview> PreviewFor(string url, JsonElement ask) =>
		LinkPreviews.GetAsync(url, ask.TryGetProperty("trust", out var trust) && trust.ValueKind == JsonValueKind.Array
			? LinkPreviews.Domains(trust.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String).Select(t => t.GetString()!))
			: null);
}

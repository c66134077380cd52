/*
 * Proxies images for the overlay. Link and LinkNamed rewrite an https URL into a link on the local
 * route, and ServeAsync answers that route: it checks the URL again, fetches it, and returns only
 * bodies that are images. Two static sets are shared across threads: Named holds URLs marked
 * through LinkNamed, and Cache holds fetched bodies. Each set is cleared whole when it reaches its
 * cap rather than trimmed. A URL is proxied only if it was named or its host is on the list.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;

namespace Lanlevan.Hub.Platforms;

/// <summary>The overlay's image proxy: chat images from the allowed CDNs, and URLs our own
/// code named, served from our origin. Only https, and only what is an image.</summary>
public static class PlatformImages
{
	// The CDNs chat images come from.
	private static readonly string[] Hosts =
	{
		"static-cdn.jtvnw.net", "d3aqoihi2n8ty8.cloudfront.net", ".ggpht.com", ".googleusercontent.com",
		"fonts.gstatic.com", "files.kick.com", "cdn.betterttv.net", "cdn.frankerfacez.com",
		"cdn.7tv.app", ".giphy.com"
	};

	/// <summary>
	/// Used as a set: only the keys matter, and the byte value is ignored.
	/// </summary>
	private static readonly ConcurrentDictionary<string, byte> Named = new();

	// Cap the bytes, not just the entry count: larger responses are served but not cached.
	private const int MaxCachedBytes = 2 * 1024 * 1024;

	// Entries kept in memory before the cache starts over.
	private const int MaxCached = 600;

	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

	/// <summary>
	/// Keyed by the full URL, so the same image under a different query string is fetched and
	/// cached separately.
	/// </summary>
	private static readonly ConcurrentDictionary<string, (byte[] Body, string Type)> Cache = new();

	// Named URLs kept before the set starts over.
	private const int MaxNamed = 4000;

	/// <summary>Marks an https URL as ours to proxy and returns its proxied link; anything else
	/// comes back unchanged.</summary>
	public static string LinkNamed(string? url)
	{
		if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
			return url!;
		// Clearing only forgets which URLs may be proxied.
		if (Named.Count >= MaxNamed) Named.Clear();
		// After a clear at the cap, a URL named earlier is refused by ServeAsync until it is named
		// again.
		Named[url] = 0;
		return $"/platform-img?u={Uri.EscapeDataString(url)}";
	}

	public const string Route = "/platform-img";
	/// <summary>
	/// The limit on anything served at all; MaxCachedBytes, which is lower, only decides whether a
	/// body is kept.
	/// </summary>
	const int MaxBytes = 16 * 1024 * 1024;

	/// <summary>Allowed URLs go through the proxy; everything else passes through unchanged.</summary>
	public static string? Link(string? url)
	{
		if (url is null || !Allowed(url)) return url;
		// The whole URL is escaped so its own ? and & stay inside the u parameter.
		return $"{Route}?u={Uri.EscapeDataString(url)}";
	}

	private static bool Allowed(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
			u.Scheme != Uri.UriSchemeHttps) return false;
		// A named URL passes whatever its host.
		if (Named.ContainsKey(url)) return true;
		// An entry with a leading dot matches by suffix, so "a.x.com" passes ".x.com"; without the
		// dot, the host must match exactly. A suffix entry doesn't admit the bare domain, since
		// "x.com" doesn't end with ".x.com".
		return Hosts.Any(h => h.StartsWith('.') ? u.Host.EndsWith(h, StringComparison.OrdinalIgnoreCase)
													: u.Host.Equals(h, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The image type by its signature, for responses whose header doesn't say image.</summary>
	internal static string? Sniff(byte[] b) =>
		b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 ? "image/png" :
		b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38 ? "image/gif" :
		b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? "image/jpeg" :
		b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
						&& b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50 ? "image/webp" : null;

	public static async Task ServeAsync(HttpListenerContext context, CancellationToken ct)
	{
		var url = context.Request.QueryString["u"];
		// Any failure except cancellation answers 502, while cancellation propagates. The finally
		// block closes the response in every case, including the early 404 returns.
		try
		{
			// Checked again because the route can be called with any u, not only with links this
			// class produced.
			if (url is null || !Allowed(url))
			{
				context.Response.StatusCode = 404;
				return;
			}
			if (!Cache.TryGetValue(url, out var hit))
			{
				// ResponseHeadersRead lets the length header be checked before the body is read.
				using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
				var type = response.Content.Headers.ContentType?.MediaType ?? "";
				// Refuse before reading when the size is already known to be too big.
				if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes)
				{
					context.Response.StatusCode = 404;
					return;
				}
				// With no Content-Length, the lifted comparison above is false, so the body is
				// read and its size is checked afterwards.
				var b = await response.Content.ReadAsByteArrayAsync(ct);
				// Only raster images are served: a response whose header doesn't say so, or says
				// SVG, must carry an image signature.
				if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
					type.Contains("svg", StringComparison.OrdinalIgnoreCase))
					type = Sniff(b) ?? "";
				// An empty type means neither the header nor Sniff identified an image.
				if (b.Length > MaxBytes || type.Length == 0)
				{
					context.Response.StatusCode = 404;
					return;
				}
				hit = (b, type);
				// Example: a 3 MB image is served but not cached, so every request for it fetches
				// it again.
				if (b.Length <= MaxCachedBytes)
				{
					// Clearing drops every cached body at once, so images already served are
					// fetched again on their next request.
					if (Cache.Count >= MaxCached) Cache.Clear(); // more keys than memory wants: start over
					Cache[url] = hit;
				}
			}
			context.Response.ContentType = hit.Type;
			// Lets the overlay's browser keep the image for 86400 seconds, one day, without asking
			// again.
			context.Response.Headers["Cache-Control"] = "public, max-age=86400";
			context.Response.ContentLength64 = hit.Body.Length;
			await context.Response.OutputStream.WriteAsync(hit.Body, ct);
		}
		catch (Exception) when (!ct.IsCancellationRequested)
		{
			// The response may already be under way: setting a status then throws.
			try { context.Response.StatusCode = 502; }
			catch (InvalidOperationException) { }
		}
		finally { context.Response.Close(); }
	}
}

/*
 * Links a streamer's channel through a device-code flow against the account API. LinkAsync posts a
 * start request, checks the verification link, hands the user code to the caller, opens the
 * browser and polls until the server reports an outcome or the codes expire. SendAsync makes every
 * post, adds the account's bearer when one is set, and folds network failures into status 0. Relay
 * and AccountToken are settable functions read on each call. Problems come back as string keys
 * rather than exceptions, and only cancellation is thrown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;

namespace Lanlevan.Hub.Platforms;

/// <summary>The hub's channel-linking flow, against the account API's device flow
/// (<c>platform/start</c> + <c>platform/poll</c>): ask for a pair of codes, open the
/// verification page in the browser, and take the answer from the poll.</summary>
public static class PlatformLink
{
	/// <summary>Where the account API lives: the relay's base plus <c>/account/</c>.</summary>
	internal static string Base => Relay() + "/account/";

	/// <summary>The relay's HTTP base; by default the shared server directory's default.</summary>
	public static Func<string> Relay { get; set; } =
		() => Lanlevan.Core.Protocol.ServerDirectory.Shared.Default.HttpBase;

	/// <summary>A signed-in account's bearer, sent with every call; null when there is none.</summary>
	public static Func<string?> AccountToken { get; set; } = () => null;

	/// <summary>Raised with the platform, the channel id and the receipt when a link succeeds
	/// and the server handed back a receipt.</summary>
	public static event Action<string, string, string>? Proven;

	/// <summary>Runs the browser flow to a channel, or says why there isn't one.
	/// <paramref name="pending"/> gets the code the viewer must confirm.</summary>
	public static async Task<(ProvenChannel? Channel, string? Problem)> LinkAsync(
		string platform, AppLog log, Action<string> pending, CancellationToken ct)
	{
		(int status, JsonDocument? doc) start = await SendAsync("platform/start", new() { ["platform"] = platform }, log, ct);
		// The start document stays alive until LinkAsync returns, since flow.RootElement is read
		// again for interval and expires_in.
		using var _start = start.doc;
		// A non-200 answer, a body that isn't JSON, or a missing device or user code ends the
		// flow. An empty verify_url passes here but fails the URI check below.
		if (start.status != 200 || start.doc is not { } flow ||
			Text(flow.RootElement, "device_code") is not { Length: > 0 } device ||
			Text(flow.RootElement, "user_code") is not { Length: > 0 } code ||
			Text(flow.RootElement, "verify_url") is not { } link)
			return (null, "platform.unreachable");
		// The browser is only ever sent to our own host, over https.
		if (!Uri.TryCreate(link, UriKind.Absolute, out var verify) ||
			verify.Scheme != Uri.UriSchemeHttps ||
			!verify.Host.Equals("lanlevan.gg", StringComparison.OrdinalIgnoreCase))
			return (null, "platform.unreachable");

		// Poll at the server's pace, at least every two seconds apart, until the codes expire.
		var interval = TimeSpan.FromSeconds(Math.Max(2, Number(flow.RootElement, "interval") ?? 3));
		// Example: an interval of 1 becomes a 2-second wait and a missing one becomes 3 seconds;
		// with no expires_in, the codes are treated as lasting 600 seconds.
		var until = DateTimeOffset.UtcNow.AddSeconds(Number(flow.RootElement, "expires_in") ?? 600);
		// The code is handed out before the browser opens, so the caller can show it while the
		// page loads.
		pending(code);
		OpenBrowser(link, log);
		var poll = new Dictionary<string, string> { ["device_code"] = device };
		while (DateTimeOffset.UtcNow < until)
		{
			// The delay comes first, so the first poll lands one interval after the browser opens.
			// Since the deadline is checked only before each delay, the last poll can land up to
			// one interval past it.
			await Task.Delay(interval, ct);
			var (answer, body) = await SendAsync("platform/poll", poll, log, ct);
			using (body)
			{
				// Status 0 from SendAsync, an unreachable server, comes with a null body and so
				// also keeps polling.
				if (answer >= 500 || answer == 429 || body is null) continue; // hold on through a blip or a rate limit
				// A missing status or any value not matched below falls through, and the loop
				// polls again.
				switch (Text(body.RootElement, "status"))
				{
					// The receipt is announced before the channel is returned, so Proven's
					// subscribers can redeem it first.
					case "linked" when body.RootElement.TryGetProperty("channel", out var ch) &&
						ch.ValueKind == JsonValueKind.Object &&
						Text(ch, "id") is { Length: > 0 } id:
						var receipt = Text(body.RootElement, "receipt");
						// Fires only when the server sent a non-empty receipt.
						if (receipt is { Length: > 0 }) Proven?.Invoke(platform, id, receipt);
						// Name falls back to the id and Login to an empty string when the server
						// leaves them out.
						return (new ProvenChannel(id, Text(ch, "name") ?? id, Text(ch, "login") ?? "",
							Text(body.RootElement, "feed_token"), receipt), null);
					case "denied": return (null, "platform.link.denied");
					case "nochannel": return (null, "platform.link.noChannel");
					case "failed": return (null, "platform.link.failed");
					case "expired": return (null, "platform.link.expired");
				}
			}
		}
		// Reached when the deadline passes without a final status.
		return (null, "platform.link.expired");
	}

	// One client for every call: HttpClient is thread-safe and reusable.
	private static readonly HttpClient Http = CreateClient();

	private static HttpClient CreateClient()
	{
		var http = DownloadClient.Create();
		// This timeout replaces whatever DownloadClient.Create set. A call that runs longer ends
		// in TaskCanceledException while ct is still live, so SendAsync logs it and returns status
		// 0.
		http.Timeout = TimeSpan.FromSeconds(15);
		return http;
	}

	/// <summary>Posts to the account API. The status and the parsed body come back together,
	/// a body that isn't JSON as null; an unreachable server as status 0.</summary>
	private static async Task<(int Status, JsonDocument? Data)> SendAsync(
		string route, Dictionary<string, string> body, AppLog log, CancellationToken ct)
	{
		try
		{
			using var request = DownloadClient.Request(HttpMethod.Post, Base + route);
			var bearer = AccountToken();
			// An empty or null token sends no header at all.
			if (bearer is { Length: > 0 }) request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {bearer}");
			// The body is a flat JSON object of string pairs built from the dictionary.
			request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
			using var response = await Http.SendAsync(request, ct);
			// The body is read whatever the status, so an error answer can still carry a JSON
			// status.
			var text = await response.Content.ReadAsStringAsync(ct);
			// A parse failure keeps the status, so callers can still tell a 500 from a 200 with a
			// bad body.
			try { return ((int)response.StatusCode, JsonDocument.Parse(text)); }
			catch (JsonException) { return ((int)response.StatusCode, null); }
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
		{
			log.Warn($"Could not reach lanlevan.gg to link a channel ({route}): {ex.Message}");
			return (0, null);
		}
	}

	/// <summary>A string property one level down, or null.</summary>
	private static string? Text(JsonElement node, string name) =>
		node.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>
	/// Only whole numbers that fit in a long count; fractions and strings give null, and the
	/// caller's default applies.
	/// </summary>
	private static long? Number(JsonElement node, string name) =>
		node.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;

	private static void OpenBrowser(string url, AppLog log)
	{
		// UseShellExecute hands the URL to the system's default handler. A failure is only logged,
		// and LinkAsync keeps polling either way.
		try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
		catch (Exception ex) { log.Warn($"Could not open the browser: {ex.Message}"); }
	}
}

/// <summary>A channel the device flow proved, with the feed token and the receipt the server
/// handed back, if any.</summary>
public sealed record ProvenChannel(string Id, string Name, string Login, string? FeedToken = null, string? Receipt = null);

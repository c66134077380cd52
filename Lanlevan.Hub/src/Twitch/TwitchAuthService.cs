/*
 * Signs the Hub in to Twitch and keeps it signed in. AuthorizeAsync runs Twitch's device code
 * flow: it asks for a pair of codes, raises AuthorizationPending with the activation page and the
 * code, opens the page when asked to and polls until the user approves, refuses or the codes run
 * out. TryRestoreSessionAsync takes the stored tokens, validates them (refreshing once when Twitch
 * no longer takes the access token) and learns the login, user id and granted scopes from the
 * answer. The tokens live in twitch.json in the data folder, and GetAccessTokenAsync refreshes
 * them shortly before they run out. SignOut revokes and deletes them. The client id is the
 * Twitch app's, read from the Hub's settings on every call.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;

namespace Lanlevan.Hub.Twitch;

public sealed class TwitchAuthService
{
    private const string DefaultIdentity = "https://id.twitch.tv/oauth2/";
    private const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";
    /// <summary>An access token this close to running out is refreshed before it is handed out.</summary>
    private static readonly TimeSpan RefreshAhead = TimeSpan.FromMinutes(5);

    private readonly AppLog _log;
    private readonly Func<string> _clientId;
    private readonly string _file;
    private readonly string _identity;
    private readonly HttpClient _http;
    /// <summary>One refresh at a time: Twitch's refresh tokens are single-use for public apps.</summary>
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    /// <param name="clientId">The Twitch app's client id (Hub settings); read on every call.</param>
    /// <param name="folder">Where twitch.json is kept; the data folder by default.</param>
    /// <param name="identity">Twitch's OAuth base address.</param>
    public TwitchAuthService(AppLog log, Func<string> clientId, string? folder = null,
        string identity = DefaultIdentity)
    {
        _log = log;
        _clientId = clientId;
        _file = Path.Combine(folder ?? LanlevanPaths.DataDirectory, "twitch.json");
        _identity = identity.EndsWith('/') ? identity : identity + "/";
        _http = DownloadClient.Create();
        _http.Timeout = TimeSpan.FromSeconds(30);
        Tokens = Mark(JsonStore.Load<TwitchTokens>(_file));
    }

    /// <summary>The current sign-in; empty (not <see cref="TwitchTokens.HasTokens"/>) when signed out.</summary>
    public TwitchTokens Tokens { get; private set; }

    /// <summary>The scopes Twitch said the token carries; empty until the tokens were validated.</summary>
    public IReadOnlySet<string> GrantedScopes { get; private set; } = new HashSet<string>();

    /// <summary>Whether Twitch confirmed the stored tokens during this run.</summary>
    public bool Checked { get; private set; }

    /// <summary>The lanlevan.gg account's bearer, for a sign-in the site brokers; this client does not send it.</summary>
    public Func<string?> AccountToken { get; set; } = () => null;

    /// <summary>Raised with the activation page and the code the user must confirm there.</summary>
    public event Action<string, string>? AuthorizationPending;

    /// <summary>
    /// Restores the stored sign-in without a browser: false when there is none or Twitch no
    /// longer takes it (the dead tokens are then forgotten). A network failure throws.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken ct)
    {
        if (!Tokens.HasTokens) return false;
        var status = await ValidateAsync(ct);
        // A 401 means the access token is gone: one refresh, then one more look.
        if (status == 401 && await RefreshAsync(Tokens.AccessToken, ct))
            status = await ValidateAsync(ct);
        if (status == 200) return true;
        _log.Warn($"The stored Twitch sign-in is no longer valid (HTTP {status}); connect again.");
        Forget();
        return false;
    }

    /// <summary>
    /// Signs in through Twitch's device code flow. Throws when no client id is set, when the
    /// user refuses or when the codes expire; cancellation ends the wait.
    /// </summary>
    public async Task AuthorizeAsync(CancellationToken ct, bool openBrowser = true)
    {
        var clientId = _clientId()?.Trim() ?? "";
        if (clientId.Length == 0)
            throw new InvalidOperationException(
                "No Twitch client id is set: put the app's id under \"TwitchClientId\" in Hub.json.");
        var scopes = string.Join(' ', TwitchApp.ScopeList);

        var (status, start) = await PostAsync("device",
            new() { ["client_id"] = clientId, ["scopes"] = scopes }, ct);
        using (start)
        {
            if (status != 200 || start is null
                || Str(start.RootElement, "device_code") is not { Length: > 0 } device
                || Str(start.RootElement, "user_code") is not { Length: > 0 } code
                || Str(start.RootElement, "verification_uri") is not { Length: > 0 } uri)
                throw new InvalidOperationException($"Twitch would not start a sign-in (HTTP {status}).");
            var interval = TimeSpan.FromSeconds(Math.Max(1, Num(start.RootElement, "interval") ?? 5));
            var until = DateTimeOffset.UtcNow.AddSeconds(Num(start.RootElement, "expires_in") ?? 1800);

            AuthorizationPending?.Invoke(uri, code);
            if (openBrowser) OpenBrowser(uri);

            var poll = new Dictionary<string, string>
            {
                ["client_id"] = clientId, ["scopes"] = scopes, ["device_code"] = device, ["grant_type"] = DeviceGrant,
            };
            while (DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(interval, ct);
                var (answer, body) = await PostAsync("token", poll, ct);
                using (body)
                {
                    if (answer == 200 && body is not null)
                    {
                        Keep(body.RootElement, clientId, "");
                        if (await ValidateAsync(ct) != 200)
                            throw new InvalidOperationException("Twitch gave a token it would not then accept.");
                        _log.Info($"Signed in to Twitch as {Tokens.Login}.");
                        return;
                    }
                    switch (body is null ? null : Str(body.RootElement, "message"))
                    {
                        case "authorization_pending": continue;
                        case "slow_down": interval += TimeSpan.FromSeconds(5); continue;
                        case "access_denied": throw new InvalidOperationException("The Twitch sign-in was refused.");
                        case "expired_token" or "invalid device code":
                            throw new InvalidOperationException("The Twitch sign-in code ran out; connect again.");
                    }
                    // A server blip or a rate limit: keep polling.
                }
            }
            throw new InvalidOperationException("The Twitch sign-in code ran out; connect again.");
        }
    }

    /// <summary>The access token, refreshed first when it is about to run out. Throws when signed out.</summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        if (!Tokens.HasTokens) throw new InvalidOperationException("Twitch is not signed in.");
        var tokens = Tokens;
        if (tokens.ExpiresAt - DateTimeOffset.UtcNow < RefreshAhead && !await RefreshAsync(tokens.AccessToken, ct))
            throw new InvalidOperationException("The Twitch sign-in ran out; connect again.");
        return Tokens.AccessToken;
    }

    /// <summary>Forgets the sign-in here and asks Twitch to revoke the token.</summary>
    public void SignOut()
    {
        var old = Tokens;
        Forget();
        if (!old.HasTokens) return;
        // Revoking is a courtesy to Twitch: the tokens are gone here whatever it answers.
        _ = Task.Run(async () =>
        {
            try { (await PostAsync("revoke", new() { ["client_id"] = old.ClientId, ["token"] = old.AccessToken }, CancellationToken.None)).Data?.Dispose(); }
            catch (Exception ex) { _log.Warn($"Could not revoke the Twitch token: {ex.Message}"); }
        });
    }

    /// <summary>Asks Twitch who the token belongs to; fills in the login, user id and scopes on 200.</summary>
    private async Task<int> ValidateAsync(CancellationToken ct)
    {
        using var request = DownloadClient.Request(HttpMethod.Get, _identity + "validate");
        request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + Tokens.AccessToken);
        using var response = await _http.SendAsync(request, ct);
        if ((int)response.StatusCode != 200) return (int)response.StatusCode;
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = document.RootElement;
        GrantedScopes = root.TryGetProperty("scopes", out var scopes) && scopes.ValueKind == JsonValueKind.Array
            ? scopes.EnumerateArray().Select(s => s.GetString() ?? "").Where(s => s.Length > 0).ToHashSet()
            : new HashSet<string>();
        Tokens = Mark(Tokens with
        {
            Login = Str(root, "login") ?? Tokens.Login,
            UserId = Str(root, "user_id") ?? Tokens.UserId,
            ClientId = Str(root, "client_id") ?? Tokens.ClientId,
            ExpiresAt = Num(root, "expires_in") is { } left ? DateTimeOffset.UtcNow.AddSeconds(left) : Tokens.ExpiresAt,
        });
        Checked = true;
        Save();
        return 200;
    }

    /// <summary>
    /// Trades the refresh token for new tokens, in place of <paramref name="stale"/>; false when
    /// Twitch refuses it.
    /// </summary>
    private async Task<bool> RefreshAsync(string stale, CancellationToken ct)
    {
        await _refreshing.WaitAsync(ct);
        try
        {
            // Another caller refreshed while this one waited.
            if (Tokens.AccessToken != stale) return Tokens.HasTokens;
            if (Tokens.RefreshToken.Length == 0) return false;
            var clientId = Tokens.ClientId.Length > 0 ? Tokens.ClientId : _clientId()?.Trim() ?? "";
            var (status, body) = await PostAsync("token", new()
            {
                ["client_id"] = clientId, ["grant_type"] = "refresh_token", ["refresh_token"] = Tokens.RefreshToken,
            }, ct);
            using (body)
            {
                if (status != 200 || body is null)
                {
                    _log.Warn($"Twitch would not refresh the sign-in (HTTP {status}).");
                    return false;
                }
                Keep(body.RootElement, clientId, Tokens.Login);
                return true;
            }
        }
        finally { _refreshing.Release(); }
    }

    /// <summary>Takes the tokens of a token answer and stores them.</summary>
    private void Keep(JsonElement answer, string clientId, string login)
    {
        Tokens = Mark(Tokens with
        {
            AccessToken = Str(answer, "access_token") ?? "",
            RefreshToken = Str(answer, "refresh_token") ?? "",
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Num(answer, "expires_in") ?? 3600),
            ClientId = clientId,
            Login = login,
        });
        Save();
    }

    private void Forget()
    {
        Tokens = new TwitchTokens();
        GrantedScopes = new HashSet<string>();
        Checked = false;
        try { File.Delete(_file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Could not delete the stored Twitch sign-in: {ex.Message}");
        }
    }

    private void Save()
    {
        try { JsonStore.Save(_file, Tokens); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Could not store the Twitch sign-in: {ex.Message}");
        }
    }

    /// <summary>Marks tokens issued to another app than the configured one.</summary>
    private TwitchTokens Mark(TwitchTokens tokens) => tokens with
    {
        IsLegacy = tokens.ClientId.Length > 0 && (_clientId()?.Trim() ?? "") is { Length: > 0 } current
                   && current != tokens.ClientId,
    };

    /// <summary>Posts a form to Twitch's OAuth service: the status and the body as JSON (null when it is not).</summary>
    private async Task<(int Status, JsonDocument? Data)> PostAsync(string route, Dictionary<string, string> form,
        CancellationToken ct)
    {
        using var request = DownloadClient.Request(HttpMethod.Post, _identity + route);
        request.Content = new FormUrlEncodedContent(form);
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        try { return ((int)response.StatusCode, JsonDocument.Parse(text)); }
        catch (JsonException) { return ((int)response.StatusCode, null); }
    }

    private void OpenBrowser(string uri)
    {
        // Only Twitch's own https pages are handed to the shell.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var page) || page.Scheme != Uri.UriSchemeHttps
            || !(page.Host == "twitch.tv" || page.Host.EndsWith(".twitch.tv", StringComparison.OrdinalIgnoreCase)))
            return;
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { _log.Warn($"Could not open the browser: {ex.Message}"); }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static long? Num(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out var n) ? n : null;
}

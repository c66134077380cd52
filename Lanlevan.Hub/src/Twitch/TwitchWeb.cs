/*
 * Keeps one WebView2 environment, shared by a visible sign-in window and a hidden 1 by 1
 * controller, so both read and write the same twitch.tv cookies. Sign-in state is taken from
 * whether a non-empty auth-token cookie is present, and Changed fires only when that state flips.
 * A rename or delete builds a self-contained script tagged with a fresh 32-hex id. That script
 * runs in the hidden page once the page is on twitch.tv, and it posts back a JSON reply carrying
 * the same id. OnMessage hands each reply to the waiting RunAsync through a shared dictionary, and
 * RunAsync turns it into null for success or a localized error message.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Concurrent;
using System.Windows;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;

namespace Lanlevan.Hub.Twitch;

/// <summary>
/// twitch.tv signed in inside an embedded browser. The user logs in on the real twitch.tv page in a
/// small window, and clip changes then run as requests to twitch.tv's GraphQL API from inside a hidden
/// page that carries that session.
/// </summary>
public sealed class TwitchWeb
{
    // The client id twitch.tv's own web pages send to GraphQL.
    private const string WebClientId = "YOUR_TWITCH_WEB_CLIENT_ID";

    // Persisted-query hashes of the clip editor and of the clip edit.
    private const string EditorHash = "b4c54880884bc058b124da6af8dd0e73f89ad47aa0e9b7dd4c809ec22fd40900";
    private const string EditHash = "db8a234612a642d3b35e582fd54541e1b9602c6f39093403715555d47e718642";

    // A twitch.tv-hosted page the hidden browser is brought onto before its requests run.
    private const string HomePage = "https://www.twitch.tv/robots.txt";

    /// <summary>
    /// Passed as the user-data folder of the environment, so the twitch.tv session cookies are kept
    /// here between runs and shared by every browser made from it.
    /// </summary>
    private static readonly string Folder = Path.Combine(LanlevanPaths.DataDirectory, "twitch-web");

    private readonly AppLog _log;
    /// <summary>
    /// Holds the creation task itself rather than its result, so callers that arrive before
    /// creation completes all await the same CreateAsync.
    /// </summary>
    private Task<CoreWebView2Environment>? _environment;
    /// <summary>
    /// Created once by HiddenAsync and reused by every check, sign-out and clip change, so its page
    /// keeps its location between calls.
    /// </summary>
    private CoreWebView2Controller? _hidden;
    /// <summary>
    /// Non-null only while the sign-in window is open; a second ShowSignInAsync call brings that
    /// window forward instead of opening another.
    /// </summary>
    private Window? _signIn;

    public bool SignedIn { get; private set; }
    public event Action? Changed;

    public TwitchWeb(AppLog log) => _log = log;

    private Task<CoreWebView2Environment> EnvironmentAsync() => _environment =
        _environment is { IsFaulted: false, IsCanceled: false } cached ? cached : CoreWebView2Environment.CreateAsync(null, Folder);

    private async Task<CoreWebView2> HiddenAsync()
    {
        if (_hidden is null)
        {
            // The hidden controller is what runs the clip changes.
            var window = new Window { Width = 1, Height = 1, ShowInTaskbar = false, WindowStyle = WindowStyle.None };
            // The controller needs a native window handle; EnsureHandle creates one for this
            // borderless window without the window ever being shown.
            var handle = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
            _hidden = await (await EnvironmentAsync()).CreateCoreWebView2ControllerAsync(handle);
            _hidden.IsVisible = false;
            _hidden.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Replies posted by the injected script arrive here and are matched to the waiting
            // RunAsync call by id.
            _hidden.CoreWebView2.WebMessageReceived += OnMessage;
        }
        return _hidden.CoreWebView2;
    }

    public async Task<bool> CheckAsync()
    {
        try
        {
            var cookies = await (await HiddenAsync()).CookieManager.GetCookiesAsync("https://www.twitch.tv");
            // Only a present, non-empty auth-token counts as signed in; if reading cookies throws,
            // SignedIn keeps its last value.
            Set(cookies.Any(c => c.Name == "auth-token" && c.Value.Length > 0));
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not check the twitch.tv sign-in: {ex.Message}");
        }
        return SignedIn;
    }

    private void Set(bool signedIn)
    {
        // Duplicate reports are ignored, so two checks in a row that both find the cookie raise
        // Changed only once.
        if (SignedIn == signedIn) return;
        SignedIn = signedIn;
        Changed?.Invoke();
    }

    public async Task SignOutAsync()
    {
        // Only the embedded browser's own copy of twitch.tv is cleared.
        try { (await HiddenAsync()).CookieManager.DeleteAllCookies(); }
        catch (Exception ex) { _log.Warn($"Could not sign out of twitch.tv: {ex.Message}"); }
        // Runs even when deleting the cookies threw, so the app shows signed out either way.
        Set(false);
    }

    /// <summary>
    /// Opens twitch.tv on the login screen and leaves the rest to it. The window closes itself once
    /// a twitch.tv session cookie is present.
    /// </summary>
    public async Task ShowSignInAsync(Window? owner)
    {
        if (_signIn is not null) { _signIn.Activate(); return; }

        var browser = new WebView2();

        _signIn = new Window { Title = Strings.Get("twitchWeb.signInTitle"), Width = 520, Height = 760, Owner = owner, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, Content = browser };
        // On any close, whether by the user or after sign-in, the field is cleared so a later call
        // opens a fresh window, the browser is disposed, and the cookies are checked again to
        // refresh SignedIn.
        _signIn.Closed += (_, _) => { _signIn = null; browser.Dispose(); CheckAsync(); };
        _signIn.Show();

        try
        {
            var environment = await EnvironmentAsync();
            await browser.EnsureCoreWebView2Async(environment);

            // Every completed navigation rechecks the cookies; the first one that finds auth-token
            // marks the user signed in and closes the window, which in turn runs the Closed
            // handler.
            browser.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                try
                {
                    var cookies = await browser.CoreWebView2.CookieManager.GetCookiesAsync("https://www.twitch.tv");
                    if (cookies.Any(c => c.Name == "auth-token" && c.Value.Length > 0))
                    {
                        Set(true);
                        _signIn?.Close();
                    }
                }
                catch { return; }
            };
            // Straight to the login form. Nothing is injected into it.
            browser.CoreWebView2.Navigate("https://www.twitch.tv/login");
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not open the twitch.tv sign-in: {ex.Message}");
            // Closing also runs the Closed handler, so a failed start still clears the field and
            // disposes the browser.
            _signIn?.Close();
        }
    }

    /// <summary>
    /// Guid format N gives 32 lowercase hex digits, which is exactly the shape RunAsync looks for
    /// when it reads the id back out of the script.
    /// </summary>
    public Task<string?> RenameClipAsync(string slug, string title, double seconds) =>
        RunAsync(slug, Script(Guid.NewGuid().ToString("N"), slug, title, seconds, remove: false), "renamed", "rename");

    /// <summary>
    /// Title and length are never read when remove is true, because the script's delete branch
    /// replies before it reaches them.
    /// </summary>
    public Task<string?> DeleteClipAsync(string slug) =>
        RunAsync(slug, Script(Guid.NewGuid().ToString("N"), slug, "", 30, remove: true), "deleted", "delete");

    private async Task<string?> RunAsync(string slug, string script, string done, string verb)
    {
        try
        {
            var page = await HiddenAsync();
            if (!page.Source.StartsWith("https://www.twitch.tv/", StringComparison.Ordinal))
            {
                // The hidden page has to be on twitch.tv before its requests carry the session.
                var loaded = new TaskCompletionSource<bool>();
                // TrySetResult lets a second NavigationCompleted event fire before the handler is
                // removed without throwing.
                void done2(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
                page.NavigationCompleted += done2;
                bool ok;
                try
                {
                    page.Navigate(HomePage);
                    // After 20 seconds WaitAsync throws TimeoutException, which the outer catch turns
                    // into the generic failure message; a navigation that completes unsuccessfully
                    // returns the unreachable message instead.
                    ok = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
                }
                finally { page.NavigationCompleted -= done2; }
                if (!ok) return Strings.Get("twitchWeb.unreachable");
            }

            // Recovers the id from the declaration Script emits: J serializes the hex id as a
            // quoted JSON string, so the pattern matches const id = "..." exactly.
            var id = Regex.Match(script, "const id = \"([0-9a-f]{32})\"").Groups[1].Value;
            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside OnMessage when the reply completes the task.
            var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the script starts, so a reply that comes back quickly still finds
            // its entry.
            _waiting[id] = answer;
            try
            {
                // ExecuteScriptAsync does not wait for the async function to finish; the actual
                // outcome arrives later through postMessage.
                await page.ExecuteScriptAsync(script);
                var response = await answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // Any reply with an ok property counts as success and yields null; for example,
                // {error:'signed-out'} logs a warning, flips SignedIn to false and returns the
                // signed-out message.
                if (response.TryGetProperty("ok", out _))
                {
                    _log.Info($"Clip {slug} {done} on twitch.tv.");
                    return null;
                }
                var error = response.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                var detail = response.TryGetProperty("detail", out var d) ? d.GetString() : null;
                _log.Warn($"twitch.tv would not {verb} clip {slug}: {error}{(detail is null ? "" : " (" + detail + ")")}");
                if (error == "signed-out") { Set(false); return Strings.Get("twitchWeb.signedOut"); }
                return Strings.Get("twitchWeb.failed");
            }
            finally { _waiting.TryRemove(id, out _); }
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not {verb} clip {slug} on twitch.tv: {ex.Message}");
            return Strings.Get("twitchWeb.failed");
        }
    }

    /// <summary>
    /// Shared between RunAsync, which adds and removes each entry, and OnMessage, which completes
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _waiting = new();

    /// <summary>
    /// The answers the injected script posts back, keyed by the id it was given.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages that are not JSON strings, carry no id, or name an id nobody is waiting on
            // are dropped silently; Clone keeps the element usable after the document is disposed.
            using var document = JsonDocument.Parse(e.TryGetWebMessageAsString());
            if (document.RootElement.TryGetProperty("id", out var key) &&
                key.GetString() is { } id && _waiting.TryGetValue(id, out var waiting))
                waiting.TrySetResult(document.RootElement.Clone());
        }
        catch { }
    }

    /// <summary>
    /// The whole exchange with twitch.tv, run inside a page it has signed in: look the clip up in the
    /// editor for the asset it is addressed by, then save its title and length. Deleting is the
    /// DeleteClips mutation.
    /// </summary>
    private static string Script(string id, string slug, string title, double seconds, bool remove)
    {
        // Every value inlined into the script goes through JSON serialization, so quotes or
        // backslashes in a title become a valid JavaScript string literal.
        string J(object value) => JsonSerializer.Serialize(value);

        // Rounds and then clamps to between 5 and 60 seconds, with midpoints rounding to even:
        // 72.4 becomes 60, 3.6 rounds to 4 and is raised to 5, and 28.5 becomes 28.
        var length = Math.Clamp((int)Math.Round(seconds), 5, 60);

        // The auth-token and unique_id cookies supply the OAuth and device headers. gql retries
        // once with a Client-Integrity token when the first answer mentions integrity, and a 401
        // throws signed-out. An edit walks the editor answer for a string ending in /LANDSCAPE,
        // uses it as the asset, and derives rawMediaID from it if none is listed. Every outcome is
        // posted back together with the id.
        return $$"""
        (async () => {
          const id = {{J(id)}}, slug = {{J(slug)}}, title = {{J(title)}}, length = {{length}};
          const reply = o => chrome.webview.postMessage(JSON.stringify(Object.assign({ id }, o)));
          try {
            const cookie = n => (document.cookie.match(new RegExp('(?:^|; )' + n + '=([^;]*)')) || [])[1];
            const token = cookie('auth-token');
            if (!token) return reply({ error: 'signed-out' });
            const headers = { 'Client-Id': {{J(WebClientId)}}, 'Authorization': 'OAuth ' + token };
            const device = cookie('unique_id');
            if (device) headers['X-Device-Id'] = device;
            let integrity = null;
            const gql = async body => {
              for (let i = 0; i < 2; i++) {
                const h = Object.assign({}, headers);
                if (integrity) h['Client-Integrity'] = integrity;
                const r = await fetch('https://gql.twitch.tv/gql', { method: 'POST', headers: h, body: JSON.stringify(body) });
                if (r.status === 401) throw new Error('signed-out');
                const j = await r.json().catch(() => ({ status: r.status }));
                if (!integrity && /integrity/i.test(JSON.stringify(j))) {
                  const ir = await fetch('https://gql.twitch.tv/integrity', { method: 'POST', headers });
                  integrity = ((await ir.json().catch(() => null)) || {}).token || null;
                  if (integrity) continue;
                }
                return j;
              }
            };
            const persisted = hash => ({ persistedQuery: { version: 1, sha256Hash: hash } });

            if ({{(remove ? "true" : "false")}}) {
              const gone = await gql({ query: 'mutation($input: DeleteClipsInput!) { deleteClips(input: $input) { clips { slug } } }', variables: { input: { slugs: [slug] } } });
              const said = JSON.stringify(gone);
              if (gone.errors || /"error"\s*:\s*\{/.test(said)) return reply({ error: 'refused', detail: said.slice(0, 1500) });
              return reply({ ok: true });
            }

            const editor = await gql({ operationName: 'ClipContent_Editor', variables: { slug }, extensions: persisted({{J(EditorHash)}}) });
            let assetID = null, rawMediaID = null;
            const paths = [];
            const walk = (v, path) => {
              if (v && typeof v === 'object') { for (const [k, x] of Object.entries(v)) walk(x, path + '.' + k); return; }
              if (typeof v !== 'string') return;
              if (/id$/i.test(path)) paths.push(path + '=' + v.slice(0, 60));
              if (/\/LANDSCAPE$/.test(v) && !assetID) assetID = v;
              if (!rawMediaID && /raw_?media/i.test(path) && /id$/i.test(path)) rawMediaID = v;
            };
            walk(editor, '');
            // No raw media in the answer (a clip made from a VOD has none listed): the asset's own
            // id, which the editor uses for it.
            if (assetID && !rawMediaID) rawMediaID = assetID.replace(/\/LANDSCAPE$/, '');
            if (!assetID)
              return reply({ error: 'clip not found in the editor', detail: paths.join(' ').slice(0, 1500) });

            const saved = await gql({
              operationName: 'ClipEdit_EditClipMedia',
              variables: { input: {
                slug, assetID, shouldFeature: false, shouldIncludeCaptions: false, title,
                segments: [{ durationSeconds: length, offsetSeconds: 0 }],
                layout: 'FULL',
                fullHeightMetadata: { mainFrame: { topLeft: { xPercentage: 21.875, yPercentage: 0 }, bottomRight: { xPercentage: 78.125, yPercentage: 100 } } },
                aspectRatio: 0.5625, rawMediaID
              } },
              extensions: persisted({{J(EditHash)}})
            });
            const text = JSON.stringify(saved);
            if (saved.errors || /"error"\s*:\s*\{/.test(text)) return reply({ error: 'refused', detail: text.slice(0, 1500) });
            reply({ ok: true });
          } catch (e) {
            reply({ error: String(e && e.message || e) });
          }
        })();
        """;
    }
}

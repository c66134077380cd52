/*
 * Runs a second copy of the program as a small HTTP server that holds the dock's port while the
 * Hub is closed. The Hub calls Arrange to set the login entry and start that copy with the Hub's
 * own process id. Run waits for that process to exit, then retries binding the configured port
 * until it wins or finds something already answering there. Serve runs one request loop on that
 * port and one on the next port up; the two share a launch timestamp and a cancellation source
 * that the quit route fires. A Hub that needs the port back calls AskToLeave, and every page
 * served here polls the ping route and reloads once a reply lacks the keeper header.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Themes;

namespace Lanlevan.Hub.Widget;

/// <summary>The OBS dock, kept up while the Hub is closed.</summary>
/// <remarks>
/// <para>An OBS dock is a page OBS loads on its own, so without something answering its port it goes
/// dead the moment the Hub closes. The keeper holds the port while the Hub is away: the dock page shows
/// that the Hub is closed and has a button to open it again, and reloads once the Hub answers instead.</para>
/// <para>One exe, a mode: the keeper is this same program given <see cref="Argument"/>. The page is
/// inline HTML, so the keeper needs no files of its own.</para>
/// </remarks>
internal static class DockKeeper
{
    /// <summary>
    /// The switch that puts this executable into keeper mode. It is also registered as the login
    /// entry's argument, so a start at boot lands in Run too.
    /// </summary>
    public const string Argument = "--dock-keeper";
    /// <summary>
    /// Carries the Hub's process id, e.g. "--after=1234", so Run waits for that process to end
    /// before it tries the port.
    /// </summary>
    private const string AfterPrefix = "--after=";
    /// <summary>
    /// Name of the login entry. Arrange compares the entry's current state against the switch
    /// before changing it.
    /// </summary>
    private const string LoginName = "Lanlevan Dock Keeper";

    /// <summary>On every keeper response, so a caller can tell the keeper from the Hub.</summary>
    private const string Header = "X-Lanlevan-Keeper";

    /// <summary>The button's header: a cross-origin page cannot add one, so it cannot spring the door.</summary>
    private const string CommandHeader = "X-Lanlevan";

    /// <summary>
    /// Every keeper answers this route with the keeper header, so comparing headers here tells a
    /// keeper from the Hub.
    /// </summary>
    private const string PingRoute = "/__keeper/ping";
    /// <summary>
    /// Open and quit act only on a POST that carries the command header with the value "1"; any
    /// other request to them falls through to the page routes.
    /// </summary>
    private const string OpenRoute = "/__keeper/open";
    private const string QuitRoute = "/__keeper/quit";

    /// <summary>
    /// The short timeout keeps AskToLeave and Answers from stalling when the port is held but slow.
    /// A timeout throws, and both methods turn any exception into false.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(800) };

    /// <summary>The keeper this Hub started, while the dock setting is on.</summary>
    private static Process? _child;

    /// <summary>Reloads the page once the port is answered by something other than the keeper.</summary>
    private const string BackWhenHubIs = """
        <script>
        setInterval(async () => {
          try {
            const r = await fetch('/__keeper/ping', { cache: 'no-store' });
            if (!r.headers.get('X-Lanlevan-Keeper')) location.reload();
          } catch (e) { /* between the two: try again */ }
        }, 1500);
        </script>
        """;

    /// <summary>
    /// Served for every path except the dock on the main port: a transparent, empty body with only
    /// the reload poller, so an embedded page stays blank until the Hub is back.
    /// </summary>
    private const string WaitingPage = "<!doctype html><html><head><meta charset=\"utf-8\">"
        + "<style>html,body{background:transparent}</style></head><body>" + BackWhenHubIs + "</body></html>";

    /// <summary>
    /// Keeps the login entry in step with the switch, and the child running while the dock is on and
    /// gone while it is not. Runs in the Hub, where the setting is.
    /// </summary>
    public static void Arrange(bool on, AppLog log)
    {
        // The entry is changed only when it differs from the switch, so repeated calls leave it
        // untouched.
        if (AutoStart.IsEnabled(LoginName) != on)
            AutoStart.SetEnabled(LoginName, on, log, Argument);

        // Switching off removes the login entry above and also ends any keeper this process
        // started.
        if (!on)
        {
            StopChild();
            return;
        }

        // A child that is still running is kept, so however often Arrange runs with the switch on,
        // this process has at most one keeper.
        var running = _child;
        if (running is { HasExited: false }) return;
        _child = null;
        running?.Dispose();

        try
        {
            // The child gets this process's id so it waits for the Hub to exit before competing
            // for the port; the hidden window keeps it out of sight.
            _child = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                Arguments = Argument + " " + AfterPrefix + Environment.ProcessId,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (Exception ex)
        {
            // A failed start is only logged; the login entry set above stays in place.
            log.Warn("Could not start the OBS dock keeper: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the field before killing, so a later Arrange starts a fresh child even if Kill
    /// throws; the old handle is disposed either way.
    /// </summary>
    private static void StopChild()
    {
        var running = _child;
        _child = null;
        try
        {
            if (running is { HasExited: false }) running.Kill();
        }
        catch (Exception)
        {
            // Already gone is the state asked for.
        }
        running?.Dispose();
    }

    /// <summary>
    /// Asks a keeper already holding the port to leave: it cannot take the port until it does. True once
    /// it answers as a keeper; false when nothing of ours is there.
    /// </summary>
    public static bool AskToLeave(int port)
    {
        try
        {
            // Uses POST with the command header, the only combination Respond accepts before it
            // cancels its serving loops.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{port}{QuitRoute}");
            request.Headers.Add(CommandHeader, "1");
            using var reply = Http.Send(request);
            // Only a keeper sets this header, so a reply from the Hub or some other server gives
            // false. A refused connection or a timeout also gives false.
            return reply.Headers.Contains(Header);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static int Run(string[] args)
    {
        // A missing file or a non-boolean value counts as on; with the setting off, the keeper
        // ends at once with 0.
        if (!PeekBool(nameof(HubConfig.KeepDockReady), true)) return 0;

        var after = args.FirstOrDefault(a => a.StartsWith(AfterPrefix, StringComparison.Ordinal));
        // A missing or unparsable id means no wait, as in a start at login.
        if (after != null && int.TryParse(after[AfterPrefix.Length..], out var hub))
        {
            try
            {
                // GetProcessById throws when no process has that id; the catch treats that the
                // same as a finished wait.
                using var process = Process.GetProcessById(hub);
                process.WaitForExit();
            }
            catch (Exception)
            {
                // Already gone: the state being waited for.
            }
        }

        // Falls back to 4747 when the config has no port value.
        var port = JsonStore.Peek(LanlevanPaths.HubConfigFile, nameof(HubConfig.WidgetPort)).GetValueOrDefault(4747);

        // The page the dock shows while the Hub is closed wears the Hub's logo and its light or dark look,
        // so the dock reads as the same window rather than a different one.
        var light = JsonStore.Peek(LanlevanPaths.HubConfigFile, nameof(HubConfig.Theme)).GetValueOrDefault() == (int)AppTheme.Light;
        byte[] logo;
        try
        {
            // The light flag is set before the bytes are read so the logo matches the page. On any
            // failure the logo stays empty, and Respond then skips the logo route.
            Logo.Light = light;
            logo = Logo.TitleBytes;
        }
        catch (Exception)
        {
            logo = [];
        }

        // Leaves only by serving or by finding the port answered. For example, the first 60
        // failures wait one second each and later ones wait five.
        for (var failures = 0; ; failures++)
        {
            // Only the main port decides. The embed listener on the next port is tried once, and
            // if it is null only the main port is served.
            var main = Bind(port);
            if (main != null) return Serve(main, Bind(port + 1), light, logo);

            // Something already answers at the port: the Hub or another keeper has it.
            if (Answers(port)) return 0;

            // Every second for the first minute, then every five seconds, for as long as it takes.
            Thread.Sleep(failures < 60 ? 1000 : 5000);
        }
    }

    /// <summary>
    /// Returns a started listener on localhost, or null when Start throws; the failed listener is
    /// closed so it keeps nothing reserved.
    /// </summary>
    private static HttpListener? Bind(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        try
        {
            listener.Start();
            return listener;
        }
        catch (Exception)
        {
            listener.Close();
            return null;
        }
    }

    /// <summary>
    /// Any HTTP reply counts, even an error status, because only an exception makes this false; a
    /// non-keeper server on the port therefore also stops Run.
    /// </summary>
    private static bool Answers(int port)
    {
        try
        {
            using var reply = Http.Send(new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{port}{PingRoute}"));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts a loop per listener on the thread pool and blocks the calling thread until the quit
    /// route cancels. Closing the listeners afterwards makes pending GetContextAsync calls throw,
    /// which ends the loops; 0 is what Run returns.
    /// </summary>
    private static int Serve(HttpListener main, HttpListener? embed, bool light, byte[] logo)
    {
        using var quit = new CancellationTokenSource();
        var launched = DateTime.MinValue;

        // Both listeners share one launch clock and one way to quit.
        launched = DateTime.MinValue;
        // Both loops read and write the one local through these lambdas, so presses on either port
        // count toward the same fifteen-second limit.
        Task[] serving =
        [
            Task.Run(() => Loop(main, isMain: true, quit, () => launched, v => launched = v, light, logo)),
            embed == null
                ? Task.CompletedTask
                : Task.Run(() => Loop(embed, isMain: false, quit, () => launched, v => launched = v, light, logo)),
        ];

        try { quit.Token.WaitHandle.WaitOne(); }
        finally { embed?.Close(); main.Close(); }
        return 0;
    }

    /// <summary>
    /// Handles one request at a time per listener, because each response is written synchronously
    /// before the next context is awaited.
    /// </summary>
    private static async Task Loop(
        HttpListener listener, bool isMain, CancellationTokenSource stop,
        Func<DateTime> launched, Action<DateTime> setLaunched, bool light, byte[] logo)
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Serve has closed the listener, and that is how the loop
            // ends.
            try { context = await listener.GetContextAsync(); }
            catch (Exception)
            {
                // Stopped because asked to: quit a loop.
                break;
            }

            // A failed response is dropped so one broken request cannot end the loop.
            try { Respond(context, isMain, stop, launched, setLaunched, light, logo); }
            catch (Exception)
            {
                // A half-asked question: its answer is dropped, so the client is not left waiting.
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }
    }

    private static void Respond(
        HttpListenerContext context, bool isMain, CancellationTokenSource stop,
        Func<DateTime> launched, Action<DateTime> setLaunched, bool light, byte[] logo)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url?.AbsolutePath ?? "/";
        // A command needs both the POST method and the header value "1". A cross-origin page
        // cannot add the header without a preflight, and this server answers no preflight.
        var command = request.HttpMethod == "POST" && request.Headers[CommandHeader] == "1";

        // Every answer says it is the keeper's.
        response.Headers[Header] = "1";
        // Stops cached replies from hiding which server now holds the port.
        response.Headers["Cache-Control"] = "no-store";

        if (path.Equals(QuitRoute, StringComparison.OrdinalIgnoreCase) && command)
        {
            response.StatusCode = 204;
            // The reply is closed before cancelling so the caller gets its 204 before Serve closes
            // the listeners.
            response.Close();
            stop.Cancel();
            return;
        }

        if (path.Equals(OpenRoute, StringComparison.OrdinalIgnoreCase) && command)
        {
            // At most one launch every fifteen seconds, however often the button is pressed.
            if (DateTime.UtcNow - launched() > TimeSpan.FromSeconds(15))
            {
                setLaunched(DateTime.UtcNow);
                OpenHub();
            }
            response.StatusCode = 204;
            response.Close();
            return;
        }

        // Ping answers any method with the body "keeper"; only the header matters to callers.
        if (path.Equals(PingRoute, StringComparison.OrdinalIgnoreCase))
        {
            Send(response, "text/plain", "keeper"u8.ToArray());
            return;
        }

        // Non-GET requests and the socket path get 503, so socket clients fail and retry instead
        // of receiving a page.
        if (request.HttpMethod != "GET" || path.Equals("/ws", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = 503;
            response.Close();
            return;
        }

        // The closed page's own font.
        if (isMain)
        {
            if (path.Equals("/font/huninn.ttf", StringComparison.OrdinalIgnoreCase))
            {
                Send(response, "font/ttf", WidgetServer.FontBytes);
                return;
            }

            // The theme's own picture and font, which is exactly what the Hub's window shows: the OBS dock is
            // the same window.
            if (path.Equals("/theme/background", StringComparison.OrdinalIgnoreCase) || path.Equals("/theme/font", StringComparison.OrdinalIgnoreCase))
            {
                var kept = AppSkins.ReadForKeeper();
                // A path ending in "font" picks the theme's font file and the other path picks its
                // background. With no saved theme, or a file that is gone, the request falls
                // through to the page below.
                var file = kept == null ? null : path.EndsWith("font", StringComparison.OrdinalIgnoreCase) ? kept.Font : kept.Background;
                if (file != null && File.Exists(file))
                {
                    // Any extension other than png, ttf or otf is labelled JPEG.
                    var type = Path.GetExtension(file).ToLowerInvariant() switch
                    {
                        ".png" => "image/png",
                        ".ttf" => "font/ttf",
                        ".otf" => "font/otf",
                        _ => "image/jpeg",
                    };
                    Send(response, type, File.ReadAllBytes(file));
                    return;
                }
            }
        }

        // The Hub's mark for the closed page's top bar.
        if (isMain && path.Equals("/title-logo.png", StringComparison.OrdinalIgnoreCase) && logo.Length > 0)
        {
            Send(response, "image/png", logo);
            return;
        }

        // Only the dock on the main port gets the closed page; everything else waits quietly for the Hub
        // and reloads once it is back.
        var page = isMain && path.StartsWith("/dock", StringComparison.OrdinalIgnoreCase)
            ? ClosedPage(light) : WaitingPage;
        Send(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
    }

    private static void Send(HttpListenerResponse response, string type, byte[] body)
    {
        response.ContentType = type;
        // The length is set before writing, and Close ends the response.
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    /// <summary>Starts the Hub from this program's own path.</summary>
    private static void OpenHub()
    {
        var exe = Environment.ProcessPath!;

        // Started from the backup an update keeps: the Hub to open is the installed file beside it.
        if (exe.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) exe = exe[..^4];

        try
        {
            // The keeper does not track the Hub it starts, so the returned handle is disposed at
            // once.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception)
        {
            // Nothing to open: the page stays on the button to try again.
        }
    }

    /// <summary>One value out of <c>hub.json</c> without loading the whole document: this runs at every boot.</summary>
    private static bool PeekBool(string property, bool fallback)
    {
        try
        {
            // A missing file, a parse failure, a missing property or a non-boolean value all yield
            // the fallback. The name match ignores case, the first match wins, and trailing commas
            // and comments are tolerated.
            if (!File.Exists(LanlevanPaths.HubConfigFile)) return fallback;
            using var document = JsonDocument.Parse(File.ReadAllBytes(LanlevanPaths.HubConfigFile),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            foreach (var item in document.RootElement.EnumerateObject())
                if (item.Name.Equals(property, StringComparison.OrdinalIgnoreCase))
                    return item.Value.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => fallback,
                    };
        }
        catch (Exception)
        {
            // No Hub install to read: the dock answers by default.
        }
        return fallback;
    }
    private static string ThemeStyle()
    {
        // The saved theme's look, as CSS variables on the body: the page's themed rules read them.
        var theme = Kept();
        // With no saved theme the style attribute is empty and only the built-in light or dark
        // rules apply.
        if (theme == null) return "";
        var look = theme.Look;
        var text = new StringBuilder();
        // Each colour role becomes a variable, e.g. role "text" with "#fff" gives "--k-text: #fff;
        // ", which the themed rules read.
        foreach (var (role, colour) in look.Colors) text.Append($"--k-{role}: {colour}; ");
        // Round is written with the invariant culture, so a decimal comma can never reach the CSS
        // calc.
        text.Append($"--k-page: {look.Background}; --round: {look.Round.ToString(CultureInfo.InvariantCulture)};");
        // Quotes are stripped so the family name cannot close the CSS string. With no family but a
        // font file, the name points at the face that ThemeFont declares.
        if (look.Font is { } family) text.Append($" --k-font: \"{family.Replace("\"", "")}\";");
        else if (theme.Font != null) text.Append(" --k-font: \"LanlevanTheme\";");
        // Encoded because the text is placed inside the body's style attribute.
        return System.Net.WebUtility.HtmlEncode(text.ToString());
    }

    /// <summary>The theme's own font, at the one name every variable points at.</summary>
    private static string ThemeFont() => Kept()?.Font == null
        ? "" : "@font-face { font-family: \"LanlevanTheme\"; src: url(\"/theme/font\"); }";

    /// <summary>What was last saved, read out of the disk by the same reader the Hub draws with.</summary>
    private static AppSkins.KeeperLook? Kept() => AppSkins.ReadForKeeper();

    /// <summary>The page the dock shows when the Hub is not there to be the dock, in the Hub's own words and clothes.</summary>
    /// <remarks>
    /// Its colours and its font are the Hub's, carried over as variables rather than hard-wired, and its
    /// words come out of the string catalogue in the current language.
    /// </remarks>
    private static string ClosedPage(bool light)
    {
        // T escapes a catalogue string for the HTML, and J below writes it as a JSON string
        // literal for the script, so each is escaped for where it lands.
        static string T(string key) => System.Net.WebUtility.HtmlEncode(Strings.Get(key));

        // The page's language follows the catalogue's.
        var lang = Strings.Current == Language.Russian ? "ru" : "en";

        // The same strings as JSON literals, for the page's script.
        static string J(string key) => JsonSerializer.Serialize(Strings.Get(key));
        // With $$, single braces stay literal CSS and script while double braces interpolate. The
        // body gets "light" from the config and "themed" when a saved theme exists, and the themed
        // rules then override both through the --k-* variables. The button shows the opening
        // state, POSTs to the open route and falls back to the button after 30 s; the poller
        // reloads once the Hub answers.
        return $$"""
            <!doctype html>
            <html lang="{{lang}}">
            <head>
            <meta charset="utf-8">
            <title>lanlevan</title>
            <style>
              @font-face { font-family: "Huninn"; src: url("/font/huninn.ttf") format("truetype"); }
              * { margin: 0; padding: 0; box-sizing: border-box; }
              html, body { height: 100%; overflow: hidden; }
              body {
                background: #181818; color: #fff;
                font-family: "Huninn", "Segoe UI", sans-serif; user-select: none;
                display: flex; flex-direction: column;
              }
              svg { display: block; }

              /* The dock's own top bar: logo and "lanlevan.gg". */
              .top { height: 40px; flex: none; display: flex; align-items: center; padding: 0 6px 0 5px; }
              .logo { width: 30px; height: 30px; }
              .brand { margin-left: 5px; font-size: 20px; line-height: 1; white-space: nowrap; }
              .brand .gg { color: rgba(255, 255, 255, 0.05); }

              .section {
                flex: 1 1 0; min-height: 0; margin: 0 6px 6px; padding: 16px; border-radius: 10px;
                background: #252525; display: flex; flex-direction: column; align-items: center; justify-content: center;
                text-align: center;
              }
              .icon { width: 28px; height: 28px; margin-bottom: 10px; stroke: #6e6e6e; transition: stroke 140ms; }
              .title { font-size: 14px; margin-bottom: 3px; }
              .hint { font-size: 12px; color: #9f9f9f; margin-bottom: 14px; }
              .press {
                height: 30px; padding: 0 18px; display: flex; align-items: center; border-radius: 6px; cursor: pointer;
                background: #202020; color: #fff; border: 1.5px solid #fff; font-size: 12px; white-space: nowrap;
              }
              .press:hover { background: #2a2a2a; }
              .press:active { transform: scale(0.96); }
              .bar { display: none; width: 120px; max-width: 100%; height: 4px; border-radius: 2px; overflow: hidden; background: #2f2f2f; }
              .bar div { width: 40%; height: 100%; border-radius: 2px; background: #fff; animation: slide 1.2s ease-in-out infinite; }
              @keyframes slide { from { transform: translateX(-100%); } to { transform: translateX(250%); } }
              body.opening .icon { stroke: #fff; }
              body.opening .press { display: none; }
              body.opening .bar { display: block; }

              /* The Hub's white theme, as the dock draws it. */
              body.light { background: #f3f3f3; color: #161616; }
              body.light .brand .gg { color: rgba(0, 0, 0, 0.12); }
              body.light .section { background: #fff; }
              body.light .icon { stroke: #9a9a9a; }
              body.light .hint { color: #6b6b6b; }
              body.light .press { background: #fff; color: #161616; border-color: #161616; }
              body.light .press:hover { background: #ebebeb; }
              body.light .bar { background: #dadada; }
              body.light .bar div { background: #161616; }
              body.light.opening .icon { stroke: #161616; }

              /* A premium theme, as the Hub left it: the same --k-* colours the dock takes. */
              .section, .press, .bar { border-radius: calc(10px * var(--round, 1)); }
              .press { border-radius: calc(6px * var(--round, 1)); }
              body.themed { background: var(--k-page); color: var(--k-text); font-family: var(--k-font, "Huninn"), "Huninn", "Segoe UI", sans-serif; }
              body.themed .section { background: var(--k-section); }
              body.themed .icon { stroke: var(--k-dim); }
              body.themed .hint { color: var(--k-grey); }
              body.themed .press { background: var(--k-row); color: var(--k-text); border-color: var(--k-accent); }
              body.themed .press:hover { background: var(--k-hover); }
              body.themed .bar { background: var(--k-line); }
              body.themed .bar div { background: var(--k-accent); }
              body.themed.opening .icon { stroke: var(--k-text); }
              {{ThemeFont()}}
            </style>
            </head>
            <body class="{{(light ? "light" : "")}}{{(Kept() == null ? "" : " themed")}}" style="{{ThemeStyle()}}">
            <div class="top">
              <img class="logo" src="/title-logo.png" alt="">
              <div class="brand">lanlevan<span class="gg">.gg</span></div>
            </div>
            <div class="section">
              <svg class="icon" viewBox="0 0 24 24" fill="none" stroke-width="2.1" stroke-linecap="round"><path d="M12 3v8"/><path d="M6.3 6.8a8 8 0 1 0 11.4 0"/></svg>
              <div class="title" id="title">{{T("keeper.closed")}}</div>
              <div class="hint" id="hint">{{T("keeper.closedHint")}}</div>
              <div class="press" id="open">{{T("keeper.open")}}</div>
              <div class="bar"><div></div></div>
            </div>
            <script>
            const texts = {
              closed: [{{J("keeper.closed")}}, {{J("keeper.closedHint")}}],
              opening: [{{J("keeper.opening")}}, {{J("keeper.openingHint")}}]
            };
            let giveUp = null;
            function show(state) {
              document.body.classList.toggle('opening', state === 'opening');
              document.getElementById('title').textContent = texts[state][0];
              document.getElementById('hint').textContent = texts[state][1];
            }
            document.getElementById('open').onclick = async () => {
              show('opening');
              clearTimeout(giveUp);
              // Still not up after a while: the button again, rather than a bar that never ends.
              giveUp = setTimeout(() => show('closed'), 30000);
              try {
                await fetch('/__keeper/open', { method: 'POST', headers: { 'X-Lanlevan': '1' } });
              } catch (e) { /* the Hub may already be taking the port */ }
            };
            </script>
            {{BackWhenHubIs}}
            </body>
            </html>
            """;
    }
}

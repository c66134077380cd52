/*
 * Renders a pack's description from a small Markdown into WPF elements and puts widgets and packs
 * into OBS as browser sources. Markdown reads the lines once and calls FlushParagraph before every
 * block element (code fence, heading, rule, picture, list item, quote), so plain lines collected
 * so far end first. Picture and Trusted limit what a description may load or open. The add buttons
 * go through EnsureObsServer, which reads OBS's server settings file and may turn the server on,
 * before AddToObsAsync connects and adds the source; the drag handlers give ObsDrag the same URL,
 * name and size. A watcher's request for OBS frames waits in _obsAskPending until the window is
 * active, and LoadOverlayTab builds the Overlay page and follows later changes.
 */
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Obs;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using System.Windows;
using System.Windows.Controls;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    #region Pack descriptions

    /// <summary>The markup of a pack's description, as a small Markdown: a blank line ends a paragraph.</summary>
    private System.Windows.FrameworkElement Markdown(string text, string folder, string authorHost)
    {
        // Blocks are stacked top to bottom in the order their lines appear.
        var panel = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new System.Windows.Thickness(0, 4, 0, 4) };
        // Line endings are made uniform so that splitting on '\n' gives one entry per line.
        var lines = text.Replace("\r\n", "\n").Split('\n');

        // Collects consecutive plain lines; a blank line or any block element ends the paragraph.
        List<string> paragraph = [];
        for (int i = 0; i < lines.Length; i++)
        {
            // line keeps its leading indentation, which list items use for nesting, while rest
            // drops it for matching.
            string line = lines[i].TrimEnd();
            string rest = line.TrimStart();
            if (rest.Length == 0) { FlushParagraph(); continue; }

            if (rest.StartsWith("```", StringComparison.Ordinal))
            {
                FlushParagraph();
                List<string> code = [];
                // The shared index i moves past the code lines and stops on the closing fence,
                // which the outer loop's i++ then skips; with no closing fence, every remaining
                // line becomes code.
                for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal); i++)
                    code.Add(lines[i].TrimEnd());
                panel.Children.Add(DescriptionCode(string.Join("\n", code)));
                continue;
            }

            // A heading is one to three '#' followed by a space: "## Setup" gives hashes 2 and
            // text "Setup" at 15.5; "#### x" or "#x" stay plain text.
            int hashes = rest.TakeWhile(c => c == '#').Count();
            if (hashes is >= 1 and <= 3 && rest.Length > hashes && rest[hashes] == ' ')
            {
                FlushParagraph();
                var heading = DescriptionLines([rest[(hashes + 1)..]], hashes == 1 ? 18 : hashes == 2 ? 15.5 : 13.5, System.Windows.FontWeights.SemiBold, "Text");
                // The first block gets no top margin, so the description starts flush.
                heading.Margin = new System.Windows.Thickness(0, panel.Children.Count == 0 ? 0 : 10, 0, 4);
                panel.Children.Add(heading);
                continue;
            }

            // Only these exact three strings, after trimming, make a rule.
            if (rest is "---" or "***" or "___")
            {
                FlushParagraph();
                var rule = new System.Windows.Controls.Border { Height = 1, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
                rule.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Outline");
                panel.Children.Add(rule);
                continue;
            }

            // a picture: ![the alt text](a file in the pack). A path that strays outside the pack, or is not a picture, is no image at all.
            var picture = PicturePattern.Match(rest);
            // When Picture returns null, the line shows nothing at all, not even its alt text.
            if (picture.Success)
            {
                FlushParagraph();
                var image = Picture(folder, picture.Groups["path"].Value, picture.Groups["alt"].Value);
                if (image is not null) panel.Children.Add(image);
                continue;
            }

            // A bullet is "- " or "* " followed by text; a bare "-" is trimmed to one character
            // and stays plain text.
            bool unordered = rest.Length > 2 && (rest[0] == '*' || rest[0] == '-') && rest[1] == ' ';
            // Up to three digits, then '.' or ')' and a space: "12) Go" gives mark "12." and item
            // "Go", so ')' is always shown as '.'.
            var ordered = System.Text.RegularExpressions.Regex.Match(rest, @"^(\d{1,3})[.)] ");
            if (unordered || ordered.Success)
            {
                FlushParagraph();
                string mark = unordered ? "•" : ordered.Groups[1].Value + ".";
                string item = unordered ? rest[2..] : rest[ordered.Length..];
                // Every two leading spaces add one level of 14 pixels: four spaces give indent 2
                // and a left margin of 8 + 28 = 36.
                int indent = (line.Length - rest.Length) / 2;
                var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(8 + indent * 14, 1, 0, 1) };
                var bullet = new System.Windows.Controls.TextBlock { Text = mark, MinWidth = unordered ? 12 : 20, FontSize = 13 };
                bullet.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
                System.Windows.Controls.DockPanel.SetDock(bullet, System.Windows.Controls.Dock.Left);
                row.Children.Add(bullet);
                var body = DescriptionLines([item], 13, System.Windows.FontWeights.Normal, "Text");
                body.Margin = new System.Windows.Thickness(0);
                row.Children.Add(body);
                panel.Children.Add(row);
                continue;
            }

            if (rest.StartsWith('>'))
            {
                FlushParagraph();
                var quote = new System.Windows.Controls.Border { BorderThickness = new System.Windows.Thickness(3, 0, 0, 0), Padding = new System.Windows.Thickness(10, 2, 0, 2), Margin = new System.Windows.Thickness(0, 2, 0, 6) };
                quote.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Outline");
                // Following lines that start with '>' join the same quote, each without its '>'
                // and the spaces after it; i is advanced past them here.
                List<string> quoted = [rest[1..].TrimStart()];
                while (i + 1 < lines.Length && lines[i + 1].TrimStart().StartsWith('>')) quoted.Add(lines[++i].TrimStart()[1..].TrimStart());
                var block = DescriptionLines(quoted, 13, System.Windows.FontWeights.Normal, "TextSecondary");
                block.Margin = new System.Windows.Thickness(0);
                quote.Child = block;
                panel.Children.Add(quote);
                continue;
            }

            // Plain lines are kept without their leading indentation.
            paragraph.Add(rest);
        }
        // Text still collected at the end of the description is flushed here.
        FlushParagraph();
        return panel;

        // The plain lines collected so far become one paragraph.
        void FlushParagraph()
        {
            if (paragraph.Count == 0) return;
            panel.Children.Add(DescriptionLines(paragraph, 13, System.Windows.FontWeights.Normal, "Text"));
            paragraph.Clear();
        }
    }

    /// <summary>Whether a link may be opened: a web link to one of the trusted hosts or to the author's own site.</summary>
    private static bool Trusted(string url, string authorHost)
    {
        // Anything PackLibrary.IsWebLink rejects is never trusted.
        if (!PackLibrary.IsWebLink(url)) return false;
        // The host is lowercased so it compares with the lowercase trusted names.
        var host = new Uri(url).Host.ToLowerInvariant();
        if (TrustedHosts.Any(Matches)) return true;
        return authorHost is not null && Matches(authorHost.StartsWith("www.") ? authorHost[4..] : authorHost);

        // Exact host or a subdomain; the leading "." keeps "notexample.com" from matching
        // "example.com".
        bool Matches(string trusted) => host == trusted || host.EndsWith("." + trusted, StringComparison.Ordinal);
    }

    /// <summary>A picture file of the pack, shown as an image.</summary>
    /// <remarks>Only a file inside the pack's folder shows, and only as a picture.</remarks>
    private static System.Windows.FrameworkElement? Picture(string folder, string path, string alt)
    {
        try
        {
            // Paths with "..", a root, or ':' (a drive letter or a scheme) are refused before
            // anything is resolved.
            if (path.Contains("..") || Path.IsPathRooted(path) || path.Contains(':')) return null;
            // The folder ends in exactly one separator, so the prefix check below cannot be met by
            // a sibling such as "pack2" for "pack".
            string pack = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(pack, path.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved file must stay under the pack, have an extension in MarkdownPictures
            // and exist.
            if (!file.StartsWith(pack, StringComparison.OrdinalIgnoreCase) || !MarkdownPictures.Contains(Path.GetExtension(file)) || !File.Exists(file)) return null;

            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // let go of the file at once, so the pack can be deleted or updated
            image.UriSource = new Uri(file);
            image.EndInit();
            // A frozen bitmap is immutable and can be used from any thread.
            image.Freeze();
            return new Image
            {
                Source = image,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,   // a small image keeps its size
                MaxWidth = Math.Min(image.PixelWidth, 640),
                MaxHeight = 420,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 4, 0, 8),
                ToolTip = string.IsNullOrWhiteSpace(alt) ? null : alt,
            };
        }
        catch (Exception)
        {
            // Any failure while resolving or loading gives no image, just as a refused path does.
            return null;
        }
    }
    #endregion

    #region OBS

    private void OnWidgetObsAddClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing happens without a chosen widget; the task is not awaited, and AddToObsAsync
        // shows its own errors in the status text.
        if (_menuKind is WidgetKind kind)
            _ = AddToObsAsync(WidgetName(kind), _hub.Widget.UrlFor(kind), CurrentWidgetSize(), WmObsAdd, WmObsStatus);
    }

    /// <summary>
    /// Press and release are passed to ObsDrag so the move handlers can ask it whether a drag
    /// should begin.
    /// </summary>
    private void OnObsDragDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ObsDrag.Pressed((System.Windows.UIElement)sender, e);

    private void OnObsDragUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => ObsDrag.Released((System.Windows.UIElement)sender);

    private void OnWidgetObsDragMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_menuKind is WidgetKind kind && ObsDrag.ShouldStart((System.Windows.UIElement)sender, e))
        {
            var (w, h) = CurrentWidgetSize();
            ObsDrag.Start((System.Windows.DependencyObject)sender, _hub.Widget.UrlFor(kind), WidgetName(kind), w, h);
            // Quality checks are scheduled once a drag has been started.
            KickQualityAfterDrop();
        }
    }

    private void OnPackObsAddClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The URL carries the current _packProfile, the same as a dragged pack.
        if (ChosenPack is InstalledPack pack)
            _ = AddToObsAsync(PackSourceName(pack), _hub.Widget.PackUrl(pack.Id, _packProfile), PackSizeOf(pack), PackObsAdd, PackObsStatus);
    }

    private void OnPackObsDragMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (ChosenPack is InstalledPack pack && ObsDrag.ShouldStart((System.Windows.UIElement)sender, e))
        {
            var (w, h) = PackSizeOf(pack);
            ObsDrag.Start((System.Windows.DependencyObject)sender, _hub.Widget.PackUrl(pack.Id, _packProfile), PackSourceName(pack), w, h);
            KickQualityAfterDrop();
        }
    }

    /// <summary>Has OBS's quality checked again at ten, thirty and ninety seconds after a drop.</summary>
    private void KickQualityAfterDrop()
    {
        // Three separate kicks, one for each delay.
        foreach (int seconds in new[] { 10, 30, 90 })
            _hub.ObsQuality.Kick(TimeSpan.FromSeconds(seconds));
    }

    private string WidgetName(WidgetKind kind) => "Lanlevan " + StyledWidgetName(kind);

    /// <summary>A widget pack's own name, or the widget's id.</summary>
    private string StyledWidgetName(WidgetKind kind) => _hub.Packs.Find(kind.Id)?.Manifest.Name.Current is { Length: > 0 } name ? name : kind.Id;
    /// <summary>
    /// Uses the name in the current language, or the id when it is blank, and adds the profile:
    /// pack "Chat" with profile "night" gives "Lanlevan Chat (night)".
    /// </summary>
    private string PackSourceName(InstalledPack pack) =>
        "Lanlevan " + (pack.Manifest.Name.Get(Strings.Current) is string name && !string.IsNullOrWhiteSpace(name) ? name : pack.Id) +
        (string.IsNullOrEmpty(_packProfile) ? "" : " (" + _packProfile + ")");

    /// <summary>
    /// The state of OBS's WebSocket server after EnsureObsServer has looked at it.
    /// </summary>
    private enum ObsServer { Missing, On, TurnedOn, Declined, Failed }

    /// <summary>Check the server's settings file; when it is off, either turn it on without asking (ask is null) or ask first and turn it on.</summary>
    private (ObsServer, string?) EnsureObsServer(string? ask)
    {
        // No settings file reads as Missing, which AddToObsAsync reports as OBS not being
        // installed.
        var settings = ObsConfig.Read();
        if (settings is null) return (ObsServer.Missing, null);
        if (settings.Enabled) return (ObsServer.On, null);

        // Declined only arises when asking; with ask null the server is turned on without a
        // prompt.
        if (ask is not null && !Alert.Ask(this, "OBS", ask, Strings.Get("obs.enable"), Strings.Get("alert.no"), AlertKind.Question))
            return (ObsServer.Declined, null);

        try
        {
            ObsConfig.Enable();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _hub.Log.Error("Could not turn on OBS's WebSocket server", e);
            return (ObsServer.Failed, e.Message);
        }
        _hub.Log.Info("OBS WebSocket server turned on in " + ObsConfig.FilePath + ".");
        return (ObsServer.TurnedOn, null);
    }

    /// <summary>An app wants its frames taken through OBS; the ask is made now if this window is active, otherwise when it is next opened.</summary>
    private void OnObsWantedForWatcher(string process)
    {
        // Only the latest process is kept; a newer request replaces one still waiting.
        _obsAskPending = process;
        if (IsActive) AskObsForWatcher();
        else _hub.Log.Info("Will ask about OBS frames for " + process + " when the Hub is next opened.");
    }

    private void AskObsForWatcher()
    {
        string? process = _obsAskPending;
        // Cleared first, so each request is asked about at most once.
        _obsAskPending = null;
        // A non-null WatchersUseObs means a choice has already been made, so nothing is asked.
        if (process is null || _hub.Config.WatchersUseObs is not null) return;

        var settings = ObsConfig.Read();
        if (settings is null)
        {
            _hub.Log.Info(process + " cannot be captured and OBS is not installed: nothing to ask.");
            return;
        }

        string window = Path.GetFileNameWithoutExtension(process);
        string question = string.Format(Strings.Get("obs.watchAsk"), window) +
                          (settings.Enabled ? "" : "\n\n" + Strings.Get("obs.watchAskServer"));
        bool allow = Alert.Ask(this, "OBS", question, Strings.Get("obs.watchAllow"), Strings.Get("alert.no"), AlertKind.Question);
        if (!allow)
        {
            _hub.Watchers.AllowObs(false);
            return;
        }

        // ask is null because the user has just agreed, so there is no second prompt.
        var (state, error) = EnsureObsServer(null);

        // OBS frames are allowed even when turning the server on failed; the failure is only
        // shown.
        _hub.Watchers.AllowObs(true);

        if (state == ObsServer.Failed)
            Alert.Show(this, "OBS", string.Format(Strings.Get("obs.failed"), error), AlertKind.Error);
        else if (state == ObsServer.TurnedOn && ObsConfig.IsObsRunning())
            Alert.Show(this, "OBS", Strings.Get("obs.watchRestart"), AlertKind.Info);
    }

    private async Task AddToObsAsync(string name, string url, (int W, int H) size, Button button, TextBlock status)
    {
        // Every state but On returns early, TurnedOn included, so a source is added only on a
        // later click once the server is already on.
        var (server, error) = EnsureObsServer(Strings.Get("obs.enableAsk"));
        switch (server)
        {
            case ObsServer.Missing: status.Text = Strings.Get("obs.notInstalled"); return;
            case ObsServer.Declined: return;
            case ObsServer.Failed:
                status.Text = string.Format(Strings.Get("obs.failed"), error);
                return;
            case ObsServer.TurnedOn:
                status.Text = Strings.Get(ObsConfig.IsObsRunning() ? "obs.restart" : "obs.enabled");
                return;
        }

        // Read again here; in the On case it returned settings, hence the '!'.
        var settings = ObsConfig.Read()!;

        // The button stays disabled during the connect and add, and finally enables it again on
        // every path.
        button.IsEnabled = false;
        status.Text = Strings.Get("obs.adding");
        try
        {
            // await using disposes the connection when the method leaves this block.
            await using var obs = await ObsSocket.ConnectAsync(settings.Port, settings.Password);
            double quality = WidgetSizes.QualityScale(_hub.Config.WidgetQuality);
            var result = await ObsScenes.AddBrowserSourceAsync(obs, name, url, size.W, size.H, quality);

            // Created and Added have their own messages; any other outcome is shown as refreshed.
            status.Text = string.Format(Strings.Get(result.Outcome == ObsScenes.Outcome.Created ? "obs.created"
                           : result.Outcome == ObsScenes.Outcome.Added ? "obs.added" : "obs.refreshed"), result.Scene);
            _hub.Log.Info($"OBS: {result.Outcome} \"{result.Source}\" in scene \"{result.Scene}\" ({url}, {size.W}x{size.H} at x{quality}).");
        }
        catch (ObsException e)
        {
            // Unreachable suggests a restart if OBS is running and says it is not running
            // otherwise; an Auth failure always suggests a restart.
            status.Text = e.Why switch
            {
                ObsException.Reason.Unreachable => Strings.Get(ObsConfig.IsObsRunning() ? "obs.restart" : "obs.notRunning"),
                ObsException.Reason.Auth => Strings.Get("obs.restart"),
                _ => string.Format(Strings.Get("obs.failed"), e.Message),
            };
            _hub.Log.Warn("OBS: could not add " + url + ": " + e.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    #endregion

    /// <summary>
    /// Shorthand for the overlay part of the hub's configuration.
    /// </summary>
    private OverlaySettings OverlaySettings => _hub.Config.Overlay;

    // ----- The Overlay tab. ---

    /// <summary>Builds the Overlay page and follows the overlay's and the packs' changes.</summary>
    private void LoadOverlayTab()
    {
        // The page is built before any handler is attached, so the first change events find it in
        // place.
        BuildOverlayPage();
        _hub.Overlay.Changed += ShowOverlayWidgets;
        _hub.Overlay.StatusChanged += s => ShowOverlayState();
        _hub.Overlay.EditingChanged += e => ShowOverlayState();
        // Packs.Changed is posted to the window's dispatcher, while the overlay handlers run on
        // whichever thread raises their events.
        _hub.Packs.Changed += () => Dispatcher.BeginInvoke(new Action(() => { FillOverlaySources(); ShowOverlayWidgets(); }));
    }
}

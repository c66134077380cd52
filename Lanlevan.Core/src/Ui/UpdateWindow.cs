/*
 * Builds the update prompt's card in code and turns the user's choice into a boolean task.
 * OfferInAsync assembles the controls inside any borderless window and returns a task that
 * completes once the release is declined, stopped, installed or handed to the browser. Its
 * Download handler drives UpdateService's download with progress, then the injected apply step,
 * and on failure switches the buttons to the browser fallback. OfferAsync wraps this in a modal,
 * topmost window closed when the task completes. PromptHeight runs the same builder on a window
 * that is never shown, only to measure it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;

namespace Lanlevan.Core.Ui;

// The prompt for a release, drawn and wired in one place so Threads and Then EAX offer
// updates the same way. Now downloads it in place with progress shown; a failed download
// falls back to the browser, so nobody is left without the update.
public static class UpdateWindow
{
    // The button theme, parsed once.
    private static readonly Lazy<ResourceDictionary> Theme = new(
        () => new ResourceDictionary { Source = new Uri("pack://application:,,,/Lanlevan.Core;component/Ui/Theme.xaml") });

    // Offers the update and reports whether to proceed: applying is the caller's decision,
    // since each app closes its own state first.
    public static async Task<bool> OfferAsync(UpdateService updates, AvailableUpdate update,
        AppLog log)
    {
        // A starting height; Badge.Fit below replaces it with the measured one.
        var window = Badge.Shell(264);
        window.Height = Badge.CardHeight;
        window.ShowInTaskbar = true;
        window.Topmost = true;
        // Builds the card before the window is shown; the task is still pending, because every
        // answer comes from a button click.
        var accepted = OfferInAsync(window, updates, update, log,
            path => Task.FromResult(updates.ApplyAndRestart(path)));
        // Size it to the text, now that the card, the version line and the notes link all
        // exist: the window measures itself instead of carrying a constructed height.
        Badge.Fit(window);
        // Scheduled on the UI thread's context so Close runs there, which ends ShowDialog below.
        _ = accepted.ContinueWith(_ => window.Close(),
            TaskScheduler.FromCurrentSynchronizationContext());
        // Blocks here, pumping messages, until the continuation closes the window.
        window.ShowDialog();
        // A window closed some other way leaves the task pending, so the answer falls back to
        // Required: a Required release still closes the app.
        return accepted.IsCompletedSuccessfully ? accepted.Result : update.Required;
    }

    // The prompt's height at a width, measured - not carried as a constant. Measured by
    // building one exactly as OfferInAsync builds it, at Badge.Shell's metrics, without
    // opening the window.
    internal static double PromptHeight(double width)
    {
        var window = Badge.Shell(width);
        var probe = new AvailableUpdate("1.8.0", new ManifestFile(),
            new ManifestChangelog { Short = new LocalizedText { En = "-", Ru = "-" } }, false);
        // The null service and log are used only inside click handlers and Resolve, which a window
        // that is never shown cannot reach.
        OfferInAsync(window, null!, probe, null!, _ => Task.FromResult(false));
        var root = (UIElement)window.Content;
        // Unbounded height, so the result is the content's natural height at this width.
        root.Measure(new Size(width, double.PositiveInfinity));
        return Math.Ceiling(root.DesiredSize.Height);
    }

    // The release's panel, drawn inside a given borderless window. The install is
    // injected: the caller decides how to apply (and how to fail).
    public static Task<bool> OfferInAsync(Window window, UpdateService updates,
        AvailableUpdate update, AppLog log, Func<string, Task<bool>> apply)
    {
        // Completed only through Resolve; TrySetResult ignores a second resolution.
        var answer = new TaskCompletionSource<bool>();
        var version = Badge.Version(UpdateService.CurrentVersion + "  →  " + update.Version);
        // The title line doubles as the status line: Download overwrites it with progress, and
        // FallBack with the error.
        var status = Badge.Caption(Strings.Get(update.Required
            ? "update.requiredTitle" : "update.title"), 10);
        // fill is the inner bar whose Width Fraction sets; track holds it and is hidden on
        // fallback.
        var track = Badge.Bar(out var fill);
        var later = Button(Strings.Get("update.later"), primary: false);
        var now = Button(Strings.Get("update.now"), primary: true);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // A Required release has nothing to decline.
        if (!update.Required)
        {
            buttons.Children.Add(later);
        }
        buttons.Children.Add(now);
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(Badge.Logo());
        stack.Children.Add(Badge.Title());
        stack.Children.Add(version);
        stack.Children.Add(track);
        stack.Children.Add(status);
        // The short changelog in the current language; a null at any level leaves the link out.
        var shortWhat = update.Changelog?.Short?.For(Strings.Current == Language.Russian);
        var root = new Grid();
        if (!string.IsNullOrWhiteSpace(shortWhat))
        {
            stack.Children.Add(NotesLink(root, shortWhat));
        }
        stack.Children.Add(buttons);
        // Inserted at index 0 after NotesLink has added its overlay, so the card is drawn beneath
        // it; NotesLink reads Children[0] as the card.
        root.Children.Insert(0, Badge.Card(stack));
        window.Content = root;
        // The status wraps; and the window fits what it wraps to, once the content is in
        // and measurable.
        stack.SizeChanged += (_, _) => Badge.Fit(window);
        // A press anywhere on the borderless card drags it; buttons and the notes link mark their
        // presses handled, so they never start a drag.
        window.MouseLeftButtonDown += BeginDrag;

        void BeginDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        }

        void Resolve(bool accepted)
        {
            if (update.Required && !accepted)
            {
                // A Required release stopped or declined still closes the app: say why.
                log.Info($"Update {update.Version} is required and was not installed, so the app closes.");
            }
            // Detached so no drag starts while the window closes.
            window.MouseLeftButtonDown -= BeginDrag;
            // A Required release cannot be dismissed short of installing it.
            answer.TrySetResult(accepted || update.Required);
        }

        // Non-null only while a download runs; Later's handler uses it to tell Stop from decline.
        CancellationTokenSource? downloading = null;
        void Fraction(double fraction)
        {
            // Widen to the card's inner width (window width minus its margins and the
            // track's own padding), clamped so a rounding overshoot cannot run past it.
            var inner = Math.Max(0, window.ActualWidth - 44 - 2);
            fill.Width = inner * Math.Clamp(fraction, 0, 1);
        }

        later.Click += (_, _) =>
        {
            if (downloading is not null)
            {
                // The second press, once the button reads Stop: stop the download and go
                // back to what was running.
                downloading.Cancel();
                return;
            }
            log.Info($"Update {update.Version} declined for now.");
            Resolve(false);
        };
        // Replaced by the browser action in FallBack.
        now.Click += Download;

        async void Download(object sender, RoutedEventArgs args)
        {
            // Set before the buttons change, so a Stop press during the download finds it.
            downloading = new CancellationTokenSource();
            // The other button now reads Stop.
            buttons.Children.Remove(now);
            later.Content = Strings.Get("update.stop");
            if (update.Required)
            {
                // There is only one way out of this decision, so its controls step out of
                // the picture while it is being carried out.
                buttons.Visibility = Visibility.Collapsed;
            }
            status.Text = Strings.Get("update.downloading");
            // The download itself works in bytes (UpdateService); prose says megabytes.
            var progress = new Progress<DownloadProgress>(value =>
            {
                // The Progress was created on the UI thread and captured its context, so this
                // callback runs there and may touch the controls.
                Fraction(value.Fraction);
                // A total of zero or less means the length is unknown; otherwise 52428800 of
                // 104857600 bytes reads as 50.0 of 100.0.
                status.Text = value.Total > 0
                    ? string.Format(Strings.Get("update.progressSize"),
                        Mb(value.Read), Mb(value.Total))
                    : string.Format(Strings.Get("update.progressUnknown"), Mb(value.Read));
            });
            var path = await updates.DownloadAsync(update, progress, downloading.Token);
            // Cancellation is checked before the path, so whatever DownloadAsync returns after
            // Stop is ignored.
            if (downloading.IsCancellationRequested)
            {
                log.Info($"Update {update.Version} stopped. The app is still running.");
                // A Required release still closes: stepping out of the decision is not
                // updating, and keeping it would be the one way past the requirement.
                Resolve(false);
                return;
            }
            if (path is null)
            {
                FallBack();
                return;
            }
            // Shown before apply, which in OfferAsync restarts the app.
            status.Text = Strings.Get("update.restarting");
            Fraction(1);
            // A false from apply (OfferAsync passes ApplyAndRestart's result) ends in the browser
            // fallback rather than an answer.
            if (!await apply(path))
            {
                FallBack();
                return;
            }
            Resolve(true);
        }

        void FallBack()
        {
            status.Foreground = Badge.Danger;
            status.Text = Strings.Get("update.failedBrowser");
            fill.Width = 0;
            track.Visibility = Visibility.Collapsed;
            // Clearing this makes Later act as Close: its next press resolves false instead of
            // cancelling.
            downloading = null;
            later.Content = Strings.Get("update.close");
            buttons.Children.Remove(now);
            // A Required release never added Later, so it joins here as Close, ahead of Now.
            if (!buttons.Children.Contains(later))
            {
                buttons.Children.Insert(0, later);
            }
            now.Content = Strings.Get("update.openBrowser");
            if (!buttons.Children.Contains(now))
            {
                buttons.Children.Add(now);
            }
            // Unhooked so Now opens the browser instead of downloading again.
            now.Click -= Download;
            now.Click += (_, _) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = update.File.Url,
                        UseShellExecute = true,
                    });
                    log.Info("Opened the download in the browser.");
                }
                catch (Exception e)
                {
                    log.Warn("Could not open the browser: " + e.Message);
                }
                // For a Required release Resolve turns this false into true, after logging why the
                // app closes.
                Resolve(false);
            };
            // Brings the row back after a Required download collapsed it.
            buttons.Visibility = Visibility.Visible;
        }

        // Arm the buttons only after a beat: acting on a prompt that was not read is the
        // decision it asks for.
        later.IsEnabled = false;
        now.IsEnabled = false;
        // Started on Loaded, so the 600 ms count from when the window loads, not from when it is
        // built.
        var arm = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        arm.Tick += (_, _) =>
        {
            arm.Stop();
            later.IsEnabled = true;
            now.IsEnabled = true;
        };
        // A window that has already loaded raises no further Loaded, so the timer starts here
        // instead.
        if (window.IsLoaded)
        {
            arm.Start();
        }
        else
        {
            window.Loaded += (_, _) => arm.Start();
        }
        return answer.Task;
    }

    // The "what's changed" link and the notes overlay it opens over the card, added to the
    // given grid.
    private static TextBlock NotesLink(Grid root, string notes)
    {
        var link = Badge.Caption(Strings.Get("update.whatsChanged"), 8);
        link.TextDecorations = TextDecorations.Underline;
        link.Cursor = System.Windows.Input.Cursors.Hand;
        link.HorizontalAlignment = HorizontalAlignment.Center;
        link.MouseEnter += (_, _) => link.Foreground = Badge.Text;
        link.MouseLeave += (_, _) => link.Foreground = Badge.Muted;
        var panel = new TextBlock
        {
            Text = notes,
            FontFamily = Badge.Font,
            FontSize = 13,
            LineHeight = 19,
            Foreground = Badge.Text,
            TextWrapping = TextWrapping.Wrap,
        };
        var heading = Badge.Caption(Strings.Get("changelog.shortHeading"), 0);
        heading.HorizontalAlignment = HorizontalAlignment.Left;
        heading.Margin = new Thickness(0, 0, 0, 8);
        var ok = Button(Strings.Get("changelog.ok"), primary: true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 12, 0, 0);
        ok.MinWidth = 72;
        var details = new DockPanel();
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(ok, Dock.Bottom);
        details.Children.Add(heading);
        details.Children.Add(ok);
        details.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel,
        });
        // Covers the card exactly.
        var overlay = new Border
        {
            Background = Palette.Get("ScrimStrong"),
            CornerRadius = Palette.Corner(10),
            Visibility = Visibility.Collapsed,
        };
        overlay.Child = new Border
        {
            Margin = new Thickness(10),
            Padding = new Thickness(14, 12, 14, 12),
            Background = Badge.Surface,
            BorderBrush = Badge.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = Palette.Corner(8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = details,
        };
        root.Children.Add(overlay);
        // Click-to-toggle: the notes unfold over the card.
        link.MouseLeftButtonDown += (_, e) =>
        {
            // Marked handled so the window's drag handler does not also run.
            e.Handled = true;
            // Sized to the card's height at each opening, since the card grows with wrapped status
            // text; the scroll viewer keeps long notes inside it.
            overlay.Height = ((FrameworkElement)root.Children[0]).ActualHeight;
            overlay.Visibility = Visibility.Visible;
        };
        // Only hidden; the notes stay built for the next opening.
        ok.Click += (_, _) => overlay.Visibility = Visibility.Collapsed;
        return link;
    }

    // A button to match the card: the shared outline style, so nothing falls back to
    // platform chrome.
    internal static Button Button(string content, bool primary) => new()
    {
        Content = content,
        Resources = Theme.Value,
        Style = (Style)Theme.Value[primary ? "OutlineButtonPrimary" : "OutlineButton"],
        FontSize = 13,
        Padding = new Thickness(16, 6, 16, 6),
        Margin = new Thickness(4, 0, 4, 0),
        MinWidth = 88,
    };

    // "48.8", not "48.76453": byte counts in binary megabytes.
    private static string Mb(long bytes) => (bytes / 1_048_576.0).ToString("0.0");
}

/*
 * Routes each launch by its command-line flags: the helper, elevated task, speech host, mirror
 * window and dock keeper modes each do one job in this process and shut down with its exit code,
 * and an ordinary launch becomes the Hub. The Hub path sets up logging and crash reporting, takes
 * over from a previous build after an update, and claims the single-instance slot. It then runs
 * boot steps (update check, server pings, relay start) behind a boot window, followed by setup,
 * the main window, tray, update notice and account events. The _exiting and _windowClosed fields
 * gate every later show or forwarded request. ExitApplication is the one shutdown path for the
 * Hub, and OnExit releases the tray and instance claim last.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Setup;
using Lanlevan.Core.Accounts;

namespace Lanlevan.Hub;

/// <summary>
/// The Hub's process lifecycle: start, tray, single instance, updates, exit. The work lives in <see cref="HubService"/>; the
/// window is optional (the Hub keeps running with it hidden, which is why it owns a tray icon).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The instance claim is null when another Hub holds the name, and it is disposed only in
    /// OnExit, so the slot stays held until the process ends.
    /// </summary>
    private SingleInstance? _singleInstance;
    private System.Windows.Forms.NotifyIcon? _tray;
    private HubService? _hub;
    private MainWindow? _window;
    /// <summary>
    /// Records whether setup had been completed before this launch; OfferUpdateAsync passes its
    /// negation to ChangelogOverlay.ShowIfDue.
    /// </summary>
    private bool _returning;
    /// <summary>
    /// Non-null when a changelog preview was asked for on the command line; while set, FoundUpdate
    /// reports no update and OfferUpdateAsync shows the changelog instead of offering an update.
    /// </summary>
    private string? _changelogPreview;
    private AccountEvents? _gifts;
    private UpdateNotice? _updateNotice;
    /// <summary>
    /// Set once the main window's Closed event fires; after that, forwarded arguments are queued
    /// into _startAgain and ShowWindow returns at once, because a closed WPF window cannot be shown
    /// again.
    /// </summary>
    private bool _windowClosed;
    /// <summary>
    /// Arguments forwarded after the window closed or during exit; ExitApplication hands them to a
    /// successor process.
    /// </summary>
    private List<string>? _startAgain;
    /// <summary>
    /// Set at the start of ExitApplication, so repeated exit requests return early and tray,
    /// balloon and show callbacks stop acting.
    /// </summary>
    private bool _exiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The mode flags are tested in this order and the first match wins; each returns before
        // logging, the instance claim or the boot window, so these processes never take the Hub's
        // single-instance slot.
        if (System.Linq.Enumerable.Contains(e.Args, "--helper"))
        {
            // The process this Hub launches while elevated: it runs the helper and shuts down with the code it returns.
            Elevated.HelperProcess.Run(Dispatcher, Shutdown);
            return;
        }
        {
            // Whichever of the two task flags appears first is used; a process that is not
            // elevated exits with code 1 without running the task.
            string taskCommand = System.Linq.Enumerable.FirstOrDefault(e.Args, a => a is "--helper-install" or "--helper-remove");
            if (taskCommand is not null)
            {
                // The helper task: only an elevated process may run it; the exit code is the result.
                Shutdown(Elevation.IsElevated() ? Elevated.HelperTask.RunArgument(taskCommand) : 1);
                return;
            }
        }
        if (System.Linq.Enumerable.Contains(e.Args, "--speech-host"))
        {
            // Dictation runs in a separate host process.
            Shutdown(Widget.SpeechHost.Run());
            return;
        }
        {
            // The effects mirror window runs in its own process.
            string mirrorWindow = Overlay.EffectsMirrorWindow.In(e.Args);
            // A non-null result from In selects mirror mode, and that argument is passed on to
            // Run.
            if (mirrorWindow is not null) { Shutdown(Overlay.EffectsMirrorWindow.Run(mirrorWindow)); return; }
        }
        if (System.Linq.Enumerable.Contains(e.Args, "--dock-keeper"))
        {
            // Keeps the open docks on top from a separate process.
            Shutdown(Widget.DockKeeper.Run(e.Args));
            return;
        }

        // Logging first, so every startup failure lands in the log rather than vanishing.
        AppLog log = new();
        CrashReporter.Install(log, "Hub");
        SmoothScroll.Install();
        NoFocusFrames.Install();
        Elevation.WaitForPredecessor(e.Args);

        // After an update the new build takes over from the old one and already shows its boot window.
        BootWindow? boot = await TakeOverAsync(e.Args);
        // The files and links from this launch: they go to Claim with the callback, and are opened
        // locally from e.Args only after the main window exists.
        IReadOnlyList<string> forwarded = [.. FileAssociation.FilesIn(e.Args), .. AppLinks.LinksIn(e.Args)];
        // Claim returns null when another instance already holds the name; the callback is
        // marshalled onto the UI dispatcher because it touches the window and the fields owned
        // there.
        _singleInstance = SingleInstance.Claim("Lanlevan.Hub", forwarded, forwarded =>
            Dispatcher.BeginInvoke(() =>
            {
                // Arguments forwarded after the window closed (or while exiting) are carried into the successor's
                // launch instead of being swallowed. A window that is merely hidden is brought forward.
                if (_exiting || _windowClosed)
                {
                    (_startAgain ??= []).AddRange(forwarded);
                    return;
                }
                ShowWindow();
                OpenStyleFiles(forwarded);
                OpenLinks(forwarded);
            }));
        // A duplicate launch ends here, before the watchdog, migration or any window has started.
        if (_singleInstance is null)
        {
            Shutdown();
            return;
        }

        HangWatchdog.Start(log);
        LegacyMigration.Run(log, ("Collateral Hub", "Lanlevan Hub", "Lanlevan Hub"));
        // Setting Handled keeps a UI-thread exception from ending the process; the crash card is
        // shown instead, and its action is the normal exit path.
        DispatcherUnhandledException += (_, args) =>
        {
            log.Error("Unexpected error", args.Exception);
            CrashReporter.Caught(args.Exception);
            CrashCard.Show(ExitApplication);
            args.Handled = true;
        };
        // The boot window paints in the stored theme's colours before the Hub service has read its configuration.
        if (JsonStore.Peek(LanlevanPaths.HubConfigFile, "Theme") is { } boot_theme && Enum.IsDefined(typeof(AppTheme), boot_theme))
        {
            Palette.Apply((AppTheme)boot_theme);
        }
        Logo.Light = Palette.Current == AppTheme.Light;
        // From here on, the logo follows every later palette change for the rest of the run.
        Palette.Changed += () => Logo.Light = Palette.Current == AppTheme.Light;

        // Reuses the boot window that TakeOverAsync returned after an update; otherwise a fresh
        // one is opened.
        boot ??= BootWindow.Open(Strings.Get("boot.loading"));
        // Wait until the boot window has painted.
        await boot.Drawn();
        // The HubService is created only after the boot window has painted, so the loading screen
        // is already on screen while the service starts.
        _hub = new HubService(log);
        Themes.AppSkins.Apply(_hub.Config, _hub.Account.Info?.Premium ?? false);
        _returning = _hub.Config.SetupCompleted;
        _changelogPreview = ChangelogOverlay.PreviewArgument(e.Args);

        // First launch shows the setup screens, which persist the choice themselves; every run after skips straight
        // to the remembered context. The user can ask for setup again at any time.
        bool runSetup = !_hub.Config.SetupCompleted
            || System.Linq.Enumerable.Contains(e.Args, "--setup", StringComparer.OrdinalIgnoreCase);

        // The update check runs as a boot step and is waited on for at most six seconds; once it has found an
        // update, the later steps are skipped.
        UpdateService updates = NewUpdateService(log);
        // Assigned by the first step. The later steps and the finish callback read it through
        // FoundUpdate, which treats a check that is still running or has faulted as no update.
        Task<AvailableUpdate?>? updateCheck = null;
        var steps = new List<BootStep>(2)
        {
            new(Strings.Get("boot.updates"), async () =>
            {
                updateCheck = updates.CheckAsync();
                // The six-second race does not cancel the check: if the delay wins, the task keeps
                // running, and the finish callback later passes it to OfferUpdateAsync, which
                // awaits it.
                await Task.WhenAny(updateCheck, Task.Delay(TimeSpan.FromSeconds(6)));
            }),
            new(Strings.Get("boot.servers"), () => FoundUpdate(updateCheck) is null
                ? ServerDirectory.Shared.WaitForPingsAsync(TimeSpan.FromSeconds(4)) : Task.CompletedTask),
        };
        // During setup the relay is not started here.
        if (!runSetup)
        {
            // The relay start is skipped once an update has been found, matching the server-ping
            // step, since the update offer comes before anything else.
            steps.Add(new(Strings.Get("boot.relay"), () => FoundUpdate(updateCheck) is null
                ? _hub!.StartRelayAsync(TimeSpan.FromSeconds(5)) : Task.CompletedTask));
        }
        // The callback gets the boot window and the centre it was shown at. An accepted update
        // offer exits the app; otherwise setup (when asked for) and the main window follow.
        BootWindow.Run(steps, async (boot, centre) =>
        {
            // An update may have been found: offer it (blocking, modal) before the main window appears.
            AvailableUpdate? found = FoundUpdate(updateCheck);
            if (found is not null)
            {
                // True means the update was taken and the app exits; otherwise the main window is
                // placed at the boot window's current centre, not the one captured before the
                // offer.
                if (await boot.OfferUpdateAsync(updates, found, log))
                {
                    ExitApplication();
                    return;
                }
                centre = boot.Centre;
            }

            bool openSettings = false;
            if (runSetup)
            {
                boot.Hide();
                SetupFlow.Result result = SetupFlow.Run(_hub!, centre);
                // When setup is left unfinished, the hub's disposal is awaited and the app
                // shuts down; no main window, tray or shell registration is created.
                if (!result.Finished)
                {
                    await _hub!.DisposeAsync();
                    Shutdown();
                    return;
                }
                openSettings = result.OpenSettings;
                // The hub was armed from the setting before the setup chose it.
                _hub!.SetTriggersArmed(_hub.Config.EffectsStartWithApp);
            }

            _window = new MainWindow(_hub) { StartOnSettings = openSettings };
            // Marks the window as destroyed, so later show requests and forwarded arguments leave
            // it alone.
            _window.Closed += (_, _) => _windowClosed = true;
            // Manual positioning so the window appears on the screen the boot window was on (the one the user is using)
            // rather than always the primary.
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.FitOnScreenAt(centre);

            // Held until MainWindow's first frame has painted — see WindowReveal. Showing the window and only then
            // closing the boot window is what produced a frame of raw controls between the two.
            await WindowReveal.ShowDrawnAsync(_window);
            // The tray is created only after the main window is shown, so a launch that exits
            // during the update offer or setup never shows a tray icon.
            SetUpTray();

            // The guided tour runs once, the first time the app is opened, or when asked for with --tour.
            if (!_hub.Config.TourOffered || System.Linq.Enumerable.Contains(e.Args, "--tour", StringComparer.OrdinalIgnoreCase))
            {
                OfferTourOnceDrawn(_window);
            }

            // The file type and link registrations wait for setup completion rather than the first launch.
            FileAssociation.Register(log);
            AppLinks.Register(log);

            // A .detostyle opened with us goes straight to the install notice form.
            OpenStyleFiles(e.Args);
            OpenLinks(e.Args);

            // Update detection then runs in the background while the user works.
            UpdateNotice notice = _updateNotice = new(_window, _window.VersionText, "Lanlevan.Hub.exe", TimeSpan.FromHours(4),
                log, () => _hub.Account.Token, ExitApplication);
            notice.Changed += () =>
            {
                // Mirrors a pending update into the tray tooltip, falling back to the plain title
                // when nothing is pending.
                if (_tray is not null) { _tray.Text = notice.Pending ? "lanlevan Hub - " + notice.Label : "lanlevan Hub"; }
            };
            notice.Start();
            if (found is not null) { notice.Hold(updates, found); }
            else _ = OfferUpdateAsync(updates, updateCheck ?? updates.CheckAsync(), log);

            // Account events: gifts, update releases and messages.
            _gifts = new AccountEvents(log, () => _hub.Account.Token);
            _gifts.Offered += gift => Dispatcher.BeginInvoke(() => GiftOverlay.Show(_window, gift, _gifts, _hub.Account, log));
            _gifts.UpdateReleased += version => notice.Released();
            _gifts.MessageReceived += message => Dispatcher.BeginInvoke(() => MessageOverlay.Show(_window, message, _gifts, log, _window.OpenLink));
            _gifts.Start();
        }, boot);
    }

    /// <summary>Shows the guided tour once the window has painted — startup's transitions (boot fade-out, focus changes) would steal Escape from it.</summary>
    private static void OfferTourOnceDrawn(MainWindow window)
    {
        // Even once the window is visible, the tour waits another 900 ms, and the one-shot timer
        // stops itself before opening the tour so it fires only once.
        void Offer()
        {
            DispatcherTimer wait = new() { Interval = TimeSpan.FromMilliseconds(900) };
            wait.Tick += (_, _) =>
            {
                wait.Stop();
                window.OfferTour();
            };
            wait.Start();
        }
        if (window.IsVisible) { Offer(); return; }
        // The handler removes itself on the first change to visible, so each call offers the tour
        // at most once.
        void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (!window.IsVisible) { return; }
            window.IsVisibleChanged -= OnVisibleChanged;
            Offer();
        }
        window.IsVisibleChanged += OnVisibleChanged;
    }

    // ---- Documents opened with the shell (the association above).

    private async void OpenStyleFiles(IEnumerable<string> args)
    {
        // Before the main window exists there is nowhere to open a file, so the request is
        // dropped; the startup arguments are processed again after the window is created.
        if (_window is null) { return; }
        foreach (string path in FileAssociation.FilesIn(args))
        {
            // Files open one after another, each awaited before the next; as this is async void,
            // an exception surfaces on the dispatcher and reaches the DispatcherUnhandledException
            // handler.
            await _window.OpenStyleFileAsync(path);
        }
    }

    /// <summary>An app link passed on the command line. The most recent one wins.</summary>
    private void OpenLinks(IEnumerable<string> args)
    {
        if (_window is null) { return; }
        // Example: links A, an unparsable one and B parse to A, null and B; LastOrDefault skips
        // the null and returns B.
        AppLink? link = AppLinks.LinksIn(args).Select(AppLinks.Parse).LastOrDefault(l => l is not null);
        if (link is not null) { _window.OpenLink(link); }
    }

    // ---- Update plumbing ------------------------------------------------------------------------------------

    /// <summary>The update a finished check found; null while the check runs, when it failed, or when a changelog
    /// preview was asked for.</summary>
    private AvailableUpdate? FoundUpdate(Task<AvailableUpdate?>? check) =>
        _changelogPreview is null && check is { IsCompletedSuccessfully: true } ? check.Result : null;

    /// <summary>
    /// When this launch follows an update, takes over from the previous build: applies its theme and language, shows
    /// the boot window where the old one was and finishes the hand-over. Returns null for an ordinary launch.
    /// </summary>
    private static async Task<BootWindow?> TakeOverAsync(IReadOnlyList<string> args)
    {
        // Parse gives null when the arguments carry no hand-over, which marks an ordinary launch.
        UpdateHandover.Arrival? arrival = UpdateHandover.Parse(args);
        if (arrival is null) { return null; }
        // Theme, logo and language are applied before the boot window opens, so its first frame
        // already matches the previous build.
        Palette.Apply(arrival.Theme);
        Logo.Light = arrival.Theme == AppTheme.Light;
        Strings.Current = arrival.Language;
        BootWindow boot = BootWindow.ShowAt(arrival.Centre, Strings.Get("boot.newVersion"));
        await boot.Drawn();
        // The hand-over waits until the new boot window has painted, so one boot window is on
        // screen throughout the change.
        await UpdateHandover.TakeOverAsync(arrival);
        UpdateHandover.CleanUp();
        // Topmost is cleared once the hand-over is done, so later windows such as setup or the
        // update offer can appear above it.
        boot.Topmost = false;
        return boot;
    }

    /// <summary>Update checks carry the signed-in account's token.</summary>
    private UpdateService NewUpdateService(AppLog log) => new(log)
    {
        ManifestName = "Lanlevan.Hub.exe",
        AccountToken = () => _hub?.Account.Token,
    };

    private async Task OfferUpdateAsync(UpdateService updates, Task<AvailableUpdate?> check, AppLog log)
    {
        AvailableUpdate? update = await check;
        // With no update, or in preview mode, the changelog may be shown instead; preview mode
        // also suppresses a real update offer.
        if (update is null || _changelogPreview is not null)
        {
            ChangelogOverlay.ShowIfDue("Lanlevan.Hub.exe", updates.LastManifest, !_returning, _changelogPreview, log, _window);
            return;
        }

        // Once the main window's notice exists, the offer goes through it and its answer is
        // discarded; only the standalone UpdateWindow path exits here when the update is accepted.
        if (_updateNotice is not null)
        {
            await _updateNotice.OfferAsync(updates, update);
        }
        else if (await UpdateWindow.OfferAsync(updates, update, log))
        {
            ExitApplication();
        }
    }

    // ---- Tray ------------------------------------------------------------------------------------------------

    private void SetUpTray()
    {
        // A non-null local copy of the hub, captured by the menu lambdas; these read live state
        // each time the menu is shown.
        HubService hub = _hub!;
        TrayMenu menu = new TrayMenu()
            .AddHeader(() => hub.TwitchAccount is { } twitch
                ? string.Format(Strings.Get("conn.connectedAs"), twitch)
                : Strings.Get("tray.notSignedIn"))
            .AddSeparator()
            .AddAction(() => _updateNotice?.Label ?? "", () => _updateNotice?.Open(), false, () => _updateNotice?.Pending == true, true)
            .AddToggle(() => Strings.Get("tray.triggers"), () => hub.TriggersArmed, on => hub.SetTriggerSwitch("armed", on))
            .AddToggle(() => Strings.Get("tray.rewards"), () => hub.Config.Triggers.ChannelPoints, on => hub.SetTriggerSwitch("rewards", on))
            .AddToggle(() => Strings.Get("tray.voting"), () => hub.Config.Triggers.Voting, on => hub.SetTriggerSwitch("voting", on))
            .AddToggle(() => Strings.Get("tray.donations"), () => hub.Config.Triggers.Donations, on => hub.SetTriggerSwitch("donations", on))
            .AddAction(() => Strings.Get("tray.startVote"), () => hub.StartVoteNow(), false, () => hub.VoteBlocker() is null, false)
            .AddSeparator()
            .AddAction(() => Strings.Get("tray.stopAll"), hub.Panic, true)
            .AddSeparator()
            .AddAction(() => Strings.Get("tray.show"), ShowWindow)
            .AddAction(() => Strings.Get("tray.exit"), ExitApplication);

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "lanlevan Hub",
            Visible = true,
        };
        // A right click opens the menu and a left click shows the window; other buttons are
        // ignored.
        _tray.MouseUp += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                menu.ShowAtCursor();
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                ShowWindow();
            }
        };
        // Raised off the UI thread, and possibly after exit has begun, so the handler checks the
        // tray and _exiting before showing the ten-second balloon.
        _hub!.ElevatedAppInFront += (name, helperFailed) => Dispatcher.BeginInvoke(() =>
        {
            if (_tray is null || _exiting) { return; }
            _tray.ShowBalloonTip(10_000, Strings.Get("elevation.noticeTitle"),
                string.Format(Strings.Get(helperFailed ? "elevation.helperDown" : "elevation.notice"), name),
                System.Windows.Forms.ToolTipIcon.Warning);
        });
        // The tray can belong to a hidden Hub, so it follows the logo itself.
        Logo.Changed += () =>
        {
            if (_tray is not null && !_exiting)
            {
                System.Drawing.Icon? previous = _tray.Icon;
                _tray.Icon = LoadTrayIcon();
                if (previous is not null && !ReferenceEquals(previous, System.Drawing.SystemIcons.Application)) { previous.Dispose(); }
            }
        };
    }

    /// <summary>The tray icon is the logo image.</summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        // Any failure while decoding the logo falls back to the stock application icon.
        try
        {
            using MemoryStream ms = new(Logo.Bytes);
            return TrayIcon.FromPng(ms);
        }
        catch (Exception)
        {
            return System.Drawing.SystemIcons.Application;  // must never block startup
        }
    }

    private void ShowWindow()
    {
        // The window is shown from the tray, from a new instance or from the callbacks, and the
        // guard covers all of them.
        if (_windowClosed || _exiting)
        {
            return;   // a tray/new-instance show must not reopen a destroyed window
        }
        _window?.Show();
        // A minimized window goes back to maximized if it was maximized before, and to normal
        // otherwise.
        if (_window?.WindowState == WindowState.Minimized)
        {
            _window.WindowState = _window.WasMaximized ? WindowState.Maximized : WindowState.Normal;
        }
        _window?.Activate();
    }

    /// <summary>Full exit (the window's Exit button has the same effect): the trigger workers stop and the update runs.</summary>
    public void Quit() => ExitApplication();

    /// <summary>
    /// Exit order: the tray icon is hidden at once, the account events and notice are disposed so
    /// no more callbacks arrive, the hub's disposal is awaited, any successor is started, and only
    /// then does the app shut down.
    /// </summary>
    private async void ExitApplication()
    {
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        if (_tray is not null) { _tray.Visible = false; }
        _gifts?.Dispose();
        _updateNotice?.Dispose();
        if (_hub is not null)
        {
            await _hub!.DisposeAsync();
        }
        // Arguments forwarded after the window closed start a successor that handles them.
        if (_startAgain is not null)
        {
            // The successor starts while this process still holds the instance claim; new
            // processes call WaitForPredecessor early in startup.
            Elevation.StartSuccessor(_startAgain);
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs for every Shutdown path, including the helper modes and duplicate launches, where
        // the tray and claim fields are still null.
        HangWatchdog.Stop();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

/*
 * Starts the companion as a single process, in one of three ways: taking over from a predecessor
 * that handed itself over on update, a tray start that builds the main window without showing it,
 * or a boot page that checks for updates and servers, runs setup if needed and then opens the main
 * window. The boot steps share one running update check through a captured task, so a version
 * found while booting is passed to the notice rather than fetched again. Once the window exists,
 * the tray menu, the update notice, the account events and a refresh of the account every 30
 * minutes all start. They run until ExitApplication, which cancels the shared token, tears them
 * down and may start a successor before shutting down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Updates;
using Lanlevan.Splash.Services;

namespace Lanlevan.Splash;

/// <summary>
/// Open the Companion, wait for its boot page to draw, and only then do the startup work.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Cancelled only by ExitApplication; it ends the account refresh loop, whether that loop is
    /// waiting on a refresh or on its delay.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private SingleInstance? _singleInstance;
    private NotifyIcon? _tray;
    private SplashService? _splash;
    private MainWindow? _window;
    /// <summary>
    /// Read once, before setup can change it, and passed negated to ChangelogOverlay.ShowIfDue.
    /// </summary>
    private bool _returning;
    /// <summary>
    /// When set, FoundUpdate never reports an update and OfferUpdateAsync goes straight to the
    /// changelog, even if a newer version exists.
    /// </summary>
    private string? _changelogPreview;
    private UpdateNotice? _updateNotice;
    private AccountEvents? _accountEvents;
    private bool _windowClosed;
    /// <summary>
    /// Set by a second start that arrives while this instance is closing; ExitApplication then
    /// starts a successor.
    /// </summary>
    private bool _startAgain;
    private bool _exiting;

    /// <summary>
    /// The order matters: take over from any predecessor, wait for it, claim the single instance,
    /// and only then log, draw the boot page and do the work.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Before anything is on screen: a window handed over by an update arrives already drawn.
        NoFocusFrames.Install();
        Logo.BundledOnly = true;
        // Non-null only when this process was started as an update's successor; that window then
        // serves as the boot page.
        var boot = await TakeOverAsync(e.Args);

        //A successor must not chase its own predecessor off the record while still unwinding it.
        Elevation.WaitForPredecessor(e.Args);

        //A second start focuses the companion that is already running, instead of spawning a second window.
        _singleInstance = SingleInstance.Claim("Lanlevan.Splash", () => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A companion that is just shutting down starts a new one once it is gone.
            if (_exiting || _windowClosed) { _startAgain = true; return; }
            // ShowWindow itself ignores the request while no main window exists yet.
            ShowWindow();
        })));
        // Null means the claim failed, so this process quits before it logs or opens anything.
        if (_singleInstance is null)
        {
            Shutdown();
            return;
        }

        var log = new AppLog();
        CrashReporter.Install(log, "Companion");
        // Evaluated when a crash is reported, e.g. "window: 800x600, Normal, hidden" followed by
        // "paired: no" before pairing.
        CrashReporter.Context = () =>
        {
            var current = _window;
            if (current is null) return "window: not open yet";
            return $"window: {current.ActualWidth:0}x{current.ActualHeight:0}, {current.WindowState}"
                + (current.IsVisible ? "" : ", hidden")
                + "\npaired: " + (_splash?.SlotName ?? "no");
        };
        HangWatchdog.Start(log);
        LegacyMigration.Run(log,
            ("Collateral Companion", "Lanlevan Companion", "Lanlevan Companion"));
        // Marking the exception handled keeps the dispatcher alive so the crash card can be shown;
        // its exit action is ExitApplication.
        DispatcherUnhandledException += (_, args) =>
        {
            log.Error("Unexpected error", args.Exception);
            CrashReporter.Caught(args.Exception);
            CrashCard.Show(ExitApplication);
            args.Handled = true;
        };

        // Anything but a tray start shows the boot page before the work begins.
        if (boot is null && !e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
            boot = BootWindow.Open(Strings.Get("boot.loading"));
        // Awaiting the draw means the boot page is visible before the service and the network work
        // start.
        if (boot is not null) await boot.Drawn();

        _splash = new SplashService(log);
        _returning = _splash.Config.SetupCompleted;
        _changelogPreview = ChangelogOverlay.PreviewArgument(e.Args);

        // Fast path for a tray start of a configured companion: the main window is built but not
        // shown, and the tray is the only thing on screen.
        if (boot is null && _splash.Config.SetupCompleted)
        {
            _window = new MainWindow(_splash);
            _window.Closed += (_, _) => _windowClosed = true;
            SetUpTray();
            //Only a paired companion has anywhere to connect.
            if (!string.IsNullOrWhiteSpace(_splash.Config.PairingCode)) _window.Connect();
            StartUpdateNotice(log);
            var startupUpdates = NewUpdateService(log);
            // Not awaited; the check runs in the background and its result goes to the notice
            // started just above.
            _ = OfferUpdateAsync(startupUpdates, startupUpdates.CheckAsync(), log);
            return;
        }

        // Only now, while the boot page is up, is there a reason to ask the server for something.
        var updates = NewUpdateService(log);
        // Assigned inside the first boot step and read by the second step and the finishing
        // callback, so the steps must run in order.
        Task<AvailableUpdate?>? updateCheck = null;
        BootWindow.Run(
        [
            new BootStep(Strings.Get("boot.updates"), async () =>
            {
                updateCheck = updates.CheckAsync();
                // The step waits at most 6 seconds; a slower check keeps running and is handed to
                // OfferUpdateAsync later instead of being started again.
                await Task.WhenAny(updateCheck, Task.Delay(TimeSpan.FromSeconds(6)));
            }),
            //A newer version needs no ping; drawing the offer under the still-running check reads
            //as if the update were waiting on it.
            new BootStep(Strings.Get("boot.servers"), () => FoundUpdate(updateCheck) is not null
                ? Task.CompletedTask
                : ServerDirectory.Shared.WaitForPingsAsync(TimeSpan.FromSeconds(4))),
        ],
        async (boot, centre) =>
        {
            // Only a check that has already completed successfully counts here; one still running
            // or one that failed gives null.
            var awaited = FoundUpdate(updateCheck);
            if (awaited is not null)
            {
                // True means the user accepted the update, so the companion exits to let it be
                // applied.
                if (await boot.OfferUpdateAsync(updates, awaited, log))
                {
                    ExitApplication();
                    return;
                }

                // The centre is read again from the boot window after the offer, and the windows
                // opened next are placed on it.
                centre = boot.Centre;
            }

            // The wizard runs on a first start, or when --setup forces it on a configured
            // companion.
            if (!_splash!.Config.SetupCompleted || e.Args.Contains("--setup", StringComparer.OrdinalIgnoreCase))
            {
                boot.Hide();
                var setup = new Setup.SetupWindow(_splash, firstRun: true)
                {
                    // Manual, so the wizard opens on the boot window's screen and not at Windows' default place.
                    WindowStartupLocation = WindowStartupLocation.Manual
                };
                // Centres the wizard on the boot window: a centre of (960, 540) and a 600x400
                // wizard give Left 660 and Top 340.
                setup.Left = centre.X - setup.Width / 2;
                setup.Top = centre.Y - setup.Height / 2;
                setup.ShowDialog();
                // A wizard closed without finishing ends the app before any main window or tray
                // exists.
                if (!setup.Finished)
                {
                    await _splash.DisposeAsync();
                    Shutdown();
                    return;
                }
            }

            _window = new MainWindow(_splash);
            _window.Closed += (_, _) => _windowClosed = true;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Left = centre.X - _window.Width / 2;
            _window.Top = centre.Y - _window.Height / 2;
            _window.Show();
            SetUpTray();
            // Must run after _window is assigned, because the notice reads its version text, and
            // before OfferUpdateAsync, so the offer is routed to the notice and not to a separate
            // window.
            StartUpdateNotice(log);
            //A version already found while booting is offered now, not again once the window is open.
            if (awaited is not null) _updateNotice!.Hold(updates, awaited);
            else _ = OfferUpdateAsync(updates, updateCheck ?? updates.CheckAsync(), log);
        }, boot);
    }

    /// <summary>Returns an update the check has already found, unless a changelog preview was asked for.</summary>
    private AvailableUpdate? FoundUpdate(Task<AvailableUpdate?>? check) =>
        _changelogPreview is null && check is { IsCompletedSuccessfully: true, Result: { } update } ? update : null;

    /// <summary>Takes over from a predecessor that handed itself over on update, before anything else is on screen.</summary>
    private static async Task<BootWindow?> TakeOverAsync(IReadOnlyList<string> args)
    {
        // Ordinary starts carry no handover and get no boot window here.
        if (UpdateHandover.Parse(args) is not { } mine) return null;

        //Before anything opens: in the theme and the language the user had, not the machine's.
        Palette.Apply(mine.Theme);
        // Set before the boot window reads its text, so even the first message is in the user's
        // language.
        Strings.Current = mine.Language;
        var boot = BootWindow.ShowAt(mine.Centre, Strings.Get("boot.newVersion"));
        await boot.Drawn();

        await UpdateHandover.TakeOverAsync(mine);
        UpdateHandover.CleanUp();
        // The boot window stays topmost only until the takeover finishes.
        boot.Topmost = false;
        return boot;
    }

    /// <summary>An update service for the companion, signed in as the paired account.</summary>
    private UpdateService NewUpdateService(AppLog log) => new(log) { ManifestName = "Lanlevan.Companion.exe", AccountToken = () => _splash?.Account.Token };

    /// <summary>Fetches and applies an update, asking first; exits only when the user said yes.</summary>
    private async Task OfferUpdateAsync(UpdateService updates, Task<AvailableUpdate?> check, AppLog log)
    {
        var found = await check;
        // A changelog preview takes this path even when an update was found, so the preview is
        // never hidden by an offer.
        if (found is null || _changelogPreview is not null)
        {
            // Nothing to offer: show the changelog if it is due.
            ChangelogOverlay.ShowIfDue("Lanlevan.Companion.exe", updates.LastManifest, !_returning, _changelogPreview, log, _window);
            return;
        }

        // The notice offers it once there is one; without it, a window asks.
        if (_updateNotice is not null) await _updateNotice.OfferAsync(updates, found);
        else if (await UpdateWindow.OfferAsync(updates, found, log)) ExitApplication();
    }

    /// <summary>Wires the persistent notice and keeps it told the moment a version lands.</summary>
    private void StartUpdateNotice(AppLog log)
    {
        // Captured once, so the callbacks below keep reading the same account object.
        var account = _splash!.Account;
        var notice = _updateNotice = new UpdateNotice(_window!, _window!.VersionText,
            "Lanlevan.Companion.exe", TimeSpan.FromMinutes(30), log, () => account.Token, () => ExitApplication());
        // The tray tooltip shows the title plus " - " and the notice label while an update is
        // pending, and the plain title otherwise.
        notice.Changed += () =>
        {
            if (_tray is not null)
                _tray.Text = notice.Pending ? $"{Strings.Get("splash.title")} - {notice.Label}" : Strings.Get("splash.title");
        };
        notice.Start();
        //The server announces each release as it happens; a change of account token makes the
        //notice look again, since that is what tells one account from another.
        _accountEvents = new AccountEvents(log, () => account.Token);
        _accountEvents.UpdateReleased += _ => notice.Released();
        _accountEvents.Start();
        // Holds the last token seen, so repeated Changed events with the same token are ignored.
        var token = account.Token;
        account.Changed += () =>
        {
            // Exchange stores the new token and returns the old one: with A changing to B it
            // returns A, A differs from B, and the notice looks again; a second event with B
            // returns B and nothing happens.
            if (Interlocked.Exchange(ref token, account.Token) != account.Token) notice.LookNow();
        };
        // Not awaited; it runs until _stop is cancelled.
        _ = KeepAccountFreshAsync(account, log);
    }

    /// <summary>Keeps the paired account's plan current while the companion runs.</summary>
    private async Task KeepAccountFreshAsync(AccountLink account, AppLog log)
    {
        try
        {
            while (true)
            {
                // Failed refreshes are logged and retried after the delay; the filter lets a
                // cancellation pass through to the outer catch, which ends the loop.
                try { await account.RefreshAsync(_stop.Token); }
                catch (Exception e) when (e is not OperationCanceledException) { log.Warn($"Could not check the portal.example account: {e.Message}"); }
                await Task.Delay(TimeSpan.FromMinutes(30), _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The companion keeps working with its window closed; the tray is how it is stopped.</summary>
    private void SetUpTray()
    {
        var splash = _splash!;
        // A reconnecting companion still counts as connected, but only once it has a slot name.
        bool Connected() => (splash.IsConnected || splash.IsReconnecting) && splash.SlotName is not null;

        // Labels and shown predicates are functions, so each time the menu opens they reflect the
        // current connection and notice state.
        var menu = new TrayMenu()
            .AddHeader(() => splash.IsReconnecting ? Strings.Get("splash.reconnecting")
                : Connected() ? string.Format(Strings.Get("splash.connected"), splash.SlotName) : Strings.Get("splash.waiting"))
            .AddSeparator()
            //First, where a glance at the tray finds it at once: the whole point of the notice
            //is that it is seen without the companion's window having to be opened first.
            .AddAction(() => _updateNotice?.Label ?? "", () => _updateNotice?.Open(),
                shown: () => _updateNotice?.Pending ?? false, bold: true)
            .AddAction(() => Strings.Get("splash.connect"), () => _window?.Connect(),
                shown: () => !Connected() && !string.IsNullOrWhiteSpace(splash.Config.PairingCode))
            .AddAction(() => Strings.Get("splash.disconnect"), () => _window?.Disconnect(),
                shown: Connected)
            .AddAction(() => Strings.Get("tray.stopAll"), () => splash.Engine.StopAll(), quiet: true)
            .AddSeparator()
            .AddAction(() => Strings.Get("splash.settings"), () => _window?.OpenSettings())
            .AddAction(() => Strings.Get("tray.show"), ShowWindow)
            .AddAction(() => Strings.Get("tray.exit"), ExitApplication);

        // Visible is set at creation, so the icon appears as soon as the tray is set up.
        _tray = new NotifyIcon { Icon = LoadTrayIcon(), Text = Strings.Get("splash.title"), Visible = true };
        _tray.MouseUp += (_, e) =>
        {
            // Right click opens the menu; left click brings the window back.
            if (e.Button == MouseButtons.Right) menu.ShowAtCursor();
            else if (e.Button == MouseButtons.Left) ShowWindow();
        };
        //The tray icon follows the logo whenever it changes.
        Logo.Changed += () =>
        {
            // Skipped while exiting, because the icon is already hidden and is disposed in OnExit.
            if (_tray is not null && !_exiting)
            {
                var previous = _tray.Icon;
                _tray.Icon = LoadTrayIcon();
                if (previous is not null && !ReferenceEquals(previous, System.Drawing.SystemIcons.Application)) previous.Dispose();
            }
        };
    }

    /// <summary>The logo itself, in the notification area's size, so full colour and transparency survive.</summary>
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            // The icon is built from the logo bytes in memory; any failure falls back to the
            // standard application icon.
            using var stream = new MemoryStream(Logo.Bytes);
            return TrayIcon.FromPng(stream);
        }
        catch (Exception) { return System.Drawing.SystemIcons.Application; }
    }

    private void ShowWindow()
    {
        // A WPF window cannot be shown again after it has been closed, so a closed or exiting
        // companion ignores the request.
        if (_window is null || _windowClosed || _exiting) return;
        _window.Show();
        // Restores a minimised window before bringing it to the front.
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void Quit() => ExitApplication();

    /// <summary>Shuts the whole companion down.</summary>
    private async void ExitApplication()
    {
        // Reaching this twice, from the tray or from the crash card, tears down only once.
        if (_exiting) return;
        _exiting = true;
        _stop.Cancel();
        _accountEvents?.Dispose();
        _updateNotice?.Dispose();
        if (_tray is not null) _tray.Visible = false;
        // Awaited so the service is fully disposed before a successor is started and the
        // dispatcher shuts down.
        if (_splash is not null) await _splash.DisposeAsync();
        // A start that came in while shutting down gets a fresh companion once this one is gone.
        if (_startAgain) Elevation.StartSuccessor();
        Shutdown();
    }

    /// <summary>
    /// Runs after Shutdown on every path; releasing the single-instance claim last lets a successor
    /// claim it only once this process is done.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        HangWatchdog.Stop();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

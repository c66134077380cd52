/*
 * Walks the user through five setup panels, shown one at a time in one window, with a radio-button
 * tab strip that opens each step once Next has reached it. The constructor builds the steps and
 * fills each panel from the current account, monitors, driver state and saved config. It also
 * subscribes to account events, which it drops again when the window closes. _index is the visible
 * step and _reached the furthest open one, and ShowStep and RefreshTabs keep the panels, tabs and
 * Next caption in line with them. On the last step Next runs Finish, which waits for any chosen
 * driver install, writes the choices, saves and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Splash.Services;

namespace Lanlevan.Splash.Setup;

public partial class SetupWindow : Window
{
    /// <summary>True when the user completed Setup; false when they closed or cancelled the window.</summary>
    public bool Finished { get; private set; }

    readonly SplashService _splash;
    readonly bool _firstRun;
    /// <summary>
    /// Fixed wizard order: a step's position in this list is the index used by _index, _reached and
    /// the tabs.
    /// </summary>
    readonly List<Step> _steps;
    /// <summary>
    /// _index is the shown step and _reached is the highest step whose tab is enabled. _reached
    /// only ever grows.
    /// </summary>
    int _index, _reached;                    // always at least Account (0)
    CancellationTokenSource? _linking;       // non-null while a link is in progress

    public SetupWindow(SplashService splash, bool firstRun)
    {
        _splash = splash;
        _firstRun = firstRun;
        InitializeComponent();
        VersionText.Text = "1.8.0";
        RescanButton.Content = Strings.Get("setup.devices.rescan");
        DriverInstall.Content = Strings.Get("setup.driver.install.title");
        DriverSkip.Content = Strings.Get("setup.driver.skip.title");
        AutostartYes.Content = Strings.Get("setup.autostart.yes.title");
        AutostartNo.Content = Strings.Get("setup.autostart.no.title");
        CloseTray.Content = Strings.Get("setup.close.tray.title");
        CloseQuit.Content = Strings.Get("setup.close.quit.title");

        _steps = new List<Step>
        {
            new(AccountStep, "IconAccount", "setup.tab.account"),
            new(MonitorStep, "IconMonitor", "setup.tab.monitor"),
            new(DriverStep, "IconDriver", "setup.tab.driver"),
            new(AutostartStep, "IconBoot", "setup.tab.boot"),
            new(CloseStep, "IconClose", "setup.tab.close"),
        };
        // Re-running setup: every tab is open right away.
        if (!firstRun) _reached = _steps.Count - 1;

        // BuildTabs must run before ShowStep, because RefreshTabs reads each step's Tab, and only
        // BuildTabs sets it.
        BuildTabs();
        ShowAccount();

        // The handlers marshal onto the dispatcher, and the Closed handler removes them so these
        // events stop reaching the window once it is closed.
        _splash.Account.Changed += OnAccountChanged;
        _splash.Account.LinkPending += OnLinkPending;
        _splash.Account.LinkLimited += OnLinkLimited;

        FillMonitors();
        ShowDriverState();

        if (AutoStart.IsEnabled("Lanlevan Companion")) AutostartYes.IsChecked = true;
        else AutostartNo.IsChecked = true;
        if (_splash.Config.CloseToTray) CloseTray.IsChecked = true;
        else CloseQuit.IsChecked = true;

        Loaded += (_, _) => RoundCorners();
        Closed += (_, _) =>
        {
            _linking?.Cancel();
            _splash.Account.Changed -= OnAccountChanged;
            _splash.Account.LinkPending -= OnLinkPending;
            _splash.Account.LinkLimited -= OnLinkLimited;
            // On first run, setup counts as completed whenever the window closes, through Finish
            // or the close button alike; only Finished tells the two apart.
            if (_firstRun) { _splash.Config.SetupCompleted = true; _splash.Save(); }
        };
        ShowStep(0);
    }

    /// <summary>
    /// Round the window corners through the Windows 11 corner preference of DwmSetWindowAttribute.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    void RoundCorners()
    {
        var preference = 2;   // DWMWCP_ROUND
        // 4 is the byte size of the int passed by reference; the returned HRESULT is not checked.
        DwmSetWindowAttribute(
            new System.Windows.Interop.WindowInteropHelper(this).Handle, 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref preference, 4);
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    // -------------------------------------------------------------------- navigation

    /// <summary>
    /// A tab strip for the steps: every tab up to the furthest step reached can be chosen.
    /// </summary>
    void BuildTabs()
    {
        var style = (Style)FindResource("FlaredTab");
        foreach (var step in _steps)
        {
            // The shared GroupName makes the tabs mutually exclusive, so checking one unchecks the
            // others.
            var tab = new RadioButton
            {
                Style = style,
                GroupName = "SetupTabs",
                Content = Strings.Get(step.Label),
                Tag = FindResource(step.Icon),
            };
            // Checking a tab walks the wizard to it — only open ones can be checked.
            tab.Checked += (_, _) => { var i = _steps.IndexOf(step); if (i != _index) ShowStep(i); };
            // Stored back on the record so RefreshTabs can enable and check the tabs by step
            // index.
            step.Tab = tab;
            TabStrip.Children.Add(tab);
        }
    }

    void RefreshTabs()
    {
        for (var i = 0; i < _steps.Count; i++)
        {
            var tab = _steps[i].Tab;
            // For example, on first run after pressing Next twice _reached is 2, so Account,
            // Monitor and Driver are enabled and Autostart and Close are not.
            tab.IsEnabled = i <= _reached;
            // Setting IsChecked raises the tab's Checked handler. ShowStep has already set _index,
            // so the i != _index guard makes that handler do nothing, and ShowStep does not
            // recurse.
            tab.IsChecked = i == _index;
            // Pull the neighbours together so the tabs overlap edge to edge.
            tab.Margin = new Thickness(i == 0 ? 0 : -39, 0, 0, 0);
        }
        // The same last-index test in OnNextClick makes this button call Finish instead of
        // advancing.
        NextButton.Content = Strings.Get(_index == _steps.Count - 1 ? "setup.finish" : "setup.next");
    }

    void ShowStep(int index)
    {
        _index = index;
        foreach (var step in _steps) step.Panel.Visibility = Visibility.Collapsed;
        _steps[index].Panel.Visibility = Visibility.Visible;
        RefreshTabs();

        // Keep the chosen tab in view — jumps don't scroll the strip to it on their own.
        var tab = _steps[index].Tab;
        // Queued at Loaded priority so it runs after the pending layout that the visibility
        // changes cause.
        Dispatcher.BeginInvoke(new Action(() => HorizontalScroll.BringIntoView(TabScroller, tab, 24)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void OnNextClick(object sender, RoutedEventArgs e)
    {
        if (_index == _steps.Count - 1) { Finish(); return; }
        // Max keeps _reached when Next is pressed on an earlier step; for example, with _reached
        // at 3 and _index at 1, it stays 3.
        _reached = Math.Max(_reached, _index + 1);
        ShowStep(_index + 1);
    }

    // ----------------------------------------------------------------- account step

    /// <param name="problem">An error to show instead of the account, or null.</param>
    void ShowAccount(string? problem = null)
    {
        if (_linking != null) return;   // the link screens own the text while they run
        var info = _splash.Account.Info;
        // A problem message wins. Otherwise a linked account shows its name (empty when Info is
        // null), and an unlinked one shows the none text.
        var text = problem ?? (_splash.Account.IsLinked ? info?.Name ?? "" : Strings.Get("account.none"));
        SetAccountText(text, problem != null ? "Danger" : info == null ? "TextSecondary" : "Text");
        AccountButton.Content = Strings.Get(_splash.Account.IsLinked ? "account.unlink" : "account.link");
    }

    void SetAccountText(string text, string brush)
    {
        AccountText.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows any later change
        // to the named resource.
        AccountText.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    // These may be raised off the UI thread.
    void OnAccountChanged() => Dispatcher.BeginInvoke(new Action(() => ShowAccount()));
    /// <summary>
    /// Text changes only while _linking is set, so an event arriving after the link ended or was
    /// cancelled can't overwrite the final account text.
    /// </summary>
    void OnLinkPending(string code, string url)
        => Dispatcher.BeginInvoke(new Action(() => { if (_linking != null)
            SetAccountText(string.Format(Strings.Get("account.approve"), code), "Text"); }));
    void OnLinkLimited(int used, int max)
        => Dispatcher.BeginInvoke(new Action(() => { if (_linking != null)
            SetAccountText(string.Format(Strings.Get("account.limitWaiting"), used, max), "Danger"); }));

    async void OnAccountClick(object sender, RoutedEventArgs e)
    {
        // The same button cancels a link in progress.
        if (_linking != null) { _linking.Cancel(); return; }

        if (_splash.Account.IsLinked)
        {
            // Unlinking needs confirmation. The button stays disabled across the await so a second
            // click can't start another unlink.
            if (!Alert.Ask(this, Strings.Get("companion.account.title"),
                Strings.Get("companion.account.unlinkAsk"), Strings.Get("account.unlink"),
                Strings.Get("alert.no"), AlertKind.Danger)) return;
            AccountButton.IsEnabled = false;
            await _splash.Account.UnlinkAsync();
            AccountButton.IsEnabled = true;
            return;
        }

        // Set before the first await, so further clicks cancel instead of relinking and
        // ShowAccount leaves the progress text alone.
        _linking = new CancellationTokenSource();
        SetAccountText(Strings.Get("account.starting"), "TextSecondary");
        AccountButton.Content = Strings.Get("account.cancel");
        string? result;
        // Cancellation becomes a null result and shows the account normally. A non-null result is
        // a string key, which is looked up for the error text.
        try { result = await _splash.Account.LinkAsync(_linking.Token); }
        catch (OperationCanceledException) { result = null; }
        finally { _linking.Dispose(); _linking = null; }
        ShowAccount(result == null ? null : Strings.Get(result));
    }

    // --------------------------------------------------------------- target monitor

    void FillMonitors()
    {
        var monitors = MonitorCatalog.All();
        MonitorPicker.ItemsSource = monitors;
        // Reselects the saved monitor by Index and falls back to the first one; an empty list
        // selects nothing. A rescan does the same, so an unsaved manual pick reverts to the saved
        // monitor.
        MonitorPicker.SelectedItem = monitors.FirstOrDefault(m => m.Index == _splash.Config.MonitorIndex)
                                     ?? monitors.FirstOrDefault();
    }

    void OnRescanMonitorsClick(object sender, RoutedEventArgs e) => FillMonitors();

    // -------------------------------------------------------------------- close tray

    /// <summary>
    /// Autostart launches the app in the tray, without opening a window.
    /// </summary>
    const string AutoStartArg = "--tray";

    // ---------------------------------------------------------------- input driver

    void ShowDriverState()
    {
        var state = InputDriver.State;
        // Only a driver that is not installed gets the choice, with install preselected.
        if (state == DriverState.NotInstalled) { DriverInstall.IsChecked = true; return; }
        // Already on its way - installing again would do nothing.
        DriverChoices.Visibility = Visibility.Collapsed;
        DriverStateText.Visibility = Visibility.Visible;
        // Every state other than NotInstalled and Pending reads as installed.
        DriverStateText.Text = Strings.Get(state == DriverState.Pending ? "setup.driver.pending" : "setup.driver.installed");
    }

    /// <summary>
    /// Setup waits for the driver install before it finishes - a failure says why and lets Setup go on.
    /// </summary>
    async Task InstallDriverIfChosenAsync()
    {
        // Collapsed choices mean the driver is already pending or installed, so no install runs.
        if (DriverChoices.Visibility != Visibility.Visible || DriverInstall.IsChecked != true) return;
        // Next is disabled and relabelled while the install runs, so Finish can't be started again
        // from it.
        NextButton.IsEnabled = false;
        NextButton.Content = Strings.Get("setup.driver.installing");
        try
        {
            await InterceptionInstaller.InstallAsync();
            _splash.Log.Info("Input driver installed - it starts after a Windows restart.");
            Alert.Show(this, Strings.Get("setup.title"), Strings.Get("setup.driver.done"));
        }
        catch (Exception ex)
        {
            _splash.Log.Warn("Input driver: " + ex.Message);
            Alert.Show(this, Strings.Get("setup.title"), string.Format(Strings.Get("setup.driver.failed"), ex.Message), AlertKind.Warning);
        }
    }

    async void Finish()
    {
        // Awaited first, so the driver alerts appear before the window closes.
        await InstallDriverIfChosenAsync();

        if (MonitorPicker.SelectedItem is MonitorInfo m)
        {
            _splash.Config.MonitorIndex = m.Index;
            // Set on both the saved config and the running engine, so the two agree.
            _splash.Engine.MonitorIndex = m.Index;
        }
        // Autostart is recorded through AutoStart with the tray argument rather than in the
        // config, unlike the close choice below.
        AutoStart.SetEnabled("Lanlevan Companion", AutostartYes.IsChecked == true, _splash.Log, AutoStartArg);
        _splash.Config.CloseToTray = CloseTray.IsChecked == true;
        _splash.Config.SetupCompleted = true;
        _splash.Save();
        // Set before Close, so Finished reads true after the window closes only when this path
        // ran.
        Finished = true;
        Close();
    }

    /// <summary>
    /// Holds each step's panel and the resource keys of its icon and label. Tab stays null until
    /// BuildTabs fills it in.
    /// </summary>
    sealed record Step(FrameworkElement Panel, string Icon, string Label)
    {
        public RadioButton Tab { get; set; } = null!;
    }
}

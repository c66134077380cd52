/*
 * Runs the first-run wizard as one window whose step panels are shown one at a time, with a tab
 * strip, progress dots and Back/Next buttons all redrawn from two indexes: the open step and the
 * furthest step reached. The constructor builds the steps, loads every control from the hub's
 * config and current system state, then opens either the first step or a requested one. Theme
 * changes are written to config and applied at once, and platform links run immediately from their
 * buttons. Everything else is only read back from the controls in Finish, which installs the
 * driver if chosen, writes the config, saves it, sets Finished and closes.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Setup;

/// <summary>
/// The first-run wizard - one page per tab, stepped through in order. Picking a theme applies it
/// live; the remaining choices are saved when the wizard finishes.
/// </summary>
public partial class SetupWindow
{
    /// <summary>
    /// Owns the config that the controls are loaded from and written back to, plus the platform
    /// list, log and save call.
    /// </summary>
    private readonly HubService _hub;
    /// <summary>
    /// Ordered list of pages; its order is the wizard order, and _index and _reached are positions
    /// in it.
    /// </summary>
    private readonly List<Step> _steps;
    /// <summary>
    /// Position of the page now shown; ShowStep is the only place that changes it.
    /// </summary>
    private int _index;
    /// <summary>The furthest tab reached - go back freely, forward only as far as you've been.</summary>
    private int _reached;

    /// <summary>
    /// Set only at the end of Finish, so closing with the ✕ button or the window frame leaves it
    /// false.
    /// </summary>
    public bool Finished { get; private set; }

    /// <summary>Opens at the given step when one is passed, with every tab reachable.</summary>
    public SetupWindow(HubService hub, SetupStep? openAt = null)
    {
        _hub = hub;
        InitializeComponent();
        VersionText.Text = "1.8.0";

        // Each entry pairs a step key with its panel from the XAML, an icon resource key and a
        // localization key for the tab label.
        _steps =
        [
            new(SetupStep.Theme, ThemeStep, "IconTheme", "setup.tab.theme"),
            new(SetupStep.Devices, DevicesStep, "IconMonitor", "setup.tab.devices"),
            new(SetupStep.Platforms, PlatformsStep, "IconChannel", "setup.tab.platforms"),
            new(SetupStep.Startup, ActivationStep, "IconStartup", "setup.tab.startup"),
            new(SetupStep.Rewards, RewardsStep, "IconPoints", "setup.tab.channel"),
            new(SetupStep.Driver, DriverStep, "IconDriver", "setup.tab.driver"),
            new(SetupStep.Admin, AdminStep, "IconShield", "setup.tab.admin"),
            new(SetupStep.Boot, AutostartStep, "IconBoot", "setup.tab.boot"),
            new(SetupStep.Close, CloseStep, "IconClose", "setup.tab.close"),
        ];
        // Tabs must exist before ShowStep runs, since RefreshTabs writes to every step's Tab.
        BuildTabs();

        // Both pickers are filled before any step shows; the Rescan button repeats these same two
        // calls.
        FillMonitors();
        FillMicrophones();

        // Subscribes to platform changes, which the Closed handler below removes again.
        BuildPlatformButtons();

        // Initial checks are set before the Checked handlers are attached, so loading the saved
        // theme does not call SetTheme and clear the skin.
        if (_hub.Config.Theme == AppTheme.Light) ThemeLight.IsChecked = true;
        else ThemeDark.IsChecked = true;
        ThemeDark.Checked += (_, _) => SetTheme(AppTheme.Dark);
        ThemeLight.Checked += (_, _) => SetTheme(AppTheme.Light);

        if (_hub.Config.EffectsStartWithApp) ActivationStartup.IsChecked = true;
        else ActivationToggle.IsChecked = true;

        switch (_hub.Config.RewardMode)
        {
            case RewardAutoMode.CreateOnly:
                RewardsCreate.IsChecked = true;
                break;
            case RewardAutoMode.DoNothing:
                RewardsNothing.IsChecked = true;
                break;
            default:
                RewardsAuto.IsChecked = true;
                break;
        }

        if (_hub.Config.RunAsAdministrator) AdminYes.IsChecked = true;
        else AdminNo.IsChecked = true;
        // Boot start is read from the system's autostart state rather than from config, and Finish
        // writes it back the same way.
        if (AutoStart.IsEnabled("Lanlevan Hub")) AutostartYes.IsChecked = true;
        else AutostartNo.IsChecked = true;
        if (_hub.Config.CloseToTray) CloseTray.IsChecked = true;
        else CloseQuit.IsChecked = true;
        // May hide the Install/Skip choice entirely, which Finish later checks before installing
        // anything.
        ShowDriverState();

        Loaded += (_, _) => RoundCorners();
        // Unhooks the hub event so it stops refreshing a closed window, and cancels any link still
        // running; unfinished links throw OperationCanceledException inside TogglePlatformAsync.
        Closed += (_, _) =>
        {
            _hub.Platforms.Changed -= OnPlatformsChanged;
            foreach (var cts in _platformLinks.Values) cts.Cancel();
        };

        // An unknown key falls through to the normal start at step 0 with only that tab enabled.
        if (openAt is { } key)
        {
            var index = _steps.FindIndex(s => s.Key == key);
            if (index >= 0)
            {
                // Opening at a given step marks every step as reached, so all tabs are enabled and
                // Next may go past the end at once.
                _reached = _steps.Count - 1;
                ShowStep(index);
                return;
            }
        }
        ShowStep(0);
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Rounds the window's corners via DWM.</summary>
    private void RoundCorners()
    {
        // Applied on Loaded because the window handle only exists once the window is shown.
        const int cornerPreference = 33;
        var round = 2;
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, cornerPreference, ref round, sizeof(int));
    }

    #region Progress, back & Next

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !NextButton.IsEnabled || !IsEnabled) return;
        // An open dropdown, a dropdown's item or a button keeps Enter for itself. Everywhere else
        // it means "Next".
        if (e.OriginalSource is ComboBox { IsDropDownOpen: true } or ComboBoxItem or Button) return;
        // Marking the key handled stops the focused control from also acting on it.
        e.Handled = true;
        OnNextClick(NextButton, new RoutedEventArgs());
    }

    /// <summary>Every page gets its icon and its label, and itself becomes a tab.</summary>
    private void BuildTabs()
    {
        var tabStyle = (Style)FindResource("FlaredTab");
        for (var index = 0; index < _steps.Count; index++)
        {
            var step = _steps[index];
            var tab = new System.Windows.Controls.RadioButton
            {
                Style = tabStyle,
                GroupName = "SetupTabs",
                Content = Strings.Get(step.Label),
                Tag = FindResource(step.Icon),
                // The first tab at the left edge, every other one overlapping its neighbour like
                // file tabs.
                Margin = new Thickness(index == 0 ? 0 : -39, 0, 0, 0),
            };
            // RefreshTabs sets IsChecked on the current tab, which raises Checked again; the to !=
            // _index guard stops that from calling ShowStep a second time.
            tab.Checked += (_, _) =>
            {
                var to = _steps.IndexOf(step);
                if (to != _index) ShowStep(to);
            };
            step.Tab = tab;
            TabStrip.Children.Add(tab);
        }
    }

    /// <summary>Enables a tab once its step opened, and lifts the selected one.</summary>
    private void RefreshTabs()
    {
        // For example, with _reached 3 and _index 1, tabs 0 to 3 are enabled, tabs 4 to 8 are
        // disabled, and only tab 1 is checked.
        for (var index = 0; index < _steps.Count; index++)
        {
            _steps[index].Tab.IsEnabled = index <= _reached;
            _steps[index].Tab.IsChecked = index == _index;
        }
        UpdateNextButton();
        UpdateProgress();
    }

    /// <summary>A dot per step - the open one a pill, the passed ones solid, the rest faint.</summary>
    private void UpdateProgress()
    {
        ProgressDots.Children.Clear();
        for (var index = 0; index < _steps.Count; index++)
        {
            var dot = new Border { Width = index == _index ? 14 : 6, Height = 6, CornerRadius = Palette.Corner(3), Margin = new Thickness(2, 0, 2, 0) };
            // For example, with _index 2 and _reached 4, dot 2 is a 14-wide pill in Text, dots 0,
            // 1, 3 and 4 use TextSecondary, and dots 5 to 8 use Outline.
            dot.SetResourceReference(Border.BackgroundProperty, index == _index ? "Text" : index <= _reached ? "TextSecondary" : "Outline");
            ProgressDots.Children.Add(dot);
        }
        // Hidden rather than Collapsed, so the column keeps its width and the dots do not shift on
        // the first page.
        BackButton.Visibility = _index == 0 ? Visibility.Hidden : Visibility.Visible;
    }

    private void ShowStep(int index)
    {
        _index = index;
        // Collapsing every panel first keeps exactly one visible, whichever step was open before.
        foreach (var step in _steps) step.Panel.Visibility = Visibility.Collapsed;
        _steps[index].Panel.Visibility = Visibility.Visible;
        RefreshTabs();
        AnimateStepIn(_steps[index].Panel);
        var tab = _steps[index].Tab;
        // Queued at Loaded priority so it runs after layout has placed the newly checked tab in
        // the strip.
        Dispatcher.BeginInvoke(() => HorizontalScroll.BringIntoView(TabScroller, tab, 24), DispatcherPriority.Loaded);
    }

    private static void AnimateStepIn(UIElement panel)
    {
        var slide = panel.RenderTransform as TranslateTransform;
        // A frozen transform cannot be animated, so a fresh TranslateTransform replaces it;
        // otherwise the existing one is reused.
        if (slide is null || slide.IsFrozen) panel.RenderTransform = slide = new TranslateTransform();
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(220);
        panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, duration) { EasingFunction = ease });
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (_index > 0) ShowStep(_index - 1);
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        // On the last step, Next finishes instead of advancing.
        if (_index >= _steps.Count - 1)
        {
            Finish();
            return;
        }
        // Max keeps progress already earned: from step 1 after going back from step 3, Next gives
        // Max(3, 2) = 3, so tab 3 stays enabled.
        _reached = Math.Max(_reached, _index + 1);
        ShowStep(_index + 1);
    }

    /// <summary>Connecting a platform isn't required to move on - without one, Next reads Skip.</summary>
    private void UpdateNextButton()
    {
        // On the Platforms page with no linked platform the button reads Skip, but it still only
        // advances.
        var skipping = _steps[_index].Key == SetupStep.Platforms && !_hub.Platforms.All.Any(p => p.Status.Linked);
        NextButton.Content = Strings.Get(_index >= _steps.Count - 1 ? "setup.finish" : skipping ? "setup.skip" : "setup.next");
    }

    #endregion

    #region Theme - live in the wizard

    private void SetTheme(AppTheme theme)
    {
        // Picking one clears any skin - the plain Dark or Light palette applies.
        _hub.Config.Theme = theme;
        // Skin is cleared in config as well as in the live palette, so the saved choice matches
        // what the wizard shows.
        _hub.Config.ThemeSkin = "";
        Palette.Apply(theme, null);
    }

    #endregion

    #region Devices - monitor and microphone

    private void FillMonitors()
    {
        var monitors = MonitorCatalog.All();
        MonitorPicker.ItemsSource = monitors;
        // Falls back from the saved monitor index to the primary monitor, then to the first one;
        // with no monitors the selection is null and SaveDevices keeps the old index.
        MonitorPicker.SelectedItem = monitors.FirstOrDefault(m => m.Index == _hub.Config.PunishmentMonitorIndex)
            ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
    }

    private void FillMicrophones()
    {
        var microphones = MicrophoneCatalog.All();
        MicrophonePicker.ItemsSource = microphones;
        // The Length check stops an empty saved id from matching a device; the fallback order is
        // the saved device, then the system default, then the first device.
        MicrophonePicker.SelectedItem = microphones.FirstOrDefault(m => m.Id == _hub.Config.MainMicrophoneId && _hub.Config.MainMicrophoneId.Length > 0)
            ?? microphones.FirstOrDefault(m => m.IsDefault) ?? microphones.FirstOrDefault();
        // With no microphones the picker is replaced by the empty-list message, and SaveDevices
        // leaves the microphone setting untouched.
        MicrophoneEmptyText.Visibility = microphones.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        MicrophonePicker.Visibility = microphones.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnRescanDevicesClick(object sender, RoutedEventArgs e)
    {
        FillMonitors();
        FillMicrophones();
    }

    #endregion

    #region Platform links - link one and Next carries on

    /// <summary>
    /// One button per platform - its caption follows the platform's status, and a click links,
    /// cancels a running link or unlinks it.
    /// </summary>
    private readonly Dictionary<string, PlatformButton> _platformButtons = [];
    /// <summary>
    /// Holds the cancellation source of each link still in progress, keyed by platform id, so a
    /// second click or closing the window can cancel it.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _platformLinks = [];

    private void BuildPlatformButtons()
    {
        foreach (var platform in _hub.Platforms.All)
        {
            var button = new PlatformButton(platform.Id)
            {
                Height = 42,
                Margin = new Thickness(0, 0, 0, 8),
                MinWidth = 0,
            };
            // Async lambda on an event, so exceptions not caught in TogglePlatformAsync would
            // surface on the dispatcher.
            button.Click += async (_, _) => await TogglePlatformAsync(platform);
            _platformButtons[platform.Id] = button;
            PlatformList.Children.Add(button);
        }
        // Subscribed after every button exists, so a change event always finds the buttons it
        // refreshes.
        _hub.Platforms.Changed += OnPlatformsChanged;
        RefreshPlatformButtons();
    }

    /// <summary>Platform changes may arrive off the UI thread - refresh on the dispatcher.</summary>
    private void OnPlatformsChanged() => Dispatcher.BeginInvoke(RefreshPlatformButtons);

    /// <summary>Each button shows its platform's current status.</summary>
    private void RefreshPlatformButtons()
    {
        // Platforms without a button are skipped instead of throwing.
        foreach (var platform in _hub.Platforms.All)
            if (_platformButtons.TryGetValue(platform.Id, out var button)) button.Show(platform.Status);
        UpdateNextButton();
    }

    private async Task TogglePlatformAsync(IStreamPlatform platform)
    {
        var status = platform.Status;
        // A click while linking acts as Cancel; it only signals the token, and the running call's
        // finally block cleans up.
        if (status.State == PlatformState.Linking)
        {
            if (_platformLinks.TryGetValue(platform.Id, out var running)) running.Cancel();
            return;
        }
        // A linked platform that needs no reconnect is unlinked; one flagged for reconnect is
        // unlinked and then linked again below.
        if (status.Linked && !status.Reconnect)
        {
            await platform.UnlinkAsync();
            RefreshPlatformButtons();
            return;
        }
        // A reconnect starts from a clean unlink.
        if (status.Reconnect) await platform.UnlinkAsync();

        // Disposed when the method returns, after the finally block has already removed it from
        // _platformLinks.
        using var link = new CancellationTokenSource();
        try
        {
            // Registered before LinkAsync starts, so a click during linking finds the source to
            // cancel.
            _platformLinks[platform.Id] = link;
            PlatformStatusText.Text = "";
            // A non-null result is a localization key explaining why linking did not happen; null
            // means no block was reported.
            var blocked = await platform.LinkAsync(null, link.Token);
            if (blocked is not null)
            {
                _hub.Log.Warn($"{platform.Name} was not linked in setup: {Strings.Get(blocked)}");
                PlatformStatusText.Text = Strings.Get(blocked);
            }
        }
        catch (OperationCanceledException)
        {
            _hub.Log.Info($"Linking {platform.Name} in setup cancelled.");
        }
        catch (Exception ex)
        {
            _hub.Log.Error($"Could not link {platform.Name} in setup", ex);
            PlatformStatusText.Text = Strings.Get("platform.unreachable");
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the button always leaves the
            // Linking caption.
            _platformLinks.Remove(platform.Id);
            RefreshPlatformButtons();
        }
    }

    #endregion

    #region Driver - install or skip

    private void ShowDriverState()
    {
        // Only NotInstalled offers the choice; Pending and Installed show a status line instead.
        var state = InputDriver.State;
        if (state == DriverState.NotInstalled)
        {
            // Not installed yet - the choice stays open, skipping by default.
            DriverSkip.IsChecked = true;
            return;
        }
        DriverChoices.Visibility = Visibility.Collapsed;
        DriverStateText.Visibility = Visibility.Visible;
        DriverStateText.Text = Strings.Get(state == DriverState.Pending ? "setup.driver.pending" : "setup.driver.installed");
    }

    #endregion

    /// <summary>
    /// Installs the input driver if that choice was picked - a failure only warns - and holds Next
    /// meanwhile, so a double click can't start it twice.
    /// </summary>
    private async System.Threading.Tasks.Task InstallDriverIfChosenAsync()
    {
        // When the choice was hidden by ShowDriverState, or Skip is checked, nothing is installed.
        if (DriverChoices.Visibility != Visibility.Visible || DriverInstall.IsChecked != true) return;
        // Disabling Next also blocks Enter, since OnWindowKeyDown checks NextButton.IsEnabled.
        NextButton.IsEnabled = false;
        NextButton.Content = Strings.Get("setup.driver.installing");
        try
        {
            await InterceptionInstaller.InstallAsync();
            _hub.Log.Info("Input driver installed - it starts after a Windows restart.");
            Alert.Show(this, Strings.Get("setup.title"), Strings.Get("setup.driver.done"));
        }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Input driver: {ex.Message}");
            Alert.Show(this, Strings.Get("setup.title"), string.Format(Strings.Get("setup.driver.failed"), ex.Message), AlertKind.Warning);
        }
    }

    private void SaveDevices()
    {
        if (MonitorPicker.SelectedItem is MonitorInfo monitor) _hub.Config.PunishmentMonitorIndex = monitor.Index;
        // Picking the system default saves an empty id, which on the next fill matches no device
        // and falls through to the IsDefault choice.
        if (MicrophonePicker.SelectedItem is MicrophoneInfo microphone)
            SetupDefaults.SetMicrophone(_hub, microphone.IsDefault ? "" : microphone.Id);
    }

    /// <summary>
    /// Async void because it is called from a click handler; the order below runs the driver
    /// install, then config writes, then the admin call, then the save.
    /// </summary>
    private async void Finish()
    {
        // A driver failure only warns, so the remaining settings are still saved.
        await InstallDriverIfChosenAsync();
        SaveDevices();
        // Effects and voice commands are on from the first run.
        _hub.Config.StreamerEffectsEnabled = true;
        _hub.Config.VoiceCommandsEnabled = true;
        _hub.Config.EffectsStartWithApp = ActivationStartup.IsChecked == true;
        // Any state without RewardsAuto or RewardsCreate checked is saved as DoNothing.
        _hub.Config.RewardMode = RewardsAuto.IsChecked == true ? RewardAutoMode.AutoManage
            : RewardsCreate.IsChecked == true ? RewardAutoMode.CreateOnly : RewardAutoMode.DoNothing;
        AutoStart.SetEnabled("Lanlevan Hub", AutostartYes.IsChecked == true, _hub.Log, "");
        _hub.Config.CloseToTray = CloseTray.IsChecked == true;

        // The whole window is disabled while the admin setting is applied, so no control or Enter
        // key can act before the window closes.
        IsEnabled = false;
        await _hub.SetAdminGamesAsync(AdminYes.IsChecked == true);
        // Saved only after the admin await, so every value written above goes out in one save.
        _hub.SaveConfig();
        Finished = true;
        Close();
    }

    #region Steps

    /// <summary>
    /// A record holding each page's fixed data; Tab is filled in later by BuildTabs, because the
    /// tab control is created after the list.
    /// </summary>
    private sealed record Step(SetupStep Key, FrameworkElement Panel, string Icon, string Label)
    {
        /// <summary>The horizontal tab this page filed itself under.</summary>
        public RadioButton Tab { get; set; } = null!;
    }

    #endregion
}

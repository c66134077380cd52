/*
 * Builds the hub's main window and connects it to the shared HubService, which owns the platforms,
 * relay, server directory, web account, log and config. The constructor loads every tab first and
 * then subscribes to hub events, marshalling most of them to the UI thread with
 * Dispatcher.BeginInvoke. Connecting waits for Loaded, which registers the panic hotkey and calls
 * StartAutoConnect. Twitch reconnects run on _connectCts, each other platform's link on its own
 * entry in _platformLinks, and the web account link on _accountLinkCts. The account display
 * functions treat a non-null _accountLinkCts as "link in progress".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    private int _dockSectionOpen = -1;
    private readonly List<FrameworkElement> _extraDockColumns = new();
    private int _dockSlotOpen = -1;
    private readonly System.Diagnostics.Stopwatch _cePlayClock = new();
    private readonly List<int> _ceExtra = new();
    private string _integrationsShown = "-";
    private string _packQuery = "";
    private double _libraryCardWidth = 240;
    private readonly List<(Button, RotateTransform)> _refreshButtons = new();
    private readonly Dictionary<string, long> _packFolderSizes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _libraryShows = new();
    private readonly HashSet<string> _packSources = new();
    private readonly HashSet<string> _packMarks = new();
    private readonly Dictionary<string, (string Stamp, FrameworkElement Card)> _libraryCards = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _widgetUpdatesCheckedAt = DateTime.MinValue;
    private readonly HashSet<string> _packTags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Action> _liveChoiceRedraws = new(StringComparer.Ordinal);
    private readonly HashSet<string> _openListRows = new(StringComparer.Ordinal);
    private DateTime _pmLastCheck = DateTime.MinValue;
    private int _lastPageIndex = -1;
    private readonly HashSet<Lanlevan.Hub.Widget.Styles.WidgetKind> _searchedKinds = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<object> _tiles = new();
    private readonly SemaphoreSlim _styleFileGate = new(1, 1);
    /// <summary>
    /// Log lines shown in the window; startup seeds it with the log snapshot taken before
    /// OnLogEntry was subscribed.
    /// </summary>
    private readonly List<string> _logLines = new();
    /// <summary>
    /// One badge per platform id, filled once by LoadPlatformButtons; RefreshPlatformButtons looks
    /// each platform up here, so every platform in Platforms.All needs an entry.
    /// </summary>
    private readonly Dictionary<string, PlatformButton> _platformButtons = new();
    /// <summary>
    /// Cancel sources for platform links still waiting, keyed by platform id; an entry exists only
    /// while TogglePlatformAsync awaits that platform's LinkAsync.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _platformLinks = new();
    private readonly HashSet<Lanlevan.Core.Targeting.TargetSlot> _revealedCodes = new();
    private readonly Dictionary<EffectSection, FrameworkElement> _sectionHeaders = new();
    private readonly List<(EffectSection, Button)> _markers = new();

    public System.Collections.ObjectModel.ObservableCollection<EffectChoice> EffectChoices { get; } = new(BuildEffectChoices());

    public List<TargetOption> TargetChoices { get; private set; } = new();

    private readonly List<RadioButton> _tabs = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<Lanlevan.Hub.Voice.HeardLine> _heard = new();

    public MainWindow(HubService hub)
    {
        _hub = hub;
        InitializeComponent();
        RestorePlacement();
        WatchCovers();
        VersionText.Text = "1.8.0";
        AccountsIcon.Attach(_hub.Platforms);
        AccountsIcon.Toggle = TogglePlatformAsync;
        AccountsIcon.SiteLinked = () => _hub.Account.IsLinked;
        AccountsIcon.Refresh();
        RelayIcon.Source = _hub.Relay.Health;
        RelayIcon.CurrentServer = () => _hub.Servers.Current.Id;
        RelayIcon.CanPick = () => _hub.Servers.CanPick;
        RelayIcon.PickedServer = () => _hub.Servers.Picked?.Id;
        // A held server takes precedence over being away from the pick; with neither, the null
        // result means no note is shown.
        RelayIcon.PickNote = () =>
        {
            var heldBy = _hub.Servers.HeldBy;
            if (heldBy is { Count: > 0 })
            {
                // Fills the held text with the default server's name and a comma-separated list of
                // the holders, for example "a, b" for two entries.
                return string.Format(Lanlevan.Core.Localization.Strings.Get("relay.pick.held"),
                    Lanlevan.Core.Protocol.ServerDirectory.Shared.Default.Name, string.Join(", ", heldBy));
            }
            if (_hub.Servers.AwayFromPick)
            {
                return string.Format(Lanlevan.Core.Localization.Strings.Get("relay.pick.away"),
                    _hub.Servers.Picked?.Name, _hub.Servers.Current.Name);
            }
            return null;
        };
        RelayIcon.PickServer = id =>
        {
            // The pick is saved straight away, so the chosen server is still in the config after a
            // restart.
            _hub.Servers.Pick(id);
            _hub.SaveConfig();
        };
        // Tabs load before any hub event is subscribed, so no handler runs against controls that
        // have not been filled yet.
        LoadConnectionTab();
        LoadSlotsTab();
        LoadVotingTab();
        LoadEffectsTab();
        LoadPresetPicker();
        LoadManualPanel();
        LoadRewardsTab();
        LoadSettingsTab();
        LoadVoiceTab();
        // A picked shape takes effect right away.
        Lanlevan.Core.Ui.Palette.ShapeChanged += () => _hub.RefreshDock();
        // Switching light and dark also recolours the page previews.
        Lanlevan.Core.Ui.Palette.Changed += () =>
        {
            PackPreview.DefaultBackgroundColor = PreviewBackground();
            ScPreview.DefaultBackgroundColor = PreviewBackground();
            // The pages follow the light/dark choice and the accent colour.
            var light = Lanlevan.Core.Ui.Palette.Current == Lanlevan.Core.Ui.AppTheme.Light ? "true" : "false";
            var accent = Lanlevan.Core.Ui.Palette.ColorOf("Accent");
            // Each call is guarded by "window.setLight &&" so a page that does not define the
            // function skips it instead of raising a script error. The accent is sent as six
            // lowercase hex digits: R 255, G 128, B 0 becomes 'ff8000'.
            var script = $"window.setLight && window.setLight({light});"
                + $"window.setAccent && window.setAccent('{accent.R:x2}{accent.G:x2}{accent.B:x2}')";
            foreach (var view in new[] { PackPreview, ScPreview })
            {
                // CoreWebView2 is null until the view has initialised, so a view that is not ready
                // yet is skipped rather than throwing.
                _ = view.CoreWebView2?.ExecuteScriptAsync(script);
            }
            ShowThemeBackground();
            _hub.RefreshDock();
        };
        LoadPacksTab();
        LoadOverlayTab();
        LoadDevTools();
        SetUpSliders();
        BuildTabs();
        WireVoice();
        WireCrashContext();
        // Log lines from before the window existed are kept and shown.
        _logLines.AddRange(_hub.Log.Snapshot().Split(Environment.NewLine, System.StringSplitOptions.RemoveEmptyEntries));
        _hub.Log.Entry += OnLogEntry;
        _hub.ConnectionStateChanged += OnConnectionStateChanged;
        _hub.TwitchAuthorizationPending += OnTwitchAuthorizationPending;
        _hub.Helper.Changed += () => Dispatcher.BeginInvoke(RefreshRunAsAdminHint);
        _hub.Account.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            RefreshAccount();
            AccountsIcon.Refresh();
            ShowAccess();
            ApplyTheme();
            // The result is not awaited; any saved settings it finds arrive through
            // SavedSettingsFound, subscribed below.
            _ = _hub.CheckSavedSettingsAsync();  // another device's saved settings, only asked once per device
        });
        _hub.Account.LinkPending += (code, _) => Dispatcher.BeginInvoke(() => ShowAccountPending(code));
        _hub.Account.LinkLimited += (used, max) => Dispatcher.BeginInvoke(() =>
        {
            AccountText.Text = string.Format(Lanlevan.Core.Localization.Strings.Get("account.limitWaiting"), used, max);
            AccountText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x52, 0x52));
        });
        _hub.SavedSettingsFound += saved => Dispatcher.BeginInvoke(() => OnSavedSettingsFound(saved));
        _ = RefreshAccountAndSettingsAsync();
        _hub.ChatStateChanged += OnChatStateChanged;
        _hub.RelayStateChanged += OnRelayStateChanged;
        _hub.RelayQueueChanged += OnRelayQueueChanged;
        // A change in resting state reuses the relay handler and passes the relay's current
        // connection flag.
        _hub.RelayRestingChanged += _ => OnRelayStateChanged(_hub.Relay.IsConnected);
        _hub.RelayAccessChanged += _ => Dispatcher.BeginInvoke(ShowAccess);
        _hub.Polls.StateChanged += OnPollStateChanged;
        _hub.TriggersArmedChanged += _ => Dispatcher.BeginInvoke(() =>
        {
            RefreshTriggers();
            RefreshVoteButton();
        });
        _hub.TriggerSettingsChanged += () => Dispatcher.BeginInvoke(LoadVotingTab);
        WireDonationsSection();
        _hub.Targets.Changed += () => Dispatcher.BeginInvoke(RebuildSlotCards);
        _hub.RelayHealthChanged += () => Dispatcher.BeginInvoke(RebuildSlotCards);
        _hub.RewardsChanged += () => Dispatcher.BeginInvoke(LoadRewardsTab);
        _hub.CustomEffectsChanged += OnCustomEffectsChanged;
        _hub.PresetsChanged += OnPresetsChanged;
        // The hotkey only gets a window handle on Loaded; until then it is created but not
        // registered.
        _panicHotkey = new Lanlevan.Core.Interop.PanicHotkey(_hub.Panic, 80u);
        Loaded += (_, _) =>
        {
            RoundCorners();
            // A failed registration is only logged, and startup goes on to connect.
            if (!_panicHotkey.Register(this))
            {
                _hub.Log.Warn("Ctrl+Alt+P is taken by another app - the panic button still works.");
            }
            // Connecting starts on Loaded, after the hotkey has been registered, so the tab
            // selection made in StartAutoConnect applies to a window that has been shown.
            StartAutoConnect();
        };
        // These refreshes show the starting state at once, before Loaded and before any service
        // reports back.
        RefreshConnectionButtons();
        RefreshVoteButton();
        OnChatStateChanged(_hub.Chat.IsConnected);
        _hub.Log.Info("Lanlevan ready - " + Lanlevan.Core.Localization.Strings.NameOf(Lanlevan.Core.Localization.Strings.Current) + ".");
    }

    private void RoundCorners()
    {
        int preference = 2;  // DWMWCP_ROUND
        // Sets the window corner preference through the Desktop Window Manager; the final 4 is the
        // byte size of the int passed by ref. It runs from Loaded, when the window has a native
        // handle.
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref preference, 4);
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnFullscreenClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    // Esc closes the open settings popup.
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Only Escape is acted on; every other key falls through unhandled.
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Popups are checked in a fixed order and one Escape closes only the first visible one, so
        // stacked popups need one press each.
        if (StyleConfig.Visibility == Visibility.Visible)
        {
            CloseStyleConfig();
        }
        else if (WidgetMenu.Visibility == Visibility.Visible)
        {
            CloseWidgetMenu();
        }
        else if (EffectSettings.Visibility == Visibility.Visible)
        {
            CloseEffectSettings();
        }
        else if (CustomEditor.Visibility == Visibility.Visible)
        {
            CloseCustomEditor();
        }
        else if (PresetMenu.Visibility == Visibility.Visible)
        {
            ClosePresetMenu();
        }
        else
        {
            // Nothing was open, so the key is left unhandled and other handlers still receive
            // Escape.
            return;
        }
        e.Handled = true;
    }

    /// <summary>Open the Settings tab by default (for example after an update, so the new options are visible).</summary>
    public bool StartOnSettings { get; init; }

    /// <summary>True when the hub has nothing linked yet - show the setup page instead of the full tab bar.</summary>
    private bool NeedsSetup => _hub.TwitchAccount is null;

    /// <summary>Restores the saved Twitch login and starts the other services on their own.</summary>
    private void StartAutoConnect()
    {
        // The Twitch chat and reconnect start only when a Twitch login is saved; the other
        // platforms, the relay and voice always start.
        if (_hub.TwitchAccount is not null)
        {
            _hub.StartChat();
            _ = ReconnectTwitchAsync();
        }
        _hub.Platforms.StartLinked();
        _hub.Relay.Start();
        _ = _hub.ApplyVoiceAsync();
        // Index 6 is the same index OnLinkForNetworkClick uses for the Settings tab; a hub without
        // a Twitch login, or one started with StartOnSettings, opens there instead of the first
        // tab.
        Tabs.SelectedIndex = NeedsSetup || StartOnSettings ? 6 : 0;
        RefreshConnectionButtons();
    }

    /// <summary>Keeps trying to restore the Twitch login until it works, so one unlucky try at startup does not
    /// leave the user thinking the app is broken. Cancelled when the user links or unlinks on purpose.</summary>
    private async Task ReconnectTwitchAsync()
    {
        // The source is stored in _connectCts so that clicking the Twitch badge while it shows
        // Linking can cancel this loop.
        _connectCts = new CancellationTokenSource();
        var ct = _connectCts.Token;
        // After the first try fails the loop waits 5 s, then 15 s, 30 s, 1 min, 2 min and 5 min.
        // That allows seven tries in all: when the try made after the 5 min wait fails, attempt is
        // 6, equal to waits.Length, so it gives up.
        var waits = new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5) };
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await _hub.TryConnectAsync(ct);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Retrying also stops once the Twitch login has been removed, since there is
                // nothing left to restore.
                if (attempt >= waits.Length || _hub.TwitchAccount is null)
                {
                    _hub.Log.Warn("Could not reconnect to Twitch: " + ex.Message);
                    break;
                }
                _hub.Log.Warn($"Could not reconnect to Twitch yet ({ex.Message}); trying again in {waits[attempt].TotalSeconds:0} s.");
                // The badge and buttons are refreshed between tries so the failed state shows
                // during the wait.
                RefreshTwitchAccount();
                RefreshConnectionButtons();
                // A cancel during the wait ends the loop at once instead of making one more try.
                try { await Task.Delay(waits[attempt], ct); }
                catch (OperationCanceledException) { break; }
            }
        }
        // Runs on every way out of the loop, so the display always ends up matching the final
        // state.
        RefreshTwitchAccount();
        RefreshConnectionButtons();
    }

    // ----- the Connection tab and the header buttons -----

    private void LoadConnectionTab()
    {
        RefreshTwitchAccount();
        RefreshAccount();
        LoadPlatformButtons();
        OnRelayStateChanged(_hub.Relay.IsConnected);
        ShowAccess();
    }

    /// <summary>
    /// The badge shows Linking while a web account link is running and shows the one-time code only
    /// then; otherwise it shows Linked or Off.
    /// </summary>
    private void RefreshAccountButton(string? code) => _accountButton?.Show(new PlatformStatus(
        "detogg", "lanlevan.gg", _accountLinkCts is not null ? PlatformState.Linking
            : _hub.Account.IsLinked ? PlatformState.Connected : PlatformState.NotLinked,
        _hub.Account.Info?.Name, null, null,
        _accountLinkCts is not null ? code : null, false, null));

    private void LoadPlatformButtons()
    {
        foreach (var platform in _hub.Platforms.All)
        {
            // Each badge awaits the toggle and then redraws every badge, because a link or unlink
            // can change more than one status.
            var button = new PlatformButton(platform.Id)
            {
                Margin = new Thickness(5, 0, 5, 0),
                Height = 56,
                MinWidth = 0
            };
            button.Click += async (_, _) =>
            {
                await TogglePlatformAsync(platform);
                RefreshPlatformButtons();
            };
            _platformButtons[platform.Id] = button;
            PlatformButtons.Children.Add(button);
        }
        _accountButton = new PlatformButton("detogg",
            new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")))
        {
            Margin = new Thickness(5, 0, 5, 0),
            Height = 56,
            MinWidth = 0
        };
        // The account badge shares the click path of the text-side button, so both cancel, unlink
        // or link the same way.
        _accountButton.Click += (_, _) => OnAccountButtonClick(_accountButton, new RoutedEventArgs());
        PlatformButtons.Children.Add(_accountButton);
        // Each badge has 5 units of margin on each side; the negative container margin cancels the
        // outer ones so the first and last badges line up with the panel edges.
        PlatformButtons.Margin = new Thickness(-5, 0, -5, 0);
        RefreshAccountButton(null);
        RefreshIntegrationButtons();
        // These subscriptions are made once, on the single call from the constructor, so the
        // badges follow later account and platform changes.
        _hub.Account.Changed += () => Dispatcher.BeginInvoke(RefreshIntegrationButtons);
        _hub.Platforms.Changed += () => Dispatcher.BeginInvoke(RefreshPlatformButtons);
        RefreshPlatformButtons();
    }

    private void RefreshPlatformButtons()
    {
        foreach (var platform in _hub.Platforms.All)
        {
            _platformButtons[platform.Id].Show(platform.Status);
        }
    }

    /// <summary>Turning exact clips off keeps the normal method. Turning it on without recordings enabled offers to fix it.</summary>
    private async void OnClipMethodChanged(object sender, SelectionChangedEventArgs e)
    {
        // While the flag is set the selection changed in code, so nothing is saved and no question
        // is asked.
        if (_loadingClipMethod)
        {
            return;
        }
        var exact = ClipMethodBox.SelectedIndex == 1;
        _hub.Config.Voice.ExactClips = exact;
        _hub.SaveConfig();
        if (!exact)
        {
            return;
        }
        var recordings = await _hub.Clips.RecordingsOnAsync();
        // RecordingsOnAsync returns a nullable bool; both true and null skip the warning, and only
        // a definite false goes on to ask.
        if (recordings != false) // on, or not ours to check (not linked, needs premium)
        {
            return;
        }
        if (Lanlevan.Core.Ui.Alert.Ask(this, Strings.Get("voice.clipMethod.vod"), Strings.Get("voice.clipMethod.noVods"),
            Strings.Get("voice.clipMethod.openTwitch"), Strings.Get("voice.clipMethod.useStandard"), Lanlevan.Core.Ui.AlertKind.Warning))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://dashboard.twitch.tv/settings/stream") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _hub.Log.Warn("Could not open the browser: " + ex.Message);
            }
        }
        else
        {
            // Choosing the standard method sets the box back to index 0. That raises this handler
            // again with exact false, which saves ExactClips as false and returns.
            ClipMethodBox.SelectedIndex = 0;
        }
    }

    /// <summary>Clicking a badge links or unlinks that platform.</summary>
    private async Task<string?> TogglePlatformAsync(IStreamPlatform platform)
    {
        var status = platform.Status;
        // A click while a platform is Linking cancels that wait. Twitch uses the reconnect source,
        // other platforms their own entry in _platformLinks, and nothing new is started.
        if (status.State == PlatformState.Linking)
        {
            if (platform.Id == "twitch")
            {
                _connectCts?.Cancel();
            }
            else if (_platformLinks.TryGetValue(platform.Id, out var cts))
            {
                cts.Cancel();
            }
            return null;
        }
        if (platform.Id == "twitch")
        {
            // A disabled Twitch button means the click is ignored, just as a click on the button
            // itself would be.
            if (!TwitchButton.IsEnabled)
            {
                return null;
            }
            // A login that needs reconnecting is signed out first, so the button handler that
            // follows starts a fresh login.
            if (status.Reconnect)
            {
                await SignOutAsync();
            }
            OnTwitchButtonClick(TwitchButton, new RoutedEventArgs());
            return null;
        }
        // A platform that is linked and healthy is unlinked. A platform that is off, or linked but
        // needing a reconnect, falls through to a new link.
        if (status.Linked && !status.Reconnect)
        {
            await platform.UnlinkAsync();
            return null;
        }
        // Own cancel: clicking another badge while one link is waiting must not cancel that other link.
        using var link = new CancellationTokenSource();
        // Registered before awaiting so a second click, seeing Linking, can find this source and
        // cancel it.
        _platformLinks[platform.Id] = link;
        try
        {
            var error = await platform.LinkAsync(null, link.Token);
            if (error is not null)
            {
                _hub.Log.Warn($"{platform.Name} was not linked: {Strings.Get(error)}");
            }
            // The result is a string key for Strings.Get, or null when linking succeeded or was
            // cancelled; an unexpected exception maps to "platform.unreachable".
            return error;
        }
        catch (OperationCanceledException)
        {
            _hub.Log.Info($"Linking {platform.Name} cancelled.");
            return null;
        }
        catch (Exception ex)
        {
            _hub.Log.Error($"Could not link {platform.Name}", ex);
            return "platform.unreachable";
        }
        finally
        {
            _platformLinks.Remove(platform.Id);
        }
    }

    /// <summary>Refreshes the lanlevan.gg account display (text + button), unless a link attempt is in progress.</summary>
    private void RefreshAccount()
    {
        // While a link is running the pending text and its Cancel label stay on screen instead of
        // being overwritten.
        if (_accountLinkCts is not null)
        {
            return;
        }
        var info = _hub.Account.Info;
        AccountText.Foreground = (Brush)FindResource(info is null ? "TextSecondary" : "Text");
        AccountText.Text = info is null
            ? Lanlevan.Core.Localization.Strings.Get("account.none")
            : info.Name + "  ·  " + Lanlevan.Core.Localization.Strings.Get(info.Premium ? "account.premium" : "account.noPremium");
        AccountButton.Content = Lanlevan.Core.Localization.Strings.Get(_hub.Account.IsLinked ? "account.unlink" : "account.link");
        RefreshAccountButton(null);
    }

    private async Task RefreshAccountAndSettingsAsync()
    {
        await _hub.Account.RefreshAsync();
        await _hub.CheckSavedSettingsAsync();
    }

    /// <summary>Another device has saved its settings: ask once, then either load them onto this PC or keep what is here.</summary>
    private void OnSavedSettingsFound(System.Text.Json.Nodes.JsonObject saved)
    {
        // The guard stops a second question while the modal one is open, since
        // CheckSavedSettingsAsync is called both at startup and on each account change.
        if (_askingSavedSettings || _hub.Config.SettingsSyncChecked)
        {
            return;
        }
        _askingSavedSettings = true;
        try
        {
            if (!Lanlevan.Core.Ui.Alert.Ask(this, Strings.Get("app.title"), Strings.Get("saved.ask"), Strings.Get("saved.load"), Strings.Get("saved.keep"), Lanlevan.Core.Ui.AlertKind.Warning))
            {
                // Declining keeps this PC's settings and leaves the saved ones untouched.
                _hub.KeepThisPcSettings();
                return;
            }
            try
            {
                _hub.ApplySavedSettings(saved);
            }
            catch (Exception ex)
            {
                // A failed apply is logged and shown, and the app does not restart.
                _hub.Log.Error("Could not load the saved settings", ex);
                Lanlevan.Core.Ui.Alert.Show(this, Strings.Get("app.title"), string.Format(Strings.Get("saved.failed"), ex.Message), Lanlevan.Core.Ui.AlertKind.Error);
                return;
            }
            // Restarts with the current arguments minus the first, which is the program path. The
            // app quits only when Restart reports true, so on false the window stays open with the
            // settings already applied.
            if (Core.Interop.Elevation.Restart(Environment.GetCommandLineArgs().Skip(1)))
            {
                ((App)Application.Current).Quit();
            }
        }
        finally
        {
            // Cleared in finally so an exception or early return cannot block every later
            // question.
            _askingSavedSettings = false;
        }
    }

    /// <summary>Shows the one-time code while the hub waits for approval.</summary>
    private void ShowAccountPending(string? code)
    {
        // The code is placed into the localized "account.approve" text so the user can enter it
        // where approval is asked.
        AccountText.Text = string.Format(Lanlevan.Core.Localization.Strings.Get("account.approve"), code);
        AccountText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xA3, 0x3E));
        AccountButton.Content = Lanlevan.Core.Localization.Strings.Get("account.cancel");
        RefreshAccountButton(code);
    }

    private async void OnAccountButtonClick(object sender, RoutedEventArgs e)
    {
        // A link is in progress: this click cancels it instead of starting another one.
        if (_accountLinkCts is { } pending)
        {
            // Cancelling the pending token ends the running LinkAccountAsync, whose own finally
            // clears the state.
            await pending.CancelAsync();
            return;
        }
        if (_hub.Account.IsLinked)
        {
            // The button stays disabled during the unlink so a second click cannot start another
            // unlink.
            AccountButton.IsEnabled = false;
            await _hub.Account.UnlinkAsync();
            AccountButton.IsEnabled = true;
            return;
        }
        await LinkAccountAsync();
    }

    /// <summary>Runs the device-code link while the window stays usable. Returns true when the account is linked.</summary>
    private async Task<bool> LinkAccountAsync()
    {
        // Setting the source first marks the link as running, so RefreshAccount and
        // RefreshAccountButton show the linking state and a click on the button cancels it.
        _accountLinkCts = new CancellationTokenSource();
        AccountText.Text = Lanlevan.Core.Localization.Strings.Get("account.starting");
        AccountText.Foreground = (Brush)FindResource("TextSecondary");
        AccountButton.Content = Lanlevan.Core.Localization.Strings.Get("account.cancel");
        RefreshAccountButton(null);
        string? error;
        try
        {
            error = await _hub.Account.LinkAsync(_accountLinkCts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancel counts as no error, so the display goes back to the normal not-linked text
            // instead of showing a failure.
            error = null;
        }
        finally
        {
            _accountLinkCts.Dispose();
            // The source is cleared before RefreshAccount, which returns early while it is set and
            // would otherwise leave the linking text on screen.
            _accountLinkCts = null;
        }
        RefreshAccount();
        if (error is not null)
        {
            // An error key replaces the refreshed text with its localized message until the next
            // refresh.
            AccountText.Text = Lanlevan.Core.Localization.Strings.Get(error);
            AccountText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x52, 0x52));
        }
        // The result comes from the account state, not from the error, so a cancelled or failed
        // link returns false.
        return _hub.Account.IsLinked;
    }

    /// <summary>Shows the link banner and the not-linked card for the relay's access state.</summary>
    private void ShowAccess()
    {
        var access = _hub.Relay.Access;
        // The banner shows only when the relay reports LinkSoon, the user has not dismissed it and
        // no account is linked. The not-linked card depends on the access state alone.
        LinkSoonBanner.Visibility = access == RelayAccess.LinkSoon && !_linkSoonDismissed && !_hub.Account.IsLinked
            ? Visibility.Visible : Visibility.Collapsed;
        NotLinkedCard.Visibility = access == RelayAccess.NotLinked ? Visibility.Visible : Visibility.Collapsed;
        RelayIcon.Refresh();
    }

    /// <summary>Opens the Settings tab and starts the lanlevan.gg link.</summary>
    private void OnLinkForNetworkClick(object sender, RoutedEventArgs e)
    {
        Tabs.SelectedIndex = 6;
        // The link starts only when none is running and no account is linked; otherwise the click
        // just opens the tab, because OnAccountButtonClick would cancel or unlink.
        if (_accountLinkCts is null && !_hub.Account.IsLinked)
        {
            OnAccountButtonClick(AccountButton, new RoutedEventArgs());
        }
    }

    private void OnLinkSoonDismissClick(object sender, RoutedEventArgs e)
    {
        // The dismissal lives in a field and ShowAccess reads it on every call, so the banner
        // stays hidden after later access changes.
        _linkSoonDismissed = true;
        ShowAccess();
    }
}

/*
 * The window's frame around the pages: the tab buttons, the window's place on screen, the
 * settings and voice pages' first fill, the preset picker and menu list, the rewards list, the
 * Twitch connect/sign-out button, the site integrations line, the themes (pick, install, remove,
 * accent), and the hub events the constructor subscribes (log, connection, presets, custom effects).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Themes;
using Lanlevan.Hub.Voice;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>Most log lines the window keeps.</summary>
    private const int LogLineLimit = 500;

    /// <summary>True while ConnectTwitchAsync runs.</summary>
    private bool _twitchConnecting;

    /// <summary>True when the window was maximized before it was minimized (the tray shows it so again).</summary>
    public bool WasMaximized { get; private set; }

    // ----- tabs -----

    /// <summary>One flared tab button per page; a click switches the page, and a page switched in
    /// code checks its button. Each switch plays the page animation.</summary>
    private void BuildTabs()
    {
        for (int i = 0; i < Pages.Length; i++)
        {
            int index = i;
            var tab = new RadioButton
            {
                Style = (Style)FindResource("FlaredTab"),
                Content = Strings.Get(Pages[i].Key),
                GroupName = "Pages",
                Tag = Pages[i].Icon is { } icon ? TryFindResource(icon) : null,
                // Neighbours overlap by their flares (see FlaredTab).
                Margin = new Thickness(i == 0 ? 0 : -39, 0, 0, 0),
            };
            tab.Checked += (_, _) =>
            {
                if (Tabs.SelectedIndex == index) return;
                SnapshotPage();
                Tabs.SelectedIndex = index;
            };
            _tabs.Add(tab);
            TabStrip.Children.Add(tab);
        }
        Tabs.SelectionChanged += (_, e) =>
        {
            // Selection changes of lists inside the pages bubble up here too.
            if (e.OriginalSource != Tabs) return;
            int index = Tabs.SelectedIndex;
            if (index >= 0 && index < _tabs.Count) _tabs[index].IsChecked = true;
            AnimatePageIn(index);
        };
        if (Tabs.SelectedIndex >= 0 && Tabs.SelectedIndex < _tabs.Count) _tabs[Tabs.SelectedIndex].IsChecked = true;
    }

    // ----- the window's place -----

    /// <summary>Puts the window where it was last closed and saves the place (a second after the
    /// last move or resize) while it runs.</summary>
    private void RestorePlacement()
    {
        var config = _hub.Config;
        if (config.WindowWidth >= MinWidth && config.WindowHeight >= MinHeight)
        {
            Width = config.WindowWidth;
            Height = config.WindowHeight;
        }
        _placementSave = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _placementSave.Tick += (_, _) =>
        {
            _placementSave.Stop();
            var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            config.WindowLeft = bounds.Left;
            config.WindowTop = bounds.Top;
            config.WindowWidth = bounds.Width;
            config.WindowHeight = bounds.Height;
            config.WindowMaximized = WindowState == WindowState.Maximized || (WindowState == WindowState.Minimized && WasMaximized);
            _hub.SaveConfigSoon();
        };
        LocationChanged += (_, _) => SchedulePlacementSave();
        SizeChanged += (_, _) => SchedulePlacementSave();
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Minimized) WasMaximized = WindowState == WindowState.Maximized;
            SchedulePlacementSave();
        };
        WasMaximized = config.WindowMaximized;
        Loaded += (_, _) => { if (config.WindowMaximized) WindowState = WindowState.Maximized; };
    }

    /// <summary>Places the window at its saved spot when that is on a screen, else centred on
    /// <paramref name="centre"/> (the point the boot card was shown at), kept inside the work area.</summary>
    public void FitOnScreenAt(Point? centre)
    {
        var config = _hub.Config;
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        double width = Math.Min(Width, screen.Width), height = Math.Min(Height, screen.Height);
        if (config.WindowWidth > 0 && screen.Contains(new Point(config.WindowLeft + 40, config.WindowTop + 20)))
        {
            Left = config.WindowLeft;
            Top = config.WindowTop;
            return;
        }
        var at = centre ?? new Point(SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
            SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);
        Left = Math.Clamp(at.X - width / 2, screen.Left, Math.Max(screen.Left, screen.Right - width));
        Top = Math.Clamp(at.Y - height / 2, screen.Top, Math.Max(screen.Top, screen.Bottom - height));
    }

    // ----- settings and voice pages -----

    /// <summary>Fills the settings page's switches and pickers from the config.</summary>
    private void LoadSettingsTab()
    {
        _loadingSettings = true;
        try
        {
            StartArmedBox.IsChecked = _hub.Config.EffectsStartWithApp;
            CloseToTrayBox.IsChecked = _hub.Config.CloseToTray;
            KeepDockReadyBox.IsChecked = _hub.Config.KeepDockReady;
            RunAsAdminBox.IsChecked = _hub.Config.RunAsAdministrator;
            FillTabAnimationPicker();
        }
        finally { _loadingSettings = false; }
        RefreshRunAsAdminHint();
        LoadDevices();
        BuildThemeTiles();
        ShowThemeBackground();
        ThemeLibrary.Shared.Changed += () => Dispatcher.BeginInvoke(BuildThemeTiles);
        _ = AskThemeCatalogAsync();
    }

    /// <summary>Fetches the theme catalog, whose Changed redraws the tiles; a failure is only logged
    /// and the page keeps what it has.</summary>
    private async Task AskThemeCatalogAsync()
    {
        try { await ThemeLibrary.Shared.RefreshAsync(CancellationToken.None); }
        catch (Exception ex) { _hub.Log.Warn("Theme catalog: " + ex.Message); }
    }

    /// <summary>The effects' monitor and the input driver, as the setup offers them.</summary>
    private void LoadDevices()
    {
        var monitors = MonitorCatalog.All();
        MonitorPicker.ItemsSource = monitors;
        MonitorPicker.SelectedItem = monitors.FirstOrDefault(m => m.Index == _hub.Config.PunishmentMonitorIndex)
            ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
        MonitorPicker.SelectionChanged += (_, _) =>
        {
            if (MonitorPicker.SelectedItem is not MonitorInfo monitor || monitor.Index == _hub.Config.PunishmentMonitorIndex) return;
            _hub.Config.PunishmentMonitorIndex = monitor.Index;
            _hub.SaveConfig();
        };
        ShowDriverState();
        DriverButton.Click += async (_, _) =>
        {
            DriverButton.IsEnabled = false;
            DriverButton.Content = Strings.Get("setup.driver.installing");
            try
            {
                await InterceptionInstaller.InstallAsync();
                _hub.Log.Info("Input driver installed - it starts after a Windows restart.");
                Alert.Show(this, Strings.Get("setup.tab.driver"), Strings.Get("setup.driver.done"));
            }
            catch (Exception ex)
            {
                _hub.Log.Warn($"Input driver: {ex.Message}");
                Alert.Show(this, Strings.Get("setup.tab.driver"), string.Format(Strings.Get("setup.driver.failed"), ex.Message), AlertKind.Warning);
            }
            ShowDriverState();
        };

        // Installing is offered only while the driver is missing.
        void ShowDriverState()
        {
            var state = InputDriver.State;
            DriverButton.IsEnabled = state == DriverState.NotInstalled;
            DriverButton.Content = Strings.Get(state switch
            {
                DriverState.NotInstalled => "setup.tab.driver",
                DriverState.Pending => "setup.driver.pending",
                _ => "setup.driver.installed",
            });
        }
    }

    /// <summary>The label of a widget quality step.</summary>
    private static string WidgetQualityLabel(int step) => Strings.Get("settings.widgetQuality." + step);

    /// <summary>Fills the voice page from the config: listening, language and engine, the clip
    /// switches, the phrases, the keys, and the heard list.</summary>
    private void LoadVoiceTab()
    {
        _loadingVoice = true;
        try
        {
            var voice = _hub.Config.Voice;
            ListenBox.IsChecked = _hub.Config.VoiceCommandsEnabled;
            var languages = Enum.GetValues<Lanlevan.Core.Localization.Language>()
                .Where(language => SpeechModels.EnginesFor(language).Count > 0)
                .Select(language => new LanguageOption(language, Strings.NameOf(language))).ToList();
            ShownLanguageBox.ItemsSource = languages;
            ShownLanguageBox.SelectedItem = languages.FirstOrDefault(l => l.Language == voice.ShownLanguage);
            FillEngineBox();
            ClipsToChatBox.IsChecked = voice.ClipsToChat;
            WebhookBox.IsChecked = voice.WebhookEnabled;
            WebhookUrlBox.Text = voice.WebhookUrl;
            WebhookUrlBox.IsEnabled = voice.WebhookEnabled;
        }
        finally { _loadingVoice = false; }
        HeardList.ItemsSource = _heard;
        BuildPhraseChips();
        ShowClipHotkey();
        RefreshVoiceState();
    }

    // ----- presets -----

    /// <summary>The preset picker on the effects page: the active preset's name; a click opens the menu on it.</summary>
    private void LoadPresetPicker()
    {
        ShowActivePreset();
        Clicks.OnClick(PresetPicker, (_, e) =>
        {
            e.Handled = true;
            _pmSelected = _hub.Presets.Active is { } active ? $"u:{active.Id}" : null;
            ShowPresetMenu();
        });
    }

    private void ShowActivePreset() => PresetPickerText.Text = _hub.Presets.Active?.Name ?? Strings.Get("presets.untitled");

    /// <summary>Opens (or redraws) the preset menu: the user's presets, then the Lanlevan defaults
    /// not yet added, and the picked one's panel.</summary>
    private void ShowPresetMenu()
    {
        var rows = new List<PresetRow>();
        foreach (var preset in _hub.Presets.Presets)
        {
            bool active = preset.Id == _hub.Presets.ActiveId;
            rows.Add(new PresetRow($"u:{preset.Id}", preset.Name, active ? Strings.Get("presets.inUse") : "",
                active, _pmSelected == $"u:{preset.Id}"));
        }
        var added = _hub.Presets.Presets.Select(p => p.Origin).Where(o => o is not null).ToHashSet();
        foreach (var lanlevan in _hub.LanlevanPresets.Where(p => !added.Contains(p.Id)))
            rows.Add(new PresetRow(lanlevan.Id, lanlevan.Name.For(Strings.Current), Strings.Get("presets.notAdded"),
                false, _pmSelected == lanlevan.Id));
        // A key that no longer exists (a deleted preset) falls back to the active one.
        if (!rows.Any(r => r.IsSelected))
        {
            _pmSelected = _hub.Presets.Active is { } active ? $"u:{active.Id}" : rows.FirstOrDefault()?.Key;
            rows = rows.Select(r => r with { IsSelected = r.Key == _pmSelected }).ToList();
        }
        PmList.ItemsSource = rows;
        ShowPickedPreset();
        PresetMenu.Visibility = Visibility.Visible;
    }

    /// <summary>Presets changed in the hub: the picker, an open menu and the effect pages follow.</summary>
    private void OnPresetsChanged() => Dispatcher.BeginInvoke(() =>
    {
        ShowActivePreset();
        if (PresetMenu.Visibility == Visibility.Visible) ShowPresetMenu();
        LoadEffectsTab();
        LoadRewardsTab();
    });

    /// <summary>Custom effects changed: their tiles, the pickers that list effects, and the prices follow.</summary>
    private void OnCustomEffectsChanged() => Dispatcher.BeginInvoke(() =>
    {
        LoadEffectsTab();
        EffectChoices.Clear();
        foreach (var choice in BuildEffectChoices()) EffectChoices.Add(choice);
        LoadManualPanel();
        RefreshDonations();
    });

    /// <summary>Every effect as a choice, by its shown name.</summary>
    private static IEnumerable<EffectChoice> BuildEffectChoices() =>
        EffectCatalog.All.Select(effect => new EffectChoice(effect.Id, effect.DisplayName));

    /// <summary>Who an effect can go to: the streamer, each companion slot, a random player, everyone.</summary>
    private List<TargetOption> BuildTargetOptions()
    {
        var slots = new List<TargetSlot> { TargetSlot.Streamer };
        slots.AddRange(_hub.Roster.Slots.Select(s => s.Slot));
        slots.Add(TargetSlot.Random);
        slots.Add(TargetSlot.Everyone);
        TargetChoices = slots.Select(OptionFor).ToList();
        return TargetChoices;
    }

    /// <summary>The manual panel's run button: the picked effect on the picked target, now.</summary>
    private void OnManualRunClick(object sender, RoutedEventArgs e)
    {
        if (ManualEffectPicker.SelectedItem is EffectDefinition effect && ManualTargetPicker.SelectedItem is TargetOption target)
            _hub.FireManually(effect, target.Slot);
    }

    // ----- rewards -----

    /// <summary>The channel-point rewards list on the effects page and the refund switch.</summary>
    private void LoadRewardsTab()
    {
        RefundEverythingBox.IsChecked = _hub.Config.RefundEverything;
        RewardList.ItemsSource = null;
        RewardList.ItemsSource = _hub.Plan.Entries;
        bool shown = RewardGrid.Visibility == Visibility.Visible;
        RewardExpandText.Text = Strings.Get(shown ? "rewards.hide" : "rewards.show");
        RewardExpandRotation.Angle = shown ? -90 : 90;
    }

    // ----- Twitch -----

    /// <summary>The Twitch button: connects when signed out, signs out when signed in.</summary>
    private async void OnTwitchButtonClick(object sender, RoutedEventArgs e)
    {
        if (_hub.TwitchAccount is not null) await SignOutAsync();
        else await ConnectTwitchAsync(true);
    }

    /// <summary>Connects Twitch (stored login first, else the browser consent); a badge click while it
    /// runs cancels it through _connectCts.</summary>
    private async Task ConnectTwitchAsync(bool openBrowser)
    {
        _connectCts?.Cancel();
        var cts = _connectCts = new CancellationTokenSource();
        _twitchConnecting = true;
        RefreshConnectionButtons();
        try
        {
            await _hub.ConnectAsync(cts.Token, openBrowser);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _hub.Log.Info("Twitch sign-in cancelled.");
        }
        catch (Exception ex)
        {
            _hub.Log.Error("Could not connect to Twitch", ex);
        }
        finally
        {
            if (_connectCts == cts) _connectCts = null;
            cts.Dispose();
            _twitchConnecting = false;
        }
        RefreshTwitchAccount();
        RefreshConnectionButtons();
    }

    /// <summary>Signs Twitch out, stopping any reconnect first.</summary>
    private async Task SignOutAsync()
    {
        _connectCts?.Cancel();
        await _hub.SignOutAsync();
        RefreshTwitchAccount();
        RefreshConnectionButtons();
    }

    /// <summary>The Twitch button's text: the signed-in channel, or the link label.</summary>
    private void RefreshTwitchAccount()
    {
        TwitchButton.Content = _hub.TwitchAccount is { } login
            ? $"Twitch · {login} — {Strings.Get("platform.btn.unlink")}"
            : $"Twitch — {Strings.Get("platform.btn.link")}";
    }

    /// <summary>The connect buttons and badges after a connection change.</summary>
    private void RefreshConnectionButtons()
    {
        // A second connect is not started while one runs (the badge cancels it instead).
        TwitchButton.IsEnabled = !_twitchConnecting;
        RefreshPlatformButtons();
        RefreshVoteButton();
    }

    private void OnConnectionStateChanged(bool connected) => Dispatcher.BeginInvoke(() =>
    {
        RefreshTwitchAccount();
        RefreshConnectionButtons();
    });

    /// <summary>Twitch waits for the user to approve in the browser: the code to enter is logged
    /// and shown on the Twitch button.</summary>
    private void OnTwitchAuthorizationPending(string url, string code) => Dispatcher.BeginInvoke(() =>
    {
        _hub.Log.Info($"Twitch: approve the sign-in at {url} with code {code}.");
        TwitchButton.Content = $"Twitch — {code}";
    });

    /// <summary>The services linked to the site account, shown under the badges (only redrawn when they change).</summary>
    private void RefreshIntegrationButtons()
    {
        var linked = _hub.Account.Info?.LinkedIntegrations() ?? new Dictionary<string, string>();
        var shown = string.Join("\n", linked.Select(p => p.Key + "=" + p.Value));
        RefreshAccountButton(null);
        if (shown == _integrationsShown) return;
        _integrationsShown = shown;
        IntegrationsText.Text = string.Join("  ·  ", linked.Select(p => $"{p.Key}: {p.Value}"));
        IntegrationsText.Visibility = linked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLogEntry(LogEntry entry) => Dispatcher.BeginInvoke(() =>
    {
        _logLines.Add(entry.ToString());
        if (_logLines.Count > LogLineLimit) _logLines.RemoveRange(0, _logLines.Count - LogLineLimit);
    });

    // ----- themes -----

    /// <summary>Applies the chosen theme (a premium theme only with premium) and redraws the theme page.</summary>
    private void ApplyTheme()
    {
        AppSkins.Apply(_hub.Config, _hub.Account.Info?.Premium == true);
        BuildThemeTiles();
    }

    /// <summary>The window's background: the shown theme's picture or colour, else the palette's.</summary>
    private void ShowThemeBackground()
    {
        if (AppSkins.Shown is { } skin) Background = skin.Background;
        else SetResourceReference(BackgroundProperty, "Bg");
    }

    /// <summary>The accent colour choices above the theme cards; the first puts the theme's own accent back.</summary>
    private void BuildAccentSwatches()
    {
        AccentSwatches.Children.Clear();
        foreach (var hex in AppSkins.AccentChoices.Prepend(""))
        {
            bool chosen = _hub.Config.AccentColor == hex;
            var swatch = new Border
            {
                Width = 22, Height = 22, Margin = new Thickness(0, 0, 6, 0), CornerRadius = Palette.Corner(11),
                Background = hex == "" ? Brushes.Transparent : new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                BorderBrush = (Brush)FindResource(chosen ? "OutlineChosen" : "Outline"),
                BorderThickness = new Thickness(chosen ? 2 : 1), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = hex == "" ? Strings.Get("setting.menu.reset") : hex,
            };
            Clicks.OnClick(swatch, (_, e) =>
            {
                e.Handled = true;
                _hub.Config.AccentColor = hex;
                _hub.SaveConfig();
                ApplyTheme();
            });
            AccentSwatches.Children.Add(swatch);
        }
    }

    /// <summary>The built-in dark or light look.</summary>
    private void PickFreeTheme(AppTheme theme)
    {
        _hub.Config.Theme = theme;
        _hub.Config.ThemeSkin = "";
        _hub.SaveConfig();
        ApplyTheme();
    }

    /// <summary>A catalogue theme: installed first when needed; a premium theme without premium is refused.</summary>
    private async Task PickThemeAsync(ThemeCatalogEntry entry)
    {
        if (ThemeLibrary.Shared.Installed(entry.Id) is null)
        {
            await InstallThemeAsync(entry);
            if (ThemeLibrary.Shared.Installed(entry.Id) is null) return;
        }
        if (!ThemeLibrary.Shared.MayUse(entry.Id, _hub.Account.Info?.Premium == true))
        {
            ShowPremiumNeeded(_hub.Account.IsLinked ? "packs.premiumNeeded" : "packs.premiumNoAccount");
            return;
        }
        _hub.Config.ThemeSkin = entry.Id;
        _hub.SaveConfig();
        ApplyTheme();
    }

    /// <summary>A theme installed from a file (premium only, as AppSkins decides).</summary>
    private void PickFileTheme(InstalledTheme theme)
    {
        if (!ThemeLibrary.Shared.MayUse(theme.Manifest.Id, _hub.Account.Info?.Premium == true))
        {
            ShowPremiumNeeded(_hub.Account.IsLinked ? "packs.premiumNeeded" : "packs.premiumNoAccount");
            return;
        }
        _hub.Config.ThemeSkin = theme.Manifest.Id;
        _hub.SaveConfig();
        ApplyTheme();
    }

    /// <summary>Downloads a catalogue theme; its card shows the download meanwhile.</summary>
    private async Task InstallThemeAsync(ThemeCatalogEntry entry)
    {
        if (_themeLoading is not null) return;
        _themeLoading = entry.Id;
        BuildThemeTiles();
        try
        {
            await ThemeLibrary.Shared.InstallAsync(entry, _hub.Account.Token, CancellationToken.None);
            _hub.Log.Info($"Theme \"{entry.Name.Current}\" installed.");
        }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Theme {entry.Id}: {ex.Message}");
            Alert.Show(this, Strings.Get("setup.tab.theme"), Strings.Get("widgets.downloadFailed"), AlertKind.Error);
        }
        finally { _themeLoading = null; }
        ApplyTheme();
    }

    /// <summary>Removes a theme after asking; the built-in look comes back if it was shown.</summary>
    private void RemoveTheme(string id, string name)
    {
        if (!Alert.Ask(this, name, Strings.Get("packs.removeAsk"), Strings.Get("packs.remove"), Strings.Get("alert.no"), AlertKind.Warning)) return;
        ThemeLibrary.Shared.Remove(id);
        if (_hub.Config.ThemeSkin == id)
        {
            _hub.Config.ThemeSkin = "";
            _hub.SaveConfig();
        }
        ApplyTheme();
    }

    /// <summary>A theme file dropped on or opened with the window: installed (replacing an older copy
    /// after asking) and shown.</summary>
    private void InstallThemeFile(string path)
    {
        var title = Strings.Get("styleFile.title");
        try
        {
            var theme = ThemeLibrary.Shared.InstallFile(path, (old, manifest) =>
                Alert.Ask(this, title, string.Format(Strings.Get("styleFile.replace"), manifest.Name.Current),
                    Strings.Get("alert.replace"), Strings.Get("alert.no"), AlertKind.Question));
            if (theme is null) return;
            _hub.Config.ThemeSkin = theme.Manifest.Id;
            _hub.SaveConfig();
            ApplyTheme();
            Tabs.SelectedIndex = 6;
        }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Theme file {System.IO.Path.GetFileName(path)}: {ex.Message}");
            Alert.Show(this, title, string.Format(Strings.Get("styleFile.failed"), ex.Message), AlertKind.Error);
        }
    }

    /// <summary>The premium prompt: what is missing and where to get it.</summary>
    private void ShowPremiumNeeded(string key) =>
        Alert.Show(this, Strings.Get("packs.premium"), Strings.Get(key), AlertKind.Info);

    /// <summary>Asks the premium server about this PC's site account (its token is the key).</summary>
    private Task<PremiumStatus> CheckPremiumAsync() => PremiumCheck.CheckAsync(_hub.Account.Token ?? "", _hub.Log);
}

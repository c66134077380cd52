/*
 * Code-behind for the effect list's jump-marker rail, the per-effect settings overlay, the voting
 * and trigger tab, the widget sliders, the vote button and the manual-trigger pickers. Tiles open
 * the overlay through OpenEffectSettings, which fills its fields while _loadingEffect is set so
 * the change handlers ignore those writes; edits then reach _hub through the Commit and Save
 * methods, and closing commits every text field before _editing is cleared. The voting tab uses
 * _loadingVoting the same way. Markers rely on _markers and _sectionHeaders being filled before
 * PlaceMarkers runs, and _scrollAnimation holds at most one running scroll handler.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Voting;
using Path = System.Windows.Shapes.Path;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Services;
using Timer = System.Threading.Timer;
using WinFormsKeys = System.Windows.Forms.Keys;
using DrawingIcon = System.Drawing.Icon;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    private void BuildMarkers(List<EffectSection> sections)
    {
        // Clearing only the rail's children leaves _markers as it was, so calling this again
        // appends to _markers on top of any earlier entries.
        EffectMarkers.Children.Clear();

        foreach (var section in sections)
        {
            var marker = new Button
            {
                Style = (Style)FindResource("Btn"),
                Width = MarkerSize,
                Height = MarkerSize,
                Padding = new Thickness(0),
                ToolTip = section.Title,
                Content = new Path
                {
                    Data = section.Icon,
                    Width = 18,
                    Height = 18,
                    Stretch = Stretch.Uniform,
                    Fill = (System.Windows.Media.Brush)FindResource("Text"),
                },
            };
            // The lambda captures this loop's section, so each marker scrolls to its own header.
            marker.Click += (_, _) => ScrollToSection(section);

            EffectMarkers.Children.Add(marker);
            _markers.Add((section, marker));
        }

        // Marker ys are measured from the layout, so they redo whenever it changes.
        EffectMarkers.SizeChanged += (_, _) => PlaceMarkers();
        // The scroller's visibility changes before its layout is updated, so placement is queued
        // at Loaded priority to measure headers after layout has run.
        EffectScroller.IsVisibleChanged += (_, _) => Dispatcher.BeginInvoke(new Action(PlaceMarkers), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Headers move against the rail on every scroll, so marker positions are recomputed each time.
    /// </summary>
    private void OnEffectScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e) => PlaceMarkers();

    // Markers sit on the rail beside the scrollbar at their section's height,
    // kept apart so none of them overlap.
    private void PlaceMarkers()
    {
        double railHeight = EffectMarkers.ActualHeight;
        int n = _markers.Count;
        // With no markers, an unmeasured rail or a hidden scroller there is nothing meaningful to
        // measure, so earlier positions are left as they are.
        if (n == 0 || railHeight <= 0 || !EffectScroller.IsVisible) return;

        const double railMarkerSpacing = MarkerSize + 6; // each marker's slot, gap included
        for (int i = 0; i < n; i++)
        {
            var (section, marker) = _markers[i];
            // A section whose header is missing or hidden keeps its marker wherever it was last
            // placed.
            if (!_sectionHeaders.TryGetValue(section, out var header) || !header.IsVisible) continue;

            // The header's scroll position, pushed down past every marker above it
            // (stacking each at its own height would pile them all at the top).
            double natural = header.TranslatePoint(new System.Windows.Point(0, 0), EffectScroller).Y + (header.ActualHeight - MarkerSize) / 2;
            // Lowest allowed top: the marker's own slot counted from the top of the rail, leaving
            // room for the i markers above it.
            double packed = i * railMarkerSpacing;
            // Highest allowed top: leaves room for this marker and the ones after it at the
            // bottom, with the trailing 6 px gap given back.
            double bottomBound = railHeight - (n - i) * railMarkerSpacing + 6;
            // Clamps the header-aligned position between the two bounds, and the lower bound wins
            // if the rail is too short for all slots. Example with a 30 px slot, a 300 px rail and
            // 3 markers: marker 0 with natural 250 gets bottomBound 300 - 90 + 6 = 216, so it sits
            // at 216.
            double top = Math.Max(packed, Math.Min(natural, Math.Max(packed, bottomBound)));
            Canvas.SetTop(marker, top);
        }
    }

    private void ScrollToSection(EffectSection section)
    {
        // Sections without a registered header cannot be scrolled to, so the click does nothing.
        if (!_sectionHeaders.TryGetValue(section, out var header)) return;

        // The header's offset inside the viewport plus the current offset gives its position in
        // the scrolled content. For example, an offset of 400 and a header 120 px down gives 520.
        double target = EffectScroller.VerticalOffset
            + header.TranslatePoint(new System.Windows.Point(0, 0), EffectScroller).Y;
        // Clamped so the animation never aims past either end. With a ScrollableHeight of 480, the
        // 520 above becomes 480.
        AnimateScroll(Math.Clamp(target, 0, EffectScroller.ScrollableHeight));
    }

    // Eases the scroller to the target by hand, one step per rendered frame.
    private void AnimateScroll(double to)
    {
        // Unhooks any animation still running so two handlers never fight over the offset. The new
        // one starts from wherever the old one stopped.
        if (_scrollAnimation != null) System.Windows.Media.CompositionTarget.Rendering -= _scrollAnimation;
        double from = EffectScroller.VerticalOffset;
        // Progress comes from elapsed wall-clock time rather than a frame count, so the scroll
        // takes 260 ms however often frames render.
        DateTime started = DateTime.UtcNow;
        const double duration = 260;

        _scrollAnimation = (_, _) =>
        {
            double t = Math.Min(1, (DateTime.UtcNow - started).TotalMilliseconds / duration);
            // Fast at first and slow near the end. At t = 0.5 the scroller has covered 1 - 0.125 =
            // 0.875 of the distance.
            double eased = 1 - Math.Pow(1 - t, 3); // ease-out cubic
            EffectScroller.ScrollToVerticalOffset(from + (to - from) * eased);
            // Once t reaches 1 the offset has been set exactly to the target, so the handler
            // removes itself and clears the field.
            if (t >= 1)
            {
                System.Windows.Media.CompositionTarget.Rendering -= _scrollAnimation;
                _scrollAnimation = null;
            }
        };
        System.Windows.Media.CompositionTarget.Rendering += _scrollAnimation;
    }

    private void OnEffectToggleClick(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is an EffectTile can toggle an effect.
        if (sender is not FrameworkElement fe || fe.Tag is not EffectTile tile) return;

        tile.Enabled = !tile.Enabled;
        // The disabled-id list is updated with the tile's new state negated, so enabling takes the
        // id off the list and disabling puts it on.
        HubService.SetListed(_hub.Config.DisabledEffectIds, tile.Effect.Id, !tile.Enabled);
        _hub.SaveConfig();
        // Rebuilds the manual pickers; they restore their previous selection by id.
        LoadManualPanel();
    }

    private void SetUpSliders()
    {
        // Coarser steps once a duration gets long.
        EsDuration.Round = seconds => seconds < 60 ? Math.Round(seconds) : seconds < 300 ? Math.Round(seconds / 5) * 5 : Math.Round(seconds / 15) * 15;
        EsDuration.Format = seconds => FormatDuration((int)seconds);
        EsDuration.ValueChanged += (_, _) => EsDurationText.Text = FormatDuration((int)EsDuration.Value);
        // The duration is only saved when the slider is committed; dragging just updates the
        // label.
        EsDuration.Committed += (_, _) => SaveEffectDuration();

        DockScaleSlider.Round = scale => Math.Round(scale, 2);
        DockScaleSlider.Format = scale => scale.ToString("0.##", CultureInfo.InvariantCulture) + "x";
        DockScaleSlider.ValueChanged += (_, _) =>
        {
            DockScaleText.Text = DockScaleSlider.Value.ToString("0.00", CultureInfo.InvariantCulture) + "x";
            // The scale is applied live while dragging without saving, and the write is skipped
            // while _loadingSettings is set.
            if (!_loadingSettings) _hub.SetDockScale(DockScaleSlider.Value, save: false);
        };
        // The committed value is applied again, this time saved.
        DockScaleSlider.Committed += (_, _) => _hub.SetDockScale(DockScaleSlider.Value, save: true);

        WidgetQualitySlider.Round = step => Math.Round(step);
        // Each whole step picks its own localized label by suffixing the step number to the key.
        WidgetQualitySlider.Format = step => Strings.Get("settings.widgetQuality." + (int)Math.Round(step));
        // The label follows the thumb as it moves; widgets only switch on commit.
        WidgetQualitySlider.ValueChanged += (_, _) => WidgetQualityText.Text = WidgetQualityLabel((int)Math.Round(WidgetQualitySlider.Value));
        WidgetQualitySlider.Committed += (_, _) => _hub.SetWidgetQuality((int)Math.Round(WidgetQualitySlider.Value));

        // Whole percentages.
        MasterVolumeSlider.Round = percent => Math.Round(percent);
        MasterVolumeSlider.Format = percent => $"{percent:0}%";
        MasterVolumeSlider.ValueChanged += (_, _) =>
        {
            MasterVolumeText.Text = $"{MasterVolumeSlider.Value:0}%";
            // The volume is applied live without saving unless settings are loading, like the dock
            // scale above.
            if (!_loadingSettings) _hub.SetMasterVolume((int)Math.Round(MasterVolumeSlider.Value), save: false);
        };
        // Only the released value is saved.
        MasterVolumeSlider.Committed += (_, _) => _hub.SetMasterVolume((int)Math.Round(MasterVolumeSlider.Value), save: true);

        // Values and labels are loaded from config after the handlers are wired, and the label
        // texts are written directly rather than left to ValueChanged.
        MasterVolumeSlider.Value = _hub.Config.MasterVolume;
        MasterVolumeText.Text = $"{_hub.Config.MasterVolume}%";
        WidgetQualitySlider.Value = _hub.Config.WidgetQuality;
        WidgetQualityText.Text = WidgetQualityLabel(_hub.Config.WidgetQuality);
        DockScaleSlider.Value = _hub.Config.DockScale;
        DockScaleText.Text = _hub.Config.DockScale.ToString("0.00", CultureInfo.InvariantCulture) + "x";
        DockUrlBox.Text = _hub.Widget.DockUrl;
        BuildDockMock();
    }

    private static string FormatDuration(int seconds)
    {
        string s = Strings.Get("unit.s"), m = Strings.Get("unit.m");
        // Uses the localized unit suffixes. For example, 45 gives 45 plus the seconds unit, 120
        // gives 2 plus the minutes unit, and 135 gives 2 minutes and 15 seconds.
        return seconds < 60 ? $"{seconds}{s}"
            : seconds % 60 == 0 ? $"{seconds / 60}{m}"
            : $"{seconds / 60}{m} {seconds % 60}{s}";
    }

    private void OnEffectSettingsClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is EffectTile tile) OpenEffectSettings(tile);
    }

    private void OpenEffectSettings(EffectTile tile)
    {
        // The "+" tile of a section carries no effect: it opens the editor of a new one.
        if (tile.Effect is not { } effect)
        {
            OpenCustomEditor(tile.AddGroup);
            return;
        }
        // _editing is set before the fields are filled so the Commit and Save methods know which
        // effect they belong to once loading ends.
        _editing = effect;
        // While this flag is set, every Commit, Save and click handler returns early, so writing
        // the fields below does not write back to config.
        _loadingEffect = true;
        try
        {
            EsIcon.Data = tile.Icon;
            EsTitle.Text = effect.DisplayName;
            EsDescription.Text = effect.Description;

            ShowEffectName(effect);
            EsDelete.Visibility = tile.IsCustom ? Visibility.Visible : Visibility.Collapsed;

            // An effect with no default duration is instant. It shows the instant label instead of
            // the duration slider.
            var hasDuration = effect.DefaultDuration > TimeSpan.Zero;
            EsDuration.Visibility = EsDurationHint.Visibility = EsDurationText.Visibility =
                hasDuration ? Visibility.Visible : Visibility.Collapsed;
            EsInstant.Visibility = hasDuration ? Visibility.Collapsed : Visibility.Visible;
            if (hasDuration)
            {
                // A stored duration outside the slider's range is shown at the nearest end;
                // nothing is saved unless the slider is later committed.
                EsDuration.Value = Math.Clamp(_hub.DurationFor(effect).TotalSeconds,
                    EsDuration.Minimum, EsDuration.Maximum);
                EsDurationText.Text = FormatDuration((int)EsDuration.Value);
            }

            EsPoints.Text = _hub.CostFor(effect).ToString();
            ShowEffectCooldown(effect);
            ShowEffectDonationPrice(effect);
            EsExcludeVoting.IsChecked = _hub.Config.ExcludedFromVoting.Contains(effect.Id);
            EsExcludeRewards.IsChecked = _hub.Config.ExcludedFromRewards.Contains(effect.Id);
            EsExcludeDonations.IsChecked = _hub.Config.ExcludedFromDonations.Contains(effect.Id);
            EsRefund.IsChecked = _hub.Config.RefundedRewards.Contains(effect.Id);

            // Only built-in effects in the Stream category get the on-stream option. For any other
            // effect the box is forced unchecked.
            bool streamable = effect.Category == EffectCategory.Stream && effect.Custom == null;
            EsStreamPanel.Visibility = streamable ? Visibility.Visible : Visibility.Collapsed;
            EsOnStream.IsChecked = streamable && _hub.EffectOnStream(effect.Id);
        }
        finally
        {
            // Reset in finally so one failed field does not leave every handler blocked.
            _loadingEffect = false;
        }

        EffectSettings.Visibility = Visibility.Visible;
    }

    private void CloseEffectSettings()
    {
        // The text fields commit only on Enter or on their own commit event, so pending edits are
        // flushed here. This has to happen before _editing is cleared, because each Commit returns
        // when _editing is null.
        CommitEffectPrice();
        CommitEffectDonationPrice();
        CommitEffectCooldown();
        CommitEffectName();
        _editing = null;
        EffectSettings.Visibility = Visibility.Collapsed;
    }


    private void OnEffectSettingsCloseClick(object sender, RoutedEventArgs e) => CloseEffectSettings();

    private void OnEffectSettingsBackdropClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only clicks on the overlay itself close it. Clicks that start in any child of the
        // overlay have another element as OriginalSource.
        if (ReferenceEquals(e.OriginalSource, EffectSettings)) CloseEffectSettings();
    }

    private void SaveEffectDuration()
    {
        if (_loadingEffect || _editing is not { } effect) return;
        _hub.SetDuration(effect, (int)EsDuration.Value);
    }

    private void OnEffectPriceKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) CommitEffectPrice();
    }

    private void OnEffectPriceCommitted(object sender, RoutedEventArgs e) => CommitEffectPrice();

    private void CommitEffectPrice()
    {
        if (_loadingEffect || _editing is not { } effect) return;

        // Keeps only the digits, so "1,500 pts" becomes 1500. Empty text, zero, or a number too
        // large for int leaves the cost unchanged.
        var digits = new string(EsPoints.Text.Where(char.IsDigit).ToArray());
        if (int.TryParse(digits, out var cost) && cost > 0 && cost != _hub.CostFor(effect))
            _hub.SetCost(effect, cost);

        // The box is always rewritten with the effective cost, which also discards rejected input.
        EsPoints.Text = _hub.CostFor(effect).ToString();
    }

    private void OnEffectDonationKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) CommitEffectDonationPrice();
    }

    private void OnEffectDonationCommitted(object sender, RoutedEventArgs e) => CommitEffectDonationPrice();

    /// <summary>
    /// An effect without its own donation price shows an empty box.
    /// </summary>
    private void ShowEffectDonationPrice(EffectDefinition effect) =>
        EsDonation.Text = _hub.Config.EffectDonationPrices.TryGetValue(effect.Id, out var p)
            ? p.ToString("0.##", CultureInfo.CurrentCulture) : "";

    private void CommitEffectDonationPrice()
    {
        if (_loadingEffect || _editing is not { } effect) return;
        // Strips a euro sign and turns a decimal comma into a point before parsing with the
        // invariant culture, so "4,99 €" becomes 4.99.
        var text = EsDonation.Text.Trim().Replace('€', ' ').Trim().Replace(',', '.');
        // Empty text passes null to the hub. Text that does not parse keeps the current price, or
        // null if there is none.
        decimal? price = text.Length == 0 ? null
            : decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p
            : _hub.Config.EffectDonationPrices.TryGetValue(effect.Id, out var cur) ? cur : null;
        _hub.SetDonationPrice(effect, price);
        ShowEffectDonationPrice(effect);
    }

    private void OnEffectCooldownKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) CommitEffectCooldown();
    }

    private void OnEffectCooldownCommitted(object sender, RoutedEventArgs e) => CommitEffectCooldown();

    private void OnEffectOnStreamClick(object sender, RoutedEventArgs e)
    {
        if (_loadingEffect || _editing is not { } effect) return;
        // Applied right away on click; this option is not flushed on close.
        _hub.SetEffectOnStream(effect, EsOnStream.IsChecked == true);
    }

    private void CommitEffectCooldown()
    {
        if (_loadingEffect || _editing is not { } effect) return;
        var digits = new string(EsCooldown.Text.Where(char.IsDigit).ToArray());
        // Digits only, so empty text or a digit run too long for int gives null.
        int? next = int.TryParse(digits, out var seconds) ? seconds : (int?)null;
        int? current = _hub.Config.EffectCooldowns.TryGetValue(effect.Id, out var c) ? c : (int?)null;
        // The hub is called only when the value differs from the stored one, so Enter followed by
        // the commit event does not set it twice.
        if (next != current) _hub.SetCooldown(effect, next);
        ShowEffectCooldown(effect);
    }

    private void ShowEffectCooldown(EffectDefinition effect)
    {
        EsCooldown.Text = _hub.Config.EffectCooldowns.TryGetValue(effect.Id, out var s) ? s.ToString() : "";
        // The hint shows the global default reward cooldown next to the per-effect box.
        EsCooldownHint.Text = string.Format(Strings.Get("effectSettings.cooldownHint"),
            CooldownText(_hub.Config.DefaultRewardCooldown));
    }

    private static string CooldownText(int seconds) =>
        seconds <= 0 ? Strings.Get("rewards.cooldownNone") : FormatDuration(seconds);

    private void OnEffectExclusionClick(object sender, RoutedEventArgs e)
    {
        if (_loadingEffect || _editing is not { } effect) return;
        // Any one checkbox click rewrites all four lists from the current checkbox states, then
        // saves once.
        HubService.SetListed(_hub.Config.ExcludedFromVoting, effect.Id, EsExcludeVoting.IsChecked == true);
        HubService.SetListed(_hub.Config.ExcludedFromRewards, effect.Id, EsExcludeRewards.IsChecked == true);
        HubService.SetListed(_hub.Config.ExcludedFromDonations, effect.Id, EsExcludeDonations.IsChecked == true);
        HubService.SetListed(_hub.Config.RefundedRewards, effect.Id, EsRefund.IsChecked == true);
        _hub.SaveConfig();
    }

    private void LoadVotingTab()
    {
        // Guards the change handlers while the controls are filled from config.
        _loadingVoting = true;
        try
        {
            var v = _hub.Config.Voting;
            IntervalSecondsBox.Text = v.IntervalSeconds.ToString();
            OptionCountBox.Text = v.OptionCount.ToString();
            // A mode that is not in TargetModes gives -1, which leaves the box with no selection.
            TargetModeBox.SelectedIndex = Array.IndexOf(TargetModes, v.TargetMode);

            TriggerVotingBox.IsChecked = _hub.Config.Triggers.Voting;
            TriggerRewardsBox.IsChecked = _hub.Config.Triggers.ChannelPoints;
            TriggerDonationsBox.IsChecked = _hub.Config.Triggers.Donations;

            RewardModeBox.SelectedIndex = Array.IndexOf(RewardModes, _hub.Config.RewardMode);
            RewardCooldownBox.Text = _hub.Config.DefaultRewardCooldown.ToString();

            RefreshTriggers();
        }
        finally
        {
            _loadingVoting = false;
        }

        // These run after the flag is cleared.
        LoadDonationsSection();
        RefreshWidgetControls();
    }

    private void OnVotingSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingVoting) return;

        var v = _hub.Config.Voting;
        // Out-of-range input is clamped and unparsable input keeps the old value. For example, "5"
        // becomes 10 seconds and "abc" keeps the current interval.
        v.IntervalSeconds = ParseOr(IntervalSecondsBox, v.IntervalSeconds, 10, 3600);
        v.OptionCount = ParseOr(OptionCountBox, v.OptionCount, 2, 9);
        if (TargetModeBox.SelectedIndex >= 0) v.TargetMode = TargetModes[TargetModeBox.SelectedIndex];

        _hub.SaveConfig();
        // Reloads the tab so the boxes show the values that were actually stored, such as 10 in
        // place of 5.
        LoadVotingTab();
    }

    private void OnTriggersChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingVoting) return;

        // All three flags are written from their boxes on any single change.
        _hub.Config.Triggers.Voting = TriggerVotingBox.IsChecked == true;
        _hub.Config.Triggers.ChannelPoints = TriggerRewardsBox.IsChecked == true;
        _hub.Config.Triggers.Donations = TriggerDonationsBox.IsChecked == true;
        _hub.SaveConfig();
    }

    private void OnMasterSwitchClick(object sender, RoutedEventArgs e)
    {
        _hub.SetTriggersArmed(MasterSwitch.IsChecked == true);
    }

    // The master switch marks the effect triggers below it as on or off.
    private void RefreshTriggers()
    {
        // The switch is re-synced from the hub's armed state and the dock's top bar is rebuilt to
        // match.
        MasterSwitch.IsChecked = _hub.TriggersArmed;
        Master.SetOn(TriggerRow, _hub.TriggersArmed);
        BuildDockTop();
    }

    private void OnRewardModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // No selection (-1) is ignored so RewardModes is never indexed out of range.
        if (_loadingVoting || RewardModeBox.SelectedIndex < 0) return;
        var mode = RewardModes[RewardModeBox.SelectedIndex];
        // Selecting the mode that is already set does not save.
        if (mode == _hub.Config.RewardMode) return;
        _hub.Config.RewardMode = mode;
        _hub.SaveConfig();
    }

    private void OnRewardCooldownKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) OnRewardCooldownChanged(sender, e);
    }

    private void OnRewardCooldownChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingVoting) return;
        // Clamped to 0 through one week (604800 s). For example, "900000" becomes 604800.
        var seconds = ParseOr(RewardCooldownBox, _hub.Config.DefaultRewardCooldown, 0, HubService.MaxRewardCooldown);
        // The box is normalized even when the value is unchanged.
        RewardCooldownBox.Text = seconds.ToString();
        if (seconds == _hub.Config.DefaultRewardCooldown) return;
        _hub.Config.DefaultRewardCooldown = seconds;
        _hub.SaveConfig();
    }

    private static int ParseOr(System.Windows.Controls.TextBox box, int fallback, int min, int max) =>
        int.TryParse(box.Text, out var v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>
    /// Queued on the dispatcher so the button is always updated on the UI thread, whatever thread
    /// raised the event.
    /// </summary>
    private void OnPollStateChanged(PollState _) => Dispatcher.BeginInvoke(RefreshVoteButton);
    private void OnChatStateChanged(bool _) => Dispatcher.BeginInvoke(RefreshVoteButton);

    private void RefreshVoteButton()
    {
        var running = _hub.Polls.IsRunning;
        // Gives a localized string key naming what blocks a vote, or null when nothing does.
        var blocker = _hub.VoteBlocker();

        VoteButton.Content = Strings.Get(running ? "vote.cancel" : "vote.start");
        // A running poll keeps the button enabled so it can be cancelled even when something
        // blocks a new vote.
        VoteButton.IsEnabled = running || blocker == null;
        ChatStatusText.Text = Strings.Get(blocker ?? "vote.chatConnected");
        ChatStatusText.Foreground = blocker == null ? Palette.Text : Palette.TextSecondary;
    }

    private void OnVoteToggleClick(object sender, RoutedEventArgs e)
    {
        if (_hub.Polls.IsRunning) _hub.CancelVote();
        else _ = _hub.StartVoteNow();
        RefreshVoteButton();
    }

    private void LoadManualPanel()
    {
        // Ids are remembered before the sources are replaced, so the same effect and target can be
        // selected again afterwards.
        var priorEffect = (ManualEffectPicker.SelectedItem as EffectDefinition)?.Id;
        var priorTarget = (ManualTargetPicker.SelectedItem as TargetOption)?.Slot;

        // Effects that inject input are listed only when input injection is allowed in config.
        var effects = EffectCatalog.All.Where(e => (!e.InjectsInput || _hub.Config.AllowInputInjection) && !_hub.Config.DisabledEffectIds.Contains(e.Id)).ToList();
        // The slots themselves don't depend on effect filters, so rebuilding from
        // scratch is the simplest way to keep them (and their order) current.
        var targets = BuildTargetOptions();

        ManualEffectPicker.ItemsSource = effects;
        // Falls back to the first item when the previous one is gone, or to null when the list is
        // empty.
        ManualEffectPicker.SelectedItem = effects.FirstOrDefault(x => x.Id == priorEffect) ?? effects.FirstOrDefault();

        ManualTargetPicker.ItemsSource = targets;
        ManualTargetPicker.SelectedItem = targets.FirstOrDefault(x => x.Slot == priorTarget) ?? targets.FirstOrDefault();
    }
}

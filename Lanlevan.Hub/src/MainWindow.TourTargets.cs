/*
 * Gives the main window its small helpers. These are a close handler for the watcher view, a check
 * for whether the settings tab is in view, localized caption helpers and a restartable timer for
 * saving window placement. Each Tour method returns the control or controls one guided tour step
 * points at, taken from named controls, from _tabs by index or from GroupAround. The nested row
 * and record types carry the data shown for donation pricing, custom actions, extra keys, audio
 * outputs and library tiles.
 */
using System.Windows;
using System.Windows.Controls;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    private void OnWatcherViewClosed(object? sender, EventArgs e)
    {
        // Drops the stored reference and unchecks the toggle, so the checkbox no longer shows a
        // view that has closed.
        _watcherView = null;
        WatcherViewBox.IsChecked = false;
    }

    private bool IsSettingsTabShowing()
    {
        // True only when the window is visible, not minimized, and the tab at index 6 is selected.
        // TourSettingsTab uses the same index in _tabs.
        return IsVisible && WindowState != WindowState.Minimized && Tabs.SelectedIndex == 6;
    }

    internal static TextBlock Caption(string key)
    {
        // Used for the text of captions, at a fixed size of 12.
        return new TextBlock { Text = Strings.Get(key), FontSize = 12 };
    }

    private void SchedulePlacementSave()
    {
        // Calls made before the window has loaded are ignored.
        if (IsLoaded)
        {
            // Stopping before starting restarts the countdown, so a burst of calls leads to a
            // single save after the last one.
            _placementSave.Stop();
            _placementSave.Start();
        }
    }

    internal static string Localize(string key) => Strings.Get(key);

    /// <summary>
    /// Three methods return the same switch, so three separate tour steps can point at it.
    /// </summary>
    private FrameworkElement TourMasterSwitchFirst() => MasterSwitch;

    private FrameworkElement TourMasterSwitchSecond() => MasterSwitch;

    private FrameworkElement TourMasterSwitchThird() => MasterSwitch;

    /// <summary>
    /// Gives the first three tabs, which come before the packs tab at index 3.
    /// </summary>
    private IEnumerable<FrameworkElement> TourFirstTabs() => _tabs.Take(3);

    private FrameworkElement TourSlotCards() => SlotCards;

    private FrameworkElement TourEffectScroller() => EffectScroller;

    private IEnumerable<FrameworkElement> TourEffectTiming() => [EsDurationRow, EsCooldownPanel];

    private IEnumerable<FrameworkElement> TourEffectRules() => [EsExclusions, EsRefundPanel];

    private FrameworkElement TourPresetPicker() => PresetPicker;

    private FrameworkElement TourTriggerRow() => TriggerRow;

    /// <summary>
    /// Highlights what GroupAround returns for the interval box, not the box itself.
    /// </summary>
    private FrameworkElement TourInterval() => GroupAround(IntervalSecondsBox);

    private FrameworkElement TourRewardMode() => GroupAround(RewardModeBox);

    private FrameworkElement TourManualPanel() => ManualPanel;

    private FrameworkElement TourPacksTab() => _tabs[3];

    private FrameworkElement TourPackLibraryGrid() => PackLibraryGrid;

    private IEnumerable<FrameworkElement> TourPackLibraryBar() => [PackLibraryBar, PackLibraryFilters, PackLibrarySort];

    private FrameworkElement TourLibraryRefresh()
    {
        // Index 1 needs at least two entries. With zero or one entry the tour falls back to
        // PackLibraryBar rather than going out of range.
        if (_refreshButtons.Count <= 1)
            return PackLibraryBar;
        return _refreshButtons[1].Item1;
    }

    /// <summary>
    /// When _libraryBack is null, the library bar is the target.
    /// </summary>
    private FrameworkElement TourLibraryBack() => _libraryBack ?? PackLibraryBar;

    private FrameworkElement TourPacksList() => PacksList;

    private FrameworkElement TourPackLibraryButton() => PackLibraryButtonHost;

    private FrameworkElement TourPackObsAdd() => PackObsAdd;

    private FrameworkElement TourPackManual() => PackManual;

    private FrameworkElement TourPackProfiles() => PackProfiles;

    private FrameworkElement TourPackSettings() => PackSettingsScroller;

    private IEnumerable<FrameworkElement> TourPackActions() => [PackReload, PackReset, PackRemove];

    private FrameworkElement TourOverlayTab() => _tabs[4];

    private IEnumerable<FrameworkElement> TourOverlayToggles() => [_overlayEnabled, _overlayCaptures, _overlayCaptureHint];

    private IEnumerable<FrameworkElement> TourOverlayList() => [_overlayAdd, _overlayList];

    private FrameworkElement TourOverlayEdit() => _overlayEdit;

    private FrameworkElement TourVoiceTab() => _tabs[5];

    private FrameworkElement TourVoiceTop() => VoiceTop;

    private FrameworkElement TourHeardBox() => HeardBox;

    private FrameworkElement TourVoiceClips() => VoiceClips;

    private FrameworkElement TourPlatformButtons() => PlatformButtons;

    private FrameworkElement TourAccountsIcon() => AccountsIcon;

    private FrameworkElement TourRelayIcon() => RelayIcon;

    private FrameworkElement TourIntegrationsGroup() => IntegrationsGroup;

    private FrameworkElement TourSettingsTab() => _tabs[6];

    private FrameworkElement TourMasterVolume() => GroupAround(MasterVolumeSlider);

    private FrameworkElement TourMonitorPicker() => GroupAround(MonitorPicker);

    private FrameworkElement TourDriverButton() => GroupAround(DriverButton);

    private FrameworkElement TourStartArmed() => GroupAround(StartArmedBox);

    private FrameworkElement TourApiExample() => GroupAround(ApiExampleBox);

    private FrameworkElement TourDockGroup() => DockGroup;

    private FrameworkElement TourReplayButton() => TourButton;

    /// <summary>
    /// Pairs the slot with the name the roster gives for it.
    /// </summary>
    private TargetOption OptionFor(TargetSlot slot) => new(slot, _hub.Roster.NameFor(slot));

    private sealed class DonationRow
    {
        /// <summary>
        /// PriceText, CooldownText and AimIndex can be set again after construction, while Effect
        /// and NotSoldText stay as given.
        /// </summary>
        public DonationRow(EffectDefinition effect, string price, string cooldown, int aim, string? notSold)
        {
            Effect = effect;
            PriceText = price;
            CooldownText = cooldown;
            AimIndex = aim;
            NotSoldText = notSold;
        }

        public EffectDefinition Effect { get; }

        public string Name => Effect.DisplayName;

        /// <summary>
        /// Worked out from the effect id on every read, so it follows the effect rather than a
        /// stored flag.
        /// </summary>
        public bool IsCustom => CustomEffect.IsCustomId(Effect.Id);

        public string PriceText { get; set; }

        public string CooldownText { get; set; }

        public int AimIndex { get; set; }

        public string? NotSoldText { get; }

        /// <summary>
        /// Any non-null NotSoldText dims the name to half opacity; null keeps it fully opaque.
        /// </summary>
        public double NameOpacity => NotSoldText != null ? 0.5 : 1;
    }

    public sealed record CustomActionChoice(CustomAction Action, string Name);

    /// <summary>
    /// Pairs an integer code with the label shown for it.
    /// </summary>
    public sealed record ExtraKeyChoice(int Code, string Label);

    private sealed record OutputChoice(string Id, string Name);
}

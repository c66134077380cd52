/*
 * Shows the settings the first-run walkthrough saved as a column of clickable rows and reports how
 * the window was left. Fill reads the hub's config and the monitor, microphone, platform and
 * driver state once, at construction, and turns each value into a localised row. Clicking a row
 * records its step in Edit, the bottom button sets Opened, and the close button sets neither; the
 * walkthrough reads these after the dialog returns.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Setup;

/// <summary>
/// Read-only summary of what the wizard just set up, last step of the first-run walkthrough. Every row jumps the walkthrough back to that step.
/// It reports the saved settings rather than taking them.
/// </summary>
public partial class FinishWindow : Window
{
    /// <summary>The running hub these rows are read from.</summary>
    private readonly HubService _hub;

    public FinishWindow(HubService hub)
    {
        _hub = hub;
        // Must run before Fill, because Fill adds rows to the Summary panel this creates.
        InitializeComponent();
        VersionText.Text = "1.8.0";
        // Deferred to Loaded because the native window handle does not exist yet while the
        // constructor runs.
        Loaded += (_, _) => RoundCorners();
        Fill();
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Two is DWMWCP_ROUND. Older Windows ignores it and keeps plain corners.</summary>
    private void RoundCorners()
    {
        var corners = 2;
        DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref corners, sizeof(int));
    }

    /// <summary>Set when a row was clicked, so the walkthrough knows which step to reopen.</summary>
    public SetupStep? Edit { get; private set; }

    /// <summary>Set by the final "open Lanlevan Hub" button rather than by a row or the close button, so the walkthrough knows to leave for the page editor instead of giving up.</summary>
    public bool Opened { get; private set; }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        // The bottom button is the only way Opened becomes true.
        Opened = true;
        Close();
    }

    /// <summary>Reads the saved settings into readable values.</summary>
    private void Fill()
    {
        var config = _hub.Config;
        // Looked up by the stored index; if no attached monitor has that index, the row shows a
        // dash.
        var monitor = MonitorCatalog.All().FirstOrDefault(m => m.Index == config.PunishmentMonitorIndex);
        var mics = MicrophoneCatalog.All();
        // An empty id is shown as whichever microphone the system marks as default.
        var mic = config.MainMicrophoneId.Length == 0
            ? mics.FirstOrDefault(m => m.IsDefault)
            : mics.FirstOrDefault(m => m.Id == config.MainMicrophoneId);
        var linked = _hub.Platforms.All.Where(p => p.Status.Linked).Select(p => p.Name).ToList();
        var driver = InputDriver.State == DriverState.NotInstalled ? Strings.Get("setup.driver.skip.title") : Strings.Get("setup.ready.installed");

        Row(SetupStep.Theme, "setup.tab.theme", Strings.Get(config.Theme == AppTheme.Light ? "setup.theme.light.title" : "setup.theme.dark.title"));
        // Indexes are shown one-based, so index 0 at 1920 by 1080 reads as "1. 1920×1080".
        Row(SetupStep.Devices, "setup.devices.monitor", monitor is null ? "-" : $"{monitor.Index + 1}. {monitor.Width}×{monitor.Height}");
        Row(SetupStep.Devices, "setup.devices.microphone", mic?.Name ?? Strings.Get("setup.mic.none"));
        Row(SetupStep.Platforms, "setup.tab.platforms", linked.Count == 0 ? Strings.Get("setup.finish.noneLinked") : string.Join(", ", linked));
        Row(SetupStep.Startup, "setup.tab.startup", Strings.Get(config.EffectsStartWithApp ? "setup.activation.startup.title" : "setup.activation.toggle.title"));
        Row(SetupStep.Rewards, "setup.tab.channel", Strings.Get(config.RewardMode switch
        {
            RewardAutoMode.CreateOnly => "setup.rewards.create.title",
            RewardAutoMode.DoNothing => "setup.rewards.nothing.title",
            _ => "setup.rewards.auto.title",
        }));
        Row(SetupStep.Driver, "setup.tab.driver", driver);
        Row(SetupStep.Admin, "setup.tab.admin", Strings.Get(config.RunAsAdministrator ? "setup.admin.yes.title" : "setup.admin.no.title"));
        // Read from the system's autostart entry rather than the config, so it reflects what is
        // actually registered.
        Row(SetupStep.Boot, "setup.tab.boot", Strings.Get(AutoStart.IsEnabled("Lanlevan Hub") ? "setup.autostart.yes.title" : "setup.autostart.no.title"));
        Row(SetupStep.Close, "setup.tab.close", Strings.Get(config.CloseToTray ? "setup.close.tray.title" : "setup.close.quit.title"));
    }

    /// <summary>One clickable settings row. The whole row is the hit target rather than the text.</summary>
    private void Row(SetupStep step, string labelKey, string value)
    {
        // A transparent rather than unset background makes the padding hit-testable, so a click
        // anywhere in the row lands.
        var row = new System.Windows.Controls.Border
        {
            CornerRadius = Palette.Corner(8), Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 1), Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = Strings.Get("setup.ready.change"),
        };

        // The label docks left and the value, as last child, fills the rest; long values are cut
        // with an ellipsis instead of pushing the label out.
        var grid = new System.Windows.Controls.DockPanel();
        var label = new System.Windows.Controls.TextBlock { Text = Strings.Get(labelKey), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
        System.Windows.Controls.DockPanel.SetDock(label, System.Windows.Controls.Dock.Left);

        var value13 = new System.Windows.Controls.TextBlock
        {
            Text = value, FontSize = 13, Margin = new Thickness(16, 0, 0, 0),
            TextAlignment = TextAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        value13.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");

        grid.Children.Add(label);
        grid.Children.Add(value13);
        row.Child = grid;

        // Set as a resource reference so the highlight follows theme changes while hovered;
        // MouseLeave replaces it with a plain transparent value.
        row.MouseEnter += (_, _) => row.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Highlight");
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        // Records the step before closing so the caller sees it once ShowDialog returns; Opened
        // stays false.
        row.MouseLeftButtonUp += (_, _) => { Edit = step; Close(); };

        Summary.Children.Add(row);
    }
}

/*
 * Runs the companion's only window, swapping between a pair panel and a connected panel in one
 * grid cell. The constructor wires a service's log, connection, pairing, give-up and reconnect
 * events to handlers that queue their screen changes on the window's dispatcher, while Connect and
 * Disconnect drive the service from button clicks or Enter. A shared _connecting flag ties them
 * together: it disables the pair controls during an attempt and stops a connection-drop event from
 * resetting the screen before the pairing result arrives. Closing either hides to the tray or
 * starts a deferred quit.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Ui;
using Lanlevan.Splash.Services;
using Lanlevan.Splash.Setup;

namespace Lanlevan.Splash;

/// <summary>
/// One small window, two panels. The pair screen (a 6-digit code and a button) and
/// the connected readout are just two <see cref="System.Windows.Controls.Grid"/>s
/// that swap places - there is no separate view model.
/// </summary>
public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Shared service that every handler reads and writes; the window never creates or replaces it.
    /// </summary>
    private readonly SplashService _splash;
    private readonly PanicHotkey _panicHotkey;
    /// <summary>
    /// True from the moment Connect hands off until a Show* method or OnReconnecting calls
    /// SetConnecting(false).
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Set once when a real quit is queued, so the close that follows is not cancelled into a hide.
    /// </summary>
    private bool _quitting;

    // Frozen so the two link-light colours don't get re-created on every glance at
    // the connected screen - they never change once the window is built.
    private static readonly Brush LinkUp = Frozen(63, 185, 80);
    private static readonly Brush LinkReturning = Frozen(210, 153, 34);

    public MainWindow(SplashService splash)
    {
        _splash = splash;
        InitializeComponent();
        // Written into VersionText, the small label beside the relay icon in the title strip.
        VersionText.Text = "1.8.0";
        StopAllButton.Content = Strings.Get("tray.stopAll");
        DisconnectButton.Content = Strings.Get("splash.disconnect");

        // Both are delegates rather than values, so the icon reads fresh health and server id each
        // time it asks.
        RelayIcon.Source = () => _splash.Health();
        RelayIcon.CurrentServer = () => _splash.ServerId;

        // Show us the code boss is connected by, not a blank box.
        CodeBox.Text = _splash.Config.PairingCode;
        // Runs before any handler is attached, so loading the saved volume cannot trigger a save.
        SetUpVolume();
        // Also gives ConnectButton its first label through SetConnecting, since the markup sets no
        // Content for it.
        ShowPairScreen();

        // Service events may be raised on any thread; each handler below queues its work through
        // Dispatcher.BeginInvoke so it touches controls only on the window's thread.
        _splash.Log.Entry += OnLogEntry;
        _splash.ConnectionStateChanged += OnConnectionStateChanged;
        _splash.Paired += OnPaired;
        _splash.GaveUp += OnGaveUp;
        _splash.Reconnecting += OnReconnecting;

        _panicHotkey = new PanicHotkey(() => _splash.Engine.StopAll(), 'O');
        // A failed registration only logs a warning; the window still opens and the Stop all
        // button works either way.
        if (!_panicHotkey.Register(this))
            _splash.Log.Warn("Ctrl+Alt+O is taken - the stop button still works.");

        // Deferred to Loaded because WindowInteropHelper.Handle is zero until the native window
        // exists.
        Loaded += (_, _) => RoundCorners();
    }

    /// <summary>
    /// The master-loudness slider's wiring - the drag is smoothed by
    /// <see cref="MagnetSlider"/>, but this is what keeps the number beside it, the
    /// whole-number rounding (so a persisted setting stays whole without clipping at
    /// 200), and the live-preview-but-deferred-save rule in step with it.
    /// </summary>
    private void SetUpVolume()
    {
        VolumeSlider.Round = p => Math.Round(p);
        VolumeSlider.Format = p => $"{p:0}%";
        // Set before the ValueChanged handler is attached, so the initial value does not write
        // Config or SoundEffects.
        VolumeSlider.Value = _splash.Config.MasterVolume;
        VolumeText.Text = $"{_splash.Config.MasterVolume}%";

        // Every settle preview-applies the volume, without touching disk: effects
        // already in flight pick up a changed level on their very next frame, so
        // what you hear while dragging is what the effect settles at. A drag does
        // NOT re-save per pixel - it saves once on release (Committed).
        //
        // One convention for the whole app: Settings' own Volume slider does the
        // same (apply live, save on release), so the two cannot disagree.
        VolumeSlider.ValueChanged += (_, _) =>
        {
            // Rounds, then clamps to 0..200: a value of 57.6 stores 58 and sets Master to 0.58,
            // and 250 stores 200 and sets Master to 2.0.
            _splash.Config.MasterVolume = (int)Math.Clamp(Math.Round(VolumeSlider.Value), 0, 200);
            SoundEffects.Master = _splash.Config.MasterVolume / 100.0;
            VolumeText.Text = $"{_splash.Config.MasterVolume}%";
        };
        // Committed fires once per drag, so disk sees one write per release rather than one per
        // ValueChanged.
        VolumeSlider.Committed += (_, _) => _splash.Save();
    }

    /// <summary>
    /// The OS rounds the borderless window's corners - the outer edge stays a clean
    /// strip of desktop instead of the old ~12px staircase of pixels that read as a
    /// rendering bug rather than a corner radius. An unhandled value (Win10, or ours
    /// fails) just leaves the corners square, the value it was.
    /// </summary>
    private void RoundCorners()
    {
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;
        int preference = DWMWCP_ROUND;
        // The HRESULT is discarded; a failed call leaves the window exactly as it was.
        _ = DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                                  DWMWA_WINDOW_CORNER_PREFERENCE, ref preference,
                                  sizeof(int));
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => OpenSettings();

    /// <summary>
    /// Opens Settings as a dialog over this window. The user asked for it to live
    /// here rather than going through the tray's "Settings" menu item: that's several
    /// clicks deep when the panel is already on screen and you just want to glance at
    /// what a section does.
    /// <para>
    /// The single-window app made the tray the only way back in, so the tray click
    /// stays too; both go through here, and setup refuses to open twice.
    /// </para>
    /// </summary>
    public void OpenSettings()
    {
        // A dialog, not Show(): Save rebuilds the engine, and doing that under a
        // live setup window is not something worth being clever about.
        var setup = new SetupWindow(_splash, firstRun: false);

        // Only when we are actually on screen. With the panel tucked away in the tray
        // setting an owner still centres setup over the hidden window's last spot -
        // which is exactly where it's about to pop up when the tray click reopens us.
        if (IsVisible)
        {
            setup.Owner = this;
            setup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Blocks here until setup closes, so nothing after this call runs while it is open.
        setup.ShowDialog();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Close raises OnClosing, and that is where this either quits or hides back to
        // the tray. One code path for the button, Alt+F4 and the taskbar menu.
        Close();
    }

    private void ShowPairScreen()
    {
        PairPanel.Visibility = Visibility.Visible;
        ConnectedPanel.Visibility = Visibility.Collapsed;
        SetConnecting(false);
    }

    private void ShowConnectedScreen(string name)
    {
        PairPanel.Visibility = Visibility.Collapsed;
        ConnectedPanel.Visibility = Visibility.Visible;
        SetConnecting(false);
        LinkDot.Fill = LinkUp;
        ConnectedText.Text = string.Format(Strings.Get("splash.connected"), name);
        // Clears any activity line left from an earlier session or from the reconnect hint.
        ActivityText.Text = "";
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Keeps the connected panel up but switches to the amber dot and reconnect text; OnLogEntry
    /// then leaves ActivityText alone while IsReconnecting holds.
    /// </summary>
    private void OnReconnecting() => Dispatcher.BeginInvoke(() =>
    {
        PairPanel.Visibility = Visibility.Collapsed;
        ConnectedPanel.Visibility = Visibility.Visible;
        SetConnecting(false);
        LinkDot.Fill = LinkReturning;
        ConnectedText.Text = Strings.Get("splash.reconnecting");
        ActivityText.Text = Strings.Get("splash.reconnecting.hint");
    });

    private void SetConnecting(bool connecting)
    {
        _connecting = connecting;
        // Disables the box as well as the button, so the code cannot change while an attempt is
        // running.
        ConnectButton.IsEnabled = !connecting;
        CodeBox.IsEnabled = !connecting;
        ConnectButton.Content = Strings.Get(connecting ? "splash.connecting" : "splash.connect");
    }

    /// <summary>Reads the code box and hands control to <see cref="SplashService"/>.</summary>
    public void Connect()
    {
        // Surrounding spaces are dropped, so " 123456 " is sent and saved as "123456"; an
        // all-space entry counts as empty.
        string code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            // Returns before saving, so an empty box never overwrites the stored code.
            ShowPairProblem(Strings.Get("splash.needCode"));
            return;
        }

        // Clears only the text; the Danger foreground from an earlier problem stays on the
        // TextBlock.
        PairStatusText.Text = "";

        // Save the code we're about to use - a later Save() elsewhere must not blank it
        // mid-connect and silently drop the pairing we are holding open.
        _splash.Config.PairingCode = code;
        _splash.Save();
        SetConnecting(true);
        _splash.Connect();
    }

    private void OnConnectClick(object sender, RoutedEventArgs e) => Connect();

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        // Ignores Enter during an attempt, so a held or repeated key cannot start a second
        // Connect.
        if (e.Key != Key.Enter || _connecting)
            return;

        // Marking the key handled keeps Enter from reaching anything else once it has started a
        // connect.
        e.Handled = true;
        Connect();
    }

    private void OnDisconnectClick(object sender, RoutedEventArgs e) => Disconnect();

    /// <summary>
    /// The connected screen's "Disconnect" - an explicit way off the link without
    /// quitting, which is the only way to use a pairing code against a DIFFERENT
    /// studio: reconnecting on its own just uses the code in the box, so changing
    /// this is how you move studios. A deliberate leave tells boss who we were
    /// first - see SplashService.DisconnectAsync.
    /// </summary>
    public async void Disconnect()
    {
        // The pair screen appears only after the service finishes disconnecting, resuming on the
        // window's thread.
        await _splash.DisconnectAsync();
        ShowPairScreen();
    }

    private void OnPaired(string name, string? error) => Dispatcher.BeginInvoke(() =>
    {
        if (error is not null)
        {
            // The pair screen goes up first, which also re-enables the box so the user can correct
            // the code the error refers to.
            ShowPairScreen();
            ShowPairProblem(error);
            return;
        }
        ShowConnectedScreen(name);
    });

    /// <summary>
    /// A drop that rolls into a reconnect passes through here too, which is what drops
    /// this back onto the pair screen for one flash until the new link comes up. Leave
    /// the screen alone while a click is in flight and <see cref="OnPaired"/> is about
    /// to settle which screen we belong on anyway.
    /// </summary>
    private void OnConnectionStateChanged(bool connected) => Dispatcher.BeginInvoke(() =>
    {
        // A drop that arrives while connected and idle returns to the pair screen; a reconnect is
        // drawn afterwards by OnReconnecting.
        if (!connected && !_connecting)
            ShowPairScreen();
    });

    private void OnGaveUp(string reason) => Dispatcher.BeginInvoke(() =>
    {
        // Calls ShowPairScreen before ShowPairProblem so the reason is written into a panel that
        // is already visible and enabled.
        ShowPairScreen();
        ShowPairProblem(reason);
    });

    private void ShowPairProblem(string message)
    {
        PairStatusText.Text = message;
        // Looked up by key through the resource tree, since the window's own markup defines no
        // Danger brush.
        PairStatusText.Foreground = (Brush)FindResource("Danger");
    }

    private void OnPanicClick(object sender, RoutedEventArgs e)
    {
        _splash.Engine.StopAll();
        // Clears the last log line so it no longer describes an effect that has just been stopped.
        ActivityText.Text = "";
    }

    private void OnLogEntry(LogEntry entry) => Dispatcher.BeginInvoke(() =>
    {
        // Visibility decides which screen the entry belongs to, because the pair and connected
        // panels are never shown together.
        if (ConnectedPanel.Visibility != Visibility.Visible)
        {
            // On the pair screen a problem is worth showing - it is why we have no link.
            if (entry.Level is LogLevel.Warn or LogLevel.Error)
                ShowPairProblem(entry.Message);
            // Info entries on the pair screen are dropped so they cannot replace a problem message
            // with routine text.
            return;
        }

        // While reconnecting the line under the device is the reconnect state, and a
        // log line must not paper over it - the user needs to see it working.
        if (!_splash.IsReconnecting)
            ActivityText.Text = entry.Message;
    });

    protected override void OnClosed(EventArgs e)
    {
        // Releases the Ctrl+Alt+O registration once the window is gone, so the key combination is
        // free again.
        _panicHotkey.Dispose();
        base.OnClosed(e);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // With "keep running" on, the X and Alt+F4 only ever hide us - the window is
        // our whole UI, so countering it would just reopen it. Hiding is deliberately
        // silent (a full-screen game is about to hide it too); the tray's right-click
        // menu is what quits properly.
        if (!_quitting && _splash.Config.CloseToTray)
        {
            // Cancelling keeps the window alive, and the tray can show it again with its state
            // intact.
            e.Cancel = true;
            Hide();
        }
        else if (!_quitting)
        {
            // Close for real from the next turn: this handler may still be inside the
            // icon's own right-click callback, and the quit takes the App and this
            // window, both of them members of the very objects that are mid-dispatch.
            // BeginInvoke, so the teardown happens on a clean stack rather than under
            // the frame that is still unwinding.
            _quitting = true;
            // The uncancelled close still continues through base.OnClosing; once _quitting is set,
            // any later close skips both branches and goes through as well.
            Dispatcher.BeginInvoke(() => ((App)System.Windows.Application.Current).Quit());
        }
        base.OnClosing(e);
    }
}

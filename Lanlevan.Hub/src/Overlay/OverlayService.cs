/*
 * Keeps the overlay in step with the saved configuration: each change edits the overlay items,
 * saves, and calls Apply, which turns every item with a reachable page into a placement and sends
 * one plan to the stage. The stage is created on first use on its own STA thread with its own
 * dispatcher, and every call into it is queued there through OnStage. Events the stage raises on
 * that thread are posted back to the UI dispatcher before they touch settings, status or the log.
 * Status text changes only through SetStatus.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Overlay;

/// <summary>
/// Owns the visualization layer: the widget pages drawn over the desktop by a single stage that
/// lives on its own thread.
/// </summary>
public sealed class OverlayService : IDisposable
{
    /// <summary>
    /// Sizes in pixels used when a widget has no manifest size.
    /// </summary>
    private const int DefaultWidth = 420;
    private const int DefaultHeight = 560;

    /// <summary>
    /// A function rather than a value, so each read sees the current configuration.
    /// </summary>
    private readonly Func<HubConfig> _config;
    private readonly WidgetServer _widget;
    private readonly PackLibrary _packs;
    private readonly AppLog _log;
    private readonly Action _save;
    private readonly Dispatcher _ui;

    private Thread? _thread;
    /// <summary>
    /// These are assigned on the overlay thread. EnsureThread waits until both are set before it
    /// returns.
    /// </summary>
    private Dispatcher? _dispatcher;
    private OverlayStage? _stage;
    private DateTime _lastLogged = DateTime.MinValue;
    /// <summary>
    /// Kept in memory only, so the overlay starts visible on every run.
    /// </summary>
    private bool _visible = true;

    public OverlayService(Func<HubConfig> config, WidgetServer widget, PackLibrary packs,
        AppLog log, Action save, Dispatcher ui)
    {
        _config = config;
        _widget = widget;
        _packs = packs;
        _log = log;
        _save = save;
        _ui = ui;
    }

    private OverlaySettings Settings => _config().Overlay;

    /// <summary>What the visualization layer is doing, for the interface.</summary>
    public string Status { get; private set; } = "";

    public event Action? Changed;
    public event Action<bool>? EditingChanged;
    public event Action<string>? StatusChanged;

    /// <summary>Whether the layout editor is open.</summary>
    public bool Editing { get; private set; }

    /// <summary>Everything that can be placed. Packs change, so this is not stored.</summary>
    public IReadOnlyList<(string Widget, string? Profile, string Name)> Sources()
    {
        // The two built-in pages come first, then each pack followed by one entry per profile. A
        // pack with two profiles adds three entries.
        List<(string, string?, string)> source = [("@poll", null, NameOf("@poll", null)), ("@history", null, NameOf("@history", null))];
        foreach (var pack in _packs.List())
        {
            source.Add((pack.Id, null, NameOf(pack.Id, null)));
            foreach (var profile in _packs.ProfilesOf(pack))
                source.Add((pack.Id, profile, NameOf(pack.Id, profile)));
        }
        return source;
    }

    /// <summary>A readable label, or the id when nothing is installed under it.</summary>
    public string NameOf(string widget, string? profile)
    {
        var name = widget switch
        {
            "@poll" => Strings.Get("overlay.poll"),
            "@history" => Strings.Get("overlay.history"),
            _ => _packs.Find(widget)?.Manifest.Name.Current ?? widget
        };
        // For example, a pack named "Clock" with profile "work" gives "Clock - work". A null or
        // empty profile gives the name alone.
        return string.IsNullOrEmpty(profile) ? name : $"{name} - {profile}";
    }

    /// <summary>Places a widget near the previous one, never on top of it.</summary>
    public OverlayItem Add(string widget, string? profile)
    {
        var size = _packs.Find(widget)?.Manifest.Size;
        // Positions and sizes are stored as fractions. Without a manifest size, a widget gets
        // 420/1920 = 0.21875 of the width and 560/1080 ≈ 0.52 of the height.
        double fraction = (size?.Width ?? DefaultWidth) / 1920.0;
        double fractionY = (size is null ? DefaultHeight : size.Height) / 1080.0;
        // The offset steps 0, 0.03, ... 0.15 with the item count and repeats after six items. With
        // 7 items, X becomes 0.05, unless the widget is so wide that X must be clamped to keep its
        // right edge at 1.
        double cascade = Settings.Items.Count % 6 * 0.03;
        var item = new OverlayItem
        {
            Widget = widget,
            Profile = profile,
            X = Math.Min(0.02 + cascade, Math.Max(0, 1 - fraction)),
            Y = Math.Min(0.2 + cascade, Math.Max(0, 1 - fractionY)),
            Width = Math.Min(fraction, 1.0),
            Height = Math.Min(fractionY, 1.0)
        };
        Settings.Items.Add(item);
        _save();
        Apply();
        return item;
    }

    public void Remove(string id)
    {
        // RemoveAll returns how many items matched. An unknown id changes nothing and raises no
        // event.
        if (Settings.Items.RemoveAll(i => i.Id == id) == 0) return;
        _save();
        Apply();
        Changed?.Invoke();
    }

    /// <summary>Opens or closes the layout editor while the overlay is enabled.</summary>
    public void ToggleEditing() { if (Settings.Enabled) OnStage(stage => stage.ToggleEditing()); }

    public void ToggleVisible()
    {
        if (!Settings.Enabled) return;
        _visible = !_visible;
        Apply();
    }

    /// <summary>Reconciles the picture with the configuration. Safe to call whenever something changes.</summary>
    public void Apply()
    {
        var settings = Settings;
        // While disabled with no stage yet, no thread or server is started. Once a stage exists, a
        // plan with Enabled false is still sent to it.
        if (!settings.Enabled && _stage is null) return;

        // The widget server is started on demand on the configured port. If it fails, the stage
        // keeps its previous plan.
        if (settings.Enabled && !_widget.IsRunning && !_widget.Start(_config().WidgetPort))
        {
            SetStatus(Strings.Get("overlay.noServer"));
            return;
        }

        List<OverlayPlacement> placements = [];
        foreach (var item in settings.Items)
        {
            var url = UrlOf(item);
            // Items whose pack or profile is no longer installed are skipped but stay in the
            // settings, so they appear again once it returns.
            if (url is null) continue;
            placements.Add(new OverlayPlacement(item.Id, NameOf(item.Widget, item.Profile), url,
                item.Monitor, item.X, item.Y, item.Width, item.Height, item.Opacity, item.Zoom));
        }

        // HiddenFromCapture is the inverse of the VisibleInCaptures setting.
        var plan = new OverlayPlan(settings.Enabled, _visible, placements, !settings.VisibleInCaptures);
        if (!settings.Enabled) SetStatus("");
        OnStage(stage => stage.Apply(plan));
    }

    private string? UrlOf(OverlayItem item)
    {
        // "@poll" and "@history" map to the server's own pages. Any other widget needs an
        // installed pack that has the requested profile.
        var widget = item.Widget == "@poll" ? _widget.Url
            : item.Widget == "@history" ? _widget.StatusUrl
            : _packs.Find(item.Widget) is { } pack && _packs.HasProfile(pack, item.Profile)
                ? _widget.PackUrl(item.Widget, item.Profile) : null;
        // Tells the page that it is drawn in the overlay.
        return widget is null ? null : widget + "?overlay";
    }

    private void OnStage(Action<OverlayStage> action)
    {
        EnsureThread();
        // BeginInvoke queues the call, so calls run in order on the overlay thread and the caller
        // does not wait. The stage is read when the call runs.
        _dispatcher!.BeginInvoke(() => { var stage = _stage; if (stage is not null) action(stage); });
    }

    private void EnsureThread()
    {
        // The thread is created at most once and runs until Dispose shuts its dispatcher down.
        if (_thread is not null) return;
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            // Monitor positions are physical pixels, so this thread is per-monitor aware.
            Native.SetThreadDpiAwarenessContext(-4);
            // Reading CurrentDispatcher here creates the dispatcher bound to this thread.
            _dispatcher = Dispatcher.CurrentDispatcher;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(_dispatcher));
            // The page can be gone by the time an event arrives. That must not end the host.
            _dispatcher.UnhandledException += (_, e) => { _log.Warn("Overlay: " + e.Exception.Message); e.Handled = true; };
            _stage = new OverlayStage(new OverlayStage.Options(
                Path.Combine(LanlevanPaths.DataDirectory, "webview-overlay"), true, true,
                Screens: Screens,
                EffectsRunning: () => ScreenOverlay.AnyRunning,
                Texts: () => new OverlayEditor.Texts(Strings.Get("overlay.editorHint"),
                    Strings.Get("overlay.editorEmpty"), Strings.Get("overlay.editorDone"))),
                _dispatcher);
            // Each handler is posted to the UI dispatcher, so settings, saving and the public
            // events never run on the overlay thread.
            _stage.Moved += move => _ui.BeginInvoke(new Action(() => OnMoved(move)));
            _stage.RemoveRequested += id => _ui.BeginInvoke(new Action(() => Remove(id)));
            _stage.EditingChanged += editing => _ui.BeginInvoke(new Action(() =>
            {
                Editing = editing;
                _log.Info(editing ? "Overlay: layout editor opened." : "Overlay: layout editor closed.");
                EditingChanged?.Invoke(editing);
            }));
            _stage.Measured += (bytes, cpu, count) => _ui.BeginInvoke(new Action(() => OnMeasured(bytes, cpu, count)));
            _stage.Failed += reason => _ui.BeginInvoke(new Action(() =>
            {
                _log.Warn("Overlay could not be shown: " + reason);
                SetStatus(string.Format(Strings.Get("overlay.failed"), reason));
            }));
            // Signals only after the stage and its handlers exist. Dispatcher.Run then processes
            // queued calls until shutdown.
            ready.Set();
            Dispatcher.Run();
        })
        { IsBackground = true, Name = "Lanlevan overlay" };
        // WPF objects need a single-threaded apartment.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait();
    }

    /// <summary>Called on the overlay thread whenever the page is redrawn.</summary>
    private static IReadOnlyList<OverlayScreen> Screens()
    {
        List<OverlayScreen> screens = [];
        screens.AddRange(MonitorCatalog.All().Select(m => new OverlayScreen(m.DeviceName, m.Left, m.Top, m.Width, m.Height, m.IsPrimary)));
        return [.. screens];
    }

    private void OnMoved(OverlayMove move)
    {
        // A move for an item that was removed meanwhile is ignored.
        var item = Settings.Items.FirstOrDefault(i => i.Id == move.Id);
        if (item is null) return;
        item.Monitor = move.Monitor;
        item.X = move.X;
        item.Y = move.Y;
        item.Width = move.Width;
        item.Height = move.Height;
        _save();
        // Sends the plan again with the stored position.
        Apply();
    }

    private void OnMeasured(long bytes, double cpu, int count)
    {
        if (!Settings.Enabled) return;
        // Integer division: 5,000,000 bytes shows as 4 MB.
        var megabytes = bytes / 1048576;
        SetStatus(string.Format(Strings.Get("overlay.status"), count, megabytes, cpu.ToString("0.0")));
        // The log would otherwise grow without limit on a machine that runs for days.
        if (DateTime.UtcNow - _lastLogged > TimeSpan.FromMinutes(5))
        {
            _lastLogged = DateTime.UtcNow;
            _log.Info($"Overlay: {count} widget(s), {megabytes} MB, {cpu:0.0}% CPU.");
        }
    }

    private void SetStatus(string status)
    {
        // Identical text is dropped, so listeners are not notified again on every measurement.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// What already uses the chord, by name: a widget's key binding or one of the overlay's own
    /// keys. Null when nothing does. Chords compare as text, ignoring case and spaces.
    /// </summary>
    public string? ChordConflict(string chord)
    {
        bool Same(string? other) => string.Equals(other?.Replace(" ", ""), chord.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        foreach (var (binding, pack, profile) in _packs.Bindings())
            if (Same(binding.Chord)) return NameOf(pack.Id, profile);
        if (Same(Settings.EditHotkey)) return Strings.Get("overlay.editHotkey");
        if (Same(Settings.ToggleHotkey)) return Strings.Get("overlay.toggleHotkey");
        return null;
    }

    public void Dispose()
    {
        var dispatcher = _dispatcher;
        // If the thread was never started, there is nothing to tear down.
        if (dispatcher is null) return;
        // The stage is torn down on the thread that created it.
        try { dispatcher.Invoke(() => _stage?.Dispose(), DispatcherPriority.Send, System.Threading.CancellationToken.None, TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { _log.Warn("Overlay did not close cleanly: " + ex.Message); }
        // Ends Dispatcher.Run so the thread can exit. This runs whether or not the stage disposal
        // finished within the two seconds.
        dispatcher.InvokeShutdown();
    }

    private static class Native
    {
        // -4 is the per-monitor aware v2 context.
        [DllImport("user32.dll")] public static extern nint SetThreadDpiAwarenessContext(nint context);
    }
}

/// <summary>One placement as the stage receives it: its page and where it is drawn.</summary>
internal sealed record OverlayPlacement(string Id, string Name, string Url, string Monitor,
    double X, double Y, double Width, double Height, int Opacity, int Zoom);

/// <summary>Everything the display needs.</summary>
internal sealed record OverlayPlan(bool Enabled, bool Visible, IReadOnlyList<OverlayPlacement> Items,
    bool HiddenFromCapture = true)
{
    /// <summary>
    /// A disabled plan with no items. HiddenFromCapture takes its default of true.
    /// </summary>
    public static readonly OverlayPlan Off = new(false, true, []);
}

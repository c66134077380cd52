/*
 * Keeps a set of overlay windows matched to the latest plan, and all of them share one browser
 * engine. Apply stores the plan and starts a reconcile pass. That pass drops windows that are no
 * longer wanted, starts or releases the engine, then places and styles each window from its stored
 * fractions on the current screens. While the editor is open, a drag moves the matching window
 * directly, and a finished drag is turned back into fractions and raised as Moved. Two dispatcher
 * timers run while windows exist: one re-raises windows and watches the monitor layout, and the
 * other reports the engine's memory and processor use.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Lanlevan.Hub.Overlay;

internal sealed class OverlayStage : IDisposable
{
    /// <summary>
    /// Screens, EffectsRunning and Texts are callbacks that are read again each time they are
    /// needed, so the stage never holds a stale monitor list.
    /// </summary>
    public sealed record Options(
        string DataFolder,
        bool Topmost,
        bool TakeFocus,
        Func<IReadOnlyList<OverlayScreen>> Screens,
        Func<bool> EffectsRunning,
        Func<OverlayEditor.Texts> Texts);

    public event Action<OverlayMove>? Moved;
    public event Action<string>? RemoveRequested;
    public event Action<bool>? EditingChanged;
    /// <summary>
    /// Carries private bytes, processor percent across all cores, and the window count; zeros are
    /// sent when the engine is dropped because the plan has no items.
    /// </summary>
    public event Action<long, double, int>? Measured;
    public event Action<string>? Failed;

    /// <summary>
    /// Lower bounds in pixels for a placed window's size; the screen's own width and height are the
    /// upper bounds.
    /// </summary>
    private const int SmallestWidth = 80;
    private const int SmallestHeight = 60;

    private readonly Options _options;
    private readonly Dictionary<string, OverlayWindow> _windows = [];
    private readonly DispatcherTimer _raise;
    private readonly DispatcherTimer _measure;
    private OverlayPlan _plan = OverlayPlan.Off;
    private OverlayBrowser? _browser;
    private OverlayEditor? _editor;
    /// <summary>
    /// _busy marks a reconcile in flight, _again asks it to loop once more, and _disposed ends both
    /// the loop and the per-window work.
    /// </summary>
    private bool _busy, _again, _disposed;
    private int _ticks;
    /// <summary>
    /// The monitor layout the windows were last placed against; Tick compares the current layout
    /// with it.
    /// </summary>
    private string _screensSeen = "";

    public OverlayStage(Options options, Dispatcher dispatcher)
    {
        _options = options;
        // Ticks every 250 ms; every eighth tick, about every two seconds, also checks the monitor
        // layout.
        _raise = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) => Tick(), dispatcher);
        _measure = new(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) => Measure(), dispatcher);
    }

    public bool Editing => _editor is not null;
    public IReadOnlyDictionary<string, OverlayWindow> Windows => _windows;
    public OverlayEditor? Editor => _editor;

    // The last plan wins: a call arriving while one is in flight runs the loop once more.
    public async Task ReconcileAsync()
    {
        // Calls arrive on the dispatcher thread, so another call can only get in at an await
        // inside StepAsync.
        if (_busy) { _again = true; return; }

        _busy = true;

        try
        {
            do
            {
                // Cleared before the step, so a request made during the step still causes one more
                // pass.
                _again = false;
                await StepAsync();
            }
            while (_again && !_disposed);
        }
        catch (Exception error)
        {
            // Only the message goes out and the loop stops; the next Apply starts a fresh pass.
            Failed?.Invoke(error.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task StepAsync()
    {
        // Read once, so a plan stored mid-step is applied whole by the repeat pass rather than
        // mixed with this one.
        OverlayPlan plan = _plan;
        IReadOnlyList<OverlayPlacement> wanted = plan.Enabled ? plan.Items : [];

        // The keys are copied first because removing entries while enumerating the dictionary
        // would throw.
        foreach (string id in _windows.Keys.Except(wanted.Select(w => w.Id)).ToList())
        {
            _windows[id].Dispose();
            _windows.Remove(id);
        }

        if (!plan.Enabled)
        {
            CloseEditor();
            _browser?.Dispose();
            _browser = null;
            _raise.Stop();
            _measure.Stop();
            return;
        }

        // One engine for the lot: every window is a view of its own page in it.
        if (wanted.Count > 0)
        {
            _browser ??= await OverlayBrowser.StartAsync(_options.DataFolder);
            if (_disposed) { _browser?.Dispose(); _browser = null; return; }
        }
        else if (_browser is not null)
        {
            // On but with no items: the engine is released and measuring stops.
            _browser.Dispose();
            _browser = null;
            _measure.Stop();
            // Zeros are sent because the stopped timer will send no further sample.
            Measured?.Invoke(0, 0, 0);
        }

        IReadOnlyList<OverlayScreen> screens = _options.Screens();
        // Editing forces windows visible even when the plan hides them.
        bool visible = plan.Visible || Editing;

        foreach (var item in wanted)
        {
            // Each await can let Dispose or another change in first, so work stops before it
            // touches released objects.
            if (_disposed || _browser is null) return;

            if (!_windows.TryGetValue(item.Id, out OverlayWindow? window))
            {
                window = await OverlayWindow.CreateAsync(_browser, _options.Topmost);
                if (_disposed) { window.Dispose(); return; }
                _windows[item.Id] = window;
            }

            // A window being dragged is not moved under the pointer.
            if (_editor?.DraggingId != item.Id)
            {
                Rectangle r = Place(item, screens);
                window.Place(r.Left, r.Top, r.Width, r.Height);
            }

            window.SetLook(item.Opacity, item.Zoom);
            window.SetHiddenFromCapture(plan.HiddenFromCapture);

            // An unchanged URL is left alone, so a pass does not reload every page.
            if (window.Url != item.Url)
                window.Navigate(item.Url);

            window.SetVisible(visible);
        }

        // The editor's frames come from the same placements and screens that the windows were just
        // placed with.
        _editor?.Update(Frames(wanted, screens));
        _screensSeen = Signature(screens);
        _raise.Start();
        if (_browser is not null) _measure.Start();
    }

    public void Apply(OverlayPlan plan)
    {
        _plan = plan;
        _ = ReconcileAsync();
    }

    // Fractions become a rectangle on the screen they were taken from. One not
    // attached any more goes onto the primary, and nothing is forgotten over it:
    // the fractions stay where they were, so putting the monitor back restores it.
    private static Rectangle Place(OverlayPlacement item, IReadOnlyList<OverlayScreen> screens)
    {
        OverlayScreen screen = screens.FirstOrDefault(s => s.Name == item.Monitor)
            ?? screens.FirstOrDefault(s => s.Primary)
            ?? screens[0];

        // The width and height are computed first, because the bounds for left and top depend on
        // them. For a 1920-wide screen at left 1920 with X 0.9 and Width 0.25, the width is 480
        // and the left edge would be 3648. That value is clamped to 3360, so the window slides
        // back to sit fully on the screen.
        int width = Math.Clamp((int)Math.Round(item.Width * screen.Width), SmallestWidth, screen.Width);
        int height = Math.Clamp((int)Math.Round(item.Height * screen.Height), SmallestHeight, screen.Height);
        int left = Math.Clamp(screen.Left + (int)Math.Round(item.X * screen.Width), screen.Left, screen.Left + screen.Width - width);
        int top = Math.Clamp(screen.Top + (int)Math.Round(item.Y * screen.Height), screen.Top, screen.Top + screen.Height - height);

        return new(left, top, width, height);
    }

    private static List<OverlayEditor.Frame> Frames(IReadOnlyList<OverlayPlacement> items, IReadOnlyList<OverlayScreen> screens)
        => [.. items.Select(i => new OverlayEditor.Frame(i.Id, i.Name, Place(i, screens)))];

    /// <summary>
    /// Any change in a monitor's name, position or size, or in their count or order, gives a
    /// different string.
    /// </summary>
    private static string Signature(IReadOnlyList<OverlayScreen> screens)
        => string.Join('|', screens.Select(s => $"{s.Name},{s.Left},{s.Top},{s.Width},{s.Height}"));

    // --- editing ---

    public void ToggleEditing()
    {
        // Opening needs the plan to be on; otherwise toggling does nothing.
        if (Editing) CloseEditor();
        else if (_plan.Enabled) OpenEditor();
    }

    private void OpenEditor()
    {
        IReadOnlyList<OverlayScreen> screens = _options.Screens();

        // Frames come from the plan's items, so every placement gets a frame even if its window
        // has not been created yet.
        _editor = new(screens, Frames(_plan.Items, screens), _options.Texts(), _options.Topmost, _options.TakeFocus);
        _editor.Moving += frame =>
        {
            // Straight from the drag: nothing reaches the store until it is over.
            if (_windows.TryGetValue(frame.Id, out var window))
                window.Place(frame.Bounds.Left, frame.Bounds.Top, frame.Bounds.Width, frame.Bounds.Height);
        };
        _editor.Committed += frame => Moved?.Invoke(Fractions(frame));
        _editor.RemoveRequested += id => RemoveRequested?.Invoke(id);
        // Queued rather than called directly, so the editor is disposed after its own event
        // handler has returned.
        _editor.DoneRequested += () => _raise.Dispatcher.BeginInvoke(new Action(CloseEditor));

        // While editing every window shows, whatever the plan says.
        foreach (var window in _windows.Values) window.SetVisible(true);

        _raise.Start();
        EditingChanged?.Invoke(true);
    }

    private void CloseEditor()
    {
        if (_editor is null) return;

        _editor.Dispose();
        _editor = null;
        // Visibility goes back to what the plan says, undoing the forced showing.
        foreach (var window in _windows.Values) window.SetVisible(_plan.Visible);

        EditingChanged?.Invoke(false);
    }

    private OverlayMove Fractions(OverlayEditor.Frame frame)
    {
        IReadOnlyList<OverlayScreen> screens = _options.Screens();
        Rectangle bounds = frame.Bounds;
        // The screen is chosen by the frame's centre. A frame at left 1800, 400 wide, has its
        // centre at 2000, which is on a monitor starting at 1920. That gives X = -120/1920 =
        // -0.0625, and Place later clamps it to the left edge.
        Point centre = new(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

        OverlayScreen screen = screens.FirstOrDefault(s => s.Bounds.Contains(centre))
            ?? screens.FirstOrDefault(s => s.Primary) ?? screens[0];

        return new OverlayMove(
            frame.Id,
            screen.Name,
            (bounds.Left - screen.Left) / (double)screen.Width,
            (bounds.Top - screen.Top) / (double)screen.Height,
            bounds.Width / (double)screen.Width,
            bounds.Height / (double)screen.Height);
    }

    private void Tick()
    {
        // Every eighth tick the monitor arrangement is compared with the one last
        // placed against; a change closes the editor and places everything again,
        // but never in the middle of a drag.
        if (++_ticks % 8 == 0 && !_busy && _editor?.DraggingId is null
            && Signature(_options.Screens()) != _screensSeen)
        {
            // A changed layout ends editing and re-places everything against the new screens.
            CloseEditor();
            _ = ReconcileAsync();
            return;
        }

        // Nothing is raised when windows are not topmost or while effects run.
        if (!_options.Topmost || _options.EffectsRunning()) return;

        // The editor is raised instead of the windows while it is open.
        if (_editor is not null)
            _editor.Raise();
        else if (_plan.Visible)
            foreach (var window in _windows.Values) window.Raise();
    }

    private void Measure()
    {
        if (_browser is null) return;

        try
        {
            var (bytes, cpu) = _browser.Measure();
            Measured?.Invoke(bytes, cpu, _windows.Count);
        }
        catch
        {
            // The environment is asked for its list again on every sample, so a
            // renderer that exited between two of them is simply not there now.
        }
    }

    public void Dispose()
    {
        // Set first, so a reconcile waiting at an await stops at its next check instead of using
        // released objects.
        _disposed = true;
        _raise.Stop();
        _measure.Stop();
        _editor?.Dispose();
        _editor = null;
        foreach (var window in _windows.Values) window.Dispose();
        _windows.Clear();
        _browser?.Dispose();
        _browser = null;
    }
}

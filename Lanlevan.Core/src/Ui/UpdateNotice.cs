/*
 * Keeps the one update a host window currently offers and the title-bar button that announces it.
 * A jittered periodic loop, a delayed look after something stops and an on-demand look all lead
 * into CheckAsync, which a one-slot semaphore holds to one run at a time. Its result is applied on
 * the window's dispatcher through Set, the single place that swaps the stored service and update,
 * shows or hides the button and raises Changed. OpenAsync hands the stored pair to UpdateWindow's
 * prompt and calls the exit action when the prompt says to proceed. Dispose cancels the shared
 * token, which every wait and loop observes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;

// The update a running app has found, shown as a button beside the title bar's controls
// until it is taken or withdrawn. One object per host window, so a found update outlives
// the prompt being opened and closed. The check runs off the UI thread and touches the UI
// only through the window's dispatcher.
namespace Lanlevan.Core.Ui;

public sealed class UpdateNotice : IDisposable
{
    // A filled download glyph: an arrow pointing down onto a bar.
    private static readonly Geometry Arrow = Geometry.Parse("M5 20h14v-2H5v2zM19 9h-4V3H9v6H5l7 7 7-7z");
    // Bright action green, frozen so one instance serves every button.
    private static readonly Brush Green = Frozen(Color.FromRgb(60, 192, 92));

    private readonly Window _window;
    private readonly FrameworkElement _beside;
    private readonly string _manifestName;
    private readonly TimeSpan _every;
    private readonly AppLog _log;
    /// <summary>
    /// Passed as-is to each UpdateService this class creates, rather than as a string read once
    /// here.
    /// </summary>
    private readonly Func<string> _token;
    /// <summary>
    /// Invoked only when the prompt resolves true, which is an accepted install or any Required
    /// release; the host decides how to shut down.
    /// </summary>
    private readonly Action _exit;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One slot: a second check waits here behind the first rather than running beside it, and the
    /// wait ends on Dispose through the stop token.
    /// </summary>
    private readonly SemaphoreSlim _checking = new(1, 1);
    /// <summary>
    /// Set with _update in Set only, so the prompt later downloads through the same service that
    /// read the manifest announcing this release.
    /// </summary>
    private UpdateService? _updates;
    private AvailableUpdate? _update;
    private Button? _button;
    // The prompt is open: its guard against opening twice.
    private bool _offering;

    public UpdateNotice(Window window, FrameworkElement beside, string manifestName,
        TimeSpan every, AppLog log, Func<string> token, Action exit)
    {
        _window = window;
        _beside = beside;
        _manifestName = manifestName;
        _every = every;
        _log = log;
        _token = token;
        _exit = exit;
    }

    // Raised when the offered version changes, so the host can redraw what lives outside
    // the window, such as the tray entry.
    public event Action? Changed;

    // The button's label in the app's language.
    public bool Pending => _update is not null;
    /// <summary>
    /// Formats the stored version, so version 2.1.0 gives "Update to 2.1.0"; with nothing pending
    /// the placeholder gets null and the text ends after "to".
    /// </summary>
    public string Label => string.Format(Russian ? "Обновить до {0}" : "Update to {0}",
        _update?.Version);

    private static bool Russian => Strings.Current == Language.Russian;

    // Check every `every`, jittered by up to a tenth either way, without asking: what is
    // announced is installed only on a decision.
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                // The wait is _every scaled by 0.9 to 1.1: with every at 60 minutes it lands
                // between 54 and 66. Dispose cancels it mid-wait, and the catch ends the loop
                // rather than running one more check.
                try { await Task.Delay(_every * (0.9 + Random.Shared.NextDouble() * 0.2), _stop.Token); }
                catch (OperationCanceledException) { break; }
                // CheckAsync catches its own failures, so one bad look does not end the loop.
                await CheckAsync();
            }
        });
    }

    // Check sometime soon after something stopped running: a release may have come out in
    // the meantime - this announces it without waiting for the next periodic look.
    public void Released()
    {
        _ = Task.Run(async () =>
        {
            // Random.Next excludes its upper bound, so the wait is 2 to 44 whole seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(2, 45)), _stop.Token); }
            catch (OperationCanceledException) { return; }
            await CheckAsync();
        });
    }

    // Check now, if one is not already going.
    public void LookNow() => _ = Task.Run(CheckAsync);

    // Show a found update in the bar at once, then open the prompt for it.
    public async Task OfferAsync(UpdateService updates, AvailableUpdate update)
    {
        // Set touches the button, so this must be called on the UI thread.
        Set(updates, update);
        await OpenAsync();
    }

    // Show the bar only; the prompt waits for the button.
    public void Hold(UpdateService updates, AvailableUpdate update) => Set(updates, update);

    // Open the prompt now, if a release is waiting and none is open.
    public async void Open() => await OpenAsync();

    private async Task OpenAsync()
    {
        // The _offering flag is set and cleared on the UI thread, so a second click while the
        // prompt's dialog runs returns here.
        if (_updates is null || _update is null || _offering)
        {
            return;
        }
        _offering = true;
        try
        {
            // Runs a modal dialog until the prompt resolves; true means the install went ahead or
            // the release is Required.
            if (await UpdateWindow.OfferAsync(_updates, _update, _log))
            {
                _exit();
            }
        }
        finally
        {
            // Cleared even if the prompt throws, otherwise no prompt could open again.
            _offering = false;
        }
    }

    // - At most one at a time, across the periodic look (Start), the look on release
    //   (Released) and the look on demand (LookNow), which interleave.
    private async Task CheckAsync()
    {
        // Read without locking: a check starting while the prompt is open is skipped, and one
        // already running tests the flag again before withdrawing.
        if (_offering)
        {
            return;
        }
        try
        {
            await _checking.WaitAsync(_stop.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            // A fresh service per look; Set keeps it only when it found something.
            var updates = new UpdateService(_log) { ManifestName = _manifestName, AccountToken = _token };
            var available = await updates.CheckAsync(_stop.Token);
            // Set and _offering belong to the UI thread, so the result is applied through the
            // dispatcher rather than from this pool thread.
            await _window.Dispatcher.InvokeAsync(() =>
            {
                if (available is not null)
                {
                    // Finding the same release again stores the newer service and refreshes the
                    // tooltip, but Changed stays quiet.
                    Set(updates, available);
                }
                else if (updates.LastManifest is not null && !_offering)
                {
                    // The manifest was readable and has nothing newer: whatever is offered
                    // no longer applies - withdraw it. A failed look has no manifest and
                    // changes nothing.
                    Set(null, null);
                }
            });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Offers nothing and shows nothing: it looks again next time.
            _log.Warn("Update: the check while running failed: " + e.Message);
        }
        catch (OperationCanceledException) { /* left running */ }
        finally
        {
            // Reached only after WaitAsync succeeded, since the cancelled wait returns before this
            // try.
            _checking.Release();
        }
    }

    private void Set(UpdateService? updates, AvailableUpdate? update)
    {
        // Compared after the swap: null to 2.0 or 2.0 to null raises Changed, 2.0 to 2.0 does not.
        var before = _update?.Version;
        _updates = updates;
        _update = update;
        if (update is null)
        {
            if (_button is not null)
            {
                // Collapsed rather than removed, so the same button serves the next release.
                _button.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            var button = EnsureButton();
            button.Visibility = Visibility.Visible;
            // Read after _update is stored, so the tooltip names the new version.
            button.ToolTip = Label;
        }
        if (before != update?.Version)
        {
            if (update is not null)
            {
                _log.Info($"Update: {update.Version} is out; offered in the title bar and the tray.");
            }
            Changed?.Invoke();
        }
    }

    // The arrow beside the given element: a bright action green, used for exactly one
    // control rather than painting the whole bar in it.
    private Button EnsureButton()
    {
        // Built once, on the first release offered, and reused afterwards.
        if (_button is not null)
        {
            return _button;
        }
        var glyph = new Path
        {
            Data = Arrow,
            Fill = Green,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
        };
        _button = new Button
        {
            Content = glyph,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        // The host's title-button style if it has one; otherwise the window caption's,
        // sized to match.
        if (_window.TryFindResource("TitleButton") is Style style)
        {
            _button.Style = style;
        }
        else if (_window.TryFindResource("BtnCaption") is Style caption)
        {
            _button.Style = caption;
            _button.Width = _button.Height = 28;
        }
        // Inside WindowChrome the caption area takes the clicks itself; this lets the button
        // receive them.
        WindowChrome.SetIsHitTestVisibleInChrome(_button, true);
        _button.Click += (_, _) => Open();
        // Inserted just ahead of _beside in its parent panel; with any other kind of parent the
        // button is built but left out of the visual tree.
        if (_beside.Parent is Panel panel)
        {
            panel.Children.Insert(panel.Children.IndexOf(_beside), _button);
        }
        return _button;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and can be shared by every button and thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Cancels the shared token: the periodic loop, pending delays, semaphore waits and a running
    /// check all end on it.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}

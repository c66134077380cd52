/*
 * Shows a borderless, transparent launch card and runs startup on it. Run shows the card and waits
 * for it to render. For each step it sets the caption, eases the bar most of the way through that
 * step's share, awaits the work, then moves the bar to the end of the share, and finally hands the
 * card and its centre on and closes it. OfferUpdateAsync swaps in an update offer and keeps the
 * window's centre fixed through size changes with the shared _anchor, then restores the boot
 * layout.
 */
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lanlevan.Core.Ui;

// The launch screen. It is shown while the startup jobs run, with a progress bar
// and a caption naming the current job:
//
//   logo   title      version
//          [ ████ progress ████ ]
//   caption
//
// While an anchor is set, the window keeps its centre there whenever its size
// changes.
public sealed class BootWindow : Window
{
    const double BootWidth = 264;

    static double BootHeight => Badge.CardHeight;

    Border _fill;
    readonly TextBlock _line;
    readonly FrameworkElement _layout;
    // Where the centre of the window should stay when its size changes.
    Point? _anchor;

    public Point Centre => new(Left + ActualWidth / 2, Top + ActualHeight / 2);

    // The width the fill has when the bar is full.
    double Full => System.Math.Max(0, (ActualWidth > 0 ? ActualWidth : Width) - 44);

    /// <summary>
    /// With no From set, the animation starts at the fill's current width, so each call carries on
    /// smoothly from the last. Example: with Full at 220 and fraction 0.45, the fill grows to 99.
    /// </summary>
    Task FillTo(double fraction, TimeSpan over, IEasingFunction easing)
    {
        var done = new TaskCompletionSource();

        var grow = new DoubleAnimation
        {
            To       = Full * System.Math.Clamp(fraction, 0, 1),
            Duration = new Duration(over),
            EasingFunction = easing,
        };

        // Resolves once the fill has reached its target.
        grow.Completed += (_, _) => done.TrySetResult();
        _fill.BeginAnimation(WidthProperty, grow);

        return done.Task;
    }

    public BootWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Foreground = Palette.Text;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;

        Width = BootWidth;
        Height = BootHeight;
        FontFamily = Badge.Font;
        UseLayoutRounding = true;

        _line = Badge.Caption("", 10);
        _line.TextTrimming = TextTrimming.CharacterEllipsis;
        // The layout is kept in _layout so OfferUpdateAsync can restore it after the offer has
        // replaced the content.
        Content = _layout = BuildLayout();

        // Holds the window's centre on the anchor while its size changes.
        SizeChanged += (_, e) =>
        {
            // With no anchor, a size change leaves the position alone.
            if (_anchor is not { } centre) return;
            Left = centre.X - e.NewSize.Width / 2;
            Top  = centre.Y - e.NewSize.Height / 2;
        };
    }

    // Shows the card centred on the given point, on top, with a full bar.
    public static BootWindow ShowAt(Point centre, string caption)
    {
        // Manual placement lets Left and Top take effect, and the fixed boot size is used because
        // ActualWidth is not known before Show.
        var window = new BootWindow
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = centre.X - (BootWidth / 2),
            Top  = centre.Y - (BootHeight / 2),
            Topmost = true,
        };
        window.Hold(caption);
        window.Show();
        window.FillNow(1);
        return window;
    }

    // The card alone, with a caption and nothing else running yet.
    public static BootWindow Open(string caption)
    {
        var window = new BootWindow();
        window.Hold(caption);
        window.Show();
        return window;
    }

    // Resolves once the dispatcher has worked through everything queued above
    // context-idle priority, rendering included.
    public Task Drawn() => Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle).Task;

    /// <summary>
    /// Passing null clears any running animation so the local width set below shows, and
    /// UpdateLayout gives Full a measured ActualWidth.
    /// </summary>
    void FillNow(double fraction)
    {
        _fill.BeginAnimation(WidthProperty, null);
        UpdateLayout();
        _fill.Width = Full * System.Math.Clamp(fraction, 0, 1);
    }

    // Offers the update on this window. Declining returns the card to its boot
    // layout; taking it starts the hand-over to the new build and waits for that
    // build to take the screen.
    public async Task<bool> OfferUpdateAsync(UpdateService updates, AvailableUpdate update, AppLog log)
    {
        UpdateHandover.Departure departure = null;
        // The current centre is anchored before the offer, so the card stays centred while the
        // offer content changes its size.
        _anchor = Centre;

        var result = UpdateWindow.OfferInAsync(this, updates, update, log, async path =>
        {
            // Without a hand-over the update is applied from this build.
            departure = await UpdateHandover.StartAsync(path, Centre, log);
            // The callback reports success when a hand-over started, or otherwise whatever
            // ApplyAndRestart returns.
            return departure != null || updates.ApplyAndRestart(path);
        });

        Badge.Fit(this);
        var decided = await result;

        // The centre is read again because the window may have moved during the offer, and the
        // boot size is placed around it; the anchor stays set.
        _anchor = Centre;
        Content = _layout;
        Width = BootWidth;
        Height = BootHeight;
        Left = _anchor.Value.X - (BootWidth / 2);
        Top  = _anchor.Value.Y - (BootHeight / 2);

        if (departure == null)
            return decided;

        using (departure)
        {
            Hold(Localization.Strings.Get("boot.newVersion"));
            FillNow(1);

            // The new build gets up to 30 seconds to take the screen.
            if (await departure.WaitForTakeoverAsync(TimeSpan.FromSeconds(30)))
                return true;

            // The new build exited without taking the card, so this build carries on.
            if (departure.Gone)
            {
                log.Error("The new build exited before it opened; carrying on with this one.");
                return false;
            }

            // The new build is still running but did not take the card in time.
            return true;
        }
    }

    /// <summary>
    /// The bar returns its fill through an out argument, so _fill is assigned here, not in the
    /// constructor.
    /// </summary>
    FrameworkElement BuildLayout()
    {
        var layout = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        layout.Children.Add(Badge.Logo());
        layout.Children.Add(Badge.Title());
        layout.Children.Add(Badge.Version("1.8.0"));
        layout.Children.Add(Badge.Bar(out _fill));
        layout.Children.Add(_line);

        return Badge.Card(layout);
    }

    public void Hold(string caption)
    {
        _line.Text = caption;
    }

    // How long the bar takes to catch up once a job is done.
    static readonly TimeSpan Catch = TimeSpan.FromMilliseconds(220);

    // How long the bar takes to move toward the end of a job's share while it runs.
    static readonly TimeSpan Creep = TimeSpan.FromSeconds(4);

    // Runs the startup jobs in order on the card, filling the bar as they go, then
    // hands the card and its centre to `onFinished` and closes it. `boot` is a card
    // already on screen to reuse; without one a new card is created.
    public static async void Run(IReadOnlyList<BootStep> steps, Func<BootWindow, Point, Task> onFinished,
                                 BootWindow boot = null)
    {
        boot ??= new BootWindow();
        boot.Show();
        // Waiting for the dispatcher lets the card render before the first job runs.
        await boot.Drawn();

        try
        {
            // Starting at zero clears any fill left on a reused card, such as the full bar from
            // ShowAt.
            if (steps.Count > 0) boot.FillNow(0);

            for (var i = 0; i < steps.Count; i++)
            {
                boot._line.Text = steps[i].Caption;

                // While the job runs, the bar moves most of the way through its share.
                var holding = (i + 0.8) / steps.Count;
                boot.FillTo(holding, Creep, new QuadraticEase { EasingMode = EasingMode.EaseIn });

                // A failing step does not stop the steps after it.
                try { await steps[i].Work(); }
                catch (System.Exception) { }

                var last = i == steps.Count - 1;
                var next = boot.FillTo((i + 1.0) / steps.Count, Catch,
                    new CubicEase { EasingMode = EasingMode.EaseIn });

                // The final fill completes before the card is handed over.
                if (last) await next;
            }

            await onFinished(boot, boot.Centre);
        }
        finally
        {
            // The card is closed after onFinished returns, and also when a step or the callback
            // throws.
            boot.Close();
        }
    }

}

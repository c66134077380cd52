/*
 * Replaces stepped wheel scrolling with eased scrolling for every pixel-scrolling ScrollViewer in
 * the process once Install has run. A wheel notch moves a target offset stored as an attached
 * property on the viewer, and ScrollTo starts one per-frame CompositionTarget.Rendering handler
 * that eases the real offset toward that target. Later notches and BringIntoView calls only move
 * the stored target, so a running animation chases the newest value. The handler clears the target
 * to NaN and unsubscribes when it arrives, which marks the viewer idle again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

/// <summary>
/// Shared eased wheel scrolling for the client windows: content scrolls smoothly instead
/// of the stepped jumps of a native ScrollViewer.
/// </summary>
public static class SmoothScroll
{
    // A couple of notches move more than one jumpy line
    private const double Step = 110d;

    // Fraction of the remaining distance covered per 60Hz frame
    private const double Ease = 0.2;

    // The eased target, kept ON the viewer (attached property) so repeated wheel events
    // all chase the same number - mid-animation reads would otherwise compound.
    private static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached(
        "Target", typeof(double), typeof(SmoothScroll), new PropertyMetadata(double.NaN));

    /// <summary>
    /// Guards Install: a class handler cannot be unregistered, so registering twice would run
    /// OnWheel twice per event.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Idempotent. Registers a class handler for the wheel on every ScrollViewer.
    /// </summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // A class handler runs for every ScrollViewer, and the wheel bubbles from inner viewers
        // outward, so the innermost viewer sees it first.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.MouseWheelEvent,
            new MouseWheelEventHandler(OnWheel));
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // A handled event means an inner viewer already scrolled for this gesture; a zero delta
        // would move nothing.
        if (e.Handled || e.Delta == 0) return;

        // Walk up from where the event was delivered: nested scroll views take the wheel
        // over their own area, and content that refuses to scroll has no ScrollableHeight
        for (var node = (DependencyObject?)sender; node != null; node = Parent(node))
        {
            // Skips non-viewers and viewers whose content fits, so the walk reaches an ancestor
            // that can actually move.
            if (node is not ScrollViewer viewer || viewer.ScrollableHeight <= 0) continue;

            // Content scrolling = not ours: the wheel stays unhandled with native behaviour.
            // A viewer already at this end of its range passes the wheel to its ancestors.
            if (viewer.CanContentScroll) return;
            // One notch is 120 delta units, so each notch moves Step pixels, with wheel-up
            // lowering the offset. From a target of 0, a delta of -240 gives 220, clamped into
            // 0..ScrollableHeight.
            double current = Target(viewer), target = Math.Clamp(current - e.Delta / 120d * Step, 0, viewer.ScrollableHeight);
            // When the clamped target barely differs, this viewer is already at that end and the
            // wheel goes on to its ancestors.
            if (Math.Abs(target - current) < 0.5) continue;
            ScrollTo(viewer, target);
            e.Handled = true; // one gesture, one scroll: nested ancestors must not move too
            return;
        }

        // no viewer could move: the wheel is still consumed
        e.Handled = true;
    }

    /// <summary>The running animation's end, or the live offset when idle (absorbing a
    /// native scrollbar-drag that bypassed us).</summary>
    private static double Target(ScrollViewer viewer) =>
        viewer.GetValue(TargetProperty) is double t && !double.IsNaN(t) ? t : viewer.VerticalOffset;

    // Popup children are not in the Visual tree - without the LogicalTree fallback the
    // walk would stop at the popup.
    private static DependencyObject? Parent(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);

    /// <summary>
    /// Keeps a focused widget visible: walks EVERY scroll viewer between it and the top of
    /// the tree (an editor may sit in a nested scroll view AND the page's), animating each
    /// one that hides it. Returns the total distance scrolled.
    /// </summary>
    public static double BringIntoView(FrameworkElement element, double margin = 24)
    {
        // An unloaded element has no layout to measure, so nothing scrolls and 0 is returned.
        if (!element.IsLoaded) return 0;
        double moved = 0;
        for (var node = Parent(element); node != null; node = Parent(node))
        {
            // Only loaded, pixel-scrolling viewers that can move and actually contain the element
            // take part.
            if (node is not ScrollViewer viewer || !viewer.IsLoaded || viewer.ScrollableHeight <= 0
                || viewer.CanContentScroll || !viewer.IsAncestorOf(element)) continue;
            // The element's top within this viewer's visible area, less what inner viewers are
            // about to scroll, since their animations have not moved the layout yet.
            var top = element.TransformToAncestor(viewer).Transform(new Point(0, 0)).Y - moved;
            var bottom = top + element.ActualHeight;
            var offset = viewer.VerticalOffset;
            double target;
            // With a 300px viewport and the default 24px margin, an element at 290 that is 40px
            // tall ends at 330. It fits and its top is visible, but 330 + 24 exceeds 300, so the
            // target becomes the offset plus 54.
            if (element.ActualHeight + margin * 2 > viewer.ViewportHeight || top - margin < 0) target = offset + top - margin; // top wins a small view
            else if (bottom + margin > viewer.ViewportHeight) target = offset + bottom + margin - viewer.ViewportHeight;
            else continue;
            // The target is clamped to the scrollable range, so an element near either end scrolls
            // only as far as the content allows.
            target = Math.Clamp(target, 0, viewer.ScrollableHeight);
            if (Math.Abs(target - offset) < 0.5) continue;
            // a nested viewer under this one scrolls too, which moves the element in THIS
            // viewer's space - carry that forward or the outer viewer undershoots
            moved += target - offset;
            ScrollTo(viewer, target);
        }
        return moved;
    }

    private static void ScrollTo(ScrollViewer viewer, double target)
    {
        // the animation's end lives ON the viewer: a burst of wheel notches (or a notch
        // during the animation) retargets THIS, never a second animation per event
        bool running = viewer.GetValue(TargetProperty) is double t && !double.IsNaN(t);
        // If an animation is already running, it reads the new target on its next frame, so no
        // second handler starts.
        viewer.SetValue(TargetProperty, target);
        if (running) return;
        // A zero last-frame time marks the first frame, which counts as exactly one 60Hz step.
        TimeSpan last = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;

        void OnFrame(object? s, EventArgs a)
        {
            var now = ((RenderingEventArgs)a).RenderingTime;
            // Elapsed time is measured in 60Hz frames: at 144Hz one frame is about 0.42 steps and
            // covers 1 - 0.8^0.42, about 9% of the rest. A stall is capped at 4 steps, about 59%,
            // so a long hitch cannot jump straight to the end.
            double steps = last == TimeSpan.Zero ? 1 : Math.Min((now - last).TotalSeconds * 60, 4);
            last = now;
            // A repeated RenderingTime gives zero steps, and that frame is skipped.
            if (steps <= 0) return;

            // The range may SHRINK mid-animation, so the destination follows it.
            // Read the FRESHEST target: a wheel notch during the animation retargets the
            // viewer, not this closure - chasing the captured value would cancel the notch.
            double dest = Math.Min((double)viewer.GetValue(TargetProperty), viewer.ScrollableHeight);
            double remaining = dest - viewer.VerticalOffset;
            // Within half a pixel, or once the viewer is unloaded, it snaps to the destination and
            // clears the target to NaN so the next ScrollTo starts a new animation. It also
            // unsubscribes, since the static Rendering event would otherwise keep calling this
            // closure and holding the viewer.
            if (Math.Abs(remaining) < 0.5 || !viewer.IsLoaded)
            {
                viewer.ScrollToVerticalOffset(dest);
                viewer.SetValue(TargetProperty, double.NaN);
                CompositionTarget.Rendering -= OnFrame;
                return;
            }
            // frame-rate compensated: same feel on 60 and 144Hz screens
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset + remaining * (1 - Math.Pow(1 - Ease, steps)));
        }
    }
}

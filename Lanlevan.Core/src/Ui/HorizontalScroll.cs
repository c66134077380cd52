/*
 * Turns wheel input on an enabled ScrollViewer into smooth horizontal motion. Each notch moves a
 * per-viewer target, and a per-frame rendering handler eases the offset toward that target. The
 * target lives in a private attached property where NaN means no motion is running. This lets the
 * wheel, BringIntoView and ScrollTo retarget a motion already in progress instead of starting a
 * second one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

/// <summary>Горизонтальная прокрутка колесом мыши — колесо <see cref="ScrollViewer"/> всегда тянет вертикалью, поэтому его разворачиваем в плавный горизонтальный ход.</summary>
public static class HorizontalScroll
{
	/// <summary>Пиксели на одну зубчатость колеса.</summary>
	private const double Step = 70;
	/// <summary>Доля оставшегося пути, проходимая за кадр.</summary>
	private const double Ease = 0.22;

	public static readonly DependencyProperty EnabledProperty =
		DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(HorizontalScroll),
			new PropertyMetadata(false, OnEnabledChanged));

	// Смещение, к которому направляется этот вид, — он дотягивается до него поэтапно, чтобы колесо ощущалось плавным ходом, а не
	// рывком.
	private static readonly DependencyProperty TargetProperty =
		DependencyProperty.RegisterAttached("Target", typeof(double), typeof(HorizontalScroll),
			new PropertyMetadata(double.NaN));

	public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
	public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

	private static void OnEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
	{
		if (o is not ScrollViewer viewer)
			return;
		// Unsubscribing first keeps the handler attached at most once when the flag is set to true
		// repeatedly.
		viewer.PreviewMouseWheel -= OnWheel;
		if ((bool)e.NewValue)
			viewer.PreviewMouseWheel += OnWheel;
	}

	private static void OnWheel(object sender, MouseWheelEventArgs e)
	{
		var viewer = (ScrollViewer)sender;
		if (viewer.ScrollableWidth <= 0)
			return;
		// Continuing from the pending target rather than the current offset lets quick notches add
		// up. Two downward notches of delta -120 push the target 2 × 70 = 140 pixels to the right.
		var target = viewer.GetValue(TargetProperty) is double t && !double.IsNaN(t) ? t : viewer.HorizontalOffset;
		ScrollTo(viewer, target - (double)e.Delta / 120 * Step);
		// Marking the event handled stops the viewer from also scrolling vertically.
		e.Handled = true;
	}

	/// <summary>Прокручивает вид так, чтобы элемент оказался в видимой области с отступом <paramref name="margin"/>.</summary>
	public static void BringIntoView(ScrollViewer viewer, FrameworkElement element, double margin = 24)
	{
		if (!element.IsLoaded || !viewer.IsLoaded)
			return;
		// Adding the current offset converts the element's position within the viewport into
		// content coordinates, which can be compared with offsets.
		var left = element.TransformToAncestor(viewer).Transform(new Point(0, 0)).X + viewer.HorizontalOffset;
		var right = left + element.ActualWidth;
		if (left - margin < viewer.HorizontalOffset)
			ScrollTo(viewer, left - margin);
		else if (right + margin > viewer.HorizontalOffset + viewer.ViewportWidth)
			ScrollTo(viewer, right + margin - viewer.ViewportWidth);
	}

	/// <summary>Плавно прокручивает вид к смещению; если ход уже идёт, лишь меняет его цель.</summary>
	public static void ScrollTo(ScrollViewer viewer, double offset)
	{
		// Clamping keeps the target within 0..ScrollableWidth, so the per-frame handler can
		// actually reach it.
		var target = Math.Clamp(offset, 0, viewer.ScrollableWidth);
		var wasAnimating = viewer.GetValue(TargetProperty) is double t && !double.IsNaN(t);
		viewer.SetValue(TargetProperty, target);
		// Ход уже идёт — он сам дотянется до новой цели.
		if (wasAnimating)
			return;
		CompositionTarget.Rendering += Tick;

		void Tick(object? sender, EventArgs e)
		{
			var to = (double)viewer.GetValue(TargetProperty);
			var remaining = to - viewer.HorizontalOffset;
			// Each frame covers 22% of the remaining distance, so a 100-pixel gap becomes 78, then
			// about 61. Once the gap is under half a pixel, or the viewer unloads, the offset
			// snaps to the target, the target resets to NaN and the handler unsubscribes.
			if (Math.Abs(remaining) < 0.5 || !viewer.IsLoaded)
			{
				viewer.ScrollToHorizontalOffset(to);
				viewer.SetValue(TargetProperty, double.NaN);
				CompositionTarget.Rendering -= Tick;
				return;
			}
			viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset + remaining * Ease);
		}
	}
}

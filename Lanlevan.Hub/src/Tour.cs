/*
 * The guided tour over the main window: one step at a time, a dimmed layer with a hole over the
 * step's controls and a card with its title, body and buttons (back, next, a detour into the step's
 * nested steps, close). A TourStep names its controls through lambdas that are called when the step
 * is shown, runs Before first (a page switch), and may frame a Context element (the visible tab).
 * The layer is added to the window's root Panel and removed when the tour ends; onEnd runs then.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;

namespace Lanlevan.Hub;

/// <summary>One tour step: text, the controls to light up and what to do before showing it.</summary>
public sealed record TourStep(string Title, string Body, Func<FrameworkElement?>? Target, Action? Before = null)
{
    /// <summary>Label of the button that enters <see cref="Detour"/>.</summary>
    public string? DetourLabel { get; init; }
    /// <summary>Name of the detour's topic, shown above the detour's steps.</summary>
    public string? DetourName { get; init; }
    /// <summary>Nested steps offered from this one.</summary>
    public List<TourStep>? Detour { get; init; }
    /// <summary>Several controls lit together, in place of (or beside) <see cref="Target"/>.</summary>
    public Func<IEnumerable<FrameworkElement?>>? Group { get; init; }
    /// <summary>Room left around the lit controls.</summary>
    public double Padding { get; init; } = 6;
    /// <summary>Extra content shown in the card under the body.</summary>
    public Func<UIElement>? Extra { get; init; }
    /// <summary>An element framed as the step's surroundings (the visible tab).</summary>
    public Func<FrameworkElement?>? Context { get; init; }
    /// <summary>Room around <see cref="Context"/>'s frame.</summary>
    public Thickness ContextInset { get; init; }
}

/// <summary>Runs a guided tour over a window.</summary>
public static class Tour
{
    private static Canvas? _layer;

    /// <summary>True while a tour (or its offer) is on screen.</summary>
    public static bool IsShowing { get; private set; }

    /// <summary>Asks whether to take the tour; <paramref name="answered"/> hears the answer, and a
    /// yes starts it.</summary>
    public static void Offer(Window owner, string title, string body, string yes, string no,
        List<TourStep> steps, Action<bool> answered, Action onEnd)
    {
        IsShowing = true;
        bool taken = Alert.Ask(owner, title, body, yes, no, AlertKind.Question);
        IsShowing = false;
        answered(taken);
        if (taken) Start(owner, steps, onEnd);
    }

    /// <summary>Shows the steps over <paramref name="owner"/> from the first one.</summary>
    public static void Start(Window owner, List<TourStep> steps, Action onEnd)
    {
        if (IsShowing || steps.Count == 0 || owner.Content is not Panel root) return;
        IsShowing = true;
        var layer = new Canvas { Background = Brushes.Transparent };
        Panel.SetZIndex(layer, 10000);
        Grid.SetRowSpan(layer, 100);
        Grid.SetColumnSpan(layer, 100);
        root.Children.Add(layer);
        _layer = layer;
        // Each entry is a list and the index shown in it; a detour pushes its own list.
        var trail = new Stack<(List<TourStep> Steps, int Index)>();
        trail.Push((steps, 0));

        void End()
        {
            root.Children.Remove(layer);
            layer.SizeChanged -= OnResize;
            _layer = null;
            IsShowing = false;
            onEnd();
        }

        void Go(int index)
        {
            var (list, _) = trail.Pop();
            if (index < 0) { if (trail.Count == 0) trail.Push((list, 0)); Show(); return; }
            if (index >= list.Count)
            {
                // The end of a detour goes back to the step it left from; the end of the tour ends it.
                if (trail.Count == 0) { End(); return; }
                Show();
                return;
            }
            trail.Push((list, index));
            list[index].Before?.Invoke();
            Show();
        }

        void Show()
        {
            // The page switch of Before lays out first; the step is drawn once layout has run.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (_layer != layer) return;
                var (list, index) = trail.Peek();
                Draw(layer, list[index], index, list.Count, trail.Count > 1,
                    back: () => Go(index - 1),
                    next: () => Go(index + 1),
                    detour: list[index].Detour is { Count: > 0 } detour
                        ? () => { trail.Push((detour, 0)); detour[0].Before?.Invoke(); Show(); }
                        : null,
                    close: End);
            });
        }

        void OnResize(object? sender, SizeChangedEventArgs e) => Show();
        layer.SizeChanged += OnResize;
        steps[0].Before?.Invoke();
        Show();
    }

    /// <summary>Bounds of an element in the layer, or null when it is not on screen.</summary>
    private static Rect? BoundsIn(Canvas layer, FrameworkElement? element)
    {
        if (element is null || !element.IsVisible || layer.Parent is not Visual root || !element.IsDescendantOf(root)) return null;
        try
        {
            return element.TransformToVisual(layer).TransformBounds(new Rect(element.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static void Draw(Canvas layer, TourStep step, int index, int count, bool inDetour,
        Action back, Action next, Action? detour, Action close)
    {
        layer.Children.Clear();
        double w = layer.ActualWidth, h = layer.ActualHeight;
        var targets = new List<FrameworkElement?>();
        if (step.Target?.Invoke() is { } target) targets.Add(target);
        if (step.Group is not null) targets.AddRange(step.Group());
        Rect? hole = null;
        foreach (var element in targets)
            if (BoundsIn(layer, element) is { } r) hole = hole is { } u ? Rect.Union(u, r) : r;
        if (hole is { } lit)
        {
            lit.Inflate(step.Padding, step.Padding);
            hole = lit;
        }

        Geometry scrim = new RectangleGeometry(new Rect(0, 0, w, h));
        if (hole is { } cut)
            scrim = new CombinedGeometry(GeometryCombineMode.Exclude, scrim, new RectangleGeometry(cut, 6, 6));
        layer.Children.Add(new Path { Data = scrim, Fill = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) });

        if (step.Context?.Invoke() is { } context && BoundsIn(layer, context) is { } frame)
        {
            frame = new Rect(frame.X - step.ContextInset.Left, frame.Y - step.ContextInset.Top,
                frame.Width + step.ContextInset.Left + step.ContextInset.Right,
                frame.Height + step.ContextInset.Top + step.ContextInset.Bottom);
            var edge = new Rectangle { Width = frame.Width, Height = frame.Height, RadiusX = 6, RadiusY = 6, Stroke = Palette.Get("OutlineHover"), StrokeThickness = 1 };
            Canvas.SetLeft(edge, frame.X);
            Canvas.SetTop(edge, frame.Y);
            layer.Children.Add(edge);
        }
        if (hole is { } ring)
        {
            var edge = new Rectangle { Width = ring.Width, Height = ring.Height, RadiusX = 6, RadiusY = 6, Stroke = Palette.Get("OutlineChosen"), StrokeThickness = 2 };
            Canvas.SetLeft(edge, ring.X);
            Canvas.SetTop(edge, ring.Y);
            layer.Children.Add(edge);
        }

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = step.Title, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = Palette.Text, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = step.Body, Margin = new Thickness(0, 6, 0, 0), Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap });
        if (step.Extra is not null) text.Children.Add(new ContentControl { Content = step.Extra(), Margin = new Thickness(0, 8, 0, 0) });

        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        Button Make(string label, Action act)
        {
            var b = new Button { Content = label, Margin = new Thickness(0, 0, 6, 0) };
            if (layer.TryFindResource("Btn") is Style style) b.Style = style;
            b.Click += (_, _) => act();
            return b;
        }
        buttons.Children.Add(new TextBlock { Text = $"{index + 1} / {count}", Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        if (index > 0) buttons.Children.Add(Make("←", back));
        buttons.Children.Add(Make(index + 1 < count ? "→" : (inDetour ? "↩" : "✓"), next));
        if (detour is not null) buttons.Children.Add(Make(step.DetourLabel ?? "…", detour));
        var closeButton = Make(Strings.Get("window.close"), close);
        DockPanel.SetDock(closeButton, Dock.Right);
        buttons.Children.Add(closeButton);
        text.Children.Add(buttons);

        var card = new Border
        {
            Width = Math.Min(380, Math.Max(200, w - 24)),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = Palette.Get("Bg"),
            BorderBrush = Palette.Get("Outline"),
            BorderThickness = new Thickness(1),
            Child = text,
        };
        layer.Children.Add(card);
        card.Measure(new Size(card.Width, double.PositiveInfinity));
        double cardHeight = card.DesiredSize.Height;
        double x = (w - card.Width) / 2, y = (h - cardHeight) / 2;
        if (hole is { } place)
        {
            x = Math.Clamp(place.X, 12, Math.Max(12, w - card.Width - 12));
            y = place.Bottom + 12 + cardHeight <= h ? place.Bottom + 12 : Math.Max(12, place.Top - 12 - cardHeight);
        }
        Canvas.SetLeft(card, x);
        Canvas.SetTop(card, y);
    }
}

/*
 * Builds the editor controls for widget style options and drives the live web preview that shows
 * the widget while it is styled. Each control factory takes a StyleOption and its current value,
 * and reports edits through an OptionSink as a key, a JSON value and a commit flag; where the sink
 * is optional it defaults to ApplyOption. Sliders send uncommitted values while dragging and a
 * committed value on release, while font and choice picks always commit. The preview methods share
 * _previewStarting, _previewReady and _webViewEnvironment, so the WebView2 environment and core
 * are created once and then reused. ShowPreviewAsync must run first: until _previewReady is set,
 * FitPreview does nothing and StopPreview only hides the control.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text.Json;
using Lanlevan.Core;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Styles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>
    /// The two WPF gradient stops made below back the strip's brush and are also handed to the
    /// swatches, whose callbacks write the from/to locals that the other closures here share.
    /// </summary>
    private UIElement GradientControl(StyleOption option, JsonElement value, OptionSink apply)
    {
        var from = GradientStop(value, "from", "#FFFFFF");
        var to = GradientStop(value, "to", "#000000");
        // A value that is not a JSON object, or has no integer "angle", gets 180.
        var angle = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("angle", out var an) && an.TryGetInt32(out var a) ? a : 180;
        // Colours that fail to parse fall back to white and black for display only; the from/to
        // strings keep what was read.
        var preview = new GradientStop(ParseColour(from) ?? Colors.White, 0);
        var previewEnd = new GradientStop(ParseColour(to) ?? Colors.Black, 1);
        var gradient = new LinearGradientBrush();
        gradient.GradientStops.Add(preview);
        gradient.GradientStops.Add(previewEnd);

        // Brush and turn handle
        var dial = new Grid
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            // Clarifies: dragging sets the gradient's direction.
            ToolTip = Strings.Get("widgets.gradientTurn"),
        };
        var trackRing = new Ellipse { StrokeThickness = 1 };
        trackRing.SetResourceReference(Shape.FillProperty, "Inactive");
        trackRing.SetResourceReference(Shape.StrokeProperty, "Outline");
        var glow = new Ellipse { Opacity = 0 };
        glow.SetResourceReference(Shape.FillProperty, "Highlight");
        var centerDot = new Ellipse { Width = 4, Height = 4 };
        centerDot.SetResourceReference(Shape.FillProperty, "TextSecondary");

        // The handle: head to the top at 12 o'clock, rotating like a watch hand.
        var hand = new Canvas { Width = 32, Height = 32, IsHitTestVisible = false };
        // The stem runs from the centre (16,16) up to y 9, and the 7-pixel head placed at (12.5,
        // 3.5) is centred on (16, 7), so at angle 0 the hand points straight up.
        var stem = new Line { X1 = 16, Y1 = 16, X2 = 16, Y2 = 9, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Opacity = .5 };
        stem.SetResourceReference(Shape.StrokeProperty, "TextSecondary");
        var head = new Ellipse { Width = 7, Height = 7 };
        head.SetResourceReference(Shape.FillProperty, "Text");
        Canvas.SetLeft(head, 12.5);
        Canvas.SetTop(head, 3.5);
        hand.Children.Add(stem);
        hand.Children.Add(head);
        // Rotation is about (16,16), the centre of the 32x32 canvas and dial; with WPF's downward
        // y axis, positive angles turn clockwise, so 90 points the head to 3 o'clock and the
        // default 180 to 6 o'clock.
        var spin = new RotateTransform(angle, 16, 16);
        hand.RenderTransform = spin;

        // Children layer in the order added: ring at the bottom, then glow, centre dot, and the
        // hand on top.
        dial.Children.Add(trackRing);
        dial.Children.Add(glow);
        dial.Children.Add(centerDot);
        // The hand is not hit-testable, so presses on it reach the dial grid, whose transparent
        // background makes the whole square clickable.
        dial.Children.Add(hand);

        // Dragging the turn handle rotates it like a watch hand around the centre; the from→to
        // preview strip displays it.
        var dragging = false;
        dial.MouseEnter += (_, _) => glow.Opacity = .12;
        // While dragging, the glow stays on even after the pointer leaves the dial.
        dial.MouseLeave += (_, _) => { if (!dragging) glow.Opacity = 0; };
        // Capture keeps MouseMove and the button-up arriving while the pointer is outside the
        // 32-pixel dial; Handled stops the press from reaching parent elements.
        dial.MouseLeftButtonDown += (_, e) => { dragging = true; dial.CaptureMouse(); e.Handled = true; };
        dial.MouseMove += (_, e) => { if (dragging) Turn(e.GetPosition(dial)); };
        // Releasing capture raises LostMouseCapture, so the handler below also runs after a normal
        // release and hides the glow even if the pointer is still over the dial.
        dial.MouseLeftButtonUp += (_, e) => { dragging = false; dial.ReleaseMouseCapture(); };
        // Also covers capture taken away mid-drag, which leaves no button-up to clear the flag.
        dial.LostMouseCapture += (_, _) =>
        {
            dragging = false;
            glow.Opacity = 0;
        };
        dial.MouseWheel += (_, e) =>
        {
            // Each wheel event moves 15 degrees in its direction; the angle is not wrapped, so 345
            // goes to 360 and then 375, which the RotateTransform draws the same as 0 and 15.
            angle += e.Delta > 0 ? 15 : -15;
            spin.Angle = angle;
            Wind();
            e.Handled = true;
        };
        // Replaces the tooltip set in the initializer with one that leads with the starting angle,
        // for example "180°" followed by the localized hint.
        dial.ToolTip = $"{angle}°  ·  {Strings.Get("widgets.gradientTurn")}";
        Wind();

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Swatch(preview, hex => { from = hex; Wind(); }));
        row.Children.Add(new Border
        {
            Width = 96,
            Height = 22,
            Margin = new Thickness(6, 0, 6, 0),
            CornerRadius = Palette.Corner(5),
            Background = gradient,
            BorderBrush = (Brush)FindResource("Outline"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(Swatch(previewEnd, hex => { to = hex; Wind(); }));
        row.Children.Add(dial);
        return row;

        // The hand was turned to a point: the angle from 12 o'clock, clockwise, in whole degrees.
        void Turn(Point point)
        {
            angle = (int)Math.Round(Math.Atan2(point.X - 16, 16 - point.Y) * 180 / Math.PI);
            if (angle < 0) angle += 360;
            spin.Angle = angle;
            Wind();
        }

        // Shows the angle in the tooltip and, once the control is on screen (not while it is
        // built), writes {from, to, angle} as the option's value.
        void Wind()
        {
            var turned = ((angle % 360) + 360) % 360;
            dial.ToolTip = $"{turned}°  ·  {Strings.Get("widgets.gradientTurn")}";
            if (dial.IsLoaded)
                apply(option.Key, JsonSerializer.SerializeToElement(new { from, to, angle = turned }), true);
        }
    }

    /// <summary>The "from" or "to" colour of a gradient value, or the fallback.</summary>
    private static string GradientStop(JsonElement value, string key, string fallback) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var colour) && colour.ValueKind == JsonValueKind.String
            ? colour.GetString()! : fallback;

    /// <summary>One end of a gradient: a swatch of the stop's colour; a click picks another
    /// (shown live on the strip) and hands it on as hex.</summary>
    private UIElement Swatch(GradientStop stop, Action<string> setHex)
    {
        var brush = new SolidColorBrush(stop.Color);
        var swatch = new Border
        {
            Width = 22, Height = 22, CornerRadius = Palette.Corner(5), Background = brush, Cursor = Cursors.Hand,
            BorderBrush = (Brush)FindResource("Outline"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
        };
        Clicks.OnClick(swatch, (_, e) =>
        {
            e.Handled = true;
            var start = stop.Color;
            var dialog = new ColourPickerDialog
            {
                Owner = this, Colour = start,
                InstantPreview = (c, _) => { stop.Color = c; brush.Color = c; },
            };
            ColourPickerLink.Attach(dialog);
            if (dialog.ShowDialog() != true || dialog.Colour is not { } chosen) return;
            stop.Color = chosen;
            brush.Color = chosen;
            setHex(Hex(chosen));
        });
        return swatch;
    }

    /// Trim the widget's font list while keeping the saved font even if it's not installed.
    private UIElement FontControl(StyleOption option, string font, OptionSink? apply = null)
    {
        var sink = apply ?? ApplyOption;
        var fonts = InstalledFonts.Value.ToList();
        // A saved font missing from the installed list, compared case-insensitively, is inserted
        // at index 1, right after the first entry, so it stays selectable; this needs the list to
        // hold at least one font.
        if (!fonts.Contains(font, StringComparer.OrdinalIgnoreCase))
        {
            fonts.Insert(1, font);
        }

        // The First lookup always finds a match because of the step above, and it picks the list's
        // own spelling. SelectedItem is set before the handler is attached, so building the box
        // sends nothing. The virtualizing panel builds only the visible rows of the font list.
        var box = new ComboBox
        {
            Width = 280,
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemsSource = fonts,
            SelectedItem = fonts.First(f => f.Equals(font, StringComparison.OrdinalIgnoreCase)),
            IsTextSearchEnabled = true,
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel))),
        };
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is string chosen)
            {
                sink(option.Key, JsonSerializer.SerializeToElement(chosen), true);
            }
        };
        return box;
    }

    /// Three-state control: a dropdown, or segmented buttons when the option asks for them. value is the
    /// option's choice-value strip (a GUID, on the normalizer value options) — NOT the saved prop,
    /// which is still the writer's key.
    private UIElement ChoiceControl(StyleOption option, string current, OptionSink? apply = null)
    {
        var sink = apply ?? ApplyOption;
        // Any other Display value, including null, gives the button row.
        if (string.Equals(option.Display, "dropdown", StringComparison.OrdinalIgnoreCase))
        {
            var box = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var choice in option.Choices)
            {
                box.Items.Add(new ComboBoxItem { Content = choice.Label.Current, Tag = choice.Value });
            }

            // An unknown current makes FindIndex return -1, which Math.Max turns into 0, so the
            // first choice shows as selected without being sent.
            box.SelectedIndex = Math.Max(0, option.Choices.FindIndex(c => c.Value == current));
            box.SelectionChanged += (_, _) =>
            {
                // IsLoaded skips selection changes made before the box is in the visual tree; the
                // pattern also skips items whose Tag is not a string.
                if (box.IsLoaded && box.SelectedItem is ComboBoxItem { Tag: string v })
                {
                    sink(option.Key, JsonSerializer.SerializeToElement(v), true);
                }
            };
            return box;
        }

        var panel = new WrapPanel();
        foreach (var choice in option.Choices)
        {
            var button = new System.Windows.Controls.Button { Content = choice.Label.Current, Tag = choice.Value, Margin = new Thickness(0, 4, 8, 4) };
            button.Click += (_, _) =>
            {
                sink(option.Key, JsonSerializer.SerializeToElement(choice.Value), true);
                foreach (var other in panel.Children.OfType<System.Windows.Controls.Button>())
                {
                    // Only the clicked button becomes semibold; every other button goes back to
                    // normal weight.
                    other.FontWeight = ReferenceEquals(other, button) ? FontWeights.SemiBold : FontWeights.Normal;
                }
            };
            panel.Children.Add(button);
        }

        // Unlike the dropdown, there is no fallback here: if current matches no choice, every
        // button starts at normal weight.
        HighlightChoice(current);
        return panel;

        void HighlightChoice(string selected)
        {
            foreach (var button in panel.Children.OfType<System.Windows.Controls.Button>())
            {
                button.FontWeight = (string?)button.Tag == selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
    }

    /// A slider with the number beside it. Commits on release, so a drag over the widget's preview
    /// is one change; ticks every nudge step are the checkpoints.
    private UIElement IntControl(StyleOption option, int current, OptionSink? apply = null)
    {
        var sink = apply ?? ApplyOption;
        // Bounds: where options declare integer Min/Max, fall back to 0–100 otherwise.
        var lo = option.Min ?? 0;
        // The range is at least one wide: Min 5 with Max 5 gives hi 6, and no Min or Max gives 0
        // to 100.
        var hi = Math.Max(lo + 1, option.Max ?? (lo + 100));
        var text = new TextBlock
        {
            Text = current.ToString(),
            FontFamily = (FontFamily)FindResource("MonoFont"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // MagnetSlider: snaps the thumb to the checkpoints when dragged near.
        var slider = new MagnetSlider
        {
            Minimum = lo,
            Maximum = hi,
            Checkpoints = IntCheckpoints(lo, hi, option.Default.TryGetInt32(out var def) ? def : lo),
            Round = Math.Round,
            Format = v => ((int)v).ToString(),
        };
        // Value is set before ValueChanged is hooked, so building the control sends nothing.
        slider.Value = current;
        // The cast truncates, so 41.7 shows and sends 41; each change goes out uncommitted for the
        // live preview.
        slider.ValueChanged += (_, _) =>
        {
            text.Text = ((int)slider.Value).ToString();
            sink(option.Key, JsonSerializer.SerializeToElement((int)slider.Value), false);
        };
        // Release sends the same number again with commit set, so the whole drag counts as one
        // change.
        slider.Committed += (_, _) => sink(option.Key, JsonSerializer.SerializeToElement((int)slider.Value), true);

        var panel = new DockPanel { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        // The text is docked right and added first, so the slider, as the last child, fills the
        // rest of the 320-pixel panel.
        DockPanel.SetDock(text, Dock.Right);
        text.Margin = new Thickness(12, 0, 0, 0);
        panel.Children.Add(text);
        panel.Children.Add(slider);
        return panel;
    }

    /// Checkpoints for an integer slider: the range plus round landmarks (1s under 10, 5s under 25,
    /// 10s under 100, multiples of a 10-step tidy grid beyond) and the value's own default.
    private static DoubleCollection IntCheckpoints(int min, int max, int fallback)
    {
        var range = max - min;
        // Range 8 gives step 1, 20 gives 5 and 100 gives 10; above 100 the step is a fifth of the
        // range rounded down to tens, at least 10, so 120 gives 20 and 300 gives 60.
        var step = range <= 10 ? 1 : range <= 25 ? 5 : range <= 100 ? 10 : Math.Max(10, range / 5 / 10 * 10);
        // The sorted set keeps the ends and the clamped default in order, and drops a duplicate
        // when the default lands on a landmark.
        var points = new SortedSet<int> { min, max, Math.Clamp(fallback, min, max) };
        // Starts at the first multiple of step above min: min 7 with step 5 starts at 10; min 0,
        // max 100, step 10 adds 10 through 90, since 100 is already in as max.
        for (var p = (min / step + 1) * step; p < max; p += step)
        {
            points.Add(p);
        }

        return new DoubleCollection(points.Select(p => (double)p));
    }

    private async Task ShowPreviewAsync(WidgetKind kind)
    {
        // With the widget host not running there is nothing to load, so the preview is hidden and
        // an offline note shows instead.
        if (!_hub.Widget.IsRunning)
        {
            ScPreview.Visibility = Visibility.Collapsed;
            ScPreviewNote.Text = Strings.Get("widgets.previewOffline");
            return;
        }
        ScPreviewNote.Text = "";
        ScPreview.Visibility = Visibility.Visible;
        ScPreviewHold.Apply();
        try
        {
            // The ??= stores the start task, so repeated or overlapping calls await the same
            // one-time WebView2 setup.
            await (_previewStarting ??= StartPreviewAsync());
            // While awaiting, the user may close the style panel or switch widgets; a stale kind
            // is then not loaded.
            if (StyleConfig.Visibility != Visibility.Visible || _menuKind != kind)
            {
                return;
            }

            var (w, h) = CurrentWidgetSize();
            ScPreview.CoreWebView2.Navigate(_hub.Widget.ViewerUrl(kind, w, h, Strings.Get("widgets.previewZoomHint")));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Clearing the stored task lets a later call retry the setup.
            _previewStarting = null;
            ScPreview.Visibility = Visibility.Collapsed;
            ScPreviewNote.Text = Strings.Get("widgets.previewMissing");
        }
        catch (Exception error)
        {
            // A failure before setup finished drops the task so setup can be retried; once ready,
            // the working core is kept and only this load's error is shown.
            if (!_previewReady)
            {
                _previewStarting = null;
            }
            _hub.Log.Warn($"Style preview: {error.Message}");
            ScPreview.Visibility = Visibility.Collapsed;
            ScPreviewNote.Text = error.Message;
        }
    }

    private async Task StartPreviewAsync()
    {
        // Set before the core is created, so the control's first background comes from
        // PreviewBackground.
        ScPreview.DefaultBackgroundColor = PreviewBackground();
        await ScPreview.EnsureCoreWebView2Async(await WebViewEnvironmentAsync());
        var settings = ScPreview.CoreWebView2.Settings;
        // Menus, dev tools, status bar, zoom and browser shortcut keys are turned off, leaving the
        // preview view-only.
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        await GuardPreviewDropsAsync(ScPreview.CoreWebView2);
        // Set last, so a throw anywhere above leaves the preview counted as not ready.
        _previewReady = true;
    }

    /// <summary>
    /// The environment task is cached. A null browser folder uses the installed WebView2 runtime,
    /// user data goes under the app's data directory in "webview", and the autoplay switch lets
    /// page media start without a click.
    /// </summary>
    private Task<CoreWebView2Environment> WebViewEnvironmentAsync() =>
        _webViewEnvironment = _webViewEnvironment is { IsFaulted: false, IsCanceled: false } cached ? cached : CoreWebView2Environment.CreateAsync(
            null,
            System.IO.Path.Combine(LanlevanPaths.DataDirectory, "webview"),
            new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));

    private void StopPreview()
    {
        if (_previewReady)
        {
            // Loading a blank page stops the widget page, and the null-conditional skips the call
            // when no core exists; the control is hidden in every case.
            ScPreview.CoreWebView2?.Navigate("about:blank");
        }
        ScPreview.Visibility = Visibility.Collapsed;
    }

    private void FitPreview()
    {
        if (_menuKind is not { } kind || !_previewReady || StyleConfig.Visibility != Visibility.Visible)
        {
            return;
        }

        var (w, h) = CurrentWidgetSize();
        // The guard skips the call when the loaded page defines no setSize; the script runs
        // without being awaited.
        ScPreview.CoreWebView2?.ExecuteScriptAsync($"window.setSize && window.setSize({w}, {h})");
    }

    /// The box is a share of the card (42%).
    private void OnStyleConfigSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.HeightChanged)
        {
            // For example, a height of 800 gives 336, 400 gives 168 raised to 200, and 1500 gives
            // 630 capped at 560.
            ScPreviewBox.Height = Math.Clamp(Math.Round(e.NewSize.Height * 0.42), 200, 560);
        }
    }
}

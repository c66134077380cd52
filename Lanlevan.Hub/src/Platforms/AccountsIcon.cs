/*
 * Draws a title-bar button whose person glyph is coloured from the hub's platform statuses and the
 * SiteLinked callback. It also has a tooltip listing each platform's account and a popup of
 * per-platform buttons. Attach stores the hub and subscribes to its Changed event; until then
 * Refresh and Build do nothing. Build fills the popup and records a signature of the statuses it
 * drew, which Refresh compares so an open popup is rebuilt only when statuses differ.
 */
using Lanlevan.Core.Ui;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using C = Lanlevan.Core.Ui.Palette;
using Path = System.Windows.Shapes.Path;

namespace Lanlevan.Hub.Platforms;

/// <summary>Titlebar person glyph. Grey when the site account is not linked, green
/// when it is, yellow if a linked platform needs attention.
/// Click it for a small panel with one button per platform.</summary>
public sealed class AccountsIcon : System.Windows.Controls.Border
{
    private static Brush PanelFill => Lanlevan.Core.Ui.Palette.Get("Active");
    private static Brush Outline => Lanlevan.Core.Ui.Palette.Get("Divider");
    /// <summary>
    /// Frozen brushes can be shared by every instance and read from any thread, and need no change
    /// tracking.
    /// </summary>
    private static readonly Brush Grey = Frozen(0x6E, 0x6E, 0x6E);
    private static readonly Brush Green = Frozen(0x3F, 0xB9, 0x50);
    private static readonly Brush Yellow = Frozen(0xE3, 0xB3, 0x41);

    private readonly Path _person;
    private readonly TextBlock _tip = new() { FontSize = 12, Foreground = C.Text, MaxWidth = 320, TextWrapping = TextWrapping.Wrap };
    private readonly Popup _panel = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, PopupAnimation = PopupAnimation.Fade };

    private readonly StackPanel _rows = new();
    private string _shown = "";
    private PlatformHub? _hub;

    public System.Func<IStreamPlatform, System.Threading.Tasks.Task<string>>? Toggle { get; set; }

    public System.Func<bool>? SiteLinked { get; set; }


    public AccountsIcon()
    {
        Width = 28;
        Height = 28;
        Background = Brushes.Transparent;
        CornerRadius = C.Corner(8);
        Cursor = Cursors.Hand;
        ToolTip = DarkTip(_tip);
        ToolTipService.SetInitialShowDelay(this, 150);
        // Lets the button take mouse input inside the window chrome's caption area instead of that
        // area handling the click.
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);

        _person = new Path
        {
            Data = Geometry.Parse("M 12,3.5 A 4,4 0 1 1 11.99,3.5 Z M 4.5,20.5 C 4.5,16.2 7.8,13.8 12,13.8 C 16.2,13.8 19.5,16.2 19.5,20.5"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.4,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stroke = Grey,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Child = _person;

        _panel.PlacementTarget = this;
        _panel.Child = new Border
        {
            Background = PanelFill,
            BorderBrush = Outline,
            BorderThickness = new Thickness(1),
            CornerRadius = C.Corner(8),
            Padding = new Thickness(10),
            Width = 260,
            Margin = new Thickness(0, 4, 0, 0),
            Child = _rows,
        };

        Clicks.OnClick(this, (_, e) =>
        {
            // Marking the click handled stops it going further, and a click while the popup is
            // open only closes it.
            e.Handled = true;
            if (_panel.IsOpen) { _panel.IsOpen = false; return; }
            if (ToolTip is ToolTip tip) tip.IsOpen = false;
            Build();
            _panel.IsOpen = true;
        });
        // Cancels the tooltip whenever the popup is showing, so the two never overlap.
        ToolTipOpening += (_, e) => e.Handled = _panel.IsOpen;
    }

    public void Attach(PlatformHub hub)
    {
        _hub = hub;
        // Refresh is queued on this control's dispatcher, so it updates the visuals on the UI
        // thread whichever thread raises Changed.
        hub.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        if (_hub is null) return;
        var statuses = _hub.Statuses();
        var linked = statuses.Where(s => s.Linked).ToList();

        // Grey whenever SiteLinked is unset or returns false, whatever the platforms report.
        // Otherwise the glyph is yellow if any linked platform wants reconnecting or is in the
        // error state, and green if none is. For example, with the site linked and one of two
        // linked platforms flagged Reconnect, the glyph is yellow.
        _person.Stroke = SiteLinked?.Invoke() != true ? Grey
            : linked.Any(s => s.Reconnect || s.State == PlatformState.Error) ? Yellow
            : Green;

        // What each platform is signed in as, one per line.
        _tip.Text = string.Join(System.Environment.NewLine, statuses.Select(s => s.Name + ": " + (s.Account ?? "-")));

        // Redraw if the menu is open and the platforms changed while it was showing.
        if (_panel.IsOpen && Signature() != _shown) Build();
    }

    /// <summary>
    /// Compares statuses by their string forms joined with '|', and is reached only after a check
    /// that _hub is set.
    /// </summary>
    private string Signature() => string.Join("|", _hub!.Statuses());

    /// <summary>The menu holds one button per platform, showing its current status.</summary>
    private void Build()
    {
        if (_hub is null) return;
        // Stored before the rows are drawn so a later Refresh sees the popup as current.
        _shown = Signature();

        _rows.Children.Clear();
        foreach (var p in _hub.All)
        {
            var row = new PlatformButton(p.Id)
            {
                Margin = new Thickness(0, _rows.Children.Count == 0 ? 0 : 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            row.Show(p.Status);
            row.Click += (_, _) => Act(p);
            _rows.Children.Add(row);
        }
    }

    /// <summary>Sign in, or sign out when already linked.</summary>
    private async void Act(IStreamPlatform platform)
    {
        // With no Toggle assigned a click only redraws, and the returned string is ignored.
        if (Toggle != null) await Toggle(platform);
        // Build runs first so the rows and _shown match the new statuses, which stops Refresh from
        // rebuilding a second time while it recolours the glyph and tooltip.
        Build();
        Refresh();
    }

    private static ToolTip DarkTip(object content)
    {
        // Replaces the default tooltip look with a rounded border in the panel colour wrapped
        // around a ContentPresenter, and turns off the drop shadow.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, PanelFill);
        border.SetValue(Border.CornerRadiusProperty, C.Corner(6));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 5, 8, 6));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ToolTip { Content = content, HasDropShadow = false, Template = new ControlTemplate(typeof(ToolTip)) { VisualTree = border } };
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}

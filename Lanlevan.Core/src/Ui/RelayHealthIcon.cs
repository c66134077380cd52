/*
 * Shows a relay connection's health as a coloured globe badge and lets the user pick a relay
 * server from it. A one-second DispatcherTimer calls Refresh, which reads the host's Source
 * delegate, recolours the globe stroke and updates the tooltip wording. Hovering rebuilds the
 * per-server rows from ServerDirectory.Shared, and Refresh keeps rebuilding them only while the
 * tooltip is open. A click opens a popup whose rows are rebuilt on later ticks only when
 * PickerSignature changes. The host supplies all state through the delegate properties, and a null
 * PickServer leaves the badge read-only.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Protocol;
using Path = System.Windows.Shapes.Path;

namespace Lanlevan.Core.Ui;

/// <summary>
/// The relay health globe: colour = the current probe's verdict (green/amber/red, grey when it
/// cannot run); hover shows the health wording above the per-server latencies; click to pick a
/// server.
/// </summary>
public sealed class RelayHealthIcon : Border
{
    // One path: the outline, both meridians and three parallels.
    private readonly Path _globe;
    // The health wording, shown in the tooltip above the per-server rows.
    private readonly TextBlock _tip;
    /// <summary>
    /// Three-column grid of per-server rows (mark, name, state) inside the tooltip, rebuilt by
    /// ShowServers.
    /// </summary>
    private readonly Grid _servers;
    /// <summary>
    /// Hint line under the rows, visible only while a PickServer callback is set.
    /// </summary>
    private readonly TextBlock _pickHint;
    // The server picker. A Popup sizes its child per open.
    private readonly Popup _picker;
    /// <summary>
    /// Rows of the picker popup, cleared and refilled by BuildPicker.
    /// </summary>
    private readonly StackPanel _pickerRows;
    /// <summary>
    /// Drives Refresh once a second while the badge is loaded.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// The PickerSignature recorded when the picker was last built; Refresh compares against it so
    /// an open picker is rebuilt only on change.
    /// </summary>
    private string _pickerShown = "";
    // Set when the picker closed because the badge itself was pressed, so that click's release
    // does not reopen it.
    private bool _closedByPress;

    // Surface brushes come from Palette; the probe colours below are fixed.
    private static Brush Panel => Palette.Get("Active");
    /// <summary>
    /// Read through Palette on every access, so each use gets whatever brush Palette returns at
    /// that time.
    /// </summary>
    private static Brush Outline => Palette.Get("Divider");
    private static Brush Faint => Palette.Get("ButtonText");

    /// <summary>The state the icon shows; polled ~1s.</summary>
    public Func<RelayHealth>? Source { get; set; }

    /// <summary>The id of the server the probe is *against* - the identity behind
    /// <see cref="Source"/>, not a colouring of it.</summary>
    public Func<string?>? CurrentServer { get; set; }

    /// <summary>Called with the picked server id (or null for Auto). Left null where the
    /// picker is not offered, so the icon stays read-out only.</summary>
    public Action<string?>? PickServer { get; set; }

    /// <summary>Whether picking is allowed at all (Premium) - rows stay readable either way.</summary>
    public Func<bool>? CanPick { get; set; }

    /// <summary>The explicitly chosen server id, or null on Auto.</summary>
    public Func<string?>? PickedServer { get; set; }

    /// <summary>An optional line inside the picker, read on the same poll as every other
    /// state.</summary>
    public Func<string?>? PickNote { get; set; }

    public RelayHealthIcon()
    {
        // Width is capped so long health wording wraps instead of widening the tooltip.
        _tip = new TextBlock { MaxWidth = 320, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Palette.Text };
        _servers = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        _pickHint = new TextBlock
        { FontSize = 11, Foreground = Faint, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed,
          Text = Strings.Get("relay.pick.hint") };
        // StaysOpen = false makes the popup close on a click outside it.
        _picker = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom,
            PopupAnimation = PopupAnimation.Fade };
        _pickerRows = new StackPanel();
        Width = 28;
        Height = 28;
        // A transparent rather than null background lets the empty corners around the globe take
        // mouse input.
        Background = Brushes.Transparent; // whole badge clickable
        CornerRadius = Palette.Corner(8);
        var stack = new StackPanel();
        stack.Children.Add(_tip);
        stack.Children.Add(_servers);
        stack.Children.Add(_pickHint);
        // Our own tooltip, opening after 150ms; MeasureSoon rides the same hover, so the
        // per-server pings are warm by the time the user is reading.
        ToolTip = DarkTip(stack);
        ToolTipService.SetInitialShowDelay(this, 150);
        ToolTipOpening += (_, e) =>
        {
            // Never let the tooltip open while the picker is open: it would cover the panel.
            if (_picker.IsOpen) { e.Handled = true; return; }
            ServerDirectory.Shared.MeasureSoon();
            ShowServers();
        };
        // Columns: a 14px check-mark column, the server name sized to content, and the state text
        // filling the rest with at least 70px.
        _servers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        _servers.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _servers.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 70 });
        MouseLeftButtonUp += (_, e) =>
        {
            // With no callback the click is left unhandled and nothing opens.
            if (PickServer == null) return;
            e.Handled = true;
            // A second click while the picker is open only closes it.
            if (_picker.IsOpen) { _picker.IsOpen = false; return; }
            if (_closedByPress) { _closedByPress = false; return; }
            if (ToolTip is ToolTip tip) tip.IsOpen = false; // one panel at a time
            // Starts a fresh latency measurement, so the state words fill in on later ticks
            // through the signature check in Refresh.
            ServerDirectory.Shared.MeasureSoon();
            BuildPicker();
            _picker.IsOpen = true;
        };

        // Lets the badge receive mouse input when it sits in a WindowChrome caption area, which
        // would otherwise treat the click as a window drag.
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);

        // Everything is drawn in a 24-unit box centred on 12,12: a 9.5-radius circle, two curved
        // meridians and three straight parallels, scaled uniformly into 16px.
        _globe = new Path
        {
            Data = Geometry.Parse(
                "M 12,2.5 A 9.5,9.5 0 1 1 11.99,2.5 Z " +
                "M 12,2.5 C 8.2,5.5 8.2,18.5 12,21.5 M 12,2.5 C 15.8,5.5 15.8,18.5 12,21.5 " +
                "M 2.5,12 L 21.5,12 M 4.2,7.2 L 19.8,7.2 M 4.2,16.8 L 19.8,16.8"),
            Width = 16, Height = 16,
            Stretch = Stretch.Uniform, StrokeThickness = 1.4,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        Child = _globe;

        // The picker opens directly below the badge; the 4px top margin on its border leaves a
        // gap.
        _picker.PlacementTarget = this;
        _picker.Closed += (_, _) => _closedByPress =
            System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed
            && new Rect(RenderSize).Contains(System.Windows.Input.Mouse.GetPosition(this));
        _picker.Child = new Border
        {
            Background = Panel, BorderBrush = Outline, BorderThickness = new Thickness(1),
            CornerRadius = Palette.Corner(8), Padding = new Thickness(6), MinWidth = 230, Margin = new Thickness(0, 4, 0, 0),
            Child = _pickerRows,
        };

        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Refresh(), Dispatcher);
        _timer.Stop();
        // Refreshing on load paints the state at once instead of after the first tick; stopping on
        // unload ends the polling while the badge is out of the tree.
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    public void Refresh()
    {
        // A missing Source is shown as RelayHealth.Off, and any level outside the three named ones
        // falls to grey.
        var s = Source?.Invoke() ?? RelayHealth.Off;
        var colour = s.Level switch
        {
            RelayHealthLevel.Good => Green,
            RelayHealthLevel.Unstable => Yellow,
            RelayHealthLevel.Bad => Red,
            _ => Grey,
        };
        _globe.Stroke = colour;
        // Empty health text is replaced with the localized "off" wording so the tooltip is never
        // blank.
        _tip.Text = string.IsNullOrEmpty(s.Text) ? Strings.Get("relay.health.off") : s.Text;
        // The hand cursor and the hint both depend on PickServer being set, matching the click
        // handler's early return.
        Cursor = PickServer == null ? null : System.Windows.Input.Cursors.Hand;
        _pickHint.Visibility = PickServer == null ? Visibility.Collapsed : Visibility.Visible;
        // The server rows are live inside the open tip: a late ping answer updates them.
        // Only while open - a closed tip is not rebuilt every second.
        if (ToolTip is ToolTip open && open.IsOpen) ShowServers();
        // The same rule for the picker: rebuilt while open whenever a row's state or the
        // pick changed since it was built.
        if (_picker.IsOpen && PickerSignature() != _pickerShown) BuildPicker();
    }

    private string PickerSignature()
    {
        // Builds one string from every server's id and state word, plus the pick permission, the
        // explicit pick, the probed server and the note. Two servers at 40 ms and waiting give
        // "a:40 ms|b:…|True||a|" style text, so any ping answer, pick or note change alters it.
        var rows = string.Join("|", ServerDirectory.Shared.Servers.Select(
            s => s.Id + ":" + StateOf(s).State));
        return rows + "|" + (CanPick?.Invoke() ?? false) + "|" + PickedServer?.Invoke()
             + "|" + CurrentId + "|" + PickNote?.Invoke();
    }

    // The id the icon is currently reading the health OF, falling back to the default server.
    private string CurrentId => CurrentServer?.Invoke() ?? ServerDirectory.Shared.Default.Id;

    /// <summary>Each server's state word: its ping, or why there is none. Waiting shows an
    /// ellipsis; unreachable and disabled say so.</summary>
    private static (string State, Brush Colour) StateOf(RelayServerInfo s)
    {
        // A server's state word comes from three checks in order: disabled gives "off", a known
        // ping gives the formatted milliseconds, an unreachable server says so, and otherwise it
        // shows an ellipsis while waiting.
        var dir = ServerDirectory.Shared;
        var ping = dir.PingOf(s.Id);
        var state = s.Enabled
            ? ping is { } ms ? string.Format(Strings.Get("relay.server.ping"), ms)
            : dir.IsUnreachable(s.Id) ? Strings.Get("relay.server.unreachable")
            : "…"
            : Strings.Get("relay.server.off");
        // Colour: disabled or unreachable servers are grey; reachable ones are amber above 500 ms
        // and the normal text colour otherwise, including while the ping is unknown, since a null
        // ping compares false. A 620 ms ping is amber, 80 ms is plain text.
        var colour = s.Enabled && !dir.IsUnreachable(s.Id)
            ? (ping > 500 ? Yellow : Palette.Text) : Grey;
        return (state, colour);
    }

    /// <summary>Hover detail: one row per server (chosen-mark | name | state).</summary>
    private void ShowServers()
    {
        // Clears and refills the whole grid each call, so the rows always match the current server
        // list and states.
        var list = ServerDirectory.Shared.Servers;
        var current = CurrentId;
        _servers.Children.Clear();
        _servers.RowDefinitions.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            var s = list[i];
            // The check mark follows the server being probed (CurrentId), not the user's explicit
            // pick.
            var chosen = s.Id == current;
            var (state, colour) = StateOf(s);
            _servers.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(chosen ? "✓" : "", 0, Green, null);
            Cell(s.Name, 1, colour, chosen ? FontWeights.SemiBold : FontWeights.Normal);
            Cell(state, 2, colour, null).TextAlignment = TextAlignment.Right;

            // Local helper that captures the loop index i to place each cell on the current row;
            // only the name column gets a 12px right gap.
            TextBlock Cell(string text, int column, Brush brush, FontWeight? weight = null)
            {
                var cell = new TextBlock
                {
                    Text = text, FontSize = 12, Foreground = brush, FontWeight = weight ?? FontWeights.Normal,
                    Margin = new Thickness(0, 1, column == 1 ? 12 : 0, 1),
                };
                Grid.SetRow(cell, i);
                Grid.SetColumn(cell, column);
                _servers.Children.Add(cell);
                return cell;
            }
        }
    }

    private void BuildPicker()
    {
        // Reads every input once up front, then records the signature so Refresh's comparison
        // starts from this build.
        var pick = CanPick?.Invoke() ?? false;
        var picked = PickedServer?.Invoke();
        var current = CurrentId;
        _pickerShown = PickerSignature();
        _pickerRows.Children.Clear();
        _pickerRows.Children.Add(new TextBlock
        { Text = Strings.Get("relay.pick.title"), FontSize = 11, Foreground = Faint,
          Margin = new Thickness(8, 2, 8, 6) });
        // The Auto row is checked when there is no explicit pick and is clickable only when
        // picking is allowed.
        _pickerRows.Children.Add(Row(Strings.Get("relay.pick.auto"), "", Palette.Text, picked == null, false, pick, () => PickServer?.Invoke(null)));
        // Only enabled servers are offered; a row is checked when it is the explicit pick and bold
        // when it is the server being probed.
        foreach (var s in ServerDirectory.Shared.Servers.Where(x => x.Enabled))
        {
            var (state, colour) = StateOf(s);
            var id = s.Id;
            _pickerRows.Children.Add(Row(s.Name, state, colour, picked == id, id == current,
                // an unreachable server cannot be chosen
                pick && !ServerDirectory.Shared.IsUnreachable(id), () => PickServer?.Invoke(id)));
        }

        // Without pick permission the premium wording always replaces the host's note; an empty or
        // null note adds no line.
        var note = !pick ? Strings.Get("relay.pick.premium") : PickNote?.Invoke();
        if (!string.IsNullOrEmpty(note))
        {
            var line = new TextBlock { FontSize = 11, Foreground = Faint, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 260, Margin = new Thickness(8, 8, 8, 2) };
            // Gold.Set fills the note line instead of a plain Text assignment.
            Gold.Set(line, note);
            _pickerRows.Children.Add(line);
        }
    }

    /// <summary>
    /// Builds one picker row as a button: a 16px check column, the name filling the width, and the
    /// state at its natural size. A disabled row greys both texts and drops the hand cursor.
    /// </summary>
    private Button Row(string name, string state, Brush colour, bool chosen, bool bold, bool enabled, Action onClick)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = new TextBlock { Text = chosen ? "✓" : "", Foreground = Green, FontSize = 12 };
        var text = new TextBlock
        {
            Text = name, FontSize = 12, Foreground = enabled ? colour : Grey,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 16, 0),
        };
        var ping = new TextBlock { Text = state, FontSize = 12, Foreground = enabled ? colour : Grey };
        Grid.SetColumn(text, 1);
        Grid.SetColumn(ping, 2);
        grid.Children.Add(mark);
        grid.Children.Add(text);
        grid.Children.Add(ping);

        // A bare rounded template; the hover fill is the theme's "Chip" resource.
        var bg = new FrameworkElementFactory(typeof(Border));
        bg.Name = "Bg";
        bg.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bg.SetValue(Border.CornerRadiusProperty, Palette.Corner(5));
        bg.SetValue(Border.PaddingProperty, new Thickness(8, 5, 8, 5));
        bg.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(Button)) { VisualTree = bg };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        // A DynamicResourceExtension resolves "Chip" from the resources in scope when the trigger
        // applies, so the hover fill follows the current theme.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Chip"), "Bg"));
        template.Triggers.Add(hover);
        var button = new Button { Content = grid, Template = template, IsEnabled = enabled,
            Cursor = enabled ? System.Windows.Input.Cursors.Hand : null,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, FocusVisualStyle = null };
        // The popup closes before the callback runs, so the host acts on the pick with the panel
        // already gone.
        button.Click += (_, _) => { _picker.IsOpen = false; onClick(); };
        return button;
    }

    // The badge's tooltip: the panel surface, rounded, no shadow.
    private static ToolTip DarkTip(object content)
    {
        // Replacing the tooltip template drops the default chrome; only this rounded
        // panel-coloured border and the content remain.
        var bg = new FrameworkElementFactory(typeof(Border));
        bg.SetValue(Border.BackgroundProperty, Panel);
        bg.SetValue(Border.CornerRadiusProperty, Palette.Corner(6));
        bg.SetValue(Border.PaddingProperty, new Thickness(8, 5, 8, 6));
        bg.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var tip = new ToolTip { Content = content, HasDropShadow = false };
        tip.Template = new ControlTemplate(typeof(ToolTip)) { VisualTree = bg };
        return tip;
    }

    /// <summary>
    /// Freezing makes each fixed brush immutable, so one static instance is shared by every badge
    /// and row.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // The probe colours are fixed red/green/amber/grey on purpose, so "off" reads
    // differently from "measuring" under any palette.
    private static readonly Brush Grey = Frozen(110, 110, 110);
    private static readonly Brush Green = Frozen(63, 185, 80);
    private static readonly Brush Yellow = Frozen(227, 179, 65);
    private static readonly Brush Red = Frozen(224, 82, 82);
}

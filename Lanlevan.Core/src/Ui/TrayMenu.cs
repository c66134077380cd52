/*
 * A right-click menu described once and built afresh each time it opens, so every label, tick and
 * "shown" test reads the state of that moment. Entries are added fluently: a header line, actions
 * (optionally bold, quiet - drawn in the secondary colour - or shown only while a test holds),
 * toggles, submenus of choices and separators; a separator with nothing shown before it is left
 * out. ShowAtCursor opens it at the mouse. From the notification area it first brings a tiny
 * invisible window to the front, without which Windows would not close the menu on a click
 * elsewhere; inside a window of the app that is not needed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanlevan.Core.Ui;

public sealed class TrayMenu
{
    /// <summary>One entry of a submenu: its label, whether it is the current one, and what picking it does.</summary>
    public sealed record Choice(string Label, bool Chosen, Action Pick);

    private readonly List<Func<Control?>> _entries = [];
    private static Window? _host;

    public TrayMenu AddHeader(Func<string> text)
    {
        _entries.Add(() => new MenuItem { Header = text(), IsEnabled = false });
        return this;
    }

    public TrayMenu AddSeparator()
    {
        _entries.Add(() => new Separator());
        return this;
    }

    public TrayMenu AddAction(Func<string> label, Action act, bool quiet = false, Func<bool>? shown = null, bool bold = false)
    {
        _entries.Add(() =>
        {
            if (shown is not null && !shown()) return null;
            var item = new MenuItem { Header = label() };
            if (bold) item.FontWeight = FontWeights.Bold;
            if (quiet) item.Foreground = Palette.TextSecondary;
            item.Click += (_, _) => act();
            return item;
        });
        return this;
    }

    public TrayMenu AddToggle(Func<string> label, Func<bool> isOn, Action<bool> set)
    {
        _entries.Add(() =>
        {
            var item = new MenuItem { Header = label(), IsCheckable = true, IsChecked = isOn() };
            item.Click += (_, _) => set(item.IsChecked);
            return item;
        });
        return this;
    }

    public TrayMenu AddSubmenu(Func<string> label, Func<IEnumerable<Choice>> choices)
    {
        _entries.Add(() =>
        {
            var item = new MenuItem { Header = label() };
            foreach (var choice in choices())
            {
                var sub = new MenuItem { Header = choice.Label, IsCheckable = true, IsChecked = choice.Chosen };
                sub.Click += (_, _) => choice.Pick();
                item.Items.Add(sub);
            }
            return item.Items.Count > 0 ? item : null;
        });
        return this;
    }

    /// <summary>Opens the menu at the mouse; <paramref name="inWindow"/> when a window of the app
    /// is what was clicked rather than the notification area.</summary>
    public void ShowAtCursor(bool inWindow = false)
    {
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint, StaysOpen = false };
        foreach (var entry in _entries)
        {
            var control = entry();
            if (control is null) continue;
            // No separator first, or two in a row, when the entries between them are hidden.
            if (control is Separator && (menu.Items.Count == 0 || menu.Items[^1] is Separator)) continue;
            menu.Items.Add(control);
        }
        if (menu.Items.Count > 0 && menu.Items[^1] is Separator) menu.Items.RemoveAt(menu.Items.Count - 1);
        if (menu.Items.Count == 0) return;

        if (!inWindow)
        {
            _host ??= new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = true,
                Width = 0,
                Height = 0,
                Left = -32000,
                Top = -32000,
            };
            _host.Show();
            _host.Activate();
            menu.PlacementTarget = _host;
            menu.Closed += (_, _) => _host.Hide();
        }
        menu.IsOpen = true;
    }
}

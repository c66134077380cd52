/*
 * What the person sees after an unexpected error was caught: a card saying so, with the choice to
 * carry on or to close the app. Only one card is up at a time, however many errors follow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Ui;

public static class CrashCard
{
    private static Window? _open;

    /// <summary>Shows the card, unless one is up already; <paramref name="exit"/> closes the app.</summary>
    public static void Show(Action exit)
    {
        if (_open is not null) return;
        var window = Badge.Shell(340);
        window.Topmost = true;
        window.ShowInTaskbar = true;
        window.Title = Strings.Get("crash.title");

        var keep = UpdateWindow.Button(Strings.Get("crash.continue"), primary: false);
        keep.Click += (_, _) => window.Close();
        var quit = UpdateWindow.Button(Strings.Get("crash.exit"), primary: true);
        quit.Click += (_, _) => { window.Close(); exit(); };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(keep);
        buttons.Children.Add(quit);

        var stack = new StackPanel();
        stack.Children.Add(Badge.Logo());
        var title = Badge.Caption(Strings.Get("crash.title"), 10);
        title.Foreground = Badge.Text;
        title.FontSize = 14;
        stack.Children.Add(title);
        stack.Children.Add(Badge.Caption(Strings.Get("crash.text"), 6));
        stack.Children.Add(buttons);
        window.Content = Badge.Card(stack);
        Badge.Fit(window);
        window.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        window.Closed += (_, _) => _open = null;
        _open = window;
        window.Show();
    }
}

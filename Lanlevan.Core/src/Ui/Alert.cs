/*
 * The suite's message box, drawn as a small card in the palette's colours: a title, the text and
 * one or two buttons. Ask waits for yes or no; Show waits for OK. Danger and Error draw the title
 * in the danger colour. The buttons are the update card's.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Ui;

public enum AlertKind
{
    Info,
    Question,
    Warning,
    Danger,
    Error,
}

public static class Alert
{
    /// <summary>Asks a yes-or-no question over <paramref name="owner"/>; true for yes.</summary>
    public static bool Ask(Window owner, string title, string text, string yes, string no, AlertKind kind = AlertKind.Question) =>
        Open(owner, title, text, yes, no, kind);

    /// <summary>Tells something over <paramref name="owner"/> and waits for OK.</summary>
    public static void Show(Window owner, string title, string text, AlertKind kind = AlertKind.Info) =>
        Open(owner, title, text, Strings.Get("alert.ok"), null, kind);

    private static bool Open(Window? owner, string title, string text, string yes, string? no, AlertKind kind)
    {
        var window = Badge.Shell(360);
        if (owner is { IsLoaded: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        var answer = false;
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = kind is AlertKind.Danger or AlertKind.Error ? Badge.Danger : Badge.Text,
            TextWrapping = TextWrapping.Wrap,
        };
        var body = new TextBlock
        {
            Text = text,
            FontSize = 13,
            LineHeight = 19,
            Foreground = Badge.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        if (no is not null)
        {
            var noButton = UpdateWindow.Button(no, primary: false);
            noButton.IsCancel = true;
            noButton.Click += (_, _) => window.Close();
            buttons.Children.Add(noButton);
        }
        var yesButton = UpdateWindow.Button(yes, primary: true);
        yesButton.IsDefault = true;
        if (kind == AlertKind.Danger) yesButton.Foreground = Badge.Danger;
        yesButton.Click += (_, _) => { answer = true; window.Close(); };
        buttons.Children.Add(yesButton);

        var stack = new StackPanel();
        stack.Children.Add(heading);
        stack.Children.Add(body);
        stack.Children.Add(buttons);
        window.Content = Badge.Card(stack);
        Badge.Fit(window);
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        window.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        window.ShowDialog();
        return answer;
    }
}

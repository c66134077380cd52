/*
 * Shows a gift the account was sent as a card over the Hub window, like MessageOverlay does for
 * messages: who sent how many days of premium. Accept puts the days on this account, Code turns
 * them into a code to pass on; the answer goes to the site through AccountEvents.AnswerAsync and
 * the card then says how it went. An accepted gift refreshes the account, so premium shows at once.
 */
using System.Windows;
using System.Windows.Controls;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub;

/// <summary>A gift of premium days, offered as a card over the Hub's window.</summary>
public static class GiftOverlay
{
    /// <summary>Every gift shown in this process, so a repeated offer is not shown twice.</summary>
    private static readonly HashSet<string> Known = [];

    /// <summary>Puts the card over the window's grid, unless this gift was shown before.</summary>
    public static void Show(Window owner, GiftOffer gift, AccountEvents events, SiteAccount? account, AppLog log)
    {
        if (owner.Content is not Grid grid || !Known.Add(gift.Id)) return;
        var text = new TextBox
        {
            Text = Strings.Format("gift.text", gift.From, gift.Days), IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 14, Margin = new Thickness(0, 0, 0, 20),
        };
        Button Choice(string key, string style) => new()
        {
            Content = Strings.Get(key), Height = 40, Margin = new Thickness(0, 0, 0, 8),
            Style = (Style)Application.Current.FindResource(style),
        };
        var accept = Choice("gift.accept", "OutlineButtonPrimary");
        var code = Choice("gift.code", "OutlineButton");
        var close = Choice("gift.later", "OutlineButton");
        var overlay = new Grid
        {
            Background = Palette.Get("ScrimStrong"),
            Children =
            {
                new Border
                {
                    Background = Palette.Get("Bg"), CornerRadius = Palette.Corner(14), Width = 440, Padding = new Thickness(34, 30, 34, 26),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = Strings.Get("gift.title"), FontSize = 22, Foreground = Palette.Text,
                                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
                            },
                            text, accept, code, close,
                        },
                    },
                },
            },
        };
        Grid.SetRowSpan(overlay, Math.Max(grid.RowDefinitions.Count, 1));
        Grid.SetColumnSpan(overlay, Math.Max(grid.ColumnDefinitions.Count, 1));
        Panel.SetZIndex(overlay, int.MaxValue - 2);
        grid.Children.Add(overlay);
        log.Info($"Gifts: showing gift {gift.Id}.");

        async void Answer(bool take)
        {
            accept.IsEnabled = code.IsEnabled = false;
            var result = await events.AnswerAsync(gift.Id, take);
            text.Text = result switch
            {
                { Ok: true, Code: { } given } => Strings.Format("gift.codeText", given),
                { Ok: true } => Strings.Get("gift.accepted"),
                { Gone: true } => Strings.Get("gift.gone"),
                _ => Strings.Get("gift.failed"),
            };
            accept.Visibility = code.Visibility = result.Ok || result.Gone ? Visibility.Collapsed : Visibility.Visible;
            accept.IsEnabled = code.IsEnabled = true;
            close.Content = Strings.Get("gift.close");
            if (result is { Ok: true, Accepted: true } && account is not null) await account.RefreshAsync();
        }
        accept.Click += (_, _) => Answer(true);
        code.Click += (_, _) => Answer(false);
        close.Click += (_, _) => grid.Children.Remove(overlay);
    }
}

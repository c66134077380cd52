/*
 * Shows account messages as a card over the Hub window, one card at a time. Show records the
 * shared event sink, log and link opener, drops any Id already seen in this process, and either
 * queues the message or passes it to Put, which adds the card to the window's grid. Every button
 * and the close mark end in Finish, which marks the message seen, removes the card and puts up the
 * next queued one.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub;

/// <summary>
/// A message for the account, shown as a card over the Hub's window.
///
/// Its buttons open Hub pages through <see cref="AppLinks"/> or web addresses in the browser.
/// </summary>
public sealed class MessageOverlay : Grid
{
    /// <summary>
    /// The card on screen now, or null; Finish clears it before showing the next, so at most one
    /// card exists at a time.
    /// </summary>
    private static MessageOverlay? _shown;
    private static AccountEvents? _events;
    private static AppLog? _log;
    private static Action<AppLink>? _openLink;
    /// <summary>
    /// Messages that arrived while a card was up, in arrival order, each with the window it was
    /// meant for.
    /// </summary>
    private static readonly Queue<(MessageNotice Message, Window Window)> Waiting = [];
    /// <summary>
    /// Every Id passed to Show in this process; never cleared, so a message shows at most once per
    /// run.
    /// </summary>
    private static readonly HashSet<string> Known = [];

    private readonly MessageNotice _message;
    private readonly Brush _colour;
    private readonly StackPanel _card;
    private readonly Border _picture;

    /// <summary>Shows a message over the Hub, unless it has been shown before.</summary>
    public static void Show(Window window, MessageNotice message, AccountEvents events, AppLog? log, Action<AppLink> openLink)
    {
        // Overwritten on every call, so every card, including ones already queued, uses the sink,
        // log and opener from the latest call.
        _events = events;
        _log = log;
        _openLink = openLink;
        // The Id is recorded before the queue check, so a duplicate is dropped even while the
        // first copy is still waiting.
        if (!Known.Add(message.Id)) return;
        if (_shown != null) { Waiting.Enqueue((message, window)); return; }
        Put(window, message);
    }

    /// <summary>
    /// When the window's content is not a Grid this returns without placing anything and leaves
    /// _shown null; the Id is already in Known, so that message is not offered again.
    /// </summary>
    private static void Put(Window window, MessageNotice message)
    {
        // The card is laid over every row of the window's grid but the first,
        // so the top row stays where it was.
        if (window.Content is not Grid grid) return;
        var overlay = new MessageOverlay(message);
        // Example: a grid with three rows gets the card at row 1 spanning 2; a grid with one row
        // or no row definitions gets row 0 spanning 1, since such a grid still has one implicit
        // row.
        var rows = Math.Max(grid.RowDefinitions.Count, 1);
        var first = rows > 1 ? 1 : 0;
        SetRow(overlay, first);
        SetRowSpan(overlay, rows - first);
        SetColumnSpan(overlay, Math.Max(grid.ColumnDefinitions.Count, 1));
        SetZIndex(overlay, int.MaxValue - 2);
        grid.Children.Add(overlay);
        _shown = overlay;

        _log?.Info($"Messages: showing message {message.Id}.");
        // A minimized window gets a paused, full progress bar on its taskbar button; Finish clears
        // it only once the queue is empty.
        if (window.WindowState == WindowState.Minimized)
            window.TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo
            {
                ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused,
                ProgressValue = 1,
            };
    }

    private MessageOverlay(MessageNotice message)
    {
        _message = message;
        var colour = ParseColour(message.Color);
        _colour = Frozen(colour);

        Background = Palette.Get("ScrimStrong");
        // Merged before any button is made, because Plain looks up OutlineButton in these
        // resources.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Lanlevan.Core;component/Ui/Theme.xaml"),
        });

        var close = new Button
        {
            Content = "×", FontSize = 22, Width = 32, Height = 32,
            Padding = new Thickness(0, -4, 0, 0),
            Foreground = Muted, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 10, 0),
            ToolTip = Strings.Current is Lanlevan.Core.Localization.Language.Russian ? "Закрыть" : "Close",
            Template = Flat(0.12),
        };
        close.Click += (_, _) => Finish();

        Children.Add(new Border
        {
            Background = Surface, BorderBrush = _colour, BorderThickness = new Thickness(1),
            CornerRadius = Palette.Corner(14), Margin = new Thickness(16),
            Width = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Effect = new DropShadowEffect { Color = colour, BlurRadius = 60, ShadowDepth = 0, Opacity = 0.22 },
            Child = new Grid
            {
                Children =
                {
                    new Border { Padding = new Thickness(34, 32, 34, 28), Child = _card = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch } },
                    close,
                },
            },
        });

        _picture = new Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
            Child = Bell(colour)
        };

        _card.Children.Add(_picture);
        _card.Children.Add(Text(message.Title, 22, Ink, 10, double.NaN));
        if (!string.IsNullOrWhiteSpace(message.Text))
            _card.Children.Add(Text(message.Text, 14, Muted, 20, 21));

        // With no buttons a single button with an empty address is supplied; Press then opens
        // nothing and only runs Finish.
        var buttons = message.Buttons.Count > 0
            ? message.Buttons
            : [new MessageButton(Strings.Current is Lanlevan.Core.Localization.Language.Russian ? "Понятно" : "Got it", "")];
        for (var i = 0; i < buttons.Count; i++)
        {
            var button = i == 0 ? Coloured(buttons[i].Label, colour) : Plain(buttons[i].Label);
            // Copied into a local because the for loop's i is one variable shared by every
            // iteration; a lambda capturing buttons[i] would read i after the loop, when it equals
            // Count.
            var target = buttons[i];
            button.Click += (_, _) => Press(target.Url);
            _card.Children.Add(button);
        }

        if (message.Image is { } url) _ = LoadPictureAsync(url);
    }

    /// <summary>
    /// Hub links go to the link opener, http and https addresses go to the shell, and anything else
    /// opens nothing; the card closes in every case, whether or not the link opened.
    /// </summary>
    private void Press(string url)
    {
        if (url.StartsWith("lanlevan://", StringComparison.OrdinalIgnoreCase))
        {
            if (AppLinks.Parse(url) is { } link) _openLink?.Invoke(link);
            else _log?.Warn($"Messages: {url} is not a page of the Hub.");
        }
        else if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                 uri.Scheme is "https" or "http")
        {
            // Uri lowercases the scheme, so HTTPS addresses also pass the check above; a failure
            // to start the browser is only logged.
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) { _log?.Warn($"Messages: could not open the browser: {ex.Message}"); }
        }

        Finish();
    }

    private void Finish()
    {
        _ = _events?.MarkSeenAsync(_message.Id);
        // Read before removal, because once the card is out of the visual tree GetWindow can no
        // longer find its window.
        var window = Window.GetWindow(this);
        if (Parent is Panel parent) parent.Children.Remove(this);
        _shown = null;

        // The next message goes to the window it was queued with; returning here leaves the
        // taskbar flag in place while messages remain.
        if (Waiting.Count > 0) { var (message, w) = Waiting.Dequeue(); Put(w, message); return; }
        if (window != null) window.TaskbarItemInfo = null;
    }

    /// <summary>
    /// Swaps the downloaded picture in for the bell; any failure, including the 20-second timeout,
    /// is logged and leaves the bell. The code after await resumes on the UI thread that built the
    /// card, which lets it set _picture.Child.
    /// </summary>
    private async Task LoadPictureAsync(string url)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var bytes = await client.GetByteArrayAsync(url);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            using var stream = new MemoryStream(bytes);
            image.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the method returns.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            _picture.Child = new Image { Source = image, Width = 220, Height = 160, Stretch = System.Windows.Media.Stretch.Uniform };
            _picture.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        }
        catch (Exception ex) { _log?.Warn($"Messages: picture {url} did not load: {ex.Message}"); }
    }

    private static Brush Surface => Palette.Get("Bg");
    private static Brush Ink => Palette.Text;
    private static Brush Muted => Palette.TextSecondary;
    private static readonly Brush White = Frozen(Colors.White);
    private static System.Windows.Media.FontFamily Font => Palette.UiFont;

    // -- brushes and templates ----------------------------------------------

    private static Color ParseColour(string hex)
    {
        // Accepts what the WPF converter reads, such as #RRGGBB, #AARRGGBB or a colour name;
        // unreadable text falls back to a fixed colour.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { return Color.FromRgb(0x3C, 0xC0, 0x5C); }
    }

    private static Brush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }

    // A flat rounded button that lightens by the given opacity under the mouse.
    private static ControlTemplate Flat(double hover) => (ControlTemplate)System.Windows.Markup.XamlReader.Parse($$"""
        <ControlTemplate TargetType="Button"
                         xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Grid>
            <Border Background="{TemplateBinding Background}" CornerRadius="10" />
            <Border x:Name="Hover" Background="White" CornerRadius="10" Opacity="0" />
            <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" Margin="{TemplateBinding Padding}" />
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Hover" Property="Opacity" Value="{{hover.ToString(CultureInfo.InvariantCulture)}}" /></Trigger>
            <Trigger Property="IsPressed" Value="True"><Setter TargetName="Hover" Property="Opacity" Value="0" /></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    // The button takes the message's colour, whatever shade the sender asked for.
    // A dark shade needs light text over it, a pale one dark text.
    private static Button Coloured(string label, Color colour)
    {
        // Weighted brightness. Example: 60,192,92 gives (17.94 + 112.70 + 10.49) / 255 ≈ 0.553,
        // not above 0.6, so the text is white; 255,255,0 gives ≈ 0.886, so the text is dark.
        var pale = (0.299 * colour.R + 0.587 * colour.G + 0.114 * colour.B) / 255 > 0.6;
        return new Button
        {
            Content = label, FontFamily = Font, FontSize = 14, Height = 40,
            Background = Frozen(colour), Foreground = pale ? Frozen(Color.FromRgb(0x14, 0x14, 0x14)) : White,
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8),
            Template = Flat(0.12),
        };
    }

    private Button Plain(string label) => new()
    {
        Content = label, Style = (Style)Resources["OutlineButton"],
        FontFamily = Font, FontSize = 14, Height = 40,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8),
    };

    private static TextBlock Text(string text, double size, Brush colour, double below, double lineHeight = double.NaN) => new()
    {
        Text = text, FontFamily = Font, FontSize = size, LineHeight = lineHeight,
        Foreground = colour, TextWrapping = TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center,
        Margin = new Thickness(0, 0, 0, below),
    };

    // A bell in the colour the message is given, framed in the same.
    private static UIElement Bell(Color colour) => new Border
    {
        Width = 64, Height = 64, CornerRadius = Palette.Corner(18),
        Background = Frozen(Color.FromArgb(0x29, colour.R, colour.G, colour.B)),
        Child = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M6,8 a6,6 0 0 1 12,0 c0,7 3,9 3,9 H3 s3,-2 3,-9 M10.3,21 a1.94,1.94 0 0 0 3.4,0"),
            Stroke = Frozen(colour), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = 32, Height = 32, Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        },
    };
}

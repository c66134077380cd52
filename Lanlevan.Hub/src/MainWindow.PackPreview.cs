/*
 * Builds the widget settings page's option editors, reads and writes durations, and drives the
 * embedded browser that shows a widget preview or catalog picture. Each editor reports edits
 * through an OptionSink as a key and a JSON value, and GridCell and ListCard place editors into
 * fixed-width cells and cards. The preview methods share one browser start task, the current URL
 * and a load hold. StartPackPreviewAsync must finish before any navigation, and
 * HoldPackPreviewForLoad arms the hold that the matching NavigationCompleted releases.
 */
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.Wave;
using Microsoft.Win32;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Core;
using Lanlevan.Hub.Widget.Styles;
using System.Windows.Media;
using System.Text.Json;
using System.Globalization;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    private UIElement ToggleControl(StyleOption option, bool on, OptionSink apply)
    {
        var box = new CheckBox
        {
            Style = (Style)FindResource("SwitchBox"),
            IsChecked = on,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only Click, not Checked, sends the value, so setting IsChecked while building the switch
        // reports nothing; a null state is sent as false.
        box.Click += (_, _) => apply(option.Key, JsonSerializer.SerializeToElement(box.IsChecked.GetValueOrDefault()), true);
        return box;
    }

    private UIElement PressControl(StyleOption option, Func<JsonElement> current, OptionSink apply)
    {
        var button = new Button
        {
            Style = (Style)FindResource("BtnAccent"),
            Content = Strings.Get("widget.press"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) =>
        {
            // Reads the stored value fresh on every click rather than one captured at build time,
            // so a stored 4 sends 5; if TryGetInt32 fails, counting restarts and the press sends
            // 1.
            var presses = current().TryGetInt32(out var count) ? count : 0;
            apply(option.Key, JsonSerializer.SerializeToElement(presses + 1), true);
        };
        return button;
    }

    private UIElement DateControl(StyleOption option, string date, OptionSink apply)
    {
        var picker = new DatePicker { Width = 170, HorizontalAlignment = HorizontalAlignment.Left };
        // A missing or malformed stored date leaves the picker empty rather than failing.
        if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            picker.SelectedDate = day;
        }
        picker.SelectedDateChanged += (_, _) =>
        {
            // Clearing the picker sends nothing, so the last stored date stays in place.
            if (picker.SelectedDate is { } chosen)
            {
                // Writes the same invariant yyyy-MM-dd form that is parsed above, so the value
                // round-trips whatever the user's culture.
                apply(option.Key, JsonSerializer.SerializeToElement(chosen.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), true);
            }
        };
        return picker;
    }

    /// <summary>Puts an option's editor beside its label, hint and note in one fixed-width cell.</summary>
    private FrameworkElement GridCell(StyleOption option, FrameworkElement element, string note = "")
    {
        element.HorizontalAlignment = HorizontalAlignment.Left;
        element.VerticalAlignment = VerticalAlignment.Center;
        // Combos, ints and sliders get a fixed 260 wide, with MinWidth and MaxWidth cleared so a
        // style cannot clamp it; the cell has 440 minus the 130 caption and its 10 margin, leaving
        // 300.
        if (element is ComboBox || option.Type is "int" or "slider")
        {
            element.MaxWidth = double.PositiveInfinity;
            element.MinWidth = 0;
            element.Width = 260;
        }
        if (element is TextBox)
        {
            // A text box drops its fixed width and stretches; as the DockPanel's last child it
            // fills the space right of the caption.
            element.Width = double.NaN;
            element.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        var cell = new DockPanel
        {
            Width = 440,
            MinHeight = 40,
            Margin = new Thickness(6, 0, 6, 0),
        };
        var caption = new StackPanel
        {
            Width = 130,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 10, 4),
        };
        var label = new TextBlock { Text = option.Label.Current, TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        caption.Children.Add(label);
        // The hint and the extra note each add a footnote line only when non-empty, so an option
        // with neither shows just its label.
        foreach (var line in new[] { option.Hint.Current, note }.Where(l => l.Length > 0))
        {
            var hint = new TextBlock { Text = line, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFootnote");
            caption.Children.Add(hint);
        }
        DockPanel.SetDock(caption, Dock.Left);
        cell.Children.Add(caption);
        cell.Children.Add(element);
        return cell;
    }

    private static UIElement ListCard(FrameworkElement label, FrameworkElement list, FrameworkElement end)
    {
        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 4, 0, 10) };
        // The trailing element is added before the label so it docks right, and the label, added
        // last, fills the rest of the header.
        DockPanel.SetDock(end, Dock.Right);
        header.Children.Add(end);
        header.Children.Add(label);
        list.HorizontalAlignment = HorizontalAlignment.Stretch;
        var card = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        card.Children.Add(header);
        card.Children.Add(list);
        return card;
    }

    private UIElement DropdownControl(StyleOption option, string current, OptionSink apply)
    {
        var box = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var choice in option.Choices)
        {
            box.Items.Add(new ComboBoxItem { Content = choice.Label.Current, Tag = choice.Value });
        }
        // An unknown current value gives FindIndex -1, which Math.Max turns into the first choice;
        // that choice is only shown, not sent. The index is set before the handler is attached, so
        // this initial selection sends nothing either.
        box.SelectedIndex = Math.Max(0, option.Choices.FindIndex(c => c.Value == current));
        box.SelectionChanged += (_, _) =>
        {
            // Only items whose Tag holds a string value are sent.
            if (box.SelectedItem is ComboBoxItem { Tag: string value })
            {
                apply(option.Key, JsonSerializer.SerializeToElement(value), true);
            }
        };
        return box;
    }

    internal static string FormatClock(int seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        // Under an hour gives minutes:seconds, e.g. 75 gives 1:15. From an hour on, the whole
        // hours come first, e.g. 3723 gives 1:02:03.
        if (!(span.TotalHours >= 1))
        {
            return $"{span.Minutes}:{span.Seconds:00}";
        }
        return $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>Reads "90", "1.5m", "2h", "45s", "1:30" or "1:02:03" as seconds; a bare number counts minutes.</summary>
    internal static int? ParseClock(string text)
    {
        // Lower-casing lets "2H" match the unit, and turning commas into points lets "1,5m" parse
        // as 1.5 minutes.
        var trimmed = text.Trim().ToLowerInvariant().Replace(',', '.');
        if (trimmed.Length == 0)
        {
            return null;
        }
        // A trailing m, h or s sets the seconds per unit; 0 marks no suffix, which later means
        // minutes.
        var unit = trimmed[^1] switch
        {
            'm' => 60,
            'h' => 3600,
            's' => 1,
            _ => 0,
        };
        var number = unit != 0 ? trimmed[..^1].TrimEnd() : trimmed;
        // With no unit "90" gives 90 × 60 = 5400, and "1.5m" gives 90. Negative amounts and
        // anything with a colon fall through to the clock form below.
        if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) && amount >= 0 && !number.Contains(':'))
        {
            return (int)Math.Round(amount * (unit == 0 ? 60 : unit));
        }
        // A unit suffix on text that is not a plain number, such as "1:30s", is rejected rather
        // than read as a clock.
        if (unit != 0)
        {
            return null;
        }
        var parts = trimmed.Split(':');
        // Accepts only two or three colon-separated groups of ASCII digits, so "1:", ":30" and
        // "-5" all give null.
        if (parts.Length is < 2 or > 3 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit)))
        {
            return null;
        }
        var values = parts.Select(p => int.Parse(p)).ToArray();
        // Only the leading group may exceed 59: "90:00" gives 5400, while "1:60" is rejected.
        if (values.Skip(1).Any(n => n > 59))
        {
            return null;
        }
        return parts.Length == 3 ? values[0] * 3600 + values[1] * 60 + values[2] : values[0] * 60 + values[1];
    }

    /// <summary>
    /// Created on first use and then reused, so every caller shares one hold on the same browser
    /// control.
    /// </summary>
    private ViewHold PackPreviewHold => _packPreviewHoldMade ??= new ViewHold(PackPreview);

    private void HoldPackPreviewForLoad()
    {
        // Arms NavigationStarting to record the next real document's id. Zeroing the id first
        // means a completion from an earlier navigation cannot release this hold.
        _packPreviewAwaiting = true;
        _packPreviewNavigation = 0;
        PackPreviewHold.Hold("loading", System.TimeSpan.FromSeconds(3));
    }

    /// <summary>Shows or hides the preview box as one, so the grabber beneath it appears exactly when the box does.</summary>
    private void SetPackPreviewBoxShown(bool shown)
    {
        var visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        PackPreviewBox.Visibility = visibility;
        PackPreviewGrip.Visibility = visibility;
        // The profile list sits closer when the box is shown and drops back by 12 when it is
        // hidden.
        PackProfiles.Margin = new Thickness(0, shown ? 2 : 12, 0, 0);
    }

    /// <summary>Shows the preview again only when whether it belongs on screen has changed while the widgets tab is open.</summary>
    private void RefreshPackPreviewShown(InstalledPack pack)
    {
        // Returns when the box's visibility already matches what the pack wants, or when the
        // widgets tab (index 3) is not selected.
        if (_hub.Packs.IsPreviewShown(pack, _packProfile) == (PackPreviewBox.Visibility == Visibility.Visible) || Tabs.SelectedIndex != 3)
        {
            return;
        }
        _ = ShowPackPreviewAsync(pack);
    }

    private async Task ShowPackPreviewAsync(InstalledPack pack)
    {
        var shown = _hub.Packs.IsPreviewShown(pack, _packProfile);
        SetPackPreviewBoxShown(shown);
        if (!shown)
        {
            PackPreview.Visibility = Visibility.Collapsed;
            PackPreviewNote.Text = "";
            // Blanks the browser and forgets the URL, so showing this pack again later navigates
            // afresh.
            StopPackPreview();
            return;
        }
        if (!_hub.Widget.IsRunning)
        {
            PackPreview.Visibility = Visibility.Collapsed;
            PackPreviewNote.Text = Strings.Get("widgets.previewOffline");
            return;
        }
        PackPreviewNote.Text = "";
        PackPreview.Visibility = Visibility.Visible;
        // Keeps the previous frame on screen while the browser starts or the next page loads.
        PackPreviewHold.Apply();
        try
        {
            // The start task is shared, so concurrent callers wait on one start, and later calls
            // reuse the finished task.
            await (_packPreviewStarting ??= StartPackPreviewAsync());
            // The user may have picked another pack or left the tab during the await, and
            // navigating now would show the wrong widget.
            if (_packId != pack.Id || Tabs.SelectedIndex != 3)
            {
                return;
            }
            var (width, height) = PackSizeOf(pack);
            var url = _hub.Widget.PackViewerUrl(pack.Id, _packProfile, width, height, Strings.Get("widgets.previewZoomHint"), LayoutSetup(pack), pack.Manifest.PreviewPointer);
            // Skips a URL identical to the one shown, which would otherwise reload and flicker the
            // same preview.
            if (url == _packPreviewUrl)
            {
                return;
            }
            _packPreviewUrl = url;
            _packPreviewSlot = (pack.Id, _packProfile);
            HoldPackPreviewForLoad();
            PackPreview.CoreWebView2.Navigate(url);
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            // Dropping the start task lets a later call try to start the browser again.
            _packPreviewStarting = null;
            PackPreview.Visibility = Visibility.Collapsed;
            PackPreviewNote.Text = Strings.Get("widgets.previewMissing");
        }
        catch (Exception ex)
        {
            // Once the browser has started, the cached task stays, so a failing navigation does
            // not restart it.
            if (!_packPreviewReady) // a failed first start must be retryable
            {
                _packPreviewStarting = null;
            }
            _hub.Log.Warn("Widget preview: " + ex.Message);
            PackPreview.Visibility = Visibility.Collapsed;
            PackPreviewNote.Text = ex.Message;
        }
    }

    // A catalog entry is not installed: the viewer shows only its picture, and only from the catalog's own host.
    private async Task ShowPackPictureAsync(PackCatalogEntry entry)
    {
        // Resolves the entry's preview path against the catalog index address, so a relative path
        // lands beside the index. The result must be HTTPS on the index's own host, or the preview
        // is stopped and nothing is shown.
        if (!Uri.TryCreate(new Uri(PackLibrary.DefaultCatalogUrl), entry.Preview, out var picture) || picture.Scheme != Uri.UriSchemeHttps || picture.Host != new Uri(PackLibrary.DefaultCatalogUrl).Host)
        {
            StopPackPreview();
            return;
        }
        SetPackPreviewBoxShown(true);
        PackPreviewNote.Text = "";
        PackPreview.Visibility = Visibility.Visible;
        PackPreviewHold.Apply();
        try
        {
            await (_packPreviewStarting ??= StartPackPreviewAsync());
            if (_packId != entry.Id || Tabs.SelectedIndex != 3)
            {
                return;
            }
            var url = picture.AbsoluteUri;
            if (url == _packPreviewUrl)
            {
                return;
            }
            _packPreviewUrl = url;
            // Encodes the URL because it is placed inside the img tag's src attribute.
            var href = System.Net.WebUtility.HtmlEncode(url);
            HoldPackPreviewForLoad();
            // The page's Content-Security-Policy loads nothing but images from the picture's host
            // plus inline style, and the inline CSS centres the picture and scales it to fit
            // without cropping.
            PackPreview.CoreWebView2.NavigateToString("<!doctype html><html><head><meta charset=\"utf-8\">\n"
                + $"<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src {picture.Scheme}://{picture.Host}; style-src 'unsafe-inline'\">\n"
                + "<style>html,body{margin:0;height:100%;background:transparent;display:flex;align-items:center;justify-content:center;overflow:hidden}\n"
                + "img{max-width:100%;max-height:100%;object-fit:contain}</style></head>\n"
                + $"<body><img src=\"{href}\" alt=\"\"></body></html>");
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            _packPreviewStarting = null;
            PackPreview.Visibility = Visibility.Collapsed;
            PackPreviewNote.Text = Strings.Get("widgets.previewMissing");
        }
        catch (Exception ex)
        {
            if (!_packPreviewReady) // a failed first start must be retryable
            {
                _packPreviewStarting = null;
            }
            _hub.Log.Warn("Widget picture: " + ex.Message);
            PackPreview.Visibility = Visibility.Collapsed;
            PackPreviewNote.Text = ex.Message;
        }
    }

    private async Task StartPackPreviewAsync()
    {
        // The background is set before the core starts, so the control does not show a default
        // colour first.
        PackPreview.DefaultBackgroundColor = PreviewBackground();
        await PackPreview.EnsureCoreWebView2Async(await WebViewEnvironmentAsync());
        // The pack viewer is fixed UI chrome, not user content: no context menu with page-source, no
        // downloadable save-picture, no dev tools, no find bar and no back/forward/zoom shortcuts.
        var settings = PackPreview.CoreWebView2.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        // These handlers are attached once, because the start task is cached and this method runs
        // only on the first start or a retry.
        await GuardPreviewDropsAsync(PackPreview.CoreWebView2);
        PackPreview.CoreWebView2.WebMessageReceived += OnPackLayoutDone;
        PackPreview.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // The first real document: the id of the navigation that will paint the preview.
            if (_packPreviewAwaiting && !e.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                _packPreviewAwaiting = false;
                _packPreviewNavigation = e.NavigationId;
            }
        };
        PackPreview.CoreWebView2.NavigationCompleted += async (_, e) =>
        {
            // Only the navigation the hold is waiting for releases it.
            if (e.NavigationId != _packPreviewNavigation)
            {
                return;
            }
            await Task.Delay(90); // let the new document paint into the surface before dropping the cover
            PackPreviewHold.Release("loading");
        };
        // Set only after every step above succeeds; the catch blocks read it to tell a failed
        // first start from a later failure.
        _packPreviewReady = true;
    }

    private void StopPackPreview()
    {
        if (_packPreviewReady)
        {
            // Navigates only after a successful start, because before that there may be no
            // CoreWebView2 to navigate.
            PackPreview.CoreWebView2?.Navigate("about:blank");
        }
        // Clearing the URL means the next show is not skipped as already shown.
        _packPreviewUrl = null;
        _packPreviewSlot = null;
    }

}

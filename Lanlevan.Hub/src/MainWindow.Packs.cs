/*
 * The widgets page's small pieces the other parts call: switching between the library and the
 * pack list, the search box's keys, the library's filter chips, list headings, the star halo, the
 * locked-pack panel, the new-profile box, the quiet style-catalogue fetch, the preview's movable
 * parts (layout setup and the layout the preview sends back), copying sizes, and pack files.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Widget.Packs;
using Microsoft.Web.WebView2.Core;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>What the preview page posts when the user keeps an edited layout.</summary>
    private const string LayoutMessage = "lanlevan:layout:";

    // ----- library or list -----

    /// <summary>Shows the library (true) or the pack list with the chosen pack's page (false).</summary>
    private void SetLibrary(bool library)
    {
        _libraryOn = library;
        PackLibraryView.Visibility = library ? Visibility.Visible : Visibility.Collapsed;
        PackListView.Visibility = library ? Visibility.Collapsed : Visibility.Visible;
        if (library)
        {
            StopPackPreview();
            RebuildLibrary();
        }
        else
        {
            RebuildPackList();
            ShowPack(_packId);
        }
    }

    /// <summary>The widgets page's bars: the library's back button and search row, the list's
    /// library button and search row; the library shows first, and its cards follow its width.</summary>
    private void InitPackLibrary()
    {
        // The list's row is made first: the tour points at the second refresh button, the library's.
        var listSearch = SearchBox(_ => { });
        PackListBar.Children.Add(listSearch);
        var open = new Button { Style = (Style)FindResource("BtnAccent"), Content = Strings.Get("widgets.available") };
        open.Click += (_, _) => SetLibrary(true);
        PackLibraryButtonHost.Child = open;

        var back = new Button { Style = (Style)FindResource("Btn"), Content = "← " + Strings.Get("tour.widgets.back.title"), Margin = new Thickness(0, 0, 8, 0) };
        back.Click += (_, _) => SetLibrary(false);
        DockPanel.SetDock(back, Dock.Left);
        PackLibraryBar.Children.Add(back);
        _libraryBack = back;
        PackLibraryBar.Children.Add(SearchBox(box => LibrarySearchBox = box));

        PackLibraryScroller.SizeChanged += (_, _) => FitLibraryCards();
        _libraryOn = true;
        PackLibraryView.Visibility = Visibility.Visible;
        PackListView.Visibility = Visibility.Collapsed;
    }

    /// <summary>Redraws what the widgets page shows after the search or a filter changed.</summary>
    private void ShowPacksContent(bool keepDetail)
    {
        if (_libraryOn) RebuildLibrary();
        else RebuildPackList(keepDetail);
    }

    private void ScrollPackLibraryTop() => PackLibraryScroller.ScrollToTop();

    /// <summary>Down in the search box: the first card takes the keyboard focus.</summary>
    private bool PickFirstCard()
    {
        Panel panel = _libraryOn ? PackLibraryGrid : PacksList;
        var first = panel.Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Tag is string);
        if (first is null) return false;
        first.Focusable = true;
        return first.Focus();
    }

    /// <summary>Enter in the search box: the first card's pack opens.</summary>
    private bool OpenFirstCard()
    {
        Panel panel = _libraryOn ? PackLibraryGrid : PacksList;
        if (panel.Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Tag is string)?.Tag is not string id) return false;
        _packId = id;
        SetLibrary(false);
        return true;
    }

    /// <summary>A library item passes the chosen filters and the search.</summary>
    private bool Matches(LibraryItem item) => PassesLibraryFilters(item) && PackFound(item.Id);

    // ----- filter chips and headings -----

    /// <summary>A filter chip for <paramref name="key"/> in <paramref name="set"/>: on while the key is in the set.</summary>
    private void Toggle(HashSet<string> set, string key, FrameworkElement content) =>
        PackLibraryFilters.Children.Add(Chip(content, set.Contains(key), () => { Flip(set, key); RebuildLibrary(); }));

    /// <summary>A mark chip ("starred", "premium") kept in _packMarks.</summary>
    private void Chip(string mark, UIElement content, Brush? wash) =>
        PackLibraryFilters.Children.Add(Chip(content, _packMarks.Contains(mark), () => { Flip(_packMarks, mark); RebuildLibrary(); }, wash));

    /// <summary>Room between groups of chips.</summary>
    private void ChipGap() => PackLibraryFilters.Children.Add(new Border { Width = LibraryGap });

    /// <summary>A heading above a group of pack cards.</summary>
    private void CardsHeader(string key) => PacksList.Children.Add(new TextBlock
    {
        Text = Strings.Get(key), FontSize = 12, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(2, 4, 0, 6), Foreground = (Brush)FindResource("TextSecondary"),
    });

    /// <summary>The soft glow behind a card's star while the pointer is on the card.</summary>
    private void ShowStarHalo(Border star, bool on, bool fade)
    {
        var glow = on ? new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = ((SolidColorBrush)StarGold).Color, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.6,
        } : null;
        if (!fade || star.Effect is not System.Windows.Media.Effects.DropShadowEffect shown)
        {
            star.Effect = glow;
            return;
        }
        var out_ = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
        out_.Completed += (_, _) => { if (!star.IsMouseOver) star.Effect = null; };
        shown.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, out_);
    }

    // ----- locked packs -----

    /// <summary>Marks the pack page as a locked pack's (its title in red).</summary>
    private void SetLockedCover(bool on) =>
        PackTitle.Foreground = on ? BinRed : (Brush)FindResource("Text");

    /// <summary>A pack installed under premium whose account has lost it: it can only be removed.</summary>
    private void ShowLockedPack(InstalledPack locked, PackCatalogEntry? listing)
    {
        SetLockedCover(true);
        PackInstall.Visibility = Visibility.Collapsed;
        PackReload.Visibility = Visibility.Collapsed;
        PackReset.Visibility = Visibility.Collapsed;
        PackRemove.Visibility = Visibility.Visible;
        PackObsPanel.Visibility = Visibility.Collapsed;
        PackSettingsScroller.Visibility = Visibility.Collapsed;
        PackProfiles.Visibility = Visibility.Collapsed;
        PackManualPopup.IsOpen = false;
        Gold.Set(PackActionStatus, Strings.Get(_hub.Account.IsLinked ? "packs.premiumNeeded" : "packs.premiumNoAccount"));
        PackActionStatus.Foreground = BinRed;
        SetPackPreviewBoxShown(false);
        StopPackPreview();
    }

    // ----- profiles -----

    /// <summary>The name box of a new profile: Enter adds it, Escape or leaving it closes it.</summary>
    private UIElement NewProfileBox(InstalledPack pack)
    {
        var box = new TextBox { MinWidth = 120, Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 8) };
        void Close()
        {
            _addingProfile = false;
            BuildProfileBar(pack);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; ShowProfileError(null); Close(); return; }
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var name = box.Text.Trim();
            if (!_hub.Packs.AddProfile(pack, name))
            {
                ShowProfileError(Strings.Get("packs.profileAdd") + ": " + name);
                return;
            }
            _hub.SaveConfig();
            ShowProfileError(null);
            _addingProfile = false;
            OpenProfile(pack, name);
        };
        box.LostKeyboardFocus += (_, _) => { if (_addingProfile) Close(); };
        box.Loaded += (_, _) => box.Focus();
        return box;
    }

    // ----- style catalogue -----

    /// <summary>Fetches the style catalogue quietly (for update marks); a failure is only logged.</summary>
    private async Task AskStyleCatalogAsync()
    {
        try { await _hub.Styles.FetchCatalogAsync(CancellationToken.None); }
        catch (Exception ex) { _hub.Log.Warn("Style catalog: " + ex.Message); }
    }

    // ----- preview layout -----

    /// <summary>The preview's "parts" setup: the pack's movable parts and the editor's labels, or
    /// null when the pack has none.</summary>
    private static string? LayoutSetup(InstalledPack pack)
    {
        var parts = pack.Manifest.MovableParts;
        if (parts.Count == 0) return null;
        return JsonSerializer.Serialize(new
        {
            parts = parts.Select(p => new { id = p.Id, name = p.Name.Current.Length > 0 ? p.Name.Current : p.Id }),
            t = new
            {
                edit = Strings.Get("overlay.editLayout"),
                done = Strings.Get("overlay.editorDone"),
                cancel = Strings.Get("alert.no"),
                reset = Strings.Get("setting.menu.reset"),
                hint = Strings.Get("overlay.editorHint"),
            },
        });
    }

    /// <summary>The preview kept an edited layout: it is saved for the open pack and profile.</summary>
    private void OnPackLayoutDone(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? message;
        try { message = e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; }
        if (message is null || !message.StartsWith(LayoutMessage, StringComparison.Ordinal) || ChosenPack is not { } pack) return;
        Dictionary<string, PartPlace>? layout;
        try { layout = JsonSerializer.Deserialize<Dictionary<string, PartPlace>>(message[LayoutMessage.Length..]); }
        catch (JsonException ex)
        {
            _hub.Log.Warn("Preview layout: " + ex.Message);
            return;
        }
        if (_hub.Packs.SetLayout(pack, _packProfile, layout))
        {
            _hub.SaveConfig();
            _hub.PublishPacks();
        }
    }

    /// <summary>While a file is dragged over the window the pack preview (which would take the drop) steps aside.</summary>
    private void HidePackPreviewForDrop(bool hide)
    {
        if (hide)
        {
            _packPreviewHiddenForDrop = PackPreview.Visibility == Visibility.Visible;
            if (_packPreviewHiddenForDrop) PackPreview.Visibility = Visibility.Hidden;
        }
        else
        {
            if (_packPreviewHiddenForDrop && PackPreview.Visibility == Visibility.Hidden) PackPreview.Visibility = Visibility.Visible;
            _packPreviewHiddenForDrop = false;
        }
    }

    // ----- copying -----

    /// <summary>Copies a number (a width or height) and logs what was copied.</summary>
    private void CopyNumber(int value, string what)
    {
        try
        {
            Clipboard.SetText(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _hub.Log.Info($"Copied {what}: {value}.");
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            _hub.Log.Warn("Could not copy: " + ex.Message);
        }
    }

    // ----- pack files -----

    /// <summary>A widget pack file dropped on or opened with the window: installed and shown.</summary>
    private void InstallPackFile(string path)
    {
        var title = Strings.Get("styleFile.title");
        try
        {
            var pack = _hub.Packs.InstallFile(path);
            _hub.PublishPacks();
            _hub.Log.Info($"Widget \"{pack.Manifest.Name.Current}\" installed from {System.IO.Path.GetFileName(path)}.");
            _packId = pack.Id;
            Tabs.SelectedIndex = 3;
            SetLibrary(false);
        }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Widget file {System.IO.Path.GetFileName(path)}: {ex.Message}");
            Alert.Show(this, title, string.Format(Strings.Get("styleFile.failed"), ex.Message), AlertKind.Error);
        }
    }
}

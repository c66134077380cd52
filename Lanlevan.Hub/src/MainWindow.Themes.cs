/*
 * Builds the theme page's card grid and the entry points for the guided tour. BuildThemeTiles
 * rebuilds every tile from scratch in a fixed order: the two built-in themes, then the download
 * catalog from ThemeLibrary.Shared, then local skin files. Each tile is described by a
 * ThemeCardInfo and turned into a Border by ThemeCard. The card's Pick, Install and Remove
 * callbacks close over the entry they were built for. Preview brushes come from Picture, which
 * falls back to a solid panel colour when it fails. The tour methods close any open menus first,
 * and their step actions switch tabs by index and send away the effect panel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Themes;
using Lanlevan.Hub.Widget.Styles;
using Lanlevan.Core.Localization;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>Every card is a sample chip above a text box — <see cref="ThemeCard"/>
    /// all of them, so every tile is the same shape and size whatever is in it.</summary>
    private void BuildThemeTiles()
    {
        BuildAccentSwatches();
        // Clearing first makes each call replace the previous tiles instead of appending a second
        // copy after them.
        ThemeTiles.Children.Clear();
        var active = _hub.Config.ThemeSkin;
        var library = ThemeLibrary.Shared;
        // The configured skin id counts only while AppSkins.Shown is non-null; otherwise no skin
        // card matches, and the built-in cards decide which one is chosen from Config.Theme alone.
        var skinActive = AppSkins.Shown is not null ? active : "";

        (AppTheme Theme, string Name, string Blurb, Color Color)[] builtIn =
        [
            (AppTheme.Dark, "settings.theme.dark", "settings.theme.darkBlurb", Color.FromRgb(0x19, 0x19, 0x19)),
            (AppTheme.Light, "settings.theme.light", "settings.theme.lightBlurb", Color.FromRgb(0xED, 0xED, 0xED)),
        ];
        for (var i = 0; i < builtIn.Length; i++)
        {
            // Name and Blurb are localization keys, resolved through Strings.Get when the card is
            // built.
            var (theme, name, blurb, color) = builtIn[i];
            ThemeTiles.Children.Add(
                ThemeCard(new ThemeCardInfo(Strings.Get(name), Strings.Get(blurb), new SolidColorBrush(color))
                {
                    BuiltIn = true,
                    Chosen = skinActive == "" && _hub.Config.Theme == theme,
                    Pick = () =>
                    {
                        PickFreeTheme(theme);
                    },
                })
            );
        }

        foreach (var entry in library.Catalog)
        {
            var installed = library.Installed(entry.Id);
            // The preview is the decoded image only when PreviewPath returns a file and Picture
            // decodes it; a missing file or a failed decode both fall back to a solid brush of the
            // entry's Panel colour.
            ThemeTiles.Children.Add(ThemeCard(new ThemeCardInfo(entry.Name.Current, entry.Description.Current, library.PreviewPath(entry) is { } file && Picture(file) is { } picture ? picture : new SolidColorBrush(AppSkins.Parse(entry.Panel)))
            {
                Author = entry.Author,
                AuthorUrl = entry.AuthorUrl,
                Version = installed is not null && !library.HasUpdate(entry.Id) ? installed.Manifest.Version : entry.Version,
                Premium = entry.Premium,
                Installed = installed is not null,
                Update = installed is not null && library.HasUpdate(entry.Id) ? entry.Version : null,
                Loading = _themeLoading == entry.Id,
                Chosen = skinActive == entry.Id,
                Pick = () =>
                {
                    PickThemeAsync(entry);
                },
                Install = () =>
                {
                    InstallThemeAsync(entry);
                },
                Remove = () =>
                {
                    RemoveTheme(entry.Id, entry.Name.Current);
                },
            }));
        }

        // Local file themes are always marked premium and installed, and get no Install callback,
        // so their cards never show an install or update button, only the bin.
        foreach (var theme in library.FromFiles())
        {
            var manifest = theme.Manifest;
            // Same fallback as catalog cards: the theme's own preview image, else a solid brush of
            // its Panel colour.
            ThemeTiles.Children.Add(ThemeCard(new ThemeCardInfo(manifest.Name.Current, manifest.Description.Current, ThemeLibrary.OwnPreview(theme) is { } own && Picture(own) is { } file ? file : new SolidColorBrush(AppSkins.Parse(manifest.Panel)))
            {
                Author = manifest.Author,
                AuthorUrl = manifest.AuthorUrl,
                Version = manifest.Version,
                Premium = true,
                Installed = true,
                Chosen = skinActive == manifest.Id,
                Pick = () =>
                {
                    PickFileTheme(theme);
                },
                Remove = () =>
                {
                    RemoveTheme(manifest.Id, manifest.Name.Current);
                },
            }));
        }
    }

    /// <summary>The box every tile shares: fixed width, height from its contents, 8 corners,
    /// a 1.5-px edge (accent when chosen, green when an update waits), the page's background.
    /// A sample chip on top, then name, credit, blurb and buttons.</summary>
    private Border ThemeCard(ThemeCardInfo info)
    {
        // The grid layers the preview under the optional installed badge, which sits in the
        // top-right corner.
        var canvas = new Grid();
        canvas.Children.Add(new Border { Background = info.Picture, CornerRadius = Palette.Corner(6) });
        Border? installed = null;
        if (info.Installed)
        {
            // The badge stays hidden until the pointer enters the card, and IsHitTestVisible false
            // lets clicks on it reach the card.
            installed = new Border
            {
                Height = 22,
                CornerRadius = Palette.Corner(11),
                Margin = new Thickness(5),
                Padding = new Thickness(6, 0, 9, 1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(0x99, 0x10, 0x10, 0x14)),
                IsHitTestVisible = false,
                Visibility = Visibility.Hidden,
                Child = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children =
                {
                    new System.Windows.Shapes.Path
                    {
                        // Stretch.Uniform scales this checkmark geometry into the 10 by 10 box,
                        // whatever its own coordinates are.
                        Data = Geometry.Parse("M 5,12.5 L 10,17 L 19,7"),
                        Width = 10,
                        Height = 10,
                        Stretch = Stretch.Uniform,
                        StrokeThickness = 2,
                        StrokeLineJoin = PenLineJoin.Round,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        Stroke = BadgeGrey,
                        Margin = new Thickness(0, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock { Text = Strings.Get("settings.theme.installed"), FontSize = 11, Foreground = BadgeGrey, VerticalAlignment = VerticalAlignment.Center },
                } },
            };
            canvas.Children.Add(installed);
        }
        // A fixed 110-px chip keeps every preview area the same size; the Inactive brush shows
        // wherever the preview brush is transparent.
        var chip = new Border
        {
            Height = 110,
            Margin = new Thickness(8, 8, 8, 0),
            CornerRadius = Palette.Corner(6),
            Background = (Brush)FindResource("Inactive"),
            Child = canvas,
        };
        var nameRow = new DockPanel();
        // The badge is docked right before the name is added, so the name fills what is left and
        // trims with an ellipsis.
        if (info.Premium)
        {
            var badge = Pill(TagView.Premium(Strings.Get("packs.premium")), new Thickness(6, 1, 0, 0));
            DockPanel.SetDock(badge, Dock.Right);
            nameRow.Children.Add(badge);
        }
        nameRow.Children.Add(new TextBlock { Text = info.Name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        var credit = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0) };
        if (info.BuiltIn)
        {
            credit.Text = Strings.Get("settings.theme.builtIn");
            credit.FontSize = 11;
            credit.Foreground = (Brush)FindResource("TextSecondary");
        }
        else
        {
            // The resource key depends on whether StyleAuthors.Name yields a non-empty author
            // name: "packs.cardBy" when it does, "packs.cardVersion" when it doesn't.
            AddAuthorLine(credit.Inlines, StyleAuthors.Name(info.Author).Length > 0 ? "packs.cardBy" : "packs.cardVersion",
                info.Author, info.AuthorUrl, info.Version, 11);
        }
        var textBox = new StackPanel { Margin = new Thickness(12, 8, 12, 10) };
        textBox.Children.Add(nameRow);
        textBox.Children.Add(credit);
        // The blurb's fixed 30-px height, with wrapping and trimming, keeps card height
        // independent of blurb length.
        textBox.Children.Add(new TextBlock { Text = info.Blurb, FontSize = 11, Height = 30, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TextSecondary") });
        // LastChildFill false stops the last right-docked button from stretching across the row.
        var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Height = 26, LastChildFill = false };
        // A button appears only with an Install callback and either no install yet or a waiting
        // update. For example, installed with Update "1.2" and not loading gives the green round
        // button with "1.2" formatted into its label. While loading, it becomes a plain button
        // reading "…".
        if (info.Install is { } install && (!info.Installed || info.Update is { }))
        {
            var installButton = info.Update is { } newer && !info.Loading
                ? RoundCardButton(DownloadShape, UpdateGreen, UpdateGreenDark, string.Format(Strings.Get("packs.update"), newer))
                : new Button
                {
                    Style = (Style)FindResource(info.Installed ? "Btn" : "BtnAccent"),
                    FontSize = 12,
                    Padding = new Thickness(12, 2, 12, 3),
                    Content = new TextBlock { Text = info.Loading ? "…" : Strings.Get("packs.install") },
                };
            // Any theme loading, this one or another, disables every install button, so only one
            // install runs at a time.
            installButton.IsEnabled = !info.Loading && _themeLoading is null;
            installButton.Click += (_, _) => install();
            DockPanel.SetDock(installButton, Dock.Right);
            buttons.Children.Add(installButton);
        }
        Button? bin = null;
        if (info.Installed && info.Remove is { } remove)
        {
            bin = RoundCardButton(BinShape, null, null, Strings.Get("packs.remove"));
            // The bin gets a 6-px gap on its right only when an install button already sits there.
            bin.Margin = new Thickness(0, 0, buttons.Children.Count > 0 ? 6 : 0, 0);
            bin.Visibility = Visibility.Hidden;
            bin.Click += (_, _) => remove();
            DockPanel.SetDock(bin, Dock.Right);
            buttons.Children.Add(bin);
        }
        textBox.Children.Add(buttons);
        var card = new Border
        {
            Width = ThemeCardWidth,
            Margin = new Thickness(0, 0, LibraryGap, LibraryGap),
            CornerRadius = Palette.Corner(8),
            BorderThickness = new Thickness(1.5),
            Background = (Brush)FindResource("Bg"),
            BorderBrush = info.Chosen ? (Brush)FindResource("OutlineChosen") : info.Update is { } ? UpdateGreenEdge : (Brush)FindResource("Outline"),
            Cursor = Cursors.Hand,
            Opacity = info.Loading ? 0.7 : 1,
            Child = new StackPanel { Children = { chip, textBox } },
        };
        // Hover swaps the background and reveals the badge and bin; MouseLeave undoes all three,
        // so the handlers must stay paired.
        card.MouseEnter += (_, _) =>
        {
            card.Background = (Brush)FindResource("Active");
            installed?.SetValue(VisibilityProperty, Visibility.Visible);
            bin?.SetValue(VisibilityProperty, Visibility.Visible);
        };
        card.MouseLeave += (_, _) =>
        {
            card.Background = (Brush)FindResource("Bg");
            installed?.SetValue(VisibilityProperty, Visibility.Hidden);
            bin?.SetValue(VisibilityProperty, Visibility.Hidden);
        };
        Clicks.OnClick(card, (_, e) =>
        {
            // The walk goes up from the clicked element toward the card. Any Button or Hyperlink
            // on the way owns the click, so install, remove or an author link doesn't also apply
            // the theme.
            for (DependencyObject? from = e.OriginalSource as DependencyObject; from is not null && from != card; from = ParentOf(from))
                if (from is Button or Hyperlink)
                    return;
            info.Pick();
        });
        return card;
    }

    /// <summary>A preview image file, decoded and frozen.</summary>
    private static Brush? Picture(string? file)
    {
        // Every failure returns null, including a null file, because Path.GetFullPath throws on
        // null; callers then fall back to a solid brush.
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit so no file handle stays open, and
            // DecodePixelWidth 400 caps the decoded size. Freezing then makes the bitmap
            // immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 400;
            bitmap.UriSource = new Uri(Path.GetFullPath(file!));
            bitmap.EndInit();
            bitmap.Freeze();
            return new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Offered once, after setup hands off: any open menu is closed first, then the tour is
    /// offered and the answer remembered.
    /// </summary>
    public void OfferTour()
    {
        // A tour already on screen is left alone rather than offered a second time over it.
        if (Tour.IsShowing) return;
        CloseOpenMenus();
        Tour.Offer(this, Strings.Get("tour.offer.title"), Strings.Get("tour.offer.body"),
            Strings.Get("tour.offer.yes"), Strings.Get("tour.offer.no"), TourSteps(),
            taken =>
            {
                // Either answer marks the offer as made and saves the config at once, so it isn't
                // offered again.
                _hub.Config.TourOffered = true;
                _hub.SaveConfig();
                _hub.Log.Info(taken ? "Tour: taken." : "Tour: declined.");
            },
            CloseTourEffect);
    }

    /// <summary>The Tour menu row: close open menus, then tour.</summary>
    private void OnTourClick(object sender, RoutedEventArgs e)
    {
        CloseOpenMenus();
        // The menu row starts the tour directly, with no offer and nothing written to the config.
        Tour.Start(this, TourSteps(), CloseTourEffect);
    }

    /// <summary>A re-take must not find a previous take's menus still open over it — not for the
    /// style panel, its widget menu, its inspects, not an open preset menu.</summary>
    private void CloseOpenMenus()
    {
        // Each closer runs only for a panel that is currently visible.
        if (StyleConfig.Visibility == Visibility.Visible) CloseStyleConfig();
        if (WidgetMenu.Visibility == Visibility.Visible) CloseWidgetMenu();
        if (EffectSettings.Visibility == Visibility.Visible) CloseEffectSettings();
        if (CustomEditor.Visibility == Visibility.Visible) CloseCustomEditor();
        if (PresetMenu.Visibility == Visibility.Visible) ClosePresetMenu();
    }

    /// <summary>One page by its index — by the time a step runs, away from the menu,
    /// nothing names a page anymore, so the slot it stands in is what the step points at.</summary>
    private Action Page(int index) => () =>
    {
        // The returned action runs later, when the tour reaches the step. Closing the effect panel
        // first means a step never lands on a page with that panel still open.
        CloseTourEffect();
        Tabs.SelectedIndex = index;
    };

    /// <summary>The Packs page with one section on top: the packs, or the library of downloads.</summary>
    private Action PacksIn(bool library) => () =>
    {
        // Index 3 is the Packs tab here; SetLibrary then picks which section shows on top.
        Page(3).Invoke();
        SetLibrary(library);
    };

    /// <summary>The effects page with the first timed effect's settings panel showing, unless a
    /// panel is open already.</summary>
    private void OpenTourEffect()
    {
        // The tab switches before the check, so an already open panel stays and is only brought
        // into view.
        Tabs.SelectedIndex = 1;
        if (EffectSettings.Visibility == Visibility.Visible) return;
        CloseOpenMenus();
        // Nothing opens if the sections aren't a List<EffectSection> or if no tile's effect has a
        // positive DefaultDuration.
        if (EffectSections.ItemsSource is not List<EffectSection> sections) return;
        var tile = sections.SelectMany(section => section.Tiles).FirstOrDefault(tile => tile.Effect is { } effect && effect.DefaultDuration > TimeSpan.Zero);
        if (tile is not null) OpenEffectSettings(tile);
    }

    /// <summary>The tutorial leaves nothing open when it ends: an open effect panel is sent away.</summary>
    private void CloseTourEffect()
    {
        // Passed to the tour as its end action and called by every Page step, so it must stay
        // harmless when no panel is open.
        if (EffectSettings.Visibility == Visibility.Visible) CloseEffectSettings();
    }
}

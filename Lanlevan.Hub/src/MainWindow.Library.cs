/*
 * Builds the library gallery card for one pack and the helpers that draw it. A card has a picture
 * area with an initial-letter placeholder, a star toggle and an installed badge, then the name,
 * tags, author line and blurb, then an action row with an install, update or cancel button, a
 * remove button and a sort stat. The card's look is fixed from the fields at build time, so a
 * change in selection, star or download state only shows once the card is rebuilt;
 * _downloadingPack, _downloadPercent and _downloadCardButton carry a running download across
 * rebuilds. The picture loads after the card is returned: LibraryPictureFile picks a source,
 * ShowLibraryPictureAsync fades it in, and ZoomNarrowPicture rescales it on every resize. The
 * markdown helpers render an option's text and lay "section" options out centred.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Path = System.Windows.Shapes.Path;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>
    /// Spacing to the right of and below each card and the bottom margin of the text box.
    /// </summary>
    private const double LibraryGap = 10;
    /// <summary>
    /// Height of the picture area, also passed to TileFrames.PlayInto as the target height.
    /// </summary>
    const double LibraryPictureHeight = 120;
    /// <summary>
    /// UpdateGreen fills the round update button, UpdateGreenDark replaces it on hover, and the
    /// half-transparent UpdateGreenEdge borders cards that have an update.
    /// </summary>
    private static readonly Brush UpdateGreen = NewBrush(46, 204, 113);
    private static readonly Brush UpdateGreenDark = NewBrush(39, 174, 96);
    private static readonly Brush UpdateGreenEdge = NewBrush(46, 204, 113, 120);
    private static readonly Brush BadgeGrey = NewBrush(148, 148, 154);
    /// <summary>
    /// Marks locked cards (blurb and border) and tints the outlined remove button on hover.
    /// </summary>
    private static readonly Brush BinRed = NewBrush(0xFF, 0x6B, 0x6B);
    private const string DownloadShape = "M 12,4 L 12,15 M 7.5,10.5 L 12,15 L 16.5,10.5 M 5,19.5 L 19,19.5";
    private const string BinShape = "M 4,7 L 20,7 M 9,7 L 9,4.5 L 15,4.5 L 15,7 M 6.5,7 L 7.5,20 L 16.5,20 L 17.5,7 M 10,11 L 10,16 M 14,11 L 14,16";
    /// <summary>
    /// Id of the selected pack; the card with this id gets the OutlineChosen border, and a card
    /// click sets it.
    /// </summary>
    private string _packId = string.Empty;
    /// <summary>
    /// While set, every install or update button is disabled except the one on the card that is
    /// downloading.
    /// </summary>
    private bool _packsBusy;
    /// <summary>
    /// Id of the pack being downloaded, or null; that card shows the percentage and a cancel
    /// tooltip.
    /// </summary>
    private string? _downloadingPack;
    private int _downloadPercent;
    /// <summary>
    /// Points at the button of the card being downloaded, so it is replaced every time that card is
    /// rebuilt.
    /// </summary>
    private Button? _downloadCardButton;
    /// <summary>
    /// Fixed blurb height, so cards line up however long their blurb is; longer text is cut with an
    /// ellipsis.
    /// </summary>
    const double MarkerSize = 30;

    private FrameworkElement LibraryCard(LibraryItem item)
    {
        // Read once, so a later selection change does not restyle this card until it is rebuilt.
        var chosen = item.Id == _packId;

        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(6) };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // Placeholder shown until the picture loads, and kept when none loads; an empty name shows
        // "?".
        var initial = new TextBlock
        {
            Text = item.Name.Length > 0 ? item.Name[..1].ToUpperInvariant() : "?",
            FontSize = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextFootnote"),
        };

        // Captured by the mouse-leave handler, so after a toggle the star's hide-on-leave
        // behaviour stays as built until the card is rebuilt.
        var starred = IsStarred(item.Id);
        // Hidden rather than collapsed; an unstarred star only appears on hover, a starred one
        // stays visible.
        var star = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = Palette.Corner(13),
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left,

            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(153, 16, 16, 20)),
            Cursor = Cursors.Hand,
            ToolTip = Strings.Get(starred ? "packs.unstar" : "packs.star"),
            Visibility = starred ? Visibility.Visible : Visibility.Hidden,
            Child = Star(starred, 14),
        };
        AutomationProperties.SetName(star, star.ToolTip?.ToString());
        Clicks.OnClick(star, (_, e) =>
        {
            // Marks the click handled; the card's own handler also skips any click that starts
            // inside the star.
            e.Handled = true;
            ToggleStar(item.Id);
        });

        // Only installed packs get the badge; it ignores hit testing so clicks reach the card, and
        // it shows only on hover.
        Border? installed = null;
        if (item.Pack is not null)
        {
            installed = new Border
            {
                Height = 22,
                CornerRadius = Palette.Corner(11),
                Margin = new Thickness(5),
                Padding = new Thickness(6, 0, 9, 1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(153, 16, 16, 20)),
                IsHitTestVisible = false,
                Visibility = Visibility.Hidden,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new Path
                        {
                            Data = Geometry.Parse("M 5,12.5 L 10,17 L 19,7"),
                            Width = 10, Height = 10,
                            Stretch = Stretch.Uniform, StrokeThickness = 2,
                            StrokeLineJoin = PenLineJoin.Round,
                            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                            Stroke = BadgeGrey, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock { Text = Strings.Get("packs.isInstalled"), FontSize = 11, Foreground = BadgeGrey, VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
        }

        // The image lies over the initial, and clipping keeps a zoomed image inside the picture
        // area.
        var picture = new Grid { ClipToBounds = true };
        picture.Children.Add(initial);
        picture.Children.Add(image);
        var over = new Grid();
        over.Children.Add(picture);
        over.Children.Add(star);
        if (installed is not null) over.Children.Add(installed);

        var thumb = new Border
        {
            Height = LibraryPictureHeight,
            Margin = new Thickness(8, 8, 8, 0),
            CornerRadius = Palette.Corner(6),
            Background = (Brush)FindResource("Inactive"),
            Child = over,
        };

        var text = new DockPanel();
        var premium = item.Listing?.Premium == true;
        // Premium goes first and at most three pills show; for a premium pack tagged A, B, C the
        // pills are Premium, A, B.
        if (item.Tags.Count > 0 || premium)
        {
            var tags = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var ordered = item.Tags.Select(TagFor);
            if (premium) ordered = ordered.Prepend(TagView.Premium(Strings.Get("packs.premium")));
            foreach (var tag in ordered.Take(3)) tags.Children.Add(Pill(tag, new Thickness(6, 1, 0, 0)));
            // Docked right so the name takes the remaining width and trims with an ellipsis.
            DockPanel.SetDock(tags, Dock.Right);
            text.Children.Add(tags);
        }
        text.Children.Add(new TextBlock
        {
            Text = item.Name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var statline = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0) };
        // The "by" wording is used when the author has a display name, the version wording
        // otherwise.
        AddAuthorLine(statline.Inlines,
            StyleAuthors.Name(item.Author).Length > 0 ? "packs.cardBy" : "packs.cardVersion",
            item.Author, item.AuthorUrl, item.Version, 11);

        var narrowBox = new StackPanel { Margin = new Thickness(12, 8, 12, LibraryGap) };
        narrowBox.Children.Add(text);
        narrowBox.Children.Add(statline);
        // A locked pack shows a fixed message in red instead of its blurb, and the card also gets
        // a red border.
        var lockedCard = item.Pack?.Locked == true;
        narrowBox.Children.Add(new TextBlock
        {
            Text = lockedCard ? Strings.Get("packs.lockedCard") : item.Blurb,
            FontSize = 11,
            Height = MarkerSize,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = lockedCard ? BinRed : (Brush)FindResource("TextSecondary"),
        });

        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Height = 26, LastChildFill = false };

        // Updatable means installed with an offer present; an offer without an installed pack is a
        // fresh install.
        var updatable = item.Pack is not null && item.Offer is not null;
        var offer = item.Offer;
        if (offer is not null)
        {
            var supported = StyleLibrary.CanRun(offer.MinAppVersion);
            var downloading = _downloadingPack == item.Id;
            // Tooltip priority: downloading, then too old an app, then premium locked, then update
            // with the offered version; a plain install has none.
            var tooltip = downloading ? Strings.Get("packs.cancelDownload")
                : !supported ? Strings.Get("widgets.needsNewer")
                : LockedForAccount(offer) ? Strings.Get("packs.premiumOnly")
                : updatable ? string.Format(Strings.Get("packs.update"), offer.Version) : null;
            Button button;
            // Only an update that is not running gets the round green icon; a running download, an
            // unsupported offer or an install get a text button showing the percent, the
            // needs-newer text or the install text.
            if (updatable && !downloading)
            {
                button = RoundCardButton(DownloadShape, UpdateGreen, UpdateGreenDark, tooltip);
            }
            else
            {
                button = new Button
                {
                    Style = (Style)FindResource(updatable ? "Btn" : "BtnAccent"),
                    FontSize = 12,
                    Padding = new Thickness(12, 2, 12, 3),
                    Content = new TextBlock { Text = downloading ? $"{_downloadPercent}%" : !supported ? Strings.Get("widgets.needsNewer") : Strings.Get("packs.install") },
                    ToolTip = tooltip,
                };
            }
            // Reads as downloading || (supported && !_packsBusy): the downloading card's button
            // stays enabled even while busy.
            button.IsEnabled = downloading || supported && !_packsBusy;
            if (downloading) // The card being rebuilt must take over the pressed look of its fresh button.
            {
                ShowDownloadPressed(button, true);
                _downloadCardButton = button;
            }
            // Install, update and a click during download all go through InstallPackAsync with
            // this pack's id.
            button.Click += (_, _) => InstallPackAsync(item.Id);
            DockPanel.SetDock(button, Dock.Right);
            actions.Children.Add(button);
        }

        InstalledPack? installedPack = item.Pack;
        Button? bin = null;
        if (installedPack is not null)
        {
            bin = RoundCardButton(BinShape, null, null, Strings.Get("packs.remove"));
            // Leaves a 6 gap only when an offer button sits to its right.
            bin.Margin = new Thickness(0, 0, item.Offer is null ? 0 : 6, 0);
            bin.Visibility = Visibility.Hidden;
            bin.Click += (_, _) => RemovePack(installedPack);
            DockPanel.SetDock(bin, Dock.Right);
            actions.Children.Add(bin);
        }

        // Docked left and capped at 140 wide so it cannot push the buttons off the row.
        var stat = SortStat(item);
        if (stat is { Length: > 0 })
        {
            var statBlock = new TextBlock
            {
                Text = stat,
                FontSize = 11,
                Margin = new Thickness(0, 0, 8, 0),
                MaxWidth = 140,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextSecondary"),
            };
            DockPanel.SetDock(statBlock, Dock.Left);
            actions.Children.Add(statBlock);
        }

        narrowBox.Children.Add(actions);

        // Border priority: locked red, then chosen, then the green update edge, then the plain
        // outline.
        var ring = updatable ? UpdateGreenEdge : (Brush)FindResource("Outline");
        var card = new Border
        {
            Width = _libraryCardWidth,
            Margin = new Thickness(0, 0, LibraryGap, LibraryGap),
            CornerRadius = Palette.Corner(8),
            BorderThickness = new Thickness(1.5),
            Background = (Brush)FindResource("Bg"),
            BorderBrush = lockedCard ? BinRed : chosen ? (Brush)FindResource("OutlineChosen") : ring,
            Cursor = Cursors.Hand,
            Child = new StackPanel { Children = { thumb, narrowBox } },
        };
        // Hover reveals the star, badge and bin; leaving hides them again, except a star that was
        // starred when the card was built.
        card.MouseEnter += (_, _) =>
        {
            card.Background = (Brush)FindResource("Active");
            star.Visibility = Visibility.Visible;
            installed?.SetValue(VisibilityProperty, Visibility.Visible);
            bin?.SetValue(VisibilityProperty, Visibility.Visible);
        };
        card.MouseLeave += (_, _) =>
        {
            card.Background = (Brush)FindResource("Bg");
            if (!starred) star.Visibility = Visibility.Hidden;
            installed?.SetValue(VisibilityProperty, Visibility.Hidden);
            bin?.SetValue(VisibilityProperty, Visibility.Hidden);
        };
        Clicks.OnClick(card, (_, e) =>
        {
            // Buttons take their own clicks, the star too, the card takes the rest.
            for (DependencyObject? origin = e.OriginalSource as DependencyObject; origin is not null && !ReferenceEquals(origin, card); origin = ParentOf(origin))
            {
                if (origin is Button or Hyperlink || ReferenceEquals(origin, star)) return;
            }
            _packId = item.Id;
            SetLibrary(false);
        });
        // Not awaited: the card is returned at once and the picture appears when it is ready.
        ShowLibraryPictureAsync(item, card, picture, image, initial);
        return card;
    }

    /// <summary>Round icon card button; a null fill draws an outlined ring that tints red on hover.</summary>
    private Button RoundCardButton(string shape, Brush? fill, Brush? fillHover, string tip)
    {
        // The outlined variant strokes in secondary text colour, the filled variant in a dark
        // green that reads on the green fill.
        var icon = new Path
        {
            Data = Geometry.Parse(shape), Width = 14, Height = 14,
            Stretch = Stretch.Uniform, StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = fill is null ? (Brush)FindResource("TextSecondary") : Frozen(new SolidColorBrush(Color.FromRgb(13, 42, 18))),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var ring = new Border
        {
            Width = 26, Height = 26, CornerRadius = Palette.Corner(13),
            BorderThickness = new Thickness(fill is null ? 1.5 : 0), BorderBrush = (Brush)FindResource("Outline"),
            Background = fill ?? Brushes.Transparent,
            Child = icon,
        };
        // A template of a bare ContentPresenter drops the default button chrome, so only the ring
        // draws.
        var button = new Button
        {
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            Content = ring, Cursor = Cursors.Hand, Focusable = false, ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, tip);
        // The outlined ring turns red on hover, while a filled one swaps to its hover fill.
        button.MouseEnter += (_, _) =>
        {
            if (fill is null) { icon.Stroke = BinRed; ring.BorderBrush = BinRed; }
            else ring.Background = fillHover;
        };
        button.MouseLeave += (_, _) =>
        {
            // The filled variant keeps its stroke; only the outlined one needs its colour
            // restored.
            icon.Stroke = fill is null ? (Brush)FindResource("TextSecondary") : icon.Stroke;
            ring.BorderBrush = (Brush)FindResource("Outline");
            ring.Background = fill ?? Brushes.Transparent;
        };
        // A disabled button dims to 45% rather than changing shape.
        button.IsEnabledChanged += (_, _) => ring.Opacity = button.IsEnabled ? 1 : 0.45;
        return button;
    }

    /// <summary>
    /// Prefers the listing's picture from PackPictures, then preview.webp, then tile.webp in the
    /// installed folder; null when none exists.
    /// </summary>
    private static async Task<string?> LibraryPictureFile(LibraryItem item)
    {
        var listing = item.Listing;
        var source = listing is not null ? await PackPictures.GetAsync(listing) : null;
        if (source is not null) return source;
        var folder = item.Pack?.Folder;
        if (folder is null) return null;
        return new[] { "preview.webp", "tile.webp" }
            .Select(name => System.IO.Path.Combine(folder, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Zooms a narrow image around its middle when it would fill too little of the picture area's width.</summary>
    private static void ZoomNarrowPicture(Grid area, Image image)
    {
        var scale = image.Source;
        // Skips until both the image and the area have a real size.
        if (scale is null || scale.Width <= 0 || scale.Height <= 0 || area.ActualWidth <= 0) return;
        var width = area.ActualWidth - image.Margin.Left - image.Margin.Right;
        var height = area.ActualHeight - image.Margin.Top - image.Margin.Bottom;
        // fit is the width the image takes at uniform stretch. Area 345 by 120 less 6 margins
        // gives 333 by 108; a 100 by 200 image fits 54 wide, below 45% of 333, so zoom is min(2.4,
        // 199.8 / 54) = 2.4.
        var fit = Math.Min(width, height * scale.Width / scale.Height);
        var zoom = fit < width * 0.45 ? Math.Min(2.4, width * 0.6 / fit) // Brings it up to 60% of the width.
            : 1;
        image.RenderTransformOrigin = new Point(0.5, 0.5);
        // Zooms of 5% or less are dropped and the identity transform is used.
        image.RenderTransform = zoom > 1.05 ? new ScaleTransform(zoom, zoom) : Transform.Identity;
    }

    /// <summary>Loads the card's picture, fades it in over the initial and zooms it when it is narrow.</summary>
    private static async Task ShowLibraryPictureAsync(LibraryItem item, Border card, Grid area, Image image, TextBlock initial)
    {
        var source = await LibraryPictureFile(item);
        if (source is null) return;
        // Before layout ActualWidth is 0, so the frames are sized for at least 345.
        var width = Math.Max(area.ActualWidth, 345); // No size resolved yet.
        // When nothing plays, the initial stays in place.
        if (!await TileFrames.PlayInto(image, source, width, LibraryPictureHeight)) return;
        initial.Visibility = Visibility.Collapsed;
        image.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        ZoomNarrowPicture(area, image);
        // Zoom depends on the area's width, so it is worked out again on every resize.
        area.SizeChanged += (_, _) => ZoomNarrowPicture(area, image);
    }

    /// <summary>The option's markdown, resolved against the pack folder and the author's host.</summary>
    private UIElement MarkdownControl(InstalledPack pack, StyleOption option)
    {
        // Relative links resolve against the pack folder and the author's host, which is null for
        // non-web addresses.
        var element = Markdown(option.Text.Current, pack.Folder, AuthorHost(pack.Manifest.AuthorUrl));
        if (IsSection(option)) AsSection(element);
        return element;
    }

    /// <summary>A markdown option laid out as its own full-width section.</summary>
    private static bool IsSection(StyleOption option) =>
        option.Type == "markdown" && string.Equals(option.Display, "section", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lays a section out centred across its full width, its text larger and bold.</summary>
    private static void AsSection(DependencyObject element)
    {
        // Text blocks are restyled and not descended into; font 12 becomes 17, font 16 becomes
        // 19.2.
        if (element is TextBlock text)
        {
            text.TextAlignment = TextAlignment.Center;
            text.HorizontalAlignment = HorizontalAlignment.Stretch;
            text.FontWeight = FontWeights.Bold;
            text.FontSize = Math.Max(17, text.FontSize * 1.2);
            return;
        }
        else if (element is FrameworkElement panel) panel.HorizontalAlignment = HorizontalAlignment.Stretch;
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToList()) AsSection(child);
    }

    /// <summary>The author's web host, or null when the address is not a web link.</summary>
    private static string? AuthorHost(string url) => PackLibrary.IsWebLink(url) ? new Uri(url).Host.ToLowerInvariant() : null;
}

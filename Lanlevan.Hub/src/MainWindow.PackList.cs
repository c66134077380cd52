/*
 * Builds the hub window's widget library views from state held on the window. OpenLink turns a
 * deep link into a filter in _packTags, a wanted widget and a selected tab, then rebuilds the pack
 * list. Cards, the filter bar and the note line read that state when they are built, and their
 * click handlers change the state and rebuild the list rather than editing elements in place.
 * During a download, _downloadingPack, _downloadPercent and _downloadCardButton carry progress
 * across rebuilds. BuildProfileBar, ProfileChip and OpenProfile share _packProfile and
 * _addingProfile in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Lanlevan.Core;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// Select a page by its link. An unknown page is ignored.
    public void OpenLink(AppLink link)
    {
        // The pattern matches only when the page is "styles" and both Widget and Style are
        // non-null. A styles link missing either one falls through to the ordinary page lookup
        // below.
        if (link is { Page: "styles", Widget: { } w, Style: { } s })
        {
            OpenStyleLink(w, s);
            return;
        }

        // Twitch handling stays inside the hub.
        if (link.Page == "twitch")
        {
            // The task is discarded rather than awaited, so the method returns at once. The twitch
            // page is never looked up in AppLinks.Pages and selects no tab.
            _ = LinkTwitchFromSiteAsync(link.Account);
            return;
        }

        // The position in AppLinks.Pages is used directly as the tab index, so that array's order
        // must follow the order of Tabs' items.
        var index = Array.IndexOf(AppLinks.Pages, link.Page);
        if (index < 0) return;

        // Deep link straight to a widget: show it rather than leaving the user to hunt for
        // it. A tag rides along.
        if (link.Page == "widgets")
        {
            // The tag set is replaced, not added to: a widgets link with no tag clears any filter
            // the user had, and a link with a tag leaves exactly that one tag.
            _packTags.Clear();
            if (!string.IsNullOrEmpty(link.Tag)) _packTags.Add(link.Tag);
            // This is recorded even when it is null, so a plain widgets link drops any widget
            // asked for by an earlier link.
            _packWanted = link.Widget;
            if (link.Widget is not null) SetLibrary(false);
        }

        // The list is rebuilt after the tab is selected, so the filter and wanted widget set above
        // show on the widgets page.
        Tabs.SelectedIndex = index;
        if (link.Page == "widgets") RebuildPackList(true);
    }

    /// The row above the widget list while a tag filter is on: names the tags in force and
    /// offers to clear them, and says so when nothing matches.
    private UIElement TagFilterBar(bool none)
    {
        // Tags known from the installed packs and the last catalogue, to name the filtered ones.
        var known = _hub.Packs.List()
            .SelectMany(p => _hub.Packs.Listed(p.Id)?.Tags ?? p.Tags)
            .Concat((_hub.Packs.LastCatalog?.Widgets ?? []).SelectMany(e => e.Tags)).ToList();
        // Each filtered id takes the first known tag whose Id matches ignoring case. Installed
        // packs come before catalogue entries in the known list, so their tag wins a duplicate. An
        // id that no pack or catalogue carries still gets a pill from a bare StyleTag holding only
        // that Id, so it can be seen and cleared.
        var shown = _packTags.Select(id => known.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                                           ?? new StyleTag { Id = id }
                                       ).Select(TagFor).ToList();

        var bar = new DockPanel
        {
            Margin = new Thickness(2, 0, 0, 10),
        };

        // Docked rather than ordered, so a long filter that has to squeeze the clear link
        // can't push it off the end.
        var clear = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("packs.filterClear"),
            FontSize = 11,
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The handler empties the shared tag set and rebuilds the whole list instead of changing
        // this bar.
        clear.Click += (_, _) => { _packTags.Clear(); RebuildPackList(true); };
        // The clear button is added before the names. DockPanel docks children in order and lets
        // the last child fill what is left, so the names shrink while the button keeps its width.
        DockPanel.SetDock(clear, Dock.Right);
        bar.Children.Add(clear);

        var names = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock
        {
            Text = Strings.Get("packs.filtered"), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextSecondary"),
        });

        foreach (var tag in shown)
            names.Children.Add(Pill(tag, new Thickness(7, 0, 0, 0)));

        bar.Children.Add(names);

        // When none is true the filter matched nothing. The bar and a line saying so are then
        // stacked, so the caller still gets a single element.
        if (!none) return bar;
        var stacked = new StackPanel();
        stacked.Children.Add(bar);
        stacked.Children.Add(new TextBlock
        {
            Text = Strings.Get("packs.filterNone"), FontSize = 12,
            Margin = new Thickness(2, 0, 0, 10), TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("TextSecondary"),
        });
        return stacked;
    }

    /// Who a pack credits -- from the author's own manifest when there is one, else from what
    /// the catalogue listed.
    private string AuthorUrlOf(InstalledPack pack) =>
        !string.IsNullOrWhiteSpace(pack.Manifest.AuthorUrl) ? pack.Manifest.AuthorUrl
        : _hub.Packs.Listed(pack.Id)?.AuthorUrl ?? pack.Listing?.AuthorUrl ?? "";

    /// The "by X · vN" line. A localized pattern decides where the credit sits, with the
    /// author linked when they have a site.
    private void AddAuthorLine(InlineCollection inlines, string key, string author, string url, int version, double size)
    {
        // A pattern such as "by {0} · v{1}" splits into "by " and " · v{1}". With version 3, the
        // remainder becomes " · v{0}" and formats to " · v3", and the author's name is placed
        // between the two parts.
        var colour = (Brush)FindResource("TextSecondary");
        var name = StyleAuthors.Name(author);
        var parts = Strings.Get(key).Split("{0}", StringSplitOptions.None);
        var before = parts.Length > 1 ? parts[0] : "";
        var rest = string.Format(parts.Length > 1 ? parts[1].Replace("{1}", "{0}") : parts[0], version);

        // An empty prefix is skipped, so no empty Run is added.
        if (before.Length > 0) inlines.Add(new Run(before) { FontSize = size, Foreground = colour });

        if (parts.Length > 1)
        {
            // When StyleAuthors.Link gives no Uri, the name is plain text in the secondary colour.
            // A link gets the primary Text brush, shows its address as a tooltip and sends
            // navigation to OpenAuthorLink.
            var link = StyleAuthors.Link(url);
            if (link is not null)
            {
                var hyperlink = new Hyperlink(new Run(name)) { NavigateUri = link, FontSize = size, Foreground = (Brush)FindResource("Text"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = link.ToString() };
                hyperlink.RequestNavigate += (_, e) => OpenAuthorLink(e.Uri);
                inlines.Add(hyperlink);
            }
            else inlines.Add(new Run(name) { FontSize = size, Foreground = colour });
        }

        inlines.Add(new Run(rest) { FontSize = size, Foreground = colour });
    }

    /// <summary>
    /// The short text wins only when its current text is non-empty. Otherwise the description is
    /// used, and the result is "" when both are missing, so callers can test Length.
    /// </summary>
    private static string Blurb(LocalizedText? shortText, LocalizedText? description) =>
        shortText?.Current is { Length: > 0 } text ? text : description?.Current ?? "";

    /// A library entry laid out like a widget card: name with the author and version in
    /// small type, and the author's one-line blurb under it.
    private UIElement PackCard(string id, string name, string author, string authorUrl, int version,
        string description, IReadOnlyList<StyleTag> tags, PackCatalogEntry? download, bool locked = false)
    {
        // The selected card, whose id equals _packId, gets the Active background and the chosen
        // outline. A locked card keeps the BinRed border in every state, and the hover handlers
        // below repeat that rule.
        var card = new Border
        {
            Background = (Brush)FindResource(id == _packId ? "Active" : "Bg"),
            BorderBrush = locked ? BinRed : (Brush)FindResource(id == _packId ? "OutlineChosen" : "Outline"),
            BorderThickness = new Thickness(1.5), CornerRadius = Palette.Corner(8),
            Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 0, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
        };

        var grid = new DockPanel();

        // Only an entry that comes with a catalogue download gets the install or update button.
        if (download is not null)
        {
            var installed = _hub.Packs.Find(id) is not null;
            var allowed = StyleLibrary.CanRun(download.MinAppVersion);
            var downloading = _downloadingPack == id;

            // While this card downloads, the button stays enabled because it then cancels.
            // Otherwise it needs an allowed app version and no pack operation in progress. The
            // tooltip takes the first case that holds, so an installed premium pack that is locked
            // for the account shows the premium text, not the update text.
            var install = new Button
            {
                Style = (Style)FindResource("TitleButton"),
                Margin = new Thickness(8, -4, -6, -4),
                VerticalAlignment = VerticalAlignment.Top,
                IsEnabled = downloading || (allowed && !_packsBusy),
                ToolTip = downloading ? Strings.Get("packs.cancelDownload")
                    : !allowed ? Strings.Get("widgets.needsNewer")
                    : LockedForAccount(download) ? Strings.Get("packs.premiumOnly")
                    : installed ? string.Format(Strings.Get("packs.update"), download.Version)
                    : Strings.Get("packs.install"),
                Content = new Path
                {
                    Data = Geometry.Parse(DownloadShape), Width = 20, Height = 20,
                    Stretch = Stretch.Uniform, StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Stroke = installed ? new SolidColorBrush(Color.FromRgb(0x3f, 0xb9, 0x50))
                             : (Brush)FindResource("Text"),
                },
            };
            // This must run before the next line, because afterwards ToolTip no longer holds the
            // plain string the cast needs.
            AutomationProperties.SetName(install, (string)install.ToolTip);
            install.ToolTip = Gold.Content((string)install.ToolTip);

            // Live during a download: the percentage rides the button while it works, and the
            // button is the cancel.
            if (downloading)
            {
                // The button is remembered in _downloadCardButton so that progress reaches it
                // without a rebuild. A rebuild during the download makes a new card, and this
                // branch then points the field at the new button.
                install.Width = 44;
                install.Content = new TextBlock { Text = $"{_downloadPercent}%", FontSize = 11 };
                ShowDownloadPressed(install, true);
                _downloadCardButton = install;
            }

            // Install, update and a click during download go through InstallPackAsync, which
            // cancels when this pack is the one downloading.
            install.Click += (_, _) => _ = InstallPackAsync(id);
            DockPanel.SetDock(install, Dock.Right);
            grid.Children.Add(install);
        }

        // Tag pills, led by a premium mark for a premium pack.
        var premium = _hub.Packs.Listed(id)?.Premium == true;
        // The premium mark is prepended so it leads the tag pills.
        if (tags.Count > 0 || premium)
        {
            var marks = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var pills = tags.Select(TagFor);
            if (premium) pills = pills.Prepend(TagView.Premium(Strings.Get("packs.premium")));
            foreach (var tag in pills)
                marks.Children.Add(Pill(tag, new Thickness(7, 1, 0, 0)));
            DockPanel.SetDock(marks, Dock.Right);
            grid.Children.Add(marks);
        }

        // ---- title line ----
        // The star clips to its own width and fades with it, and the name beside it runs on
        // until the title has no more room.
        bool starred = IsStarred(id);
        // An unstarred star starts at zero width and zero opacity. The outer border clips the
        // 19-wide inner one, so the star takes no room in the title.
        var star = new Border
        {
            Width = starred ? 19 : 0, ClipToBounds = true, Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = Strings.Get(starred ? "packs.unstar" : "packs.star"),
            Opacity = starred ? 1 : 0,
            Child = new Border { Width = 19, HorizontalAlignment = HorizontalAlignment.Left, Child = Star(starred, 13) },
        };
        ((FrameworkElement)((Border)star.Child).Child).HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(star, star.ToolTip.ToString());
        // Double clicks are ignored so one gesture can't toggle twice. The star is set locally
        // first so a rebuilt list shows it at once, and the sync runs without being awaited.
        Clicks.OnClick(star, (_, e) =>
        {
            if (e.ClickCount > 1) return;
            ToggleStar(id);
        });
        DockPanel.SetDock(star, Dock.Left);
        grid.Children.Add(star);

        var nameText = new TextBlock { Text = name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var authorText = new TextBlock { Margin = new Thickness(4, 0, 0, 1), VerticalAlignment = VerticalAlignment.Bottom };
        // When StyleAuthors.Name gives an empty name, the version-only pattern is used instead of
        // the credit pattern.
        AddAuthorLine(authorText.Inlines, StyleAuthors.Name(author).Length > 0 ? "packs.cardBy" : "packs.cardVersion",
                      author, authorUrl, version, 11);

        var heading = new DockPanel { VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
        DockPanel.SetDock(nameText, Dock.Left);
        heading.Children.Add(nameText);
        heading.Children.Add(authorText);

        // Measuring an author line per resize is too much on a long list, so its width is
        // measured once.
        double authorWidth = -1;
        heading.SizeChanged += (_, e) =>
        {
            if (authorWidth < 0)
            {
                authorText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                authorWidth = authorText.DesiredSize.Width;
            }
            nameText.Visibility = e.NewSize.Width - authorWidth < 28
                ? Visibility.Collapsed : Visibility.Visible;
        };

        grid.Children.Add(heading);

        var body = new StackPanel();
        body.Children.Add(grid);

        // The blurb wraps but is capped at a height of 30, with an ellipsis where it is cut.
        if (description.Length > 0)
            body.Children.Add(new TextBlock
            {
                Text = description, FontSize = 11, Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap, MaxHeight = 30, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = locked ? BinRed : (Brush)FindResource("TextSecondary"),
            });

        card.Child = body;
        // Hovering lights the outline and shows the star even when it is unstarred.
        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = locked ? BinRed : (Brush)FindResource("OutlineChosen");
            star.Opacity = 1;
            ShowStarHalo(star, true, false);
        };
        card.MouseLeave += (_, _) =>
        {
            card.BorderBrush = locked ? BinRed : (Brush)FindResource(id == _packId ? "OutlineChosen" : "Outline");
            // The star hides again only if it was unstarred when the card was built.
            if (!starred) star.Opacity = 0;
            ShowStarHalo(star, false, true);
        };
        // Double clicks are ignored, and the pack opens only when Clicks.Within reports that the
        // original source lies within the card.
        Clicks.OnClick(card, (_, e) =>
        {
            if (e.ClickCount > 1) return;
            if (e is { OriginalSource: DependencyObject d } && Clicks.Within(d, card)) ShowPack(id);
        });
        return card;
    }

    /// Short-lived line at the foot of the library view. It stays while the packs are busy,
    /// and otherwise fades after a few seconds, longer for a failure.
    private TextBlock? NoteLine()
    {
        // With no note set, there is no line at all.
        if (_packsNote is not { } note) return null;
        var at = TimeSpan.FromMilliseconds(300);
        // A null hold while the packs are busy keeps the note up with no fade out. Otherwise a
        // failure stays 6 seconds and any other note 4 seconds.
        var hold = _packsBusy ? (TimeSpan?)null : TimeSpan.FromSeconds(_packsFailed ? 6 : 4);
        var age = DateTime.UtcNow - _packsNoteAt;
        // A note older than its hold returns null, so a rebuild after it expires drops the line.
        if (hold is { } h && age >= h) return null;

        // Rises in from just below and leaves upward, on its own transform so the layout
        // around it stays put.
        var shift = new TranslateTransform();
        var line = new TextBlock
        {
            Text = note, FontSize = 11, Margin = new Thickness(10, 0, 10, 5),
            VerticalAlignment = VerticalAlignment.Bottom, TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
            RenderTransform = shift,
            Foreground = (Brush)FindResource(_packsFailed ? "Danger" : "TextSecondary"),
        };

        // A negative BeginTime of -age runs the animation as if it began when the note was set, so
        // a rebuild resumes where it was. For example, a rebuild 2 seconds into a 4-second note
        // skips the rise and fades 1.6 seconds later.
        var fade = new DoubleAnimationUsingKeyFrames { BeginTime = -age };
        var slide = new DoubleAnimationUsingKeyFrames { BeginTime = -age };

        void Key(DoubleAnimationUsingKeyFrames m, TimeSpan t, double v) =>
            m.KeyFrames.Add(new EasingDoubleKeyFrame(v, KeyTime.FromTimeSpan(t))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        // The line rises over 300 ms, from 6 below to its place, while fading in.
        Key(fade, TimeSpan.Zero, 0); Key(fade, at, 1);
        Key(slide, TimeSpan.Zero, 6); Key(slide, at, 0);

        if (hold is { } alive)
        {
            var ease = TimeSpan.FromMilliseconds(400);
            // With a 4-second hold, the line holds until 3.6 seconds, then fades and slides up to
            // -6 by 4 seconds.
            Key(fade, alive - ease, 1); Key(fade, alive, 0);
            Key(slide, alive - ease, 0); Key(slide, alive, -6);
        }

        // After the last key frame the animation holds its end value, so an expired line stays
        // invisible until the next rebuild removes it.
        line.BeginAnimation(OpacityProperty, fade);
        shift.BeginAnimation(TranslateTransform.YProperty, slide);
        return line;
    }

    /// Refills the profile strip: a chip for the bare widget and each profile, then the
    /// add-a-profile chip or its name box.
    private void BuildProfileBar(InstalledPack pack)
    {
        // The whole strip is rebuilt, not patched.
        PackProfiles.Children.Clear();

        // The prepended null puts the bare widget's chip first, followed by the profiles in the
        // order ProfilesOf returns them.
        foreach (var profile in _hub.Packs.ProfilesOf(pack).Prepend<string?>(null))
            PackProfiles.Children.Add(ProfileChip(pack, profile));

        // While a profile is being added, the name box takes the place of the add chip.
        PackProfiles.Children.Add(_addingProfile ? NewProfileBox(pack) : AddProfileChip(pack));
    }

    /// A rounded chip of the profile strip, lit when open.
    private Border Chip(UIElement content, bool open) => new Border
    {
        Background = (Brush)FindResource(open ? "Active" : "Bg"),
        BorderBrush = (Brush)FindResource(open ? "OutlineChosen" : "Outline"),
        BorderThickness = new Thickness(1.5), CornerRadius = Palette.Corner(8),
        Padding = new Thickness(10, 4, 10, 5), Margin = new Thickness(0, 0, 6, 6),
        MinHeight = MarkerSize,
        Child = content,
    };

    /// One profile's chip -- null is the bare widget -- with a remove button on a named
    /// profile. A click opens it.
    private UIElement ProfileChip(InstalledPack pack, string? profile)
    {
        // null equals null, so the bare widget's chip is lit when no named profile is open.
        var open = profile == _packProfile;
        var name = new StackPanel { Orientation = Orientation.Horizontal };
        name.Children.Add(new TextBlock
        {
            Text = profile ?? Strings.Get("packs.profileDefault"), FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var chip = Chip(name, open);
        chip.Cursor = open ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
        // The tooltip shows the widget address for this pack and profile.
        chip.ToolTip = _hub.Widget.PackUrl(pack.Id, profile);

        // Only a named profile can go away: the bare widget is the pack itself, and there is
        // no profile to delete it as.
        if (profile is not null)
        {
            var remove = new Button
            {
                Style = (Style)FindResource("TileAction"),
                Margin = new Thickness(6, 0, -4, 0),
                ToolTip = Strings.Get("packs.profileRemove"),
                Content = new Path
                {
                    Data = Geometry.Parse("M 7,7 L 17,17 M 17,7 L 7,17"), Width = 12, Height = 12,
                    Stretch = Stretch.Uniform, StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Stroke = (Brush)FindResource("TextSecondary"),
                },
            };
            AutomationProperties.SetName(remove, Strings.Get("packs.profileRemove"));
            remove.Click += (_, _) => RemoveProfile(pack, profile);
            name.Children.Add(remove);
        }

        // A click on the already open chip does nothing, and a click that another handler already
        // marked handled is skipped.
        Clicks.OnClick(chip, (_, e) =>
        {
            if (open || e.Handled) return;
            OpenProfile(pack, profile);
        });
        return chip;
    }

    /// Switches the pack page to another profile.
    private void OpenProfile(InstalledPack pack, string? profile)
    {
        // Both fields are set before ShowPack so the page it shows gets the new profile and the
        // pack it belongs to.
        _packProfile = profile;
        _packProfileOf = pack.Id;
        ShowPack(pack.Id);
    }
}

/*
 * Builds the widget-pack library's controls and decides the order of its cards. LibraryItems
 * merges installed packs, locked packs and catalog packs that are not yet installed. SortedPacks
 * then orders them by the configured mode, taking per-pack facts from SortInfoOf and, in
 * recommended mode, scores from RecommendedScore. Card moves are animated in two steps:
 * CardPositions must record positions before the panel's children change, and AnimateCards, called
 * afterwards, slides surviving cards from there and fades in new ones. Every refresh button is
 * kept in _refreshButtons, so ShowRefreshing can start or wind down all spinners together from the
 * shared _packsBusy flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    /// <summary>A flat icon button: an icon plus a click area, with no frame.</summary>
    private FrameworkElement IconButton(string tip, string icon, Action click)
    {
        // The icon is scaled uniformly into an 18-pixel box inside a 28-pixel border whose
        // transparent background makes the whole border hit-testable, not just the stroked lines.
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(icon), Width = 18, Height = 18,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = (Brush)FindResource("TextSecondary"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var box = new Border
        {
            Width = 28, Height = 28, Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Child = path,
        };
        // The tooltip text doubles as the accessible name, since the button has no text content.
        System.Windows.Automation.AutomationProperties.SetName(box, tip);
        box.MouseEnter += (_, _) => path.Stroke = (Brush)FindResource("Text");
        box.MouseLeave += (_, _) => path.Stroke = (Brush)FindResource("TextSecondary");
        Clicks.OnClick(box, (_, _) => click());
        return box;
    }

    /// <summary>Each card's position in the panel before the content changes, in panel coordinates.</summary>
    private static Dictionary<string, Point> CardPositions(Panel panel)
    {
        var map = new Dictionary<string, Point>();
        // A hidden panel yields an empty map, and AnimateCards also returns early for a hidden
        // panel, so nothing animates in that case.
        if (!panel.IsVisible) return map;
        // Only visible children whose Tag is a string id are recorded, as their top-left corner
        // relative to the panel; if an id repeats, the last child's position is kept.
        foreach (var child in panel.Children)
            if (child is FrameworkElement element && element.Tag is string id && element.IsVisible)
                map[id] = element.TranslatePoint(new Point(), panel);
        return map;
    }

    /// <summary>The movement that matters most: cards that stay glide from their old place to the new one,
    /// new cards fade in, and removed ones left before the update, so nothing jumps in or vanishes at once.</summary>
    private static void AnimateCards(Panel panel, Dictionary<string, Point> before)
    {
        if (!panel.IsVisible) return;
        panel.UpdateLayout(); // works out the new positions before drawing goes on
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var move = TimeSpan.FromMilliseconds(260);
        // Counts new cards in panel order to set each one's stagger.
        int appeared = 0;
        foreach (var child in panel.Children)
        {
            if (child is not FrameworkElement element || element.Tag is not string id) continue;
            if (before.TryGetValue(id, out var was))
            {
                // A card that stays starts at its old position as soon as it is redrawn, then slides to its new one.
                var now = element.TranslatePoint(new Point(), panel);
                // The offset is the old position minus the new one, so a transform starting there
                // draws the card where it was, and animating it to zero brings it to its new place
                // over 260 ms; a card moved from (0,120) to (180,0) starts at (-180,120).
                var from = new Point(was.X - now.X, was.Y - now.Y);
                // Clearing the opacity animation makes a card that is still fading in from an
                // earlier pass fully visible instead of letting that fade finish.
                element.BeginAnimation(OpacityProperty, null);
                if (Math.Abs(from.X) < 0.5 && Math.Abs(from.Y) < 0.5) continue; // its position has not changed
                var translate = new TranslateTransform(from.X, from.Y);
                // A fresh transform replaces any earlier one, so an in-flight slide or scale is
                // dropped and the new slide starts from the recorded position.
                element.RenderTransform = translate;
                translate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(from.X, 0, move) { EasingFunction = ease });
                translate.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(from.Y, 0, move) { EasingFunction = ease });
            }
            else
            {
                // A new card starts slightly scaled down and transparent, with a stagger of at most 220 ms.
                var delay = TimeSpan.FromMilliseconds(Math.Min(appeared++ * 22, 220));
                // The stagger grows by 22 ms per new card and is capped at 220 ms, so the eleventh
                // new card and all later ones share the same delay.
                var appear = TimeSpan.FromMilliseconds(220);
                // Holds the start value from time zero until the delay, then eases to 1 over 220
                // ms; the third new card (delay 44 ms) reaches full size and opacity at 264 ms and
                // keeps holding 1 afterwards.
                DoubleAnimationUsingKeyFrames From(double start)
                {
                    var animation = new DoubleAnimationUsingKeyFrames();
                    animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(start, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(start, KeyTime.FromTimeSpan(delay)));
                    animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(delay + appear))
                    { EasingFunction = ease });
                    return animation;
                }
                var scale = new ScaleTransform();
                // Centring the origin makes the 0.94 scale shrink toward the card's middle rather
                // than its top-left corner.
                element.RenderTransformOrigin = new Point(0.5, 0.5);
                element.RenderTransform = scale;
                element.BeginAnimation(OpacityProperty, From(0));
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, From(0.94));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, From(0.94));
            }
        }
    }

    private Button RefreshButton()
    {
        var turn = new RotateTransform();
        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(
                "M 3,12 A 9,9 0 0 1 12,3 A 9.75,9.75 0 0 1 18.74,5.74 L 21,8 M 21,3 L 21,8 L 16,8 " +
                "M 21,12 A 9,9 0 0 1 12,21 A 9.75,9.75 0 0 1 5.26,18.26 L 3,16 M 8,16 L 3,16 L 3,21"),
            Width = 14, Height = 14, Stretch = Stretch.Uniform,
            StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = (Brush)FindResource("Text"),
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = turn,
        };
        var button = new Button
        {
            Style = (Style)FindResource("Btn"), Width = 28, Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = Lanlevan.Core.Localization.Strings.Get("packs.refresh"), Content = icon,
        };
        System.Windows.Automation.AutomationProperties.SetName(button, Lanlevan.Core.Localization.Strings.Get("packs.refresh"));
        button.Click += (_, _) => FetchPacksAsync();
        // Registering the pair lets ShowRefreshing() reach every refresh button built so far, and
        // the call below puts a button created during a fetch straight into the spinning state.
        _refreshButtons.Add((button, turn));
        ShowRefreshing(button, turn);
        return button;
    }

    /// <summary>Starts and stops the refresh buttons' spin; a spin stops only once its turn is complete.</summary>
    private void ShowRefreshing()
    {
        foreach (var (button, turn) in _refreshButtons)
            ShowRefreshing(button, turn);
    }

    private void ShowRefreshing(Button button, RotateTransform turn)
    {
        // While busy the button ignores clicks, so a second fetch cannot be started from it.
        button.IsHitTestVisible = !_packsBusy;
        // The button's Tag holds the last busy state applied to it; a new button has no Tag, which
        // counts as not busy, so only real transitions start or stop the spin.
        bool wasBusy = Equals(button.Tag, true);
        button.Tag = _packsBusy;
        if (_packsBusy && !wasBusy)
        {
            turn.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
                { RepeatBehavior = RepeatBehavior.Forever });
        }
        else if (!_packsBusy && wasBusy)
        {
            // The turn is not cut off halfway: it runs to its end and then stops at zero.
            var angle = turn.Angle % 360;
            // Angle returns the animated value, so the remainder is measured from where the icon
            // is drawn right now.
            var remaining = 360 - angle;
            // The finishing time grows with the arc left and is clamped to 0.3–1.4 s: at 270° the
            // 90° left takes 0.495 s, while at 10° the 350° left would take 1.925 s and is cut to
            // 1.4 s.
            var finish = new DoubleAnimation(angle, 360,
                TimeSpan.FromSeconds(Math.Clamp(remaining / 400 * 2.2, 0.3, 1.4)))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
            // FillBehavior.Stop drops the animation when it reaches 360, returning to the base
            // angle 0, which looks the same.
            finish.Completed += (_, _) =>
            {
                // If busy turned on again in the meantime, the Tag is true and the new endless
                // spin is left running.
                if (!Equals(button.Tag, true))
                    turn.BeginAnimation(RotateTransform.AngleProperty, null);
            };
            turn.BeginAnimation(RotateTransform.AngleProperty, finish);
        }
    }

    private UIElement SearchBox(Action<TextBox> made, bool withSort = false)
    {
        // The box opens with the current query, so a rebuilt search row keeps what was typed.
        var input = new TextBox { Text = _packQuery, FontSize = 12, Padding = new Thickness(6, 4, 8, 4),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(input, Lanlevan.Core.Localization.Strings.Get("packs.search"));
        // The placeholder overlays the text box with hit-testing off, so clicks reach the input;
        // it shows only while the query is empty and the box is unfocused.
        var hint = new TextBlock { Text = Lanlevan.Core.Localization.Strings.Get("packs.search"), FontSize = 12,
            Margin = new Thickness(27, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false, Foreground = (Brush)FindResource("TextFootnote"),
            Visibility = _packQuery.Length == 0 ? Visibility.Visible : Visibility.Collapsed };
        var glass = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 10.5,4 A 6.5,6.5 0 1 1 10.49,4 Z M 15.5,15.5 L 20,20"),
            Width = 13, Height = 13, Stretch = Stretch.Uniform,
            StrokeThickness = 1.8, StrokeEndLineCap = PenLineCap.Round,
            Stroke = (Brush)FindResource("TextSecondary"),
            Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false,
        };
        Core.ElementToLight.Watch(glass, 0.45, 0.8, 0.3, 90);
        // Focus brightens the magnifier and always hides the placeholder, even when the query is
        // empty.
        input.GotKeyboardFocus += (_, _) => { glass.Stroke = (Brush)FindResource("Text"); hint.Visibility = Visibility.Collapsed; };
        input.LostKeyboardFocus += (_, _) =>
        {
            glass.Stroke = (Brush)FindResource("TextSecondary");
            if (input.Text.Length == 0) hint.Visibility = Visibility.Visible;
        };
        // Every keystroke stores the query in the shared _packQuery field and calls
        // ShowPacksContent(false).
        input.TextChanged += (_, _) => { _packQuery = input.Text; ShowPacksContent(false); };
        input.PreviewKeyDown += (_, e) =>
        {
            // The key is marked handled only when PickFirstCard or OpenFirstCard returns true;
            // otherwise the text box keeps its normal Down and Enter behaviour.
            if (e.Key == Key.Down) e.Handled = PickFirstCard();
            else if (e.Key == Key.Enter) e.Handled = OpenFirstCard();
        };
        // The caller receives the TextBox before the row is assembled, so it can keep a reference
        // to it.
        made(input);
        var reload = RefreshButton();
        DockPanel.SetDock(reload, Dock.Right);
        // Right-docked buttons are added before the Grid, and the DockPanel's last child fills the
        // remaining width, so the input stretches with the refresh button rightmost and the sort
        // button just to its left.
        var dock = new DockPanel { Children = { reload } };
        if (withSort)
        {
            var sort = SortButton();
            DockPanel.SetDock(sort, Dock.Right);
            dock.Children.Add(sort);
        }
        dock.Children.Add(new Grid { Children = { input, glass, hint } });
        return dock;
    }

    /// <summary>Fills the library with the installed packs + the opened ones (added and removable) + what the catalog offers.</summary>
    private List<LibraryItem> LibraryItems()
    {
        var items = new List<LibraryItem>();
        // Installed packs prefer the current catalog listing and its tags over the listing and
        // tags stored with the pack.
        foreach (var pack in _hub.Packs.List())
        {
            var manifest = pack.Manifest;
            var listed = _hub.Packs.Listed(pack.Id) ?? pack.Listing;
            items.Add(new LibraryItem(pack.Id, manifest.Name.Current,
                manifest.Author, AuthorUrlOf(pack), manifest.Version,
                Blurb(manifest.ShortDescription, manifest.Description), _hub.Packs.Listed(pack.Id)?.Tags ?? pack.Tags, pack, listed,
                _hub.Packs.UpdateFor(pack)));
        }
        // Locked packs are listed like installed ones but always with a null final argument where
        // installed packs get UpdateFor.
        foreach (var pack in _hub.Packs.ListLocked())
        {
            var manifest = pack.Manifest;
            items.Add(new LibraryItem(pack.Id, manifest.Name.Current,
                manifest.Author, AuthorUrlOf(pack), manifest.Version,
                Blurb(manifest.ShortDescription, manifest.Description), _hub.Packs.Listed(pack.Id)?.Tags ?? pack.Tags, pack, _hub.Packs.Listed(pack.Id) ?? pack.Listing, null));
        }
        var fit = RecommendContext();
        // Catalog entries that are already installed or locked are skipped, so no catalog item
        // duplicates a local one, and entries that LeftOutByRules rejects for the current
        // RecommendContext are hidden.
        foreach (var entry in (_hub.Packs.LastCatalog?.Widgets ?? [])
            .Where(e => _hub.Packs.Find(e.Id) == null && _hub.Packs.FindLocked(e.Id) == null
                && !LeftOutByRules(e, fit))
            .OrderBy(e => e.Name.Current))
        {
            items.Add(new LibraryItem(entry.Id, entry.Name.Current, entry.Author,
                entry.AuthorUrl, entry.Version,
                Blurb(entry.ShortDescription, entry.Description), entry.Tags, null, entry, entry));
        }
        // The name ordering above only feeds SortedPacks, whose ordering decides the final list.
        return SortedPacks(items, static i => i.Id).ToList();
    }

    /// <summary>What the sort goes by for a pack: its state, name and author, its release and update dates
    /// and its size on disk - the data the registry carries into the catalog, with the folder as the fallback when some is missing.</summary>
    private PackSortInfo SortInfoOf(string id)
    {
        var local = _hub.Packs.Find(id);
        var listed = _hub.Packs.Listed(id) ?? local?.Listing;
        // The name falls back from the installed manifest to the listing to the bare id.
        string name = local?.Manifest.Name.Current ?? listed?.Name.Current ?? id;
        string author = StyleAuthors.Name(local?.Manifest.Author ?? listed?.Author ?? "");
        // A pack with no release date gets MinValue, which sorts first in ascending order and
        // scores no freshness; updated falls back to released.
        DateTimeOffset released = listed?.Released ?? DateTimeOffset.MinValue;
        DateTimeOffset updated = listed?.Updated ?? released;
        // For an installed pack whose listing lacks a release date, the folder's creation and
        // last-write times stand in; an IO error keeps the values set above.
        if (local != null && listed?.Released == null)
        {
            try
            {
                released = new DateTimeOffset(Directory.GetCreationTimeUtc(local.Folder), TimeSpan.Zero);
                updated = new DateTimeOffset(Directory.GetLastWriteTimeUtc(local.Folder), TimeSpan.Zero);
            }
            catch (Exception) { }
        }
        long size = listed?.Size ?? 0;
        if (size == 0 && local != null)
        {
            // The cache key pairs folder and revision, so a new revision is measured again while
            // repeated sorts reuse the total; a failed walk is cached as 0 for that key.
            string key = local.Folder + "|" + local.Revision;
            if (!_packFolderSizes.TryGetValue(key, out size))
            {
                try { size = new DirectoryInfo(local.Folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
                catch (Exception) { size = 0; }
                _packFolderSizes[key] = size;
            }
        }
        // The index in the last catalog, or int.MaxValue when the pack is absent, so unlisted
        // packs come after listed ones in that order.
        int catalog = (_hub.Packs.LastCatalog?.Widgets ?? []).FindIndex(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        return new PackSortInfo(name, author, released, updated, size, catalog < 0 ? int.MaxValue : catalog);
    }

    /// <summary>Orders the library's content and the installed packs by what the user chose.</summary>
    private IEnumerable<T> SortedPacks<T>(IEnumerable<T> items, Func<T, string> idOf)
    {
        string mode = _hub.Config.WidgetPacks.Sort;
        bool down = _hub.Config.WidgetPacks.SortDescending;
        // Each mode goes by its own rule: name and author alphabetically, dates and size by value, recommended by its score.
        var by = items.ToList();
        // Any mode outside the five named ones, including an empty or unknown value, sorts by
        // recommendation.
        bool recommended = mode != "name" && mode != "author" && mode != "released"
            && mode != "updated" && mode != "size";
        if (recommended)
        {
            var fit = RecommendContext();
            var now = DateTimeOffset.UtcNow;
            // Ids must be unique ignoring case, or ToDictionary throws; scores and names are
            // computed once per item, so SortInfoOf's disk work is not repeated for every
            // comparison.
            var scores = by.ToDictionary(idOf, p => RecommendedScore(idOf(p), fit, now), StringComparer.OrdinalIgnoreCase);
            var same = by.ToDictionary(idOf, p => SortInfoOf(idOf(p)).Name, StringComparer.OrdinalIgnoreCase);
            var order = by.OrderByDescending(p => scores[idOf(p)])
                .ThenBy(p => same[idOf(p)], StringComparer.CurrentCultureIgnoreCase).ToList();
            // Reversing the finished list turns the whole ranking upside down when descending,
            // ties included.
            if (down) order.Reverse();
            // OrderByDescending is stable, so starred packs rise to the top while keeping score
            // order within each group, in either direction.
            return order.OrderByDescending(p => _hub.Packs.Find(idOf(p))?.Starred == true);
        }
        var info = by.ToDictionary(idOf, p => SortInfoOf(idOf(p)), StringComparer.OrdinalIgnoreCase);
        var same2 = StringComparer.CurrentCultureIgnoreCase;
        // Starred packs lead in both directions; the direction applies only to the chosen key.
        var starred = by.OrderByDescending(p => _hub.Packs.Find(idOf(p))?.Starred == true);
        // A null comparer means the key type's default ordering, which is used for dates and
        // sizes.
        IOrderedEnumerable<T> Then<TKey>(Func<PackSortInfo, TKey> key, IComparer<TKey>? comparer)
            => down ? starred.ThenByDescending(p => key(info[idOf(p)]), comparer)
                    : starred.ThenBy(p => key(info[idOf(p)]), comparer);
        var ordered = mode switch
        {
            "name" => Then(s => s.Name, same2),
            "author" => Then(s => s.Author, same2),
            "released" => Then(s => s.Released, null),
            "updated" => Then(s => s.Updated, null),
            _ => Then(s => s.Size, null),
        };
        // Equal keys fall back to the id, ascending even in descending mode, so the order is
        // repeatable.
        return ordered.ThenBy(p => idOf(p), same2);
    }

    private double RecommendedScore(string id, RecommendFit fit, DateTimeOffset now)
    {
        // Gives most points for age zero and halves them every halfDays days; a future date counts
        // as age zero and MinValue gives 0. With most 15 and halfDays 14, an update 28 days old
        // gives 3.75.
        double Fresh(DateTimeOffset when, DateTimeOffset e, double most, double halfDays)
            => when == DateTimeOffset.MinValue ? 0 : most * Math.Pow(0.5, Math.Max(0, (e - when).TotalDays) / halfDays);

        var listing = ListingOf(id);
        var info = SortInfoOf(id);
        // Sums ten times RecommendScore, a release-freshness term that uses 30 as both its
        // maximum and its half-life, an update bonus only when the update came more than an hour
        // after release, and the boost clamped to -100..100.
        double score = 10 * RecommendScore(listing?.Recommend, fit)
            + Fresh(info.Released, now, 30, 30)
            + (info.Updated > info.Released.AddHours(1) ? Fresh(info.Updated, now, 15, 14) : 0)
            + Math.Clamp(listing?.Boost ?? 0, -100, 100);
        // Packs that are not installed get 10 extra points.
        if (_hub.Packs.Find(id) == null) score += 10;
        return score;
    }

    /// <summary>The catalog's current entry for the pack if it is listed there, otherwise the entry its installed copy rests on.</summary>
    private PackCatalogEntry? ListingOf(string id)
        => _hub.Packs.Listed(id) ?? _hub.Packs.Find(id)?.Listing;
}

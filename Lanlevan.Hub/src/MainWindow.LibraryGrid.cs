/*
 * Builds the pack library's filter chips and card grid, then keeps the grid's cards in step with
 * the items that match. RebuildLibrary is the single entry point. Each chip click changes one
 * filter set and calls it again, so the chip row is rebuilt from scratch every time, while cards
 * persist in a cache keyed by pack id. A card is reused only while its stamp, made from every
 * value that affects its look, stays the same. The grid is then pruned and reordered in place,
 * sized by FitLibraryCards, and animated from the card positions captured before the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
  // The pack library: its filter chips and the arranged card grid.

  /// <summary>
  /// Builds the arranged Library from the cached Catalogue and the installed packs: works out which
  /// items match the filter and searches, then syncs the cards to that set — one created per new pack,
  /// only the reachable ones added upon a filter change.
  /// </summary>
  private void RebuildLibrary()
  {
    // Returns a new TextBlock on every call, because one element can't be the content of two
    // chips.
    FrameworkElement Word(string key)
      => new TextBlock { Text = Strings.Get(key), FontSize = 12 };

    var items = LibraryItems();
    BuildLibrarySort();
    // Chip states are read fresh from the filter sets on each rebuild, so no chip keeps its own
    // on/off state.
    PackLibraryFilters.Children.Clear();
    PackLibraryFilters.Children.Add(Chip(Word("packs.showAll"), !AnyLibraryFilter, () =>
    {
      _libraryShows.Clear();
      _packSources.Clear();
      _packMarks.Clear();
      _packTags.Clear();
      // Only in full-page mode does "show all" also clear the search text and scroll back to the
      // top; otherwise the query is left as it is.
      if (_libraryFullPage) { _packQuery = ""; LibrarySearchBox.Text = ""; }
      if (_libraryFullPage) { RestorePackLibraryOffsetOnce = false; ScrollPackLibraryTop(); }
      RebuildLibrary();
    }));

    // Updates shows only while some item has one, or while it is chosen.
    foreach (var (show, key) in new (string Show, string Key)[]
             {
               ("installed", "packs.showInstalled"),
               ("available", "packs.showAvailable"),
               ("updates", "packs.showUpdates"),
             })
      if (show != "updates" || items.Any(i => i.HasUpdate) || _libraryShows.Contains(show))
        Toggle(_libraryShows, show, Word(key));

    // Tag chips, one per distinct tag among the items; chosen tags that no item carries any more
    // stay listed first.
    var tags = items.SelectMany(i => i.Tags)
      .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
      .OrderBy(t => TagFor(t).Text, StringComparer.CurrentCultureIgnoreCase).ToList();
    // ToList takes a snapshot so the check runs against the original tag list. Insert(0) reverses
    // the order of these ids: leftover ids A then B yield B, A, followed by the sorted tags.
    foreach (var id in _packTags.Where(id => tags.All(t => !t.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToList())
      tags.Insert(0, new StyleTag { Id = id });

    // Source chips only once some item has no listing, or while a source filter is on.
    if (items.Any(i => i.Listing == null) || _packSources.Count > 0)
    {
      ChipGap();
      Toggle(_packSources, "web", Word("packs.fromWeb"));
      Toggle(_packSources, "local", Word("packs.fromFile"));
    }

    // Starred and premium chips, then the tags.
    ChipGap();
    // The chip stays listed while its filter is on, even with nothing starred, so the filter can
    // still be switched off.
    if (_hub.Config.WidgetPacks.Starred.Count > 0 || _packMarks.Contains("starred"))
    {
      var starred = new StackPanel { Orientation = Orientation.Horizontal };
      starred.Children.Add(Star(true, 11));
      starred.Children.Add(new TextBlock { Text = Strings.Get("packs.starred"), FontSize = 12,
        Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
      Chip("starred", starred, null);
    }

    if (items.Any(i => i.Listing?.Premium == true) || _packMarks.Contains("premium"))
    {
      var chip = TagView.Premium(Strings.Get("packs.premium"));
      Chip("premium", ChipTagContent(chip), chip.Background);
    }

    foreach (var tag in tags)
    {
      var view = TagFor(tag);
      PackLibraryFilters.Children.Add(Chip(ChipTagContent(view), _packTags.Contains(tag.Id), () =>
      {
        // Remove returns false when the id is absent, so one click toggles the tag in or out.
        if (!_packTags.Remove(tag.Id))
          _packTags.Add(tag.Id);
        RebuildLibrary();
      }, view.Background));
    }

    var shown = items.Where(Matches).ToList();
    // Positions are captured before any child changes, so the animation can move cards from their
    // old places.
    var before = CardPositions(PackLibraryGrid);
    var cards = new List<FrameworkElement>();
    foreach (var item in shown)
    {
      var downloading = _downloadingPack == item.Id;
      // If any listed value changes, the stamp changes and the card is rebuilt. The localized
      // install text and the busy flag are included, so a language switch or a busy change also
      // rebuilds every card.
      var stamp = string.Join('|',
        item.Id == _packId, IsStarred(item.Id), item.Name, item.Blurb, item.Author, item.Version,
        string.Join(',', item.Tags.Select(t => t.Id)),
        item.Listing?.Premium, item.Pack != null, item.Offer?.Version,
        item.Offer is { } offer && LockedForAccount(offer), _packsBusy,
        Strings.Get("packs.install"),
        SortStat(item));
      // A cached card is reused while its stamp holds; the downloading card is always rebuilt
      // and never cached.
      if (downloading || !_libraryCards.TryGetValue(item.Id, out var cached) || cached.Stamp != stamp)
      {
        var card = LibraryCard(item);
        card.Tag = item.Id;
        cached = (stamp, card);
        if (!downloading)
          _libraryCards[item.Id] = cached;
      }
      cards.Add(cached.Card);
    }

    var keep = cards.ToHashSet();
    // Cards no longer shown are removed first. Walking backward keeps RemoveAt from shifting
    // indices not yet visited.
    for (var i = PackLibraryGrid.Children.Count - 1; i >= 0; i--)
      if (!keep.Contains(PackLibraryGrid.Children[i]))
        PackLibraryGrid.Children.RemoveAt(i);
    // Each slot i is made to hold cards[i]. For example, grid [A,B,C] with cards [C,A] becomes
    // [A,C] after pruning, then C moves to slot 0 giving [C,A], and slot 1 already matches.
    for (var i = 0; i < cards.Count; i++)
      if (i >= PackLibraryGrid.Children.Count || PackLibraryGrid.Children[i] != cards[i])
      {
        // Remove detaches the card from its old slot before Insert, since an element can have only
        // one parent.
        PackLibraryGrid.Children.Remove(cards[i]);
        PackLibraryGrid.Children.Insert(i, cards[i]);
      }

    PackLibraryNone.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    // The message prefers a search miss, then a filter miss, then _packsNote, and falls back to
    // the search-miss text.
    PackLibraryNone.Text = _packQuery.Trim().Length > 0 ? Strings.Get("packs.searchNone")
      : AnyLibraryFilter ? Strings.Get("packs.filterNone")
      : _packsNote ?? Strings.Get("packs.searchNone");
    FitLibraryCards();
    AnimateCards(PackLibraryGrid, before);
  }

  /// <summary>
  /// Unknown show keys let every item through; "updates" means installed with an offer present.
  /// </summary>
  private bool Shows(LibraryItem item, string show) => show switch
  {
    "installed" => item.Pack != null,
    "available" => item.Pack == null,
    "updates" => item.Pack != null && item.Offer != null,
    _ => true,
  };

  private Border Chip(UIElement content, bool on, Action click, Brush? wash = null)
  {
    if (content is FrameworkElement chipContent)
      chipContent.VerticalAlignment = VerticalAlignment.Center;
    // Height is 26 and the corner radius is half of that, giving a pill shape. The
    // background is the wash (or Active) only when the chip is on.
    var chip = new Border
    {
      Child = content,
      Height = 26,
      CornerRadius = Palette.Corner(13),
      Padding = new Thickness(10, 0, 10, 1),
      Margin = new Thickness(0, 0, 6, 8),
      BorderThickness = new Thickness(1.5),
      BorderBrush = (Brush)FindResource(on ? "OutlineChosen" : "Outline"),
      Background = on ? wash ?? (Brush)FindResource("Active") : Brushes.Transparent,
      Cursor = Cursors.Hand,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // The build-time brush is saved so MouseLeave restores it after the white (on) or grey (off)
    // hover outline.
    var rest = chip.BorderBrush;
    chip.MouseEnter += (_, _) => chip.BorderBrush = on ? Brushes.White : ChipHoverGrey;
    chip.MouseLeave += (_, _) => chip.BorderBrush = rest;
    Clicks.OnClick(chip, (_, _) => click());
    return chip;
  }

  private void FitLibraryCards()
  {
    // ActualWidth still counts the vertical scrollbar.
    var width = PackLibraryScroller.ViewportWidth > 0
      ? PackLibraryScroller.ViewportWidth
      : PackLibraryScroller.ActualWidth - 16;
    // Before the first layout both widths can be zero or less, and the cards keep their current
    // widths.
    if (width <= 0)
      return;
    // As many 240-px columns as fit, each card at least 160 wide.
    var columns = Math.Max(1, (int)((width + LibraryGap) / 240));
    // For example, width 730 with a gap of 10 gives (740 / 240) = 3 columns and a card width of
    // floor(730 / 3 − 10) = 223.
    _libraryCardWidth = Math.Max(160, Math.Floor(width / columns - LibraryGap));
    foreach (FrameworkElement card in PackLibraryGrid.Children)
      card.Width = _libraryCardWidth;
  }
}

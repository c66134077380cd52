/*
 * Defines the main window's nested types for the style pack library, plus the Folds helper that
 * makes nested pack cards collapsible. Folds collects each card with its parent key through Add,
 * and Finish must run once every card is added. Finish puts a fold button on each card that has
 * descendants and then hides every card below a folded ancestor. Folded state is stored as
 * "widget:key" strings in the hub config's shared list, so keys from different widgets stay apart,
 * and it is saved on every toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    private sealed partial record LibraryItem(string Id, string Name, string Author, string AuthorUrl, int Version, string Blurb,
        IReadOnlyList<StyleTag> Tags, InstalledPack? Pack, PackCatalogEntry? Listing, PackCatalogEntry? Offer)
    {
        /// <summary>Installed, with a newer listing on offer.</summary>
        public bool HasUpdate => Pack != null && Offer != null;
    }

    private sealed class Folds(MainWindow window, string widget)
    {
        private readonly List<(string Key, Border Card, StackPanel End, string? Parent)> _cards = [];

        private List<string> Folded => window._hub.Config.WidgetPacks.Folded;

        public void Add(string key, Border card, StackPanel end, string? parent) => _cards.Add((key, card, end, parent));

        private string Id(string key) => widget + ":" + key;

        public void Finish()
        {
            foreach (var (key, _, end, _) in _cards)
            {
                // Counts all descendants, not only direct children: with A parent of B and B
                // parent of C, A gets 2, which the unfold tooltip shows.
                var under = _cards.Count(c => Holds(key, c.Key));
                // Leaf cards get no arrow, and a card that already has a "fold" button is skipped,
                // so running Finish again adds no second arrow.
                if (under == 0 || end.Children.OfType<Button>().Any(b => b.Tag as string == "fold"))
                {
                    continue;
                }

                Button arrow = new()
                {
                    Style = (Style)window.FindResource("Btn"),
                    Tag = "fold",
                    Width = MarkerSize,
                    Padding = new Thickness(0, 3, 0, 3),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                void Paint()
                {
                    // A closed arrow is drawn unrotated and an open one is turned 90 degrees.
                    var closed = Folded.Contains(Id(key));
                    arrow.Content = window.ButtonIcon(arrow, "IconCollapse", closed ? 0 : 90, 12);
                    arrow.ToolTip = closed ? string.Format(Strings.Get("packs.unfold"), under) : Strings.Get("packs.fold");
                }

                arrow.Click += (_, _) =>
                {
                    // Remove returns false when the id is absent, so a single click toggles the
                    // state either way.
                    if (!Folded.Remove(Id(key)))
                    {
                        Folded.Add(Id(key));
                    }

                    window._hub.SaveConfig();
                    Paint();
                    // Visibility is reapplied across all cards because one toggle can show or hide
                    // a whole subtree.
                    Show();
                };

                Paint();
                end.Children.Insert(0, arrow);
            }

            Show();
        }

        private bool Holds(string key, string other)
        {
            // Walks up the ancestor chain, so Holds(key, key) is false and a folded card itself
            // stays visible.
            for (var parent = ParentOf(other); parent != null; parent = ParentOf(parent))
            {
                if (parent == key)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An unknown key yields the default tuple, whose Parent is null, which ends the walk in
        /// Holds.
        /// </summary>
        private string? ParentOf(string key) => _cards.FirstOrDefault(c => c.Key == key).Parent;

        private void Show()
        {
            List<string> closed = _cards.Select(c => c.Key).Where(k => Folded.Contains(Id(k))).ToList();
            foreach (var (key, card, _, _) in _cards)
            {
                // A card is hidden when any folded card is among its ancestors, so an inner folded
                // card still hides its own subtree when its outer card is open.
                card.Visibility = closed.Any(f => Holds(f, key)) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    public sealed partial record PresetChoice(string Id, string Name, string Note);

    private sealed record PackSortInfo(string Name, string Author, DateTimeOffset Released, DateTimeOffset Updated, long Size, int Rank);

    private sealed record RecommendFit(StreamProfile.Summary Profile, HashSet<string> Platforms);

    private sealed record SettingMenuKeys(
        IReadOnlyDictionary<string, Button> Buttons,
        Func<string, string> Chord,
        Action<string> Unbind);
}

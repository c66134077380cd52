/*
 * Sorts, filters, stars and searches the pack library for the main window, with every choice
 * stored in the hub's WidgetPacks settings. Each change saves the config soon and then calls
 * RebuildPackList(true). RecommendScore and RecommendReason check the same rules in the same
 * order: category, app, chat pace, platform, then hours. LeftOutByRules uses the score to hide
 * recommended-only packs. SortStat uses the reason, a date or a size for the small note on each
 * tile. Filters are string sets: values within one set are ORed and the sets are ANDed. A typed
 * search needs every query word to turn up somewhere in the pack's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using File = System.IO.File;
using Panel = System.Windows.Controls.Panel;
using Timer = System.Threading.Timer;

#nullable disable
namespace Lanlevan.Hub
{
public partial class MainWindow : Window
{
        /// <summary>The streamer's stream profile next to the platforms they have linked, for matching packs against.</summary>
        private RecommendFit RecommendContext()
        {
            // Builds the set of linked platform ids with a case-insensitive comparer, so a rule's
            // "Twitch" matches a linked "twitch" when RecommendScore calls Contains.
            var platforms = _hub.Platforms.Statuses().Where(s => s.Linked).Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return new RecommendFit(_hub.Profile.Now(), platforms);
        }
        /// <summary>How well the streamer fits one pack; <c>0</c> for packs that raise no recommendation.</summary>
        private static int RecommendScore(PackRecommend rules, RecommendFit fit)
        {
            // A pack with no rules scores zero, the same as one whose rules match nothing.
            if (rules == null) return 0;
            StreamProfile.Summary p = fit.Profile;
            int score = 0;
            // A rule category counts only when the streamer has that category at 1% or more.
            // Example: rules ["Art"] with Art at 0.5% adds nothing, and Art at 3% adds 2. The
            // highest possible score is 2+2+1+1+1 = 7.
            if (rules.Categories.Any(c => p.Categories.Any(s => Pct(p, s) >= 1 && s.Name.Equals(c.Trim(), StringComparison.OrdinalIgnoreCase)))) score += 2;
            if (rules.Apps.Any(a => p.Apps.Contains(a, StringComparer.OrdinalIgnoreCase))) score += 2;
            // A null chat rate skips this rule. "busy" needs at least 10 messages a minute
            // and "quiet" needs fewer than 2. Any other Chat value adds nothing.
            if (p.ChatPerMinute is double chat && ((rules.Chat == "busy" && chat >= 10) || (rules.Chat == "quiet" && chat < 2))) score++;
            if (rules.Platforms.Any(fit.Platforms.Contains)) score++;
            // A MinHours of zero or less is ignored, so such a rule never gives every streamer a
            // point.
            if (rules.MinHours is double hours && hours > 0 && p.HoursPerWeek >= hours) score++;
            // Example: a matching category plus a linked platform gives 2 + 1 = 3.
            return score;
        }
        /// <summary>Recommended-only packs are out of sight entirely unless one fits this streamer, searched for, or you own or linked it.</summary>
        private bool LeftOutByRules(Lanlevan.Hub.Widget.Packs.PackCatalogEntry entry, RecommendFit fit)
        {
            PackRecommend rules = entry.Recommend;
            // A pack is hidden only when all of these hold: it is marked Only, it is not
            // installed, it is not the pack in _packWanted, no search text is typed, and it scores
            // zero. Typing any query brings every Only pack back into view.
            return rules != null && rules.Only && _hub.Packs.Find(entry.Id) == null
                && !string.Equals(entry.Id, _packWanted, StringComparison.OrdinalIgnoreCase)
                && _packQuery.Trim().Length == 0 && RecommendScore(rules, fit) == 0;
        }
        /// <summary>What the selected sort says about an item, set over the tile in small type: the deciding reason for "Recommended",
        /// nothing for the plain name and author orders (the name says it), the date or the size otherwise.</summary>
        private string SortStat(LibraryItem item)
        {
            // Sort keys are plain strings; any key not handled below falls through to the
            // Recommended note at the end.
            string sort = _hub.Config.WidgetPacks.Sort;
            if (sort == "name" || sort == "author") return null;
            if (sort == "released" || sort == "updated" || sort == "size")
            {
                PackSortInfo info = SortInfoOf(item.Id);
                if (sort == "size")
                {
                    // A size of zero or less means it is unknown, so the tile shows no note.
                    if (info.Size <= 0) return null;
                    // Example: 3,145,728 bytes is at least 1 MiB and shows as 3.0 with the mb
                    // format. 1,500 bytes rounds 1.46 down to 1 KB. 300 bytes rounds to 0, and Max
                    // lifts it to 1, so no pack reads 0 KB.
                    return info.Size >= 1024 * 1024
                        ? string.Format(Strings.Get("packs.stat.mb"), info.Size / (1024.0 * 1024.0))
                        : string.Format(Strings.Get("packs.stat.kb"), System.Math.Max(1, (int)System.Math.Round(info.Size / 1024.0)));
                }
                DateTimeOffset when = sort == "released" ? info.Released : info.Updated;
                // DateTimeOffset.MinValue stands for a missing date and gives no note.
                return when == DateTimeOffset.MinValue ? null : TimeAgo(when);
            }
            // Recommended and any unknown sort key explain the match instead. A pack with no
            // listing passes null rules, so its tile gets no note.
            return RecommendReason(ListingOf(item.Id)?.Recommend, RecommendContext());
        }
        /// <summary>How long ago: "just now" up to a minute, then the biggest unit it still fits the number under.</summary>
        private static string TimeAgo(DateTimeOffset when)
        {
            // Uses the local clock. A date in the future gives a negative span, which passes the
            // first test and reads as "just now".
            TimeSpan ago = DateTimeOffset.Now - when;
            if (ago.TotalMinutes < 1) return Strings.Get("packs.ago.now");
            if (ago.TotalHours < 1) return Plural("packs.ago.min", (int)ago.TotalMinutes);
            if (ago.TotalDays < 1) return Plural("packs.ago.hr", (int)ago.TotalHours);
            int days = (int)ago.TotalDays;
            if (days < 30) return Plural("packs.ago.day", days);
            // Months count as 30-day blocks, capped at 11. Example: 45 days gives 1 month, and 362
            // days gives 12, which is capped to 11 so the text never says 12 months.
            if (days < 365) return Plural("packs.ago.month", System.Math.Min(11, days / 30));
            // From 365 days on, whole years are counted, so 729 days still reads as 1 year.
            return Plural("packs.ago.year", days / 365);
        }

        /// <summary>N with the unit that goes with it (Russian has three forms of a noun).</summary>
        private static string Plural(string key, int n)
        {
            string form;
            if (Strings.Current == Lanlevan.Core.Localization.Language.Russian)
            {
                // Russian form rule, for example: 21 gives "one", 23 gives "few", and 12, 111 and
                // 25 give "many" because 11 to 14 always take "many". Other languages use "one"
                // only for exactly 1, so 0 reads as "many".
                int mod100 = n % 100, mod10 = n % 10;
                form = mod100 is >= 11 and <= 14 ? "many" : mod10 == 1 ? "one" : (mod10 >= 2 && mod10 <= 4) ? "few" : "many";
            }
            else form = n == 1 ? "one" : "many";
            // The resource key gets the form as a suffix, such as "packs.ago.day.few", and the
            // format fills in n.
            return string.Format(Strings.Get(key + "." + form), n);
        }

        /// <summary>Why a recommended pack stands out, as words, in the same priority Recommended sorting uses: the first rule that fits this streamer names its reason, or there is none.</summary>
        private static string RecommendReason(PackRecommend rules, RecommendFit fit)
        {
            if (rules == null) return null;
            StreamProfile.Summary p = fit.Profile;
            // Rule categories are tried in order, and the first one that finds a profile category
            // at 1% or more wins. The name shown is the profile entry's Name, spelled as the
            // profile has it.
            string category = rules.Categories.Select(c => p.Categories.FirstOrDefault(s => Pct(p, s) >= 1 && s.Name.Equals(c.Trim(), StringComparison.OrdinalIgnoreCase)).Name).FirstOrDefault(n => n != null);
            if (category != null) return string.Format(Strings.Get("packs.stat.youStream"), category);
            string app = rules.Apps.FirstOrDefault(a => p.Apps.Contains(a, StringComparer.OrdinalIgnoreCase));
            // Only the file name without its extension is shown, so "C:\Apps\obs64.exe" reads
            // "obs64".
            if (app != null) return string.Format(Strings.Get("packs.stat.youUse"), Path.GetFileNameWithoutExtension(app));
            if (p.ChatPerMinute is double cpm && rules.Chat == "busy" && cpm >= 10) return Strings.Get("packs.stat.busyChat");
            if (p.ChatPerMinute is double cpm2 && rules.Chat == "quiet" && cpm2 < 2) return Strings.Get("packs.stat.quietChat");
            string platform = rules.Platforms.FirstOrDefault(fit.Platforms.Contains);
            // Platform ids map to display names, and any id other than youtube or kick is shown as
            // Twitch.
            if (platform != null) return string.Format(Strings.Get("packs.stat.onPlatform"), platform switch { "youtube" => "YouTube", "kick" => "Kick", _ => "Twitch" });
            if (rules.MinHours is double hours && hours > 0 && p.HoursPerWeek >= hours) return Strings.Get("packs.stat.streamOften");
            return null;
        }

        /// <summary>Picks a sort, changing the direction to the one that reads right for it.</summary>
        private void SetSort(string sort)
        {
            WidgetPackSettings settings = _hub.Config.WidgetPacks;
            // Picking the sort that is already active returns early, so the direction the streamer
            // chose stays and no rebuild happens.
            if (settings.Sort == sort) return;
            settings.Sort = sort;
            // Dates and size start descending (newest or biggest first), and every other sort
            // starts ascending. Switching sorts always resets a direction that was flipped by
            // hand.
            settings.SortDescending = sort == "released" || sort == "updated" || sort == "size";
            _hub.SaveConfigSoon();
            RebuildPackList(true);
        }

        /// <summary>Flips the direction, keeping the sort.</summary>
        private void FlipSort()
        {
            _hub.Config.WidgetPacks.SortDescending = !_hub.Config.WidgetPacks.SortDescending;
            _hub.SaveConfigSoon();
            RebuildPackList(true);
        }

        /// <summary>
        /// A null or unknown key shows Recommended's name, which matches the menu's checkmark
        /// fallback and SortStat's default branch.
        /// </summary>
        private static string SortName(string sort) =>
            Strings.Get("packs.sort." + (Array.IndexOf(SortKinds, sort) >= 0 ? sort : "recommended"));

        /// <summary>What the direction button means right now: the word for the mode, and which way down it goes.</summary>
        private string SortDirectionTip()
        {
            WidgetPackSettings settings = _hub.Config.WidgetPacks;
            // Builds the key from the mode and the direction. Example: "size" with SortDescending
            // set gives "packs.sortDir.big.down".
            string what = settings.Sort switch
            {
                "name" or "author" => "az",
                "released" or "updated" => "new",
                "size" => "big",
                _ => "list",   // Recommended: best matches first, the rest after
            };
            return Strings.Get("packs.sortDir." + what + (settings.SortDescending ? ".down" : ".up"));
        }

        /// <summary>The sort options, in our menu: a checkmark marks the pick, and it hangs under the Sort button.</summary>
        private void OpenSortMenu(FrameworkElement under)
        {
            // Opening while the popup is already shown just closes it, so the trigger works as a
            // toggle.
            if (_sortPopup is { IsOpen: true }) { _sortPopup.IsOpen = false; return; }
            var menu = new StackPanel { Margin = new Thickness(4) };
            foreach (string kind in SortKinds)
            {
                // Recommended is checked both when it is the stored sort and when the stored sort
                // is not a known kind.
                bool picked = _hub.Config.WidgetPacks.Sort == kind ||
                    (kind == "recommended" && Array.IndexOf(SortKinds, _hub.Config.WidgetPacks.Sort) < 0);
                var check = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 5,12.5 L 10,17 L 19,7"), Width = 12, Height = 12, Stretch = Stretch.Uniform,
                    StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Stroke = (Brush)FindResource("Text"), Visibility = picked ? Visibility.Visible : Visibility.Hidden,
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                };
                var row = new Border
                {
                    CornerRadius = Palette.Corner(5), Padding = new Thickness(8, 5, 14, 6), Cursor = Cursors.Hand,
                    Background = (Brush)FindResource(picked ? "Active" : "Bg"),
                    Child = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Children =
                        {
                            check,
                            new TextBlock
                            {
                                Text = SortName(kind), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                Foreground = (Brush)FindResource(picked ? "Text" : "TextSecondary"),
                            },
                        },
                    },
                };
                row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("Active");
                // Leaving the row restores the picked row's highlight rather than always going
                // back to Bg.
                row.MouseLeave += (_, _) => row.Background = (Brush)FindResource(picked ? "Active" : "Bg");
                string chosen = kind;
                // The popup closes before SetSort rebuilds the list.
                Clicks.OnClick(row, (_, _) => { if (_sortPopup != null) _sortPopup.IsOpen = false; SetSort(chosen); });
                menu.Children.Add(row);
            }
            // The direction sits under the list, one row each way with the picked one lit: no match to hunt for when
            // either end of the sort is the one you want.
            menu.Children.Add(new Border { Height = 1, Margin = new Thickness(6, 4, 6, 4), Background = (Brush)FindResource("Outline") });
            // A single row shows the current direction's arrows and tip text; clicking it flips
            // the direction.
            var turn = new Border
            {
                CornerRadius = Palette.Corner(5), Padding = new Thickness(6, 5, 14, 6), Cursor = Cursors.Hand,
                Background = (Brush)FindResource("Bg"),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        new Border { Width = 14, Margin = new Thickness(0, 0, 8, 0), Child = SortArrows(_hub.Config.WidgetPacks.SortDescending) },
                        new TextBlock { Text = SortDirectionTip(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            turn.MouseEnter += (_, _) => turn.Background = (Brush)FindResource("Active");
            turn.MouseLeave += (_, _) => turn.Background = (Brush)FindResource("Bg");
            Clicks.OnClick(turn, (_, _) => { if (_sortPopup != null) _sortPopup.IsOpen = false; FlipSort(); });
            menu.Children.Add(turn);
            // A new popup is built on each opening and replaces the field, and the IsOpen check at
            // the top reads this instance the next time.
            _sortPopup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = under, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                VerticalOffset = 4, StaysOpen = false, AllowsTransparency = true, PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
                Child = new Border
                {
                    MinWidth = 170, CornerRadius = Palette.Corner(8), BorderThickness = new Thickness(1.5),
                    BorderBrush = (Brush)FindResource("Outline"), Background = (Brush)FindResource("Bg"), Child = menu,
                },
            };
            _sortPopup.IsOpen = true;
        }

        /// <summary>A line drawn instead of the caret glyphs the font draws as boxes: arrows point down the list.</summary>
        private System.Windows.Shapes.Path SortArrows(bool down) => new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(down ? "M 7,4 L 7,20 M 3,16 L 7,20 L 11,16 M 14,6 L 21,6 M 14,12 L 19,12 M 14,18 L 17,18"
                                       : "M 7,20 L 7,4 M 3,8 L 7,4 L 11,8 M 14,6 L 17,6 M 14,12 L 19,12 M 14,18 L 21,18"),
            Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = (Brush)FindResource("Text"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>The library's sort: a sort menu, and a direction that says which way it goes now.</summary>
        private void BuildLibrarySort()
        {
            // Clearing first keeps repeated rebuilds from stacking duplicate controls.
            PackLibrarySort.Children.Clear();
            WidgetPackSettings settings = _hub.Config.WidgetPacks;
            PackLibrarySort.Children.Add(new TextBlock
            {
                Text = Strings.Get("packs.sort"), FontSize = 12, Margin = new Thickness(4, 0, 8, 8),
                VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextSecondary"),
            });
            var current = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = SortName(settings.Sort), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                    new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M 6,9 L 12,15 L 18,9"), Width = 10, Height = 10, Stretch = Stretch.Uniform,
                        StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Stroke = (Brush)FindResource("TextSecondary"), Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            // The variable is declared before Chip is called so the click lambda can capture the
            // chip's own Border as the menu anchor. It is assigned before any click can run.
            Border menu = null;
            menu = Chip(current, false, () => OpenSortMenu(menu), null);
            menu.ToolTip = Strings.Get("packs.sortTip");
            PackLibrarySort.Children.Add(menu);
            // The icon-only direction chip flips the order directly, without opening the menu. It
            // has a fixed width and no padding so the arrows sit centered.
            Border direction = Chip(SortArrows(settings.SortDescending), false, FlipSort, null);
            direction.Width = 26;
            direction.Padding = new Thickness(0);
            direction.Margin = new Thickness(0, 0, 0, 8);
            direction.ToolTip = SortDirectionTip();
            // The chip has no text, so screen readers get the same direction description as the
            // tooltip.
            System.Windows.Automation.AutomationProperties.SetName(direction, SortDirectionTip());
            PackLibrarySort.Children.Add(direction);
        }

        /// <summary>The same sort the library lanes list offer, as a button that drops a menu under it.</summary>
        private Button SortButton()
        {
            // The icon-only button anchors the same menu under itself and shares _sortPopup with
            // the library chip.
            var button = new Button
            {
                Style = (Style)FindResource("Btn"), Width = 28, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0),
                ToolTip = Strings.Get("packs.sortTip"),
                Content = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 7,4 L 7,20 M 3,16 L 7,20 L 11,16 M 17,20 L 17,4 M 13,8 L 17,4 L 21,8"),
                    Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke = (Brush)FindResource("Text"),
                },
            };
            System.Windows.Automation.AutomationProperties.SetName(button, Strings.Get("packs.sortTip"));
            button.Click += (_, _) => OpenSortMenu(button);
            return button;
        }

        /// <summary>The tag filter passes when it is empty or the pack has any one of the chosen tags.</summary>
        private bool HasPackTag(IReadOnlyList<StyleTag> tags) =>
            _packTags.Count == 0 || tags.Any(t => _packTags.Contains(t.Id));

        /// <summary>
        /// True when any of the four filter sets holds a value.
        /// </summary>
        private bool AnyLibraryFilter => _libraryShows.Count + _packSources.Count + _packMarks.Count + _packTags.Count > 0;

        private void ClearLibraryFilters()
        {
            // Empties only the four filter sets: it neither rebuilds the list nor touches the
            // search query or the starred list.
            _libraryShows.Clear();
            _packSources.Clear();
            _packMarks.Clear();
            _packTags.Clear();
        }

        /// <summary>Adds the value to a filter, or takes it back out.</summary>
        private static void Flip(HashSet<string> set, string value) { if (!set.Remove(value)) set.Add(value); }

        /// <summary>True when the filter is empty or the predicate holds for one of its values.</summary>
        private static bool AnyOf(HashSet<string> set, Func<string, bool> holds) =>
            set.Count == 0 || set.Any(holds);

        /// <summary>
        /// Example: sources {"web"} with marks {"starred"} shows only listed packs the streamer has
        /// starred. Any source other than "web" means the pack has no listing. Any mark other than
        /// "starred" tests Premium, and a pack with no listing counts as not premium.
        /// </summary>
        private bool PassesLibraryFilters(LibraryItem item) =>
            AnyOf(_libraryShows, show => Shows(item, show))
            && AnyOf(_packSources, source => source == "web" ? item.Listing != null : item.Listing == null)
            && AnyOf(_packMarks, mark => mark == "starred" ? IsStarred(item.Id) : (item.Listing?.Premium ?? false))
            && HasPackTag(item.Tags);

        private bool IsStarred(string id) => _hub.Config.WidgetPacks.Starred.Contains(id);

        /// <summary>
        /// Remove returns false when the id is absent, and then it is added. Every toggle saves the
        /// config and rebuilds the list.
        /// </summary>
        private void ToggleStar(string id)
        {
            List<string> starred = _hub.Config.WidgetPacks.Starred;
            if (!starred.Remove(id)) starred.Add(id);
            _hub.SaveConfigSoon();
            RebuildPackList(true);
        }

        /// <summary>
        /// Freezes the brush in place and returns it. Under WPF rules a frozen brush can no longer
        /// be changed and can be shared across threads.
        /// </summary>
        private static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }

        /// <summary>A star, outlined in the text color or solid and gold; the whole shape is the click target.</summary>
        private System.Windows.Shapes.Path Star(bool on, double size) => new()
        {
            Data = Geometry.Parse(StarShape), Width = size, Height = size, Stretch = Stretch.Uniform, StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            Stroke = on ? StarGold : (Brush)FindResource("Text"),
            Fill = on ? StarGold : Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>A category's share of the streamed hours, in percent (0 with no hours).</summary>
        private static double Pct(StreamProfile.Summary profile, (string Name, double Hours) category)
        {
            var total = profile.Categories.Sum(c => c.Hours);
            return total > 0 ? category.Hours * 100 / total : 0;
        }

        /// <summary>
        /// True when every query word turns up in the pack's id, its names, descriptions, author or tags,
        /// taken from both the installed pack and its catalog listing.
        /// </summary>
        private bool PackFound(string id)
        {
            // Splits on spaces, dropping empty pieces and trimming each one, so "  neon   chat "
            // gives ["neon", "chat"]. A blank query matches every pack.
            string[] words = _packQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) return true;
            var installed = _hub.Packs.Find(id);
            // The hub's catalog entry is preferred, and the listing stored with the installed pack
            // is used only when the catalog has none.
            PackCatalogEntry entry = _hub.Packs.Listed(id) ?? installed?.Listing;
            var texts = new List<string> { id };
            void add(string text) { if (text != null) texts.Add(text); }
            add(installed?.Manifest.Name?.Current);
            add(installed?.Manifest.ShortDescription?.Current);
            add(installed?.Manifest.Description?.Current);
            texts.Add(installed?.Manifest.Author ?? "");
            add(entry?.Name?.Current);
            add(entry?.ShortDescription?.Current);
            add(entry?.Description?.Current);
            texts.Add(entry?.Author ?? "");
            foreach (StyleTag tag in entry?.Tags ?? new List<StyleTag>())
            {
                texts.Add(tag.Id);
                // Both the tag id and its display text from TagFor can be searched.
                texts.Add(TagFor(tag).Text);
            }
            texts.AddRange(entry?.HiddenTags ?? new List<string>());
            // The fields are joined with newlines, and a space-split query word cannot contain
            // one, so a word matches within a single field rather than across two.
            string all = string.Join('\n', texts);
            bool found(string word) => all.Contains(word, StringComparison.OrdinalIgnoreCase);
            // Every word must be found, each in any field, as a case-insensitive substring. For
            // example, "neon cha" matches a pack named Neon tagged chat.
            return words.All(found);
        }
}
}

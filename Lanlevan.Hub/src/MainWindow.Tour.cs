/*
 * Builds the settings window's guided tour and runs its page-switch animation. The tour is a tree
 * of steps. Each step names the controls to highlight through lambdas, so those controls are
 * looked up only when the step is shown. WithTab then walks the whole tree and gives every
 * page-switching step the visible tab as its frame. Helper methods find controls inside generated
 * slot-card rows or enclosing group borders, and build the dock step's extra panel, which listens
 * to a widget event until it unloads. Before a page change the current page is captured when
 * crossfade is the chosen animation, and AnimatePageIn consumes that snapshot exactly once,
 * choosing a direction from the previous page index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;

namespace Lanlevan.Hub
{
    public partial class MainWindow : Window
    {
        // ----- guided tour -----

        /// <summary>The guided tour; <see cref="WithTab"/> frames each step that switches
        /// pages with the tab in view.</summary>
        private List<TourStep> TourSteps()
        {
            // Every title and body is looked up once, when this method runs, so text in another
            // language needs a fresh call to TourSteps.
            string T(string key) => Strings.Get(key);
            // Targets and groups are lambdas rather than elements because rows and tabs may not
            // exist yet when the list is built. For example, the effects step frames the first
            // three tabs together, and the refresh step uses the second refresh button only when
            // at least two have been registered, otherwise falling back to the library bar.
            // ConvertAll at the end runs every step, detours included, through WithTab.
            return new List<TourStep>
            {
                new TourStep(T("tour.master.title"), T("tour.master.body"), () => MasterSwitch)
                {
                    // A step with a Detour carries nested steps, offered under DetourLabel, that
                    // share the same TourStep shape and are converted recursively by WithTab.
                    DetourLabel = T("tour.master.more"),
                    Detour =
                    [
                        new TourStep(T("tour.master.tray.title"), T("tour.master.tray.body"),
                            () => MasterSwitch),
                        new TourStep(T("tour.master.panic.title"), T("tour.master.panic.body"), () => MasterSwitch),
                    ],
                },

                new TourStep(T("tour.effects.title"), T("tour.effects.body"), null, Page(0))
                {
                    Group = () => _tabs.Take(3),
                    DetourLabel = T("tour.effects.more"),
                    DetourName = T("tour.effects.title"),
                    Detour =
                    [
                        new TourStep(T("tour.players.title"), T("tour.players.body"), () => SlotCards, Page(0)),
                        .. PlayerSteps(T),

                        new TourStep(T("tour.effectsTab.title"), T("tour.effectsTab.body"),
                            () => EffectScroller, Page(1)),

                        new TourStep(
                            T("tour.effectSettings.title"), T("tour.effectSettings.body"),
                            null, OpenTourEffect) { Group = () => [EsDurationRow, EsCooldownPanel] },
                        new TourStep(
                            T("tour.effectSettings.where.title"), T("tour.effectSettings.where.body"),
                            null, OpenTourEffect) { Group = () => [EsExclusions, EsRefundPanel] },

                        new TourStep(T("tour.presets.title"), T("tour.presets.body"),
                            () => PresetPicker, Page(1)),
                        new TourStep(
                            T("tour.triggers.title"), T("tour.triggers.body"),
                            () => TriggerRow, Page(2)),
                        new TourStep(T("tour.voting.title"), T("tour.voting.body"),
                            () => GroupAround(IntervalSecondsBox), Page(2)),

                        new TourStep(T("tour.rewards.title"), T("tour.rewards.body"),
                            () => GroupAround(RewardModeBox), Page(2)),

                        new TourStep(T("tour.manual.title"), T("tour.manual.body"),
                            () => ManualPanel, Page(2)),
                    ],
                },

                new TourStep(T("tour.widgets.title"), T("tour.widgets.body"), () => _tabs[3], Page(3))
                {
                    DetourLabel = T("tour.widgets.more"),
                    Detour =
                    [
                        new TourStep(
                            T("tour.widgets.shelf.title"), T("tour.widgets.shelf.body"),
                            () => PackLibraryGrid, PacksIn(true)),
                        new TourStep(
                            T("tour.widgets.find.title"), T("tour.widgets.find.body"),
                            null, PacksIn(true)) { Group = () => [PackLibraryBar, PackLibraryFilters, PackLibrarySort] },
                        new TourStep(
                            T("tour.widgets.refresh.title"), T("tour.widgets.refresh.body"),
                            () => _refreshButtons.Count > 1 ? _refreshButtons[1].Item1 : PackLibraryBar,
                            PacksIn(true)),
                        new TourStep(
                            T("tour.widgets.back.title"), T("tour.widgets.back.body"),
                            () => _libraryBack ?? PackLibraryBar, PacksIn(true)),
                        new TourStep(T("tour.widgets.library.title"), T("tour.widgets.library.body"),
                            () => PacksList, PacksIn(false)),
                        new TourStep(T("tour.widgets.view.title"), T("tour.widgets.view.body"),
                            () => PackLibraryButtonHost, PacksIn(false)),
                        new TourStep(T("tour.widgets.obs.title"), T("tour.widgets.obs.body"),
                            () => PackObsAdd, PacksIn(false)),
                        new TourStep(T("tour.widgets.manual.title"), T("tour.widgets.manual.body"),
                            () => PackManual, PacksIn(false)),
                        new TourStep(T("tour.widgets.profiles.title"), T("tour.widgets.profiles.body"),
                            () => PackProfiles, PacksIn(false)),
                        new TourStep(T("tour.widgets.settings.title"), T("tour.widgets.settings.body"),
                            () => PackSettingsScroller, PacksIn(false)),
                        new TourStep(
                            T("tour.widgets.manage.title"), T("tour.widgets.manage.body"),
                            null, PacksIn(false)) { Group = () => [PackReload, PackReset, PackRemove] },
                    ],
                },

                new TourStep(T("tour.overlay.title"), T("tour.overlay.body"), () => _tabs[4], Page(4))
                {
                    DetourLabel = T("tour.overlay.more"),
                    Detour =
                    [
                        new TourStep(
                            T("tour.overlay.enable.title"), T("tour.overlay.enable.body"), null, Page(4))
                        { Group = () => [_overlayEnabled, _overlayCaptures, _overlayCaptureHint] },
                        new TourStep(
                            T("tour.overlay.add.title"), T("tour.overlay.add.body"), null, Page(4))
                        { Group = () => [_overlayAdd, _overlayList] },
                        new TourStep(
                            T("tour.overlay.edit.title"), T("tour.overlay.edit.body"),
                            () => _overlayEdit, Page(4)),
                    ],
                },

                new TourStep(T("tour.voice.title"), T("tour.voice.body"), () => _tabs[5], Page(5))
                {
                    DetourLabel = T("tour.voice.more"),
                    Detour =
                    [
                        new TourStep(T("tour.voice.listen.title"), T("tour.voice.listen.body"),
                            () => VoiceTop, Page(5)),
                        new TourStep(T("tour.voice.heard.title"), T("tour.voice.heard.body"),
                            () => HeardBox, Page(5)),
                        new TourStep(T("tour.voice.clips.title"), T("tour.voice.clips.body"),
                            () => VoiceClips, Page(5)),
                    ],
                },

                new TourStep(T("tour.platforms.title"), T("tour.platforms.body"),
                    () => PlatformButtons, Page(6))
                {
                    DetourLabel = T("tour.platforms.more"),
                    Detour =
                    [
                        new TourStep(T("tour.accounts.title"), T("tour.accounts.body"), () => AccountsIcon),
                        new TourStep(T("tour.relay.title"), T("tour.relay.body"), () => RelayIcon),
                        new TourStep(T("tour.integrations.title"), T("tour.integrations.body"),
                            () => IntegrationsGroup, Page(6)),
                    ],
                },

                new TourStep(T("tour.settings.title"), T("tour.settings.body"), () => _tabs[6], Page(6))
                {
                    DetourLabel = T("tour.settings.more"),
                    Detour =
                    [
                        new TourStep(T("tour.sound.title"), T("tour.sound.body"),
                            () => GroupAround(MasterVolumeSlider), Page(6)),
                        new TourStep(T("tour.monitor.title"), T("tour.monitor.body"),
                            () => GroupAround(MonitorPicker), Page(6)),
                        new TourStep(T("tour.driver.title"), T("tour.driver.body"),
                            () => GroupAround(DriverButton), Page(6)),
                        new TourStep(T("tour.controls.title"), T("tour.controls.body"),
                            () => GroupAround(StartArmedBox), Page(6)),
                        new TourStep(T("tour.api.title"), T("tour.api.body"),
                            () => GroupAround(ApiExampleBox), Page(6)),
                    ],
                },

                // The open-with-OBS address, shown with a way to copy it.
                new TourStep(T("tour.dock.title"), T("tour.dock.body"), () => DockGroup, Page(6))
                {
                    Padding = 4,
                    Extra = DockTourBox,
                },

                new TourStep(T("tour.end.title"), T("tour.end.body"), () => TourButton, Page(6)),
            }.ConvertAll(WithTab);
        }

        /// <summary>Steps that switch pages are framed by the tab in view, detours included.</summary>
        private TourStep WithTab(TourStep step)
        {
            // The with-expression copies the record. Context receives the ActiveTab method itself
            // rather than its result, so the tab is read when the step is shown. Steps without
            // Before get no context frame. The inset pads the frame 20 units left and right.
            step = step with
            {
                Context = step.Before is null ? null : ActiveTab,
                ContextInset = new Thickness(20, 0, 20, 0),
            };
            // Recursion reaches detours at any depth. The null-conditional keeps a step without a
            // detour at null instead of producing an empty list.
            return step with { Detour = step.Detour?.Select(WithTab).ToList() };
        }

        /// <summary>The tab the user is looking at now.</summary>
        private FrameworkElement ActiveTab() =>
            Tabs.SelectedIndex >= 0 && Tabs.SelectedIndex < _tabs.Count
                ? _tabs[Tabs.SelectedIndex]
                : null;

        /// <summary>The player steps: the parts of a friend's row, or the add row when there
        /// are no slots yet.</summary>
        private IEnumerable<TourStep> PlayerSteps(Func<string, string> T)
        {
            // The spread in TourSteps enumerates this iterator while the list is built, so the
            // roster is checked only once, at that moment. With no slots, the tour offers just the
            // add row.
            if (_hub.Roster.Slots.Count == 0)
            {
                // The target is the container generated for the add card, which can be null if the
                // list has not generated that row yet.
                yield return new TourStep(
                    T("tour.players.add.title"), T("tour.players.add.body"),
                    () => SlotRow(c => c.IsAdd), Page(0));
                // Ends the sequence so the friend-row steps, which need a friend slot, are never
                // produced.
                yield break;
            }

            // Controls are told apart by their localized tooltip text and by read-only state. The
            // colour button is the one whose tooltip equals the colour-column string, and the name
            // box is the editable TextBox. Any entry is null until the friend row exists.
            yield return new TourStep(
                T("tour.players.name.title"), T("tour.players.name.body"), null, Page(0))
            {
                Group = () =>
                    [InFriendRow<Button>(b => Equals(b.ToolTip, Strings.Get("slots.col.colour"))), InFriendRow<TextBox>(b => !b.IsReadOnly)],
            };

            // In the shown friend row the read-only TextBox is the one holding the code, paired
            // here with the button tooltipped with the copy-code string.
            yield return new TourStep(
                T("tour.players.code.title"), T("tour.players.code.body"), null, Page(0))
            {
                Group = () =>
                    [InFriendRow<TextBox>(b => b.IsReadOnly), InFriendRow<Button>(b => Equals(b.ToolTip, Strings.Get("slots.copyCode")))],
            };

            // A single target, not a group: the button whose tooltip matches the new-code string.
            yield return new TourStep(
                T("tour.players.newCode.title"), T("tour.players.newCode.body"),
                () => InFriendRow<Button>(b => Equals(b.ToolTip, Strings.Get("slots.newCode"))), Page(0));
        }

        /// <summary>The row of the first slot card that matches, or null until that row has
        /// been generated.</summary>
        private FrameworkElement SlotRow(Func<SlotCard, bool> match)
        {
            // Null when ItemsSource is not a sequence of SlotCard objects, or when no card
            // matches.
            var card = (SlotCards.ItemsSource as IEnumerable<SlotCard>)?.FirstOrDefault(match);
            // ContainerFromItem returns null for items whose container has not been generated, for
            // example when the list is virtualized or not yet laid out.
            return card is null ? null : SlotCards.ItemContainerGenerator.ContainerFromItem(card) as FrameworkElement;
        }

        /// <summary>The first control of type <typeparamref name="T"/> in a friend's row that
        /// <paramref name="match"/> accepts, or null until the row exists.</summary>
        private T InFriendRow<T>(Func<T, bool> match) where T : FrameworkElement
        {
            // The first card that is neither the streamer's own card nor the add card counts as
            // the friend row.
            var friend = SlotRow(card => !card.IsStreamer && !card.IsAdd);
            // Searches the whole visual subtree of the row container and returns the first control
            // of the requested type that passes the predicate.
            return friend is null ? null
                : Descendants(friend).OfType<T>().FirstOrDefault(match);
        }

        /// <summary>Everything under a point in the visual tree.</summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            // A depth-first, parent-before-children walk. It is lazy, so callers such as
            // FirstOrDefault stop as soon as they find a match.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // The child is yielded before its own subtree. For a row holding a panel with two
                // buttons, the order is panel, button, button.
                yield return child;
                foreach (var descendant in Descendants(child))
                    yield return descendant;
            }
        }

        /// <summary>The group box enclosing an element, found by walking up to the nearest
        /// Border styled with the <c>Group</c> resource. Falls back to the element itself when
        /// none is found.</summary>
        private FrameworkElement GroupAround(FrameworkElement element)
        {
            // The style is compared by reference, so only a Border using this exact resource
            // instance counts as a group.
            var groupStyle = TryFindResource("Group");
            // Walks upward through visual parents until the root, where GetParent returns null.
            for (var p = VisualTreeHelper.GetParent(element); p is not null; p = VisualTreeHelper.GetParent(p))
                if (p is Border b && b.Style == groupStyle)
                    return b;
            // With no styled Border among the ancestors, the highlight falls back to the element
            // itself.
            return element;
        }

        /// <summary>The dock step's extra content: the dock address with a copy button, the
        /// setup steps, and a status line that changes once the dock is opened in OBS.</summary>
        private UIElement DockTourBox()
        {
            var copy = new Button
            {
                Content = Strings.Get("tour.dock.copy"),
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(12, 4, 12, 4),
            };
            // A resource reference rather than a fixed style, so a theme change restyles the
            // button while it is shown.
            copy.SetResourceReference(StyleProperty, "BtnAccent");
            var box = new TextBox
            {
                Text = _hub.Widget.DockUrl,
                IsReadOnly = true,
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            box.SetResourceReference(FontFamilyProperty, "MonoFont");
            // The clipboard gets the address as it is at click time, while the box shows the value
            // read when the panel was built.
            copy.Click += (_, _) => Clipboard.SetText(_hub.Widget.DockUrl);
            // The copy button must be added before the box. By default a DockPanel lets its last
            // child fill the remaining space, so the box stretches while the button stays at the
            // right edge.
            DockPanel.SetDock(copy, Dock.Right);
            var row = new DockPanel();
            row.Children.Add(copy);
            row.Children.Add(box);

            var panel = new StackPanel();
            panel.Children.Add(row);
            var steps = new TextBlock
            {
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            };
            steps.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            // The steps text is set through Emphasis rather than through Text directly.
            Emphasis.SetText(steps, Strings.Get("tour.dock.steps"));
            panel.Children.Add(steps);

            var status = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            panel.Children.Add(status);
            // Captured by both local functions, so every panel built by this method keeps its own
            // opened state, which starts as not opened.
            var opened = false;
            void Refresh()
            {
                // The colour is a resource reference, so it follows theme changes: the Success
                // brush once opened, the muted text brush before.
                status.SetResourceReference(TextBlock.ForegroundProperty,
                    opened ? "Success" : "TextMuted");
                status.Text = Strings.Get(opened ? "tour.dock.status.opened" : "tour.dock.status.closed");
            }
            void OnOpened()
            {
                // Once set, the flag is never cleared, so the status stays on "opened" for the
                // life of this panel.
                opened = true;
                Refresh();
            }
            // Unsubscribe once the box goes away rather than leaking the handler.
            _hub.Widget.DockOpenedInObs += OnOpened;
            // Removes the same delegate instance that was added, so the widget stops calling back
            // into a box that is gone.
            status.Unloaded += (_, _) => _hub.Widget.DockOpenedInObs -= OnOpened;
            // Sets the initial muted "closed" state before the panel is first shown.
            Refresh();
            return panel;
        }

        /// <summary>
        /// The ViewHold is created on first access and cached in the field afterwards.
        /// </summary>
        private ViewHold ScPreviewHold => _scPreviewHoldMade ??= new ViewHold(ScPreview);

        /// <summary>The configured page animation, or "cascade" when the setting is unknown.</summary>
        private string TabAnimation =>
            TabAnimations.Contains(_hub.Config.TabAnimation) ? _hub.Config.TabAnimation : "cascade";

        /// <summary>
        /// Rebuilds the picker from TabAnimations: the localized label is what users see, and the
        /// animation name is kept in Tag for the change handler.
        /// </summary>
        private void FillTabAnimationPicker()
        {
            // Clearing first means repeated calls, for example after a language change, never
            // duplicate entries.
            TabAnimationPicker.Items.Clear();
            foreach (var name in TabAnimations)
            {
                TabAnimationPicker.Items.Add(new ComboBoxItem
                {
                    Content = Strings.Get("settings.tabAnim." + name),
                    Tag = name,
                });
            }
            // Selects the item for the effective animation, which is the configured one or
            // "cascade" when the configured name is not listed.
            TabAnimationPicker.SelectedIndex = Array.IndexOf(TabAnimations, TabAnimation);
        }

        /// <summary>
        /// Stores a new animation choice, schedules a save and plays the new animation once on the
        /// current page as a preview.
        /// </summary>
        private void OnTabAnimationChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made while settings are being loaded, any selection that
            // is not one of the tagged items, and reselecting the value already stored, so filling
            // the picker does not write the config.
            if (_loadingSettings
                || TabAnimationPicker.SelectedItem is not ComboBoxItem { Tag: string name }
                || name == _hub.Config.TabAnimation)
                return;

            _hub.Config.TabAnimation = name;
            // The save is requested, not done here.
            _hub.SaveConfigSoon();
            // The page is the template part named "Page" in the tab control. Direction 1 with no
            // snapshot plays the forward animation without a crossfade picture.
            if (Tabs.Template.FindName("Page", Tabs) is FrameworkElement page)
                AnimateIn(page, 1, null);
        }

        /// <summary>Keeps a picture of the current page for the crossfade animation.</summary>
        private void SnapshotPage()
        {
            // Only crossfade needs a picture of the outgoing page. Any other choice clears the
            // field, so a stale bitmap is never used later.
            _pageSnapshot = TabAnimation == "crossfade"
                ? Snapshot(Tabs.Template.FindName("Page", Tabs) as FrameworkElement)
                : null;
        }

        private BitmapSource TakeSnapshot()
        {
            // Read-and-clear: a snapshot is used by at most one page change.
            var snapshot = _pageSnapshot;
            _pageSnapshot = null;
            return snapshot;
        }

        /// <summary>
        /// Renders an element into a frozen bitmap at the element's device pixel size, or returns
        /// null when there is nothing to render or rendering fails.
        /// </summary>
        private static BitmapSource Snapshot(FrameworkElement element)
        {
            // RenderTargetBitmap needs a positive pixel size, and a hidden or collapsed page has
            // nothing worth capturing.
            if (element is null || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return null;
            try
            {
                var dpi = VisualTreeHelper.GetDpi(element);
                // Layout units are scaled to device pixels and rounded up. For example, 300.5 by
                // 200 at 150% scaling gives Ceiling(450.75) = 451 by 300 pixels.
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX),
                    (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                bitmap.Render(element);
                // Freezing makes the bitmap immutable, so it can be held and drawn later without
                // further change tracking.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                // Any rendering failure only means no crossfade picture, and the caller animates
                // without one.
                return null;
            }
        }

        /// <summary>
        /// Animates the newly selected page, sliding forward or backward depending on where the
        /// previous page sat.
        /// </summary>
        private void AnimatePageIn(int index)
        {
            var previous = _lastPageIndex;
            // Recorded before the template lookup, so the index stays current even when no page
            // presenter is found.
            _lastPageIndex = index;
            if (Tabs.Template.FindName("Page", Tabs) is not ContentPresenter page)
                return;
            // Direction is forward on the first switch (previous below zero) or when moving to the
            // same or a higher index, and backward otherwise. For example, going from 4 to 2 gives
            // -1. The stored snapshot is consumed here.
            AnimateIn(page, previous < 0 || index >= previous ? 1 : -1, TakeSnapshot());
        }
    }
}

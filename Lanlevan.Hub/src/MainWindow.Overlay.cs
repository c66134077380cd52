/*
 * Builds two settings pages of the main window in code. The overlay page has switches, hotkey
 * capture buttons and a per-widget list of opacity and zoom sliders. The library list shows
 * installed and store-offered packs. Every overlay control writes straight into OverlaySettings,
 * then saves the config and has the hub's overlay re-apply, so OverlaySettings is the state shared
 * between page and overlay. LoadPacksTab wires hub events to RebuildPackList through the
 * dispatcher. FetchPacksAsync and CheckWidgetUpdatesAsync refresh the catalog, at most once every
 * two minutes, before rebuilding the list. BuildOverlayPage must run before the Show and Fill
 * helpers do anything, since they return early while their controls are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Services;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Point = System.Windows.Point;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    #region Overlay

    // THE OVERLAY · SOURCES, WIDGETS

    private void BuildOverlayPage()
    {
        // Clearing first lets the page be rebuilt any number of times, with every field below
        // replaced by a fresh control.
        OverlayPage.Children.Clear();

        var enable = new StackPanel();
        enable.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("GroupTitle"),
            Text = Strings.Get("overlay.title"),
        });
        enable.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("GroupHint"),
            Text = Strings.Get("overlay.hint"),
            Margin = new Thickness(0, 0, 0, 12),
        });

        // The field is kept so the Click handler can read the new state; IsChecked == true treats
        // both false and an indeterminate null as disabled.
        _overlayEnabled = new CheckBox
        {
            Style = (Style)FindResource("SwitchBox"),
            Content = Strings.Get("overlay.enable"),
            IsChecked = OverlaySettings.Enabled,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };

        _overlayEnabled.Click += (_, _) =>
        {
            // The steps run in this order: the flag is stored and saved, the hub bindings are
            // re-applied, the overlay re-applies, and ShowOverlayState refreshes the edit button
            // and status line.
            OverlaySettings.Enabled = _overlayEnabled.IsChecked == true;
            _hub.SaveConfig();
            _hub.ApplyBindings();
            _hub.Overlay.Apply();
            ShowOverlayState();
        };
        enable.Children.Add(_overlayEnabled);

        _overlayCaptures = new CheckBox
        {
            Style = (Style)FindResource("SwitchBox"),
            Content = Strings.Get("overlay.showInCaptures"),
            IsChecked = OverlaySettings.VisibleInCaptures,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
        };

        _overlayCaptures.Click += (_, _) =>
        {
            // Capture visibility only needs a save and an overlay re-apply; unlike the enable
            // switch it leaves the hub bindings alone.
            OverlaySettings.VisibleInCaptures = _overlayCaptures.IsChecked == true;
            _hub.SaveConfig();
            _hub.Overlay.Apply();
        };
        enable.Children.Add(_overlayCaptures);

        _overlayCaptureHint = new TextBlock
        {
            Style = (Style)FindResource("GroupHint"),
            Text = Strings.Get("overlay.captureHint"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        enable.Children.Add(_overlayCaptureHint);

        _overlayEdit = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("overlay.editLayout"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
        };

        // The button is disabled by ShowOverlayState whenever the overlay is off.
        _overlayEdit.Click += (_, _) => _hub.Overlay.ToggleEditing();
        enable.Children.Add(_overlayEdit);

        var keys = new WrapPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };

        // Each hotkey is passed as a getter and setter pair, so AddOverlayKey serves both settings
        // without knowing which one it edits.
        AddOverlayKey(keys, "overlay.editHotkey", () => OverlaySettings.EditHotkey, chord => OverlaySettings.EditHotkey = chord);
        AddOverlayKey(keys, "overlay.toggleHotkey", () => OverlaySettings.ToggleHotkey, chord => OverlaySettings.ToggleHotkey = chord);
        enable.Children.Add(keys);

        enable.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("GroupHint"),
            Text = Strings.Get("overlay.fullscreenHint"),
            Margin = new Thickness(0, 14, 0, 0),
        });

        // Filled in by ShowOverlayState, which leaves it empty while the overlay is off.
        _overlayStatus = new TextBlock
        {
            Foreground = (Brush)FindResource("TextSecondary"),
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        enable.Children.Add(_overlayStatus);

        OverlayPage.Children.Add(new Border { Style = (Style)FindResource("Group"), Child = enable });

        var widgets = new StackPanel();
        widgets.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("GroupTitle"),
            Text = Strings.Get("overlay.widgetsTitle"),
        });

        // The picker lists every overlay source, not only the installed packs.
        _overlayAdd = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };

        var addButton = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("overlay.add"),
            Margin = new Thickness(8, 0, 0, 0),
        };

        // The dock must be set and the button added before the combo box, so the combo box, as the
        // last child, fills the remaining width.
        DockPanel.SetDock(addButton, Dock.Right);
        addButton.Click += (_, _) =>
        {
            // The Tag holds the (widget, profile) pair stored by FillOverlaySources; with nothing
            // selected the click does nothing, and after an add the widget list is redrawn from
            // the settings.
            if (_overlaySources?.SelectedItem is ComboBoxItem { Tag: ValueTuple<string, string> source })
            {
                _hub.Overlay.Add(source.Item1, source.Item2);
                ShowOverlayWidgets();
            }
        };

        _overlaySources = new ComboBox { MinWidth = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };

        _overlayAdd.Children.Add(addButton);
        _overlayAdd.Children.Add(_overlaySources);
        widgets.Children.Add(_overlayAdd);

        _overlayList = new StackPanel();
        widgets.Children.Add(_overlayList);
        OverlayPage.Children.Add(new Border { Style = (Style)FindResource("Group"), Child = widgets });

        FillOverlaySources();
        ShowOverlayWidgets();
        ShowOverlayState();
    }

    private void FillOverlaySources()
    {
        if (_overlaySources is null) return;

        // The old index is kept so a refill keeps the selection in place: a previous index 5 with
        // three new sources clamps to 2, and an empty list gives -1 so Math.Clamp never gets a max
        // below its min.
        var selected = _overlaySources.SelectedIndex;

        _overlaySources.Items.Clear();

        foreach (var (widget, profile, name) in _hub.Overlay.Sources())
            _overlaySources.Items.Add(new ComboBoxItem { Content = name, Tag = (widget, profile) });

        _overlaySources.SelectedIndex = _overlaySources.Items.Count == 0 ? -1 : Math.Clamp(selected, 0, _overlaySources.Items.Count - 1);
    }

    private void ShowOverlayState()
    {
        // Both controls are null until BuildOverlayPage has run, so calling this earlier changes
        // nothing.
        if (_overlayEdit is not null)
            _overlayEdit.IsEnabled = OverlaySettings.Enabled;

        if (_overlayStatus is not null)
            _overlayStatus.Text = OverlaySettings.Enabled ? _hub.Overlay.Status : "";
    }

    private void ShowOverlayWidgets()
    {
        // Copying into a local lets the method return before the page exists.
        var list = _overlayList;
        if (list is null) return;

        list.Children.Clear();

        // An empty item list shows a hint instead of rows.
        if (OverlaySettings.Items.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("GroupHint"),
                Text = Strings.Get("overlay.none"),
            });
            return;
        }

        foreach (var item in OverlaySettings.Items)
            list.Children.Add(OverlayRow(item));
    }

    // One widget: what it is, and two sliders. Opacity and zoom are per widget rather than per
    // overlay.
    private FrameworkElement OverlayRow(Configuration.OverlayItem item)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        var remove = new Button
        {
            Style = (Style)FindResource("Btn"),
            Content = Strings.Get("overlay.remove"),
            FontSize = 11,
            Padding = new Thickness(8, 3, 8, 3),
        };

        DockPanel.SetDock(remove, Dock.Right);
        // Remove only tells the overlay; this handler does not redraw the list itself.
        remove.Click += (_, _) => _hub.Overlay.Remove(item.Id);

        // Widget ids beginning with '@' skip the installed-pack lookup below, so only other ids
        // can get the not-installed suffix.
        var name = _hub.Overlay.NameOf(item.Widget, item.Profile);

        // A widget can outlive its pack. Say so, rather than showing a tile that silently never
        // draws.
        if (!item.Widget.StartsWith('@') && _hub.Packs.Find(item.Widget) is null)
            name += " (" + Strings.Get("overlay.notInstalled") + ")";

        head.Children.Add(remove);
        head.Children.Add(new TextBlock { Text = name, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(head);

        // Three columns: opacity on the left, a fixed 24-pixel gap, and zoom in column 2; the
        // first slider stays in column 0 by default.
        var sliders = new Grid();
        sliders.ColumnDefinitions.Add(new ColumnDefinition());
        sliders.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        sliders.ColumnDefinitions.Add(new ColumnDefinition());

        // Opacity runs from 20 to 100 and zoom from 50 to 200, each with its own snap points, and
        // each setter writes straight into this item.
        sliders.Children.Add(OverlaySlider("overlay.opacity", 20, 100, [20, 40, 60, 80, 100], item.Opacity, value => item.Opacity = value));

        var zoom = OverlaySlider("overlay.zoom", 50, 200, [50, 75, 100, 125, 150, 200], item.Zoom, value => item.Zoom = value);

        Grid.SetColumn(zoom, 2);
        sliders.Children.Add(zoom);
        row.Children.Add(sliders);

        return row;
    }

    private FrameworkElement OverlaySlider(string label, double min, double max, double[] checkpoints, int value, Action<int> set)
    {
        var box = new StackPanel();

        // The readout starts at the stored percentage and is updated on every slider move.
        var shown = new TextBlock { FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 12, Text = $"{value}%" };
        DockPanel.SetDock(shown, Dock.Right);

        var caption = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        caption.Children.Add(shown);
        caption.Children.Add(new TextBlock { Text = Strings.Get(label), Foreground = (Brush)FindResource("TextSecondary") });
        box.Children.Add(caption);

        // A magnet slider: it snaps onto the checkpoints.
        var slider = new MagnetSlider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            Checkpoints = new DoubleCollection(checkpoints),
            Round = Math.Round,
        };

        slider.ValueChanged += (_, _) =>
        {
            // Each change rounds to a whole percent, so 62.6 becomes 63, updates the readout,
            // stores the value and re-applies the overlay, so the overlay follows a drag live.
            var percent = (int)Math.Round(slider.Value);

            shown.Text = $"{percent}%";
            set(percent);
            _hub.Overlay.Apply();
        };

        // Saving is tied to Committed rather than ValueChanged, so moving the slider does not
        // write the config on every step.
        slider.Committed += (_, _) => _hub.SaveConfig();
        box.Children.Add(slider);

        return box;
    }

    // A key that is only entered as a whole: capturing a bare Tab or a lone Ctrl would turn the
    // keyboard against itself, so a chord wants a non-modifier and at least one modifier of its own.
    private void AddOverlayKey(Panel into, string label, Func<string> get, Action<string> set)
    {
        var button = new Button
        {
            Style = (Style)FindResource("Btn"),
            FontSize = 11,
            MinWidth = 64,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 24, 0),
        };

        // read redraws the button's label from the current setting, or the none text when the
        // chord is blank; it is also passed to BeginCapture and called after a refused chord to
        // restore the stored one.
        var read = () => button.Content = string.IsNullOrWhiteSpace(get()) ? Strings.Get("overlay.none") : HotkeySettings.Display(get());

        button.Click += (_, _) => BeginCapture(button, key =>
        {
            var mods = Keyboard.Modifiers;

            // Keys pressed with no modifier held, and modifier keys on their own, are ignored:
            // Ctrl+Tab passes, while a bare Tab or a lone Ctrl does not.
            if (mods == ModifierKeys.None || IsModifier(key)) return;

            // The chord is stored as text built from the held modifiers and the key's Win32
            // virtual-key code.
            var chord = HotkeySettings.ToString(mods, KeyInterop.VirtualKeyFromKey(key));

            // A chord already in use is refused with a warning naming the clash, and the old chord
            // is shown again instead of being set.
            if (_hub.Overlay.ChordConflict(chord) is { } clash)
            {
                MessageBox.Show(this, string.Format(Strings.Get("overlay.chordTaken"), clash), Strings.Get("Settings"), MessageBoxButton.OK, MessageBoxImage.Warning);
                read();
                return;
            }

            // ApplyBindings on the way out: the hub only reads a chord at bind time, and the
            // capture overlay's edit key is global, so it sits in the hub's bindings.
            set(chord);
            _hub.ApplyBindings();
            _hub.SaveConfig();
        }, read);

        // Called once here so the button shows the saved chord before any capture.
        read();

        into.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("FieldLabel"),
            Text = Strings.Get(label),
        });

        into.Children.Add(button);
    }
    #endregion
    #region Packages

    // THE PACKS TAB · THE WIDGET LIBRARY

    private void LoadPacksTab()
    {
        // Rebuild on every change, whichever tab is open: install and update happen from a card's
        // button too.
        _hub.Packs.Changed += () => Dispatcher.BeginInvoke(() => RebuildPackList());

        _hub.PackSettingChanged += OnPackSettingChanged;

        // A widget's live choices changed: redraw those controls where they stand, because there
        // is nothing to reload.
        _hub.Packs.LiveChoicesChanged += id => Dispatcher.BeginInvoke(() =>
        {
            // Only the pack currently shown gets its controls redrawn; the redraws are copied with
            // ToList, so a redraw that alters _liveChoiceRedraws does not break the loop.
            if (ChosenPack?.Id == id)
                foreach (var redraw in _liveChoiceRedraws.Values.ToList())
                    redraw();
        });

        _hub.Watchers.StatusChanged += RefreshWatchStatus;

        _hub.Watchers.ObsWanted += OnObsWantedForWatcher;

        Activated += (_, _) =>
        {
            // A pending OBS question waits until the window is activated, then is asked through
            // the dispatcher.
            if (_obsAskPending is not null) Dispatcher.BeginInvoke(AskObsForWatcher);
        };

        _hub.GamesChanged += RefreshPackVisibility;

        InitPackLibrary();

        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors inside the tabs, so only events
            // raised by Tabs itself count; index 3 runs OnPacksTabShown, and any other tab stops
            // the pack preview.
            if (e.OriginalSource != Tabs) return;

            if (Tabs.SelectedIndex == 3) OnPacksTabShown();
            else StopPackPreview();
        };

        // The list is drawn first from what is already known; the update check that follows is
        // started without being awaited, so LoadPacksTab returns at once.
        RebuildPackList();

        // Pick up catalog updates without waiting for a tab switch.
        CheckWidgetUpdatesAsync();
    }

    // Quietly, at most every two minutes: refresh the widget and style catalogs. A failed fetch is
    // logged and noted, not raised.
    private async Task CheckWidgetUpdatesAsync()
    {
        // The timestamp is set before the fetches, so a second call within two minutes returns at
        // once, even while the first is still awaiting; a tab switch 90 seconds after the last
        // check does nothing.
        if (DateTime.UtcNow - _widgetUpdatesCheckedAt < TimeSpan.FromMinutes(2)) return;

        _widgetUpdatesCheckedAt = DateTime.UtcNow;

        await FetchPacksAsync();

        // The style catalog is asked for only after the widget fetch has finished, and the list is
        // rebuilt once both are done.
        _styleCatalogAsked = true;
        await AskStyleCatalogAsync();

        RebuildPackList();
    }

    private void OnPacksTabShown()
    {
        CheckWidgetUpdatesAsync();

        if (_packId is not null && !_libraryOn) ShowPack(_packId);
    }

    private async Task FetchPacksAsync()
    {
        // _packsBusy stops a second fetch from starting while one is running; it is reset in
        // finally, so a thrown fetch does not leave it set.
        if (_packsBusy) return;

        _packsBusy = true;
        _packsFetched = true;

        // The loading note appears only while no catalog has been fetched yet; later refreshes
        // keep the current note until the result arrives.
        if (_hub.Packs.LastCatalog is null)
        {
            _packsNote = Strings.Get("packs.loading");
            _packsNoteAt = DateTime.UtcNow;
        }

        _packsFailed = false;
        ShowRefreshing();

        // The list is redrawn before awaiting, so the refreshing state is shown while the fetch
        // runs.
        RebuildPackList();

        try
        {
            var catalog = await _hub.Packs.FetchCatalogAsync(CancellationToken.None);

            // The empty note appears only when the store offers nothing and nothing is installed;
            // any other successful result clears the note.
            _packsNote = (catalog.Widgets.Count is 0 && _hub.Packs.List().Count is 0)
                ? Strings.Get("packs.empty")
                : null;
        }
        catch (Exception e)
        {
            // A failure is logged as a warning and turned into a note plus the _packsFailed flag
            // instead of being rethrown.
            _hub.Log.Warn("Widget catalog: " + e.Message);
            _packsNote = Strings.Get("packs.failed");
            _packsFailed = true;
        }
        finally
        {
            // Whatever the outcome, the note's timestamp is refreshed, the busy flag is dropped
            // and the list is redrawn.
            _packsNoteAt = DateTime.UtcNow;
            _packsBusy = false;
            ShowRefreshing();
            RebuildPackList();
        }
    }

    // THE WIDGET PICKER
    //
    // One list, installed first, then what the store offers that is not installed. Every entry
    // is a card, installed or not, so you can see what a widget is before adding it.
    private void RebuildPackList(bool keepDetail = false)
    {
        // Card positions are read before clearing, so AnimateCards can move the new cards from
        // where the old ones stood.
        var keep = CardPositions(PacksList);
        PacksList.Children.Clear();

        var shelf = _packId;

        // Installed covers both unlocked and locked packs, filtered by PackFound on id, names,
        // author, tags and descriptions.
        var installed = SortedPacks(_hub.Packs.List().Concat(_hub.Packs.ListLocked())
            .Where(p => PackFound(p.Id))
        , p => p.Id).ToList();

        var fit = RecommendContext();

        // Catalog entries that are already installed are left out, so an installed pack is not
        // listed again as available; with no catalog yet, the available list is empty.
        var available = SortedPacks((_hub.Packs.LastCatalog?.Widgets ?? [])
            .Where(e => !_hub.Packs.IsInstalled(e.Id) && PackFound(e.Id))
            .OrderBy(e => e.Name.Current), e => e.Id)
            .ToList();

        // The selectable ids are captured before the AppliesNow filter below, so _packId can still
        // name a pack that matches the search but draws no card.
        var visible = installed.Select(p => p.Id).Concat(available.Select(e => e.Id)).ToList();

        // Installed packs are checked against the other installed ids; store entries are checked
        // on their own id only.
        installed = installed.Where(p => _hub.Packs.AppliesNow(p.Id, installed.Select(q => q.Id))).ToList();
        available = available.Where(e => _hub.Packs.AppliesNow(e.Id)).ToList();

        // With tags chosen, the tag bar always shows, flagged empty when nothing is left and no
        // fetch is running; without tags, an empty result for a non-blank search gets the
        // no-results line instead.
        if (_packTags.Count > 0)
        {
            PacksList.Children.Add(TagFilterBar(installed.Count + available.Count is 0 && !_packsBusy));
        }
        else if (installed.Count + available.Count is 0 && _packQuery.Trim().Length > 0)
        {
            PacksList.Children.Add(new TextBlock
            {
                Text = Strings.Get("packs.searchNone"), FontSize = 12, Margin = new Thickness(2, 0, 0, 10), TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextSecondary"),
            });
        }

        if (installed.Count > 0)
        {
            CardsHeader("packs.installed");

            foreach (var installedPack in installed)
            {
                var mf = installedPack.Manifest;
                // Locked packs show a fixed locked text instead of their blurb, and are offered no
                // update.
                var showsIn = installedPack.Locked
                    ? Strings.Get("packs.lockedCard")
                    : Blurb(mf.ShortDescription, mf.Description);

                PacksList.Children.Add(Tagged(installedPack.Id, PackCard(installedPack.Id, mf.Name.Current, mf.Author, AuthorUrlOf(installedPack), mf.Version, showsIn,
                    installedPack.Tags, installedPack.Locked ? null : _hub.Packs.UpdateFor(installedPack), installedPack.Locked)));
            }
        }

        if (available.Count > 0)
        {
            CardsHeader("packs.available");

            // Store cards pass the catalog entry where installed cards pass an update, and are
            // never marked locked.
            foreach (var entry in available)
                PacksList.Children.Add(Tagged(entry.Id, PackCard(entry.Id, entry.Name.Current, entry.Author, entry.AuthorUrl, entry.Version,
                    Blurb(entry.ShortDescription, entry.Description), entry.Tags, entry, false)));
        }

        // A note, when NoteLine returns one, is placed below all cards.
        var note = NoteLine();

        if (note is not null)
        {
            note.Margin = new Thickness(2, 6, 2, 8);
            note.TextAlignment = TextAlignment.Left;
            PacksList.Children.Add(note);
        }

        // Follow a requested pack once it is listed, else keep the first one listed.
        if (_packWanted is not null && visible.Contains(_packWanted))
        {
            // A requested pack takes over once it appears among the visible ids, and the request
            // is then cleared; until then it waits across rebuilds.
            _packId = _packWanted;
            _packWanted = null;
        }

        // A selection that dropped out of the list falls back to the first visible id, or to null
        // when nothing is visible.
        if (_packId is null || !visible.Contains(_packId))
            _packId = visible.FirstOrDefault();

        // In library mode the cards are not animated and no pack detail is shown: the preview is
        // stopped and the library is rebuilt.
        if (_libraryOn)
        {
            StopPackPreview();
            RebuildLibrary();
            return;
        }

        AnimateCards(PacksList, keep);

        // The detail pane is redrawn unless keepDetail is set and the selection is unchanged; a
        // keepDetail rebuild that moved the selection to another pack still redraws it.
        if (!keepDetail || shelf != _packId) ShowPack(_packId);
    }

    private static UIElement Tagged(string id, UIElement card)
    {
        // The pack id is put into the card's Tag; an element that is not a FrameworkElement is
        // returned without it.
        if (card is FrameworkElement f) f.Tag = id;

        return card;
    }
    #endregion
}

/*
 * Drives the preset menu panel. The key in _pmSelected decides which preset is shown, and
 * ShowPickedPreset sets the visibility and text of every menu control from the picked user preset
 * or Lanlevan default. Each action handler calls one _hub operation, then points _pmSelected at
 * the resulting preset as "u:" plus its id and redraws through ShowPresetMenu. Most handlers call
 * CommitPresetName first, so a half-typed title is saved before the selection or the list changes.
 * The same partial class also builds a reward button whose label is filled from cached rewards and
 * refreshed once the button loads.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Localization;
using Forms = System.Windows.Forms;
using Wpf = System.Windows;
using Microsoft.Win32;
using Lanlevan.Hub.Presets;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Voice;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    void ShowPickedPreset()
    {
        // Both may be null: then the menu shows a blank read-only title and no status, and hides
        // Use, Add, Share and Delete.
        var preset = PmUserPreset;
        var lanlevan = PmLanlevanPreset;
        PmName.Visibility = preset != null ? Visibility.Visible : Visibility.Collapsed;
        PmTitle.Visibility = preset != null ? Visibility.Collapsed : Visibility.Visible;
        PmAdd.Visibility = lanlevan != null ? Visibility.Visible : Visibility.Collapsed;
        PmNotAddedHint.Visibility = PmAdd.Visibility;            // "not synced to your account" rides with the add button
        PmShare.Visibility = preset != null ? Visibility.Visible : Visibility.Collapsed;
        PmDelete.Visibility = preset != null ? Visibility.Visible : Visibility.Collapsed;
        // Delete stays visible for any user preset; with a single preset it is only greyed out.
        PmDelete.IsEnabled = _hub.Presets.Presets.Count > 1;     // can't remove your only preset
        // usable means the picked user preset is already the active one, so Use is hidden. Use
        // shows for an inactive user preset or for a Lanlevan default.
        bool usable = preset != null && preset.Id == _hub.Presets.ActiveId;
        PmUse.Visibility = usable || (preset == null && lanlevan == null) ? Visibility.Collapsed : Visibility.Visible;

        // Where this preset came from — and whether its catalog copy has moved on.
        bool newer = false;
        // For a default, origin is the default itself and newer stays false, because the out call
        // is skipped. For a user preset, OriginOf supplies the catalog source (possibly null) and
        // sets newer.
        var origin = preset == null ? lanlevan : _hub.OriginOf(preset, out newer);
        if (preset != null)
        {
            // While the user is typing in the box, a redraw leaves the text alone so the edit in
            // progress isn't overwritten.
            if (!PmName.IsKeyboardFocused) PmName.Text = preset.Name;
            // An empty status collapses the line further down, so only the active preset shows the
            // in-use note.
            PmStatus.Text = usable ? Strings.Get("presets.inUse") : "";
        }
        else
        {
            PmTitle.Text = lanlevan?.Name.For(Strings.Current) ?? "";
            PmStatus.Text = lanlevan == null ? "" : Strings.Get("presets.notAdded");
        }
        PmStatus.Visibility = PmStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PmDescription.Text = origin?.Description.For(Strings.Current) ?? "";
        PmDescription.Visibility = PmDescription.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The button either resets the copy or takes the newer default.
        PmOriginPanel.Visibility = preset != null && origin != null ? Visibility.Visible : Visibility.Collapsed;
        if (preset != null && origin != null)
        {
            // Example: origin named "Chill" with a newer catalog copy gives the originNewer text
            // with "Chill" filled in, and the button reads update. Otherwise it shows the plain
            // origin text and reset.
            PmOrigin.Text = string.Format(Strings.Get(newer ? "presets.originNewer" : "presets.origin"), origin.Name.For(Strings.Current));
            PmReset.Content = Strings.Get(newer ? "presets.update" : "presets.reset");
        }

        // EFFECTS: one chip per custom effect the preset carries, plus a note on built-in effects it turns off.
        var contents = preset?.Contents ?? lanlevan?.Contents ?? new PresetContents();
        // A null Effects or Disabled list counts as empty, and null effect entries are dropped
        // before naming.
        var effects = (contents.Effects ?? new()).Where(e => e != null)
                                                 .Select(e => e.NameIn(Strings.Current)).ToList();
        PmEffects.ItemsSource = effects;
        // Counts disabled ids that are not custom-effect ids, meaning built-in effects switched
        // off. Example: two built-in ids plus one custom id gives off = 2.
        var off = (contents.Disabled ?? new()).Count(id => !CustomEffect.IsCustomId(id));
        // Only non-empty parts are joined, with two spaces between them. With no effects and off =
        // 2, the note is the "none" text followed by the built-in text for 2. With effects and off
        // = 0, it is empty and hidden below.
        PmEffectsNote.Text = string.Join("  ", new[]
        {
            effects.Count == 0 ? Strings.Get("presets.effectsNone") : "",
            off > 0 ? string.Format(Strings.Get("presets.builtinOff"), off) : "",
        }.Where(t => t.Length > 0));
        PmEffectsNote.Visibility = PmEffectsNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnPresetRowClick(object sender, MouseButtonEventArgs e)
    {
        // The row's Tag carries its key. Clicking the row that is already selected does nothing,
        // so there is no commit and no redraw.
        if ((sender as FrameworkElement)?.Tag is not string key || key == _pmSelected) return;
        CommitPresetName();                     // the rename applies to the leaving one
        _pmSelected = key;
        ShowPresetMenu();
    }
    void ClosePresetMenu() { CommitPresetName(); PresetMenu.Visibility = Visibility.Collapsed; }
    void OnPresetMenuCloseClick(object sender, RoutedEventArgs e) => ClosePresetMenu();
    /// <summary>
    /// Only a click that lands on the overlay itself closes the menu; clicks bubbling up from its
    /// content don't.
    /// </summary>
    void OnPresetMenuBackdropClick(object sender, MouseButtonEventArgs e)
    { if (e.OriginalSource == PresetMenu) ClosePresetMenu(); }

    /// <summary>The menu's title field is an editing surface: rename on Enter (focus stays — "keep editing"),
    /// save on losing focus.</summary>
    void OnPresetNameKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CommitPresetName(); }
    void OnPresetNameCommitted(object sender, RoutedEventArgs e) => CommitPresetName();

    /// <summary>
    /// Can be called any number of times. It does nothing when no user preset is picked, when the
    /// trimmed text is empty, or when it matches the current name. For example, "  Stream  " on a
    /// preset named "Stream" causes no rename.
    /// </summary>
    void CommitPresetName()
    {
        var p = PmUserPreset;
        var text = PmName.Text.Trim();
        if (p == null || text.Length == 0 || text == p.Name) return;     // empty = don't save the name
        _hub.RenamePreset(p.Id, text);
    }

    void OnPresetUseClick(object sender, RoutedEventArgs e)
    {
        CommitPresetName();                                       // "Use this preset" right after typing
        if (PmUserPreset is { } p) _hub.SwitchPreset(p.Id);
        else if (PmLanlevanPreset is { } d) { _hub.UseLanlevanPreset(d.Id); _pmSelected = _hub.Presets.Active is { } a ? $"u:{a.Id}" : null; }
        ShowPresetMenu();
    }

    /// <summary>Pull a Lanlevan default into your local presets and open it.</summary>
    void OnPresetAddClick(object sender, RoutedEventArgs e)
    {
        // If no default is picked or the hub returns no preset, nothing is selected or redrawn.
        if (PmLanlevanPreset is not { } lanlevan || _hub.AddLanlevanPreset(lanlevan.Id) is not { } p) return;
        _pmSelected = $"u:{p.Id}";
        ShowPresetMenu();
    }

    /// <summary>Put a changed preset back to its switch-time state — equivalently, for a Lanlevan default copy,
    /// adopt the newer catalog version. Asks first.</summary>
    void OnPresetResetClick(object sender, RoutedEventArgs e)
    {
        if (PmUserPreset is not { } p) return;
        // Answering no leaves the preset untouched.
        if (!Alert.Ask(this, Strings.Get("presets.reset"),
                       Strings.Get("presets.resetConfirm"),
                       Strings.Get("presets.reset"), Strings.Get("alert.no"), AlertKind.Warning)) return;
        _hub.ResetPreset(p.Id);
        ShowPresetMenu();
    }

    /// <summary>A blank preset, named and opened for editing.</summary>
    void OnPresetNewEmptyClick(object sender, RoutedEventArgs e)
    {
        CommitPresetName();
        // The second argument is the source preset id. It is null for a blank preset and the open
        // preset's id when duplicating.
        EditNewPreset(_hub.AddPreset(Strings.Get("presets.untitled"), null));
    }

    /// <summary>Duplicate the open preset — an independent fork, edited right away like any new preset.</summary>
    void OnPresetDuplicateClick(object sender, RoutedEventArgs e)
    {
        if (PmUserPreset is not { } p) return;
        CommitPresetName();
        EditNewPreset(_hub.AddPreset(string.Format(Strings.Get("presets.copyOf"), p.Name), p.Id));
    }

    /// <summary>Open a just-created preset for editing: selected, title box focused, text selected.</summary>
    void EditNewPreset(UserPreset preset)
    {
        // The text is written after the redraw and before focusing. Once the box has focus,
        // ShowPickedPreset stops writing the name into it.
        _pmSelected = $"u:{preset.Id}";
        ShowPresetMenu();
        PmName.Text = preset.Name;
        PmName.Focus();
        PmName.SelectAll();
    }

    /// <summary>Save a preset to a file so it can be shared ("Share" in the menu).</summary>
    void OnPresetExportClick(object sender, RoutedEventArgs e)
    {
        if (PmUserPreset is not { } p) return;
        CommitPresetName();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Strings.Get("presets.export"), FileName = string.Concat(p.Name.Split(Path.GetInvalidFileNameChars())) + ".lanlevan-preset.json",
            Filter = Strings.Get("presets.files") + "|*.lanlevan-preset.json;*.json",
        };
        // ShowDialog returns a nullable bool; anything other than true (cancel or close) stops
        // here.
        if (dialog.ShowDialog(this) != true) return;
        // An export failure only shows the exception message; the selection and menu stay
        // unchanged.
        try { _hub.ExportPreset(p.Id, dialog.FileName); }
        catch (Exception ex) { Alert.Show(this, Strings.Get("presets.export"), ex.Message, AlertKind.Error); }
    }

    /// <summary>Load a preset someone shared: it's added and opened.</summary>
    void OnPresetImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.Get("presets.import"),
            Filter = Strings.Get("presets.files") + "|*.lanlevan-preset.json;*.json",
        };
        if (dialog.ShowDialog(this) != true) return;
        UserPreset p;
        // A failed import returns before the selection is touched, so the menu keeps showing the
        // previous preset.
        try { p = _hub.ImportPreset(dialog.FileName); }
        catch (Exception ex)
        {
            Alert.Show(this, Strings.Get("presets.import"),
                       string.Format(Strings.Get("presets.importFailed"), ex.Message), AlertKind.Error);
            return;
        }
        _pmSelected = $"u:{p.Id}";
        ShowPresetMenu();
    }

    void OnPresetDeleteClick(object sender, RoutedEventArgs e)
    {
        if (PmUserPreset is not { } p) return;
        if (!Alert.Ask(this, Strings.Get("presets.delete"), string.Format(Strings.Get("presets.deleteConfirm"), p.Name),
                       Strings.Get("presets.delete"), Strings.Get("alert.no"), AlertKind.Warning)) return;
        // When the hub refuses the delete, the selection and menu are left as they were.
        if (_hub.DeletePreset(p.Id)) { _pmSelected = null; ShowPresetMenu(); }
    }

    /// <summary>Fetch the catalog's current Lanlevan default presets and update the copies this account already
    /// has.</summary>
    void OnPresetCheckClick(object sender, RoutedEventArgs e) => _ = CheckLanlevanPresetsAsync();

    async Task CheckLanlevanPresetsAsync()
    {
        // The check time is stamped when the attempt starts, before the await, so it is recorded
        // whether or not the fetch succeeds.
        _pmLastCheck = DateTime.UtcNow;
        // The button stays disabled for the whole await, so clicks can't start overlapping checks.
        // Back on the UI thread it is re-enabled and the status shows success or failure.
        PmCheck.IsEnabled = false;
        PmCheckStatus.Text = Strings.Get("presets.checking");
        var ok = await _hub.RefreshLanlevanPresetsAsync(CancellationToken.None);
        PmCheck.IsEnabled = true;
        PmCheckStatus.Text = Strings.Get(ok ? "presets.checked" : "presets.checkFailed");
    }

    /// <summary>A button showing the chosen Twitch reward (`current`, blank = none) with its cost; clicking it
    /// opens the reward picker.</summary>
    System.Windows.UIElement RewardControl(InstalledPack pack, string profile, StyleOption option, string current, OptionSink apply)
    {
        // Reward name + cost are hard to tell apart at a glance — the cost gets its own dimmer column.
        var tile = RewardTile(26, "#9147FF", null);
        var name = new System.Windows.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 2, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 };
        var cost = new System.Windows.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 0, 0), FontSize = 12 };
        // A resource reference rather than a fixed brush, so the cost colour follows the
        // "TextSecondary" resource if it is replaced.
        cost.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(tile.Root);
        stack.Children.Add(name);
        stack.Children.Add(cost);
        var button = new Button { Style = (Style)FindResource("Btn"), Content = stack,
                                  Padding = new System.Windows.Thickness(6, 5, 12, 5), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        Show(null);

        // Only a found reward writes the labels. With no reward, they keep whatever they already
        // show: blank, or "…" while a lookup is pending.
        void Show(ChannelReward? hit)
        {
            if (hit != null) { name.Text = hit.Title; cost.Text = "· " + Strings.Format("twitch.cost", hit.Cost); }
        }

        // An empty id means no reward is chosen; the labels stay blank and no lookup is made.
        if (current.Length > 0)
        {
            // CachedRewards may be null, which counts as not found. The "…" placeholder then stays
            // until the refresh below finds the id.
            var known = _hub.CachedRewards?.FirstOrDefault(c => c.Id == current);
            if (known != null) Show(known);
            else name.Text = "…";

            // A reward that isn't cached, or a cache older than a minute, is looked up once the button shows.
            if (known == null || DateTime.UtcNow - _hub.CachedRewardsAt >= TimeSpan.FromMinutes(1))
                button.Loaded += async (_, _) =>
                {
                    // The refresh runs on the button's Loaded event. Example: a reward cached 90
                    // seconds ago shows its cached title at once and is then re-read. If the
                    // refresh fails or lacks the id, the cached text or "…" stays.
                    ChannelReward? fresh;
                    // Twitch not connected yet, or an HTTP error: the lookup gives nothing.
                    try { fresh = (await _hub.ChannelRewardsAsync(CancellationToken.None)).FirstOrDefault(c => c.Id == current); }
                    catch (Exception) { return; }
                    if (fresh != null) Show(fresh);
                };
        }

        // Clicking opens the reward menu; a reward chosen there is written to the option.
        button.Click += (_, _) => OpenRewardMenu(pack, profile, option, current,
            id => apply(option.Key, System.Text.Json.JsonSerializer.SerializeToElement(id), true));
        return button;
    }
}

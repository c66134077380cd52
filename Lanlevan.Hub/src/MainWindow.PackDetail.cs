/*
 * Drives the widget-pack detail panel. ShowPack works out whether the selected id is installed,
 * only listed in the catalogue, or locked, and fills the panel to match. It then builds the
 * profile chips, the settings, the size and the browser-source address, and loads the preview when
 * tab 3 is open. InstallPackAsync keeps the download state in _downloadingPack, _downloadCancel,
 * _downloadPercent and _packsBusy; ShowPack and ShowDownloadPercent read these to turn the install
 * button into a cancel button that shows the percentage. Setting changes go through
 * ApplyPackSetting, which raises _applyingPackSetting so that OnPackSettingChanged skips its own
 * echo and reacts only to changes made elsewhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Text.Json;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Widget;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Updates;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using Windows.Media;
using SystemColors = System.Windows.SystemColors;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
namespace Lanlevan.Hub
{
    public partial class MainWindow : Window
    {
        // The + chip at the end of the profile bar: it opens the name box for a new profile.
        UIElement AddProfileChip(InstalledPack pack)
        {
            // The plus is drawn as two round-capped strokes crossing at the centre of a 24-unit
            // box, scaled uniformly into 14×14.
            var plus = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 12,6 L 12,18 M 6,12 L 18,12"), Width = 14, Height = 14,
                Stretch = Stretch.Uniform, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Stroke = (Brush)FindResource("TextSecondary"), VerticalAlignment = VerticalAlignment.Center
            };
            var chip = Chip(plus, false);
            chip.Cursor = Cursors.Hand;
            chip.ToolTip = Strings.Get("packs.profileAdd");
            System.Windows.Automation.AutomationProperties.SetName(chip, Strings.Get("packs.profileAdd"));
            // The click clears any earlier name error first and sets _addingProfile before the
            // rebuild, so the bar redraws with the name box open.
            Clicks.OnClick(chip, (_, _) =>
            {
                _addingProfile = true;
                ShowProfileError(null);
                BuildProfileBar(pack);
            });
            return chip;
        }

        /// <summary>
        /// Null hides the line. Any string shows it, so an empty string leaves a visible but blank
        /// line.
        /// </summary>
        void ShowProfileError(string? text)
        {
            PackProfileError.Text = text ?? "";
            PackProfileError.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        }

        void RemoveProfile(InstalledPack pack, string profile)
        {
            // If the user declines, nothing changes: no profile is removed and nothing is
            // republished.
            if (!Alert.Ask(this, Strings.Get("packs.fileTitle"), string.Format(Strings.Get("packs.profileRemoveAsk"), profile),
                           Strings.Get("packs.remove"), Strings.Get("alert.no"), AlertKind.Danger)) return;
            _hub.Packs.RemoveProfile(pack, profile);
            _hub.PublishPacks();
            _hub.Log.Info($"Widget {pack.Id}: profile \"{profile}\" removed.");
            // If the removed profile was the open one, the view falls back to the null profile.
            // ShowPack then rebuilds the URL, size and settings for it.
            if (_packProfile == profile) _packProfile = null;
            ShowPack(pack.Id);
        }

        void ShowPack(string? id)
        {
            // Lookup order is installed, then catalogue listing, then locked. A locked pack is
            // only looked up when nothing is installed, and its listing fills in when the
            // catalogue has none.
            var installed = id is null ? null : _hub.Packs.Find(id);
            var listing = id is null ? null : _hub.Packs.Listed(id);
            var locked = installed is null && id is not null ? _hub.Packs.FindLocked(id) : null;
            listing ??= locked?.Listing;

            SetLockedCover(false);
            // Nothing found under any of the three: the empty state shows and the preview is
            // stopped.
            if (installed is null && listing is null && locked is null)
            {
                PackEmpty.Visibility = Visibility.Visible;
                PackDetail.Visibility = Visibility.Collapsed;
                StopPackPreview();
                return;
            }
            PackEmpty.Visibility = Visibility.Collapsed;
            PackDetail.Visibility = Visibility.Visible;
            PackActionStatus.Text = "";
            PackActionStatus.Foreground = (Brush)FindResource("TextSecondary");

            // Installed wins over locked. If both are null, listing cannot be null here because of
            // the earlier return, so listing! holds.
            var shown = installed ?? locked;
            var name = shown?.Manifest.Name.Current ?? listing!.Name.Current;
            var author = shown?.Manifest.Author ?? listing!.Author;
            var version = shown?.Manifest.Version ?? listing!.Version;
            PackTitle.Text = name;
            PackSubtitle.Inlines.Clear();
            // Inline, not a border: the link must read as a link, not a row.
            AddAuthorLine(PackSubtitle.Inlines,
                          StyleAuthors.Name(author).Length > 0 ? "packs.cardBy" : "packs.cardVersion", author,
                          installed is not null ? AuthorUrlOf(installed) : listing!.AuthorUrl, version, 12);
            PackDescription.Text = shown?.Manifest.Description.Current ?? listing!.Description.Current;
            PackDescription.Visibility = PackDescription.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Locked packs get their own panel and return before the install button, profiles and
            // settings are touched.
            if (locked is not null)
            {
                ShowLockedPack(locked, listing);
                return;
            }

            // For a pack that is not installed, the listing itself is what gets installed. For an
            // installed pack, UpdateFor supplies the newer entry, and when it returns null the
            // install button hides.
            var update = installed is null ? listing : _hub.Packs.UpdateFor(installed);
            PackInstall.Visibility = update is not null ? Visibility.Visible : Visibility.Collapsed;
            if (update is not null)
            {
                var compatible = StyleLibrary.CanRun(update.MinAppVersion);
                var pressed = _downloadingPack == update.Id;
                // While its download runs the button stays enabled: clicking it again cancels.
                PackInstall.IsEnabled = pressed || (compatible && !_packsBusy);
                // Label precedence: the live percentage, then "needs newer app", then
                // premium-only, then install or "update to version".
                PackInstall.Content = Gold.Content(pressed ? _downloadPercent + "%"
                                                   : !compatible ? Strings.Get("widgets.needsNewer")
                                                   : LockedForAccount(update) ? Strings.Get("packs.premiumOnly")
                                                   : (installed is null ? Strings.Get("packs.install")
                                                                     : string.Format(Strings.Get("packs.update"), update.Version)));
                PackInstall.ToolTip = pressed ? Strings.Get("packs.cancelDownload") : null;
                ShowDownloadPressed(PackInstall, pressed);
            }

            // Reload, reset, remove, the OBS panel, the settings and the profiles only make sense
            // for an installed pack.
            var editing = installed is not null ? Visibility.Visible : Visibility.Collapsed;
            PackReload.Visibility = editing;
            PackReset.Visibility = editing;
            PackRemove.Visibility = editing;
            PackObsPanel.Visibility = editing; // nothing to open until there is a widget to open
            PackSettingsScroller.Visibility = editing;
            PackProfiles.Visibility = editing;
            if (installed is null)
            {
                PackManualPopup.IsOpen = false;
                ShowProfileError(null);
                // No widget to open until it is installed.
                var picture = listing?.Preview;
                // A listed pack with a preview picture reuses the OBS panel to show the picture,
                // with the copy row hidden. Without a picture, the empty preview box shows
                // instead.
                if (picture is not null && picture.Length > 0)
                {
                    PackObsPanel.Visibility = Visibility.Visible;
                    PackObsRow.Visibility = Visibility.Collapsed;
                    if (Tabs.SelectedIndex == 3) ShowPackPictureAsync(listing!);
                }
                else
                {
                    SetPackPreviewBoxShown(true);
                    StopPackPreview();
                }
                return;
            }

            PackObsRow.Visibility = Visibility.Visible;
            // The open profile is dropped when the user moves to another pack or the profile no
            // longer exists. For example, moving from pack A with profile "Night" to pack B resets
            // it to null and clears the old status.
            if (_packProfileOf != installed.Id || !_hub.Packs.HasProfile(installed, _packProfile))
            {
                _packProfile = null;
                _packProfileOf = installed.Id;
                PackObsStatus.Text = "";
            }
            // The URL carries the open profile, so a copied address opens the same profile in the
            // streaming software.
            PackUrl.Text = _hub.Widget.PackUrl(installed.Id, _packProfile);
            PackSize.Text = WidgetSizes.Format(PackSizeOf(installed));
            BuildProfileBar(installed);
            BuildPackSettings(installed);
            // The live preview only loads while tab 3 is showing.
            if (Tabs.SelectedIndex == 3) ShowPackPreviewAsync(installed);
        }

        // Chips drawn inside a sentence: the same ink, slightly smaller than a chip's text so it reads with the line
        static UIElement TagContent(TagView tag) => TagContent(tag, 10, 10, new(0, 0, 3, 0));

        // A tag by itself: one restrained surface holding icon + label together. The ink is the tag's own; the pill only tints behind it.
        static Border Pill(TagView tag, Thickness margin)
        {
            // TagContent returns either a TextBlock or a StackPanel; both are FrameworkElements,
            // so the cast holds.
            var content = (FrameworkElement)TagContent(tag);
            content.VerticalAlignment = VerticalAlignment.Center;
            // The fixed height of 17 keeps every pill the same height whether or not it has an
            // icon.
            var pill = new Border { Background = tag.Background, CornerRadius = Palette.Corner(5), Height = 17, Padding = new(5, 0, 5, 1), Margin = margin, VerticalAlignment = VerticalAlignment.Center };
            pill.Child = content;
            return pill;
        }

        // A chip has its own padding, so the text is a little larger and the icon gets a touch of room beside it.
        static UIElement ChipTagContent(TagView tag) => TagContent(tag, 12, 11, new(0, 0, 5, 0));

        static UIElement TagContent(TagView tag, double fontSize, double iconSize, Thickness iconMargin)
        {
            // With no icon, the plain TextBlock is returned. Otherwise the icon sits left of the
            // text in a horizontal row.
            var text = new TextBlock { Text = tag.Text, FontSize = fontSize, Foreground = tag.Foreground, VerticalAlignment = VerticalAlignment.Center };
            if (tag.Icon is null) return text;
            var image = new System.Windows.Controls.Image { Source = tag.Icon, Height = iconSize, Margin = iconMargin, VerticalAlignment = VerticalAlignment.Center };
            // High-quality scaling keeps small icons readable when shrunk to 11 or 10
            // pixels.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(image);
            row.Children.Add(text);
            return row;
        }

        /// <summary>Whether an entry can not be opened for the signed-in account: it is premium and the account is not.</summary>
        bool LockedForAccount(PackCatalogEntry entry) => entry.Premium && _hub.Account.Info?.Premium != true;

        // The profile whose numbers are showing, so the size tag and the preview are computed for the same size the widget would get.
        string? OpenProfileOf(InstalledPack pack) => pack.Id == _packProfileOf ? _packProfile : null;

        /// <summary>The size the open view actually gets.</summary>
        (int, int) PackSizeOf(InstalledPack pack) => _hub.WidgetSize(pack, OpenProfileOf(pack));

        void RefreshPackSize(InstalledPack pack)
        {
            // The comparison uses the formatted text, so a setting change that leaves the size the
            // same does not reload the preview.
            var formatted = WidgetSizes.Format(PackSizeOf(pack));
            if (PackSize.Text == formatted) return;
            PackSize.Text = formatted;
            // The preview only reloads when its tab is open.
            if (Tabs.SelectedIndex == 3) ShowPackPreviewAsync(pack);
        }

        /// <summary>
        /// Null when nothing is selected or when Find has no installed pack for the id, as with a
        /// locked one.
        /// </summary>
        InstalledPack? ChosenPack => _packId is null ? null : _hub.Packs.Find(_packId);

        void OnPackManualClick(object sender, RoutedEventArgs e) => PackManualPopup.IsOpen = true;

        void OnPackObsRowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Too little room beside the buttons: the status moves to its own line below them.
            var stack = PackObsRow.ActualWidth - PackObsButtons.ActualWidth < 200;
            Grid.SetRow(PackObsStatus, stack ? 1 : 0);
            Grid.SetColumn(PackObsStatus, stack ? 0 : 1);
            Grid.SetColumnSpan(PackObsStatus, stack ? 2 : 1);
            PackObsStatus.Margin = stack ? new Thickness(0, 8, 0, 0) : new Thickness(12, 0, 0, 0);
        }

        void OnPackUrlCopyClick(object sender, RoutedEventArgs e)
        {
            // Copies the text as ShowPack left it, so the address includes the open profile.
            Clipboard.SetText(PackUrl.Text);
            _hub.Log.Info("Widget URL copied (" + PackUrl.Text + ") - paste it into an OBS browser source.");
        }

        /// <summary>
        /// Width and height come from PackSizeOf, the same figures the size tag shows for the open
        /// profile.
        /// </summary>
        void OnPackWidthCopyClick(object sender, RoutedEventArgs e) { if (ChosenPack is { } p) CopyNumber(PackSizeOf(p).Item1, p.Id + " widget width"); }
        void OnPackHeightCopyClick(object sender, RoutedEventArgs e) { if (ChosenPack is { } p) CopyNumber(PackSizeOf(p).Item2, p.Id + " widget height"); }

        void OnPackInstallClick(object sender, RoutedEventArgs e)
        {
            // The task is not awaited; InstallPackAsync catches its own failures and reports them
            // in the panel.
            if (_packId is { } id) _ = InstallPackAsync(id);
        }

        // A running download's button is shown pressed: a small shrink with the border and fill one step deeper.
        void ShowDownloadPressed(Button button, bool pressed)
        {
            // Pressed sets local values on the button; the else branch clears them so the style's
            // own values come back, rather than fixing new ones.
            if (pressed)
            {
                button.RenderTransformOrigin = new Point(0.5, 0.5);
                button.RenderTransform = new ScaleTransform(0.95, 0.95);
                button.BorderBrush = (Brush)FindResource("Outline");
                button.Background = (Brush)FindResource("Active");
                button.Opacity = 0.85;
            }
            else
            {
                button.ClearValue(UIElement.RenderTransformProperty);
                button.ClearValue(Control.BorderBrushProperty);
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(UIElement.OpacityProperty);
            }
        }

        // The progress report lands here on the UI thread: the card's button label and the detail panel's install button.
        void ShowDownloadPercent(int percent)
        {
            // The percentage is stored so that a later ShowPack or card rebuild can show it
            // without waiting for the next report.
            _downloadPercent = percent;
            var label = percent + "%";
            // Only a card button whose content is a TextBlock gets its text changed in place.
            if (_downloadCardButton is { Content: TextBlock text }) text.Text = label;
            // The detail button only follows the progress while the panel shows the pack being
            // downloaded.
            if (_packId == _downloadingPack) PackInstall.Content = label;
        }

        async Task InstallPackAsync(string id)
        {
            // A second click on the downloading pack's button only cancels; the running call
            // clears the state in its finally block.
            if (_downloadingPack == id) // the button the progress has taken over: it cancels rather than starting a second copy
            {
                _downloadCancel?.Cancel();
                return;
            }
            // Only one install runs at a time. Clicks on other packs while busy do nothing.
            if (_packsBusy) return;
            var installed = _hub.Packs.Find(id);
            // This resolves the same entry ShowPack used for the button, so the click installs
            // what the label promised.
            var entry = installed is null ? _hub.Packs.Listed(id) : _hub.Packs.UpdateFor(installed);
            if (entry is null) return;
            // The fields are cleared in finally, before the using disposes the source at method
            // end, so no later click can reach a disposed source.
            using var cancel = new CancellationTokenSource();
            _downloadCancel = cancel;
            _downloadingPack = id;
            _downloadPercent = 0;
            // Selecting the pack and marking busy before the rebuild makes the list and panel draw
            // the pressed, 0% state at once.
            _packId = id;
            _packsBusy = true;
            RebuildPackList(false);
            string? failed = null; string? premiumKey = null;
            try
            {
                // Progress<int> is created on the UI thread, so each report is posted back to it
                // and ShowDownloadPercent can touch the controls.
                var progress = new Progress<int>(ShowDownloadPercent);
                var pack = await _hub.Packs.InstallAsync(entry, _hub.Account.Token, cancel.Token, progress);
                _hub.PublishPacks();
                _hub.Log.Info($"Widget \"{pack.Manifest.Name.Current}\" {(installed is null ? "installed" : "updated")} (version {pack.Manifest.Version}).");
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // The filter only matches cancellation from this source. Any other
                // OperationCanceledException falls through to the general handler as a failure.
                _hub.Log.Info($"Widget {id}: download cancelled.");
            }
            catch (PremiumRequiredException)
            {
                _hub.Log.Info($"Widget {id} not installed: it needs premium.");
                // An account that is not linked gets the "no account" text; a linked one without
                // premium gets the "premium needed" text.
                premiumKey = _hub.Account.IsLinked ? "packs.premiumNeeded" : "packs.premiumNoAccount";
                failed = Strings.Get(premiumKey);
            }
            catch (Exception ex)
            {
                _hub.Log.Warn($"Widget {id}: " + ex.Message);
                failed = Strings.Get("packs.installFailed");
            }
            finally { _packsBusy = false; _downloadingPack = null; _downloadCancel = null; _downloadCardButton = null; }
            RebuildPackList(false);
            Gold.Set(PackActionStatus, failed);
            // Success or cancel leaves failed null and the normal colour; only a failure turns the
            // status red.
            PackActionStatus.Foreground = (Brush)FindResource(failed is null ? "TextSecondary" : "Danger");
            // With the library on, the failure is shown there as well.
            if (_libraryOn && failed is not null) { PackLibraryNone.Text = failed; PackLibraryNone.Visibility = Visibility.Visible; }
            // The premium prompt comes after the panel has been redrawn, so it opens over the
            // final state.
            if (premiumKey is not null) ShowPremiumNeeded(premiumKey);
        }

        // Same as unchecking and checking it in the list - used when a widget gets stuck or after its own logic changed.
        void OnPackReloadClick(object sender, RoutedEventArgs e)
        {
            if (ChosenPack is not { } pack) return;
            // Publishing after the forced reload pushes the change to the widgets served to
            // streaming software.
            _hub.Packs.ForceReload(pack);
            _hub.PublishPacks();
            // The preview is its own WebView, so it is reloaded here as well.
            if (_packPreviewReady && PackPreview.CoreWebView2 is { } view) view.Reload();
        }

        // Back to the widget's own first-run defaults for the open profile.
        void OnPackResetClick(object sender, RoutedEventArgs e)
        {
            if (ChosenPack is not { } pack) return;
            // Resets the open profile only. The settings, size and preview are then rebuilt from
            // the restored values.
            _hub.Packs.Reset(pack, _packProfile);
            _hub.PublishPacks();
            BuildPackSettings(pack);
            RefreshPackSize(pack);
            RefreshPackPreviewShown(pack);
        }

        void OnPackRemoveClick(object sender, RoutedEventArgs e)
        {
            // A locked pack can be removed too.
            var pack = ChosenPack ?? (_packId is null ? null : _hub.Packs.FindLocked(_packId));
            // Passes ChosenPack if there is one, otherwise the locked pack found under _packId;
            // with neither, nothing happens.
            if (pack is not null) RemovePack(pack);
        }

        void RemovePack(InstalledPack pack)
        {
            var name = pack.Manifest.Name.Current;
            if (!Alert.Ask(this, Strings.Get("packs.fileTitle"), string.Format(Strings.Get("packs.removeAsk"), name),
                           Strings.Get("packs.remove"), Strings.Get("alert.no"), AlertKind.Danger)) return;
            try
            {
                // The preview is stopped before the files go, but only when the removed pack is
                // the one being shown.
                if (pack.Id == _packId) StopPackPreview();
                _hub.Packs.Remove(pack);
                _hub.PublishPacks();
                _hub.Log.Info($"Widget \"{name}\" removed.");
            }
            catch (Exception ex)
            {
                // A failed removal is logged and its message shown in the panel; the pack list is
                // not republished.
                _hub.Log.Warn($"Widget {pack.Id} could not be removed: " + ex.Message);
                PackActionStatus.Text = ex.Message;
            }
        }

        // A change made elsewhere to the open pack and profile rebuilds the panel and brings the size and the preview up to date.
        void OnPackSettingChanged(string id, string? profile, string key)
        {
            // Ignores echoes of this window's own edits, and changes to any pack or profile other
            // than the open one.
            if (_applyingPackSetting || id != _packId || profile != _packProfile || ChosenPack is not { } pack) return;
            BuildPackSettings(pack);
            RefreshPackSize(pack);
            RefreshPackPreviewShown(pack);
        }

        void ApplyPackSetting(InstalledPack pack, string? profile, string key, JsonElement value, bool save)
        {
            // While BuildPackSettings fills the controls, their first value events would otherwise
            // write the values straight back.
            if (_buildingPackSettings) return;
            _applyingPackSetting = true;
            // The flag is lowered in finally, so a throwing SetPackSetting cannot leave
            // OnPackSettingChanged muted for good.
            try { _hub.SetPackSetting(pack.Id, profile, key, value, save, false); }
            finally { _applyingPackSetting = false; }
            // Visibility first, so that a setting hiding or showing other controls is handled
            // before the size refresh.
            RefreshPackVisibility();
            RefreshPackSize(pack);
        }

        void RefreshPackVisibility()
        {
            // The shown-keys check is repeated inside the deferred call, because the pack or
            // profile may change, or another rebuild may run, before it executes.
            if (ChosenPack is { } live) RefreshPackPreviewShown(live);
            // A rebuild inside a settings event would tear down the control that raised it while it is still running: the rebuild has to
            // come around only once that click has finished - and when the shown controls have not changed, not at all.
            if (ChosenPack is { } same && _hub.Packs.ShownKeys(same, _packProfile) != _packShownKeys)
                Dispatcher.BeginInvoke(() => { if (ChosenPack is { } pack && _hub.Packs.ShownKeys(pack, _packProfile) != _packShownKeys) BuildPackSettings(pack); });
        }

        // A choice control in a holder, so it can be redrawn in place when its value changes.
        UIElement LiveChoiceControl(InstalledPack pack, string? profile, StyleOption option, OptionSink apply)
        {
            // The holder is not focusable, so Tab goes straight to the choice control inside it.
            var holder = new ContentControl { Focusable = false, IsTabStop = false };
            // Each redraw builds a fresh control from the option's current value and swaps it in
            // as the holder's content.
            void Redraw() => holder.Content = AccessibleChoice.Wire(option.Key, option.Text, () => ApplyPack(pack, profile, option, apply));
            Redraw();
            // Keyed by option key: a later control for the same key replaces the earlier redraw,
            // so only the newest holder is redrawn.
            _liveChoiceRedraws[option.Key] = Redraw;
            return holder;
        }
    }
}

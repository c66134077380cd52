/*
 * Drives the widget style screen. A tile click applies an installed style, or downloads one first,
 * and can open a config panel. That panel builds one control per manifest option, and each control
 * writes changes back through ApplyOption and PublishStyles. The shared fields _menuKind,
 * _menuPack and _configStyle decide what every handler acts on, and each handler checks them again
 * after an await in case the menu changed meanwhile. Dropped or opened style files pass through a
 * one-at-a-time gate, a premium check, theme and pack routing, and a replace prompt for each style
 * before they are selected. While a drag is in progress an overlay shows and previews step aside
 * until a restartable timer brings them back, and WebView2 previews report drags by message and
 * refuse file navigation, new windows and downloads.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Themes;
using Lanlevan.Hub.Widget.Styles;
using Lanlevan.Hub.Widget;
using Lanlevan.Core.Localization;

using System.Text.Json;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Core.Ui;

namespace Lanlevan.Hub;

public partial class MainWindow : Window
{
    // ---- Widget styles -------------------------------------------------------------------------

    /// <summary>An unloaded tile lets go of what its canvas draws, and of the solid kept in its tag.</summary>
    private void OnStyleThumbUnloaded(object sender, RoutedEventArgs e)
    {
        // Only a Canvas sender is handled. The tagged element is removed only when the canvas sits
        // in a Panel, but the tag is cleared either way, so the canvas keeps no reference to it.
        if (sender is not Canvas canvas) return;
        canvas.Children.Clear();
        if (canvas.Tag is UIElement solid && canvas.Parent is Panel parent) parent.Children.Remove(solid);
        canvas.Tag = null;
    }

    /// <summary>Use a tile's installed style, or download one that is not installed yet and use it.</summary>
    private async void OnStyleTileClick(object sender, RoutedEventArgs e)
    {
        // Both a widget kind open in the menu and a StyleTile data context are required, otherwise
        // the click does nothing.
        if (_menuKind is not { } kind || (sender as FrameworkElement)?.DataContext is not StyleTile tile) return;

        // An installed style is applied at once. With a pack menu open the menu closes, otherwise
        // the config panel opens for that style.
        if (tile.Installed is { } installed)
        {
            UseStyle(kind, installed);
            if (_menuPack is not null) CloseWidgetMenu();
            else OpenStyleConfig(installed);
            return;
        }

        // Only one download runs at a time: while _downloadingStyle holds an id, clicks on
        // uninstalled tiles are ignored, as are tiles with neither an install nor a catalogue
        // entry.
        if (tile.Available is not { } entry || _downloadingStyle is not null) return;
        // The id is set before the rebuild so the tiles can reflect the pending download.
        _downloadingStyle = entry.Id;
        ShowStylesStatus(null);
        RebuildStyleTiles();
        try
        {
            var downloaded = await _hub.Styles.InstallAsync(entry, CancellationToken.None);
            _hub.Log.Info($"Style \"{downloaded.Manifest.Name.Current}\" downloaded for the {kind} widget.");
            // The menu may have closed or switched kind during the await. In that case the style
            // stays installed but is neither selected nor opened.
            if (_menuKind == kind)
            {
                UseStyle(kind, downloaded);
                if (_menuPack is not null) CloseWidgetMenu();
                else OpenStyleConfig(downloaded);
            }
        }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Style download: {ex.Message}");
            ShowStylesStatus(string.Format(Strings.Get("widgets.downloadFailed"), ex.Message));
        }
        finally
        {
            // Runs after success and failure alike, so the tiles never stay locked on a finished
            // download.
            _downloadingStyle = null;
            RebuildStyleTiles();
        }
    }

    private void UseStyle(WidgetKind kind, InstalledStyle style)
    {
        // Select and a saving publish happen only when the style differs from the active one for
        // this kind and MenuProfile. Clicking the active style again just refreshes the tiles and
        // the widget size.
        if (_hub.Styles.Active(kind, MenuProfile).Id != style.Id)
        {
            _hub.Styles.Select(kind, style.Id, MenuProfile);
            _hub.PublishStyles(save: true);
        }
        RebuildStyleTiles();
        RefreshWidgetSize();
    }

    private async void OpenStyleConfig(InstalledStyle style)
    {
        if (_menuKind is not { } kind) return;
        _configStyle = style;
        ScTitle.Text = style.Manifest.Name.Current;
        // For example, the subtitle reads as the localized config label, " · ", then the widget
        // menu title.
        ScSubtitle.Text = Strings.Get("widgets.styleConfig") + " · " + WmTitle.Text;
        ShowAuthor(style);
        BuildOptions(kind, style);
        RefreshConfigActions();
        StyleConfig.Visibility = Visibility.Visible;
        // The panel is made visible before the preview is awaited, so it appears without waiting
        // for the preview.
        await ShowPreviewAsync(kind);
    }

    private void RefreshConfigActions()
    {
        if (_configStyle is not { } style) return;
        // An update is offered only for kinds listed in _searchedKinds. For other kinds the button
        // stays hidden even if UpdateFor would find an entry.
        var update = _menuKind is { } kind && _searchedKinds.Contains(kind) ? _hub.Styles.UpdateFor(style) : null;
        ScUpdate.Visibility = update is null ? Visibility.Collapsed : Visibility.Visible;
        ScUpdate.Content = update is null ? "" : string.Format(Strings.Get("widgets.update"), update.Version);
        // Re-enables the button that OnStyleUpdateClick disables while it downloads.
        ScUpdate.IsEnabled = true;
        // Built-in styles get no remove button, and OnStyleRemoveClick rejects them as well.
        ScRemove.Visibility = style.BuiltIn ? Visibility.Collapsed : Visibility.Visible;
        ScStatus.Text = "";
    }

    private void CloseStyleConfig()
    {
        StopPreview();
        _configStyle = null;
        StyleConfig.Visibility = Visibility.Collapsed;
        RebuildStyleTiles();
    }

    private void OnStyleConfigBackClick(object sender, RoutedEventArgs e) => CloseStyleConfig();
    private void OnStyleConfigCloseClick(object sender, RoutedEventArgs e) => CloseWidgetMenu();

    private void OnStyleConfigBackdropClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource == StyleConfig) CloseStyleConfig(); // a click on the backdrop, not on the panel
    }

    /// <summary>One option changed; write it down and tell every tile.</summary>
    private void ApplyOption(string key, JsonElement value, bool save)
    {
        // _buildingOptions is true while BuildOptions creates controls, so change events raised
        // while setting initial values are not written back.
        if (_buildingOptions || _menuKind is not { } kind || _configStyle is not { } style) return;
        _hub.Styles.SetOption(kind, style, key, value, MenuProfile);
        // The save flag lets live colour previews publish without saving. The final pick passes
        // true.
        _hub.PublishStyles(save);
        RefreshWidgetSize();
    }

    private async void OnStyleUpdateClick(object sender, RoutedEventArgs e)
    {
        // Without an update entry from UpdateFor the click does nothing.
        if (_menuKind is not { } kind || _configStyle is not { } style || _hub.Styles.UpdateFor(style) is not { } entry) return;
        // The button stays disabled for the download to block a second install. It is re-enabled
        // here only on failure, or by RefreshConfigActions after success.
        ScUpdate.IsEnabled = false;
        ScStatus.Text = Strings.Get("widgets.downloading");
        try
        {
            var updated = await _hub.Styles.InstallAsync(entry, CancellationToken.None);
            _hub.Log.Info($"Style \"{updated.Manifest.Name.Current}\" updated to version {updated.Manifest.Version}.");
            _hub.PublishStyles(save: false);
            // After the await, the panel is refreshed only if it still shows the same style id and
            // kind. The updated style replaces _configStyle because its manifest and options may
            // differ.
            if (_configStyle?.Id == updated.Id && _menuKind == kind)
            {
                _configStyle = updated;
                ShowAuthor(updated);
                BuildOptions(kind, updated);
                RefreshConfigActions();
                RefreshWidgetSize();
            }
        }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Style update: {ex.Message}");
            ScStatus.Text = string.Format(Strings.Get("widgets.downloadFailed"), ex.Message);
            ScUpdate.IsEnabled = true;
        }
    }

    private void OnStyleResetClick(object sender, RoutedEventArgs e)
    {
        if (_menuKind is not { } kind || _configStyle is not { } style) return;
        _hub.Styles.ResetOptions(kind, style, MenuProfile);
        _hub.PublishStyles(save: true);
        // Controls are rebuilt after the reset so they show the restored values, and the build
        // flag keeps that rebuild from writing anything back.
        BuildOptions(kind, style);
        RefreshWidgetSize();
    }

    private void OnStyleRemoveClick(object sender, RoutedEventArgs e)
    {
        // The { BuiltIn: false } pattern rejects built-in styles even if the button were shown.
        if (_menuKind is not { } kind || _configStyle is not { BuiltIn: false } style) return;
        // On failure the message is logged and shown in ScStatus, the panel stays open and nothing
        // is published.
        try { _hub.Styles.Remove(kind, style.Id); }
        catch (Exception ex) { _hub.Log.Warn($"Removing style: {ex.Message}"); ScStatus.Text = ex.Message; return; }
        _hub.Log.Info($"Style \"{style.Manifest.Name.Current}\" removed.");
        _hub.PublishStyles(save: true);
        CloseStyleConfig();
        RefreshWidgetSize();
    }

    /// <summary>One control per option, each under its label.</summary>
    private void BuildOptions(WidgetKind kind, InstalledStyle style)
    {
        // The flag is cleared in finally, so an exception while building cannot leave ApplyOption
        // ignoring every later change.
        _buildingOptions = true;
        try
        {
            ScOptions.Children.Clear();
            var values = _hub.Styles.OptionsFor(kind, style, MenuProfile);
            foreach (var option in style.Manifest.Options)
            {
                var value = values[option.Key];
                // Fallbacks apply when the stored string is null: white, the Huninn font, or an
                // empty choice. An int that does not fit Int32, such as 3.5, uses option.Min or 0.
                // Unknown types give null and are skipped.
                UIElement? control = option.Type switch
                {
                    "color" => ColourControl(option, value.GetString() ?? "#FFFFFF"),
                    "font" => FontControl(option, value.GetString() ?? "Huninn"),
                    "choice" => ChoiceControl(option, value.GetString() ?? ""),
                    "int" => value.TryGetInt32(out var n) ? IntControl(option, n) : IntControl(option, option.Min ?? 0),
                    _ => null
                };
                if (control is null) continue;

                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
                // Spacing is 6 units below the label and 16 below each row.
                var label = SettingLabel(option.Label.Current, option.Hint.Current, option.Experimental, "");
                label.Margin = new Thickness(0, 0, 0, 6);
                TextElement.SetForeground(label, (Brush)FindResource("TextSecondary"));
                row.Children.Add(label);
                row.Children.Add(control);
                ScOptions.Children.Add(row);
            }
        }
        finally { _buildingOptions = false; }
    }
    /// <summary>
    /// The gate lets only one install run at a time, so prompts from several files never overlap,
    /// and finally releases it even when the install throws.
    /// </summary>
    public async Task OpenStyleFileAsync(string path)
    {
        await _styleFileGate.WaitAsync();
        try { await InstallStyleFileAsync(path); }
        finally { _styleFileGate.Release(); }
    }

    private async Task InstallStyleFileAsync(string path)
    {
        var title = Strings.Get("styleFile.title");

        // Premium is checked before the file is read. Any status other than Confirmed stops here.
        var premium = await CheckPremiumAsync();
        if (premium != PremiumStatus.Confirmed)
        {
            var message = premium switch
            {
                PremiumStatus.NoKey => "styleFile.noKey",
                PremiumStatus.Rejected => "styleFile.rejected",
                _ => "styleFile.unknown"
            };
            _hub.Log.Info($"Style file {Path.GetFileName(path)} not installed: premium {premium}.");
            // Unreachable gets a plain info alert, while NoKey and Rejected go through
            // ShowPremiumNeeded. Only NoKey also switches the tab control.
            if (premium == PremiumStatus.Unreachable) Alert.Show(this, title, Strings.Get(message), AlertKind.Info);
            else ShowPremiumNeeded(message);
            if (premium == PremiumStatus.NoKey) Tabs.SelectedIndex = 6;
            return;
        }

        // Theme and pack files go to their own installers, and only after the premium check has
        // passed.
        if (Themes.ThemeLibrary.IsThemeFile(path)) { InstallThemeFile(path); return; }
        if (PackLibrary.IsPackFile(path)) { InstallPackFile(path); return; }

        IReadOnlyList<(StyleManifest Manifest, byte[] Zip)> extracted;
        // One failure here aborts the whole file with a single error alert.
        try { extracted = StyleLibrary.InspectFile(path); }
        catch (Exception ex)
        {
            _hub.Log.Warn($"Style file {Path.GetFileName(path)}: {ex.Message}");
            Alert.Show(this, title, string.Format(Strings.Get("styleFile.failed"), ex.Message), AlertKind.Error);
            return;
        }

        // One file may carry several styles, so confirm and install each of them on its own.
        var install = new List<(StyleManifest Manifest, byte[] Zip)>();
        foreach (var (manifest, zip) in extracted)
        {
            // Kind and Id are taken as set on every extracted manifest. The prompt appears only
            // for an existing style that has a Folder and is not Bundled, so a bundled match is
            // replaced without asking.
            var existing = _hub.Styles.Find(manifest.Kind!.Value, manifest.Id!);
            if (existing?.Folder is not null && !existing.Bundled)
            {
                var replace = Alert.Ask(this, title,
                    string.Format(Strings.Get("styleFile.replace"), existing.Manifest.Name.Current, existing.Manifest.Version, manifest.Version,
                        StyledWidgetName(manifest.Kind.Value)),
                    Strings.Get("alert.replace"), Strings.Get("alert.no"));
                // Declining skips only this style, and the others in the file continue.
                if (!replace) continue;
            }
            install.Add((manifest, zip));
        }

        var installed = new List<InstalledStyle>();
        foreach (var (manifest, zip) in install)
        {
            // Each install is tried on its own, so one failure shows an error while the rest still
            // install.
            try { installed.Add(_hub.Styles.InstallFile(manifest, zip)); }
            catch (Exception ex)
            {
                _hub.Log.Warn($"Style file {Path.GetFileName(path)}: {ex.Message}");
                Alert.Show(this, title, string.Format(Strings.Get("styleFile.failed"), ex.Message), AlertKind.Error);
            }
        }
        // When everything was declined or failed, nothing is selected or published and the tab
        // stays as it is.
        if (installed.Count == 0) return;

        foreach (var style in installed)
        {
            _hub.Log.Info($"Style \"{style.Manifest.Name.Current}\" installed from {Path.GetFileName(path)}.");
            // If two installed styles share a kind, the later one ends up selected.
            _hub.Styles.Select(style.Manifest.Kind!.Value, style.Id, MenuProfile);
        }
        // A single saving publish follows all the selections.
        _hub.PublishStyles(save: true);

        // The first installed style's kind decides the pack list. Tags are cleared and _packWanted
        // is set before the list is rebuilt.
        var kind = installed[0].Manifest.Kind!.Value;
        _packTags.Clear();
        _packWanted = kind.Id;
        Tabs.SelectedIndex = 3;
        RebuildPackList(false);
        // When no pack exists for that kind id, the user is told, with the style name and kind id.
        if (_hub.Packs.Find(kind.Id) is null)
            Alert.Show(this, title, string.Format(Strings.Get("styleFile.noWidget"), installed[0].Manifest.Name.Current, kind.Id), AlertKind.Info);
    }

    /// <summary>
    /// Only file-drop data counts, filtered through FileAssociation.FilesIn. Any other data gives
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<string> StyleFilesIn(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths
            ? FileAssociation.FilesIn(paths)
            : (IReadOnlyList<string>)Array.Empty<string>();

    private void OnStyleFileDragOver(object sender, DragEventArgs e)
    {
        var hasStyles = StyleFilesIn(e).Count > 0;
        // A drag without style files is left unhandled unless previews are aside, in which case it
        // still restarts the timer so they return only after the drag events stop.
        if (!hasStyles && !_previewsAside) return;

        KeepDropUp(TimeSpan.FromMilliseconds(250));
        if (!hasStyles) return;

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        // The note and stepping aside happen once per drag, while later events only set the
        // effect.
        if (StyleDropOverlay.Visibility == Visibility.Visible) return;

        Gold.Set(StyleDropNote, Strings.Get("styleFile.dropPremium"));
        StyleDropOverlay.Visibility = Visibility.Visible;
        StepPreviewsAside();
    }

    private void KeepDropUp(TimeSpan wait)
    {
        // The timer is created once. Each later call stops it, sets the wait and starts it again,
        // so DragOver events every 100 ms keep it from firing, and HideStyleDrop runs 250 ms after
        // the last one.
        _dropGone ??= new DispatcherTimer(wait, DispatcherPriority.Normal, (_, _) => HideStyleDrop(), Dispatcher);
        _dropGone.Stop();
        _dropGone.Interval = wait;
        _dropGone.Start();
    }

    private void StepPreviewsAside()
    {
        // The guard keeps this from running twice. _previewHiddenForDrop records whether ScPreview
        // was visible, so only a preview hidden here is shown again, and Hidden keeps its layout
        // space.
        if (_previewsAside) return;
        _previewsAside = true;
        _previewHiddenForDrop = ScPreview.Visibility == Visibility.Visible;
        if (_previewHiddenForDrop) ScPreview.Visibility = Visibility.Hidden;
        HidePackPreviewForDrop(true);
    }

    private void HideStyleDrop()
    {
        _dropGone?.Stop();
        if (StyleDropOverlay.Visibility == Visibility.Visible) StyleDropOverlay.Visibility = Visibility.Collapsed;

        if (!_previewsAside) return;
        // The preview is restored only if it is still Hidden, so a visibility change made
        // meanwhile is left alone.
        if (_previewHiddenForDrop && ScPreview.Visibility == Visibility.Hidden) ScPreview.Visibility = Visibility.Visible;
        _previewHiddenForDrop = false;
        _previewsAside = false;
        HidePackPreviewForDrop(false);
    }

    /// <summary>
    /// Keeps file drags over a preview from reaching its page, and keeps the page from opening files,
    /// new windows or downloads.
    /// </summary>
    private async Task GuardPreviewDropsAsync(Microsoft.Web.WebView2.Core.CoreWebView2 web)
    {
        // A message arrives on the frame it was sent from, and the styles run in frames as well.
        web.WebMessageReceived += OnPreviewMessage;
        // Frames created later get the same handler.
        web.FrameCreated += (_, e) => e.Frame.WebMessageReceived += OnPreviewMessage;
        web.NavigationStarting += (_, e) => { if (e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        web.NewWindowRequested += (_, e) => e.Handled = true;
        web.DownloadStarting += (_, e) => e.Cancel = true;
        // The registered script runs at each document creation, before the page's own scripts.
        await web.AddScriptToExecuteOnDocumentCreatedAsync(PreviewDropGuard);
    }

    private void OnPreviewMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        // TryGetWebMessageAsString throws ArgumentException for messages not posted as strings,
        // and those are ignored.
        try { OnPreviewFileDrag(e.TryGetWebMessageAsString()); }
        catch (ArgumentException) { /* not a message from the guard */ }
    }

    private void OnPreviewFileDrag(string? message)
    {
        if (message != "lanlevan:file-drag") return;
        StepPreviewsAside();
        // Each message restarts the timer with 1 second instead of 250 ms.
        KeepDropUp(TimeSpan.FromSeconds(1));
    }

    private void OnStyleFileDragLeave(object sender, DragEventArgs e)
    {
        var point = e.GetPosition(this);
        // DragLeave also fires when moving between child elements. Only a point at or past the
        // window edges hides the overlay, for example X = -3 or X = ActualWidth.
        if (point.X <= 0 || point.Y <= 0 || point.X >= ActualWidth || point.Y >= ActualHeight) HideStyleDrop();
    }

    private async void OnStyleFileDrop(object sender, DragEventArgs e)
    {
        // The overlay and previews are restored before any install dialog appears.
        HideStyleDrop();
        var paths = StyleFilesIn(e);
        if (paths.Count == 0) return;
        e.Handled = true;
        Activate();
        // Files install one after another, each waiting for the gate.
        foreach (var path in paths) await OpenStyleFileAsync(path);
    }

    /// <summary>One colour: a swatch, its hex code, and the colour dialog behind it. Used by options and chromes alike.</summary>
    private UIElement ColourControl(StyleOption option, string hex, OptionSink? apply = null)
    {
        apply ??= ApplyOption;
        var alpha = option.Alpha;
        // With alpha, the text is tried as a CSS colour first, then as a plain colour, then white
        // is used.
        var brush = new SolidColorBrush((alpha ? ParseCss(hex) : null) ?? ParseColour(hex) ?? Colors.White);
        var code = new TextBlock
        {
            Text = hex.ToUpperInvariant(), FontFamily = (FontFamily)FindResource("MonoFont"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0)
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var swatch = new Border
        {
            Width = 22, Height = 22, CornerRadius = Palette.Corner(5), Background = brush,
            BorderBrush = (Brush)FindResource("Outline"), BorderThickness = new Thickness(1)
        };
        // An alpha colour sits on a chequer, so that its transparency shows.
        Border shown;
        if (!alpha) shown = swatch;
        else
        {
            shown = new Border { CornerRadius = Palette.Corner(5), Background = CheckerBrush() };
            shown.Child = swatch;
        }
        row.Children.Add(shown);
        row.Children.Add(code);

        Button? button = null;
        button = new Button { Style = (Style)FindResource("Btn"), Content = row, Padding = new Thickness(6, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) =>
        {
            // The picker starts from the code text, which holds the last chosen value rather than
            // the initial hex.
            var picked = (alpha ? ParseCss(code.Text) : null) ?? ParseColour(code.Text) ?? Colors.White;
            var dialog = new ColourPickerDialog
            {
                Owner = this, Colour = picked,
                OriginalColour = option.Original is { } original ? ParseColour(original) ?? picked : null,
                Alpha = alpha ? ParseCss(code.Text)?.A / 255.0 : null,
                Title = option.Label.Current,
                InstantPreview = (c, a) => apply!(option.Key, JsonSerializer.SerializeToElement(alpha
                    ? $"rgba({c.R}, {c.G}, {c.B}, {Math.Round(a ?? 1, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)})"
                    : $"#{c.R:X2}{c.G:X2}{c.B:X2}"), false)
            };
            // The dialog joins _colourDialogs only without a profile, with a menu kind, and when
            // no control owner exists for the key. Otherwise it goes to ColourPickerLink.
            if (MenuProfile is null && _menuKind is { } kind && _hub.Styles.FindControlOwner(kind, option.Key) is null)
                _colourDialogs.Attach(dialog);
            else ColourPickerLink.Attach(dialog);
            if (dialog.ShowDialog() != true || dialog.Colour is not { } chosen) return;
            var value = alpha
                ? $"rgba({chosen.R}, {chosen.G}, {chosen.B}, {Math.Round(dialog.Alpha ?? 1, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)})"
                : $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}";
            // The final value is applied with save true, then the swatch and code text follow it.
            apply!(option.Key, JsonSerializer.SerializeToElement(value), true);
            brush.Color = chosen;
            code.Text = value.ToUpperInvariant();
        };
        return button;
    }

    /// <summary>The chequer an alpha colour sits on.</summary>
    private static Brush CheckerBrush()
    {
        // The tile is 8 by 8: a light background with two darker 4 by 4 squares on one diagonal.
        var cell = new GeometryDrawing(new SolidColorBrush(Color.FromRgb(238, 238, 238)), null, Geometry.Parse("M0,0 H8 V8 H0 Z"));
        var square = new GeometryDrawing(new SolidColorBrush(Color.FromRgb(187, 187, 187)), null, Geometry.Parse("M0,0 H4 V4 H0 Z M4,4 H8 V8 H4 Z"));
        var group = new DrawingGroup();
        group.Children.Add(cell);
        group.Children.Add(square);
        // The absolute viewport repeats that 8-unit tile regardless of the swatch size.
        var brush = new DrawingBrush(group) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8), ViewportUnits = BrushMappingMode.Absolute };
        // Freezing makes the brush unchangeable, so it can be shared and costs less to render.
        brush.Freeze();
        return brush;
    }
}

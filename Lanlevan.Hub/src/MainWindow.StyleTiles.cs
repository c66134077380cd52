/*
 * Builds and keeps the style-picker tiles for the open widget kind, and handles what people do on
 * them. Each action (star, confirm removal, update, catalog search) changes config, the library or
 * the busy flags `_downloadingStyle` and `_searchingStyles`, then calls `RebuildStyleTiles`. That
 * method derives a fresh tile list from the library and the last catalog, and `SyncTiles` merges
 * it into the shown `_tiles` collection without replacing it. Bylines, tag pills, author links and
 * the search summary are formatted by the static helpers. Thumbnails render lazily when a tile's
 * canvas loads, and hovering the tile streams its clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub;

public partial class MainWindow
{
    /// <summary>Rebuilds the tiles in place rather than replacing the collection: a whole new one is
    /// alive for just a tick and at 0% (a new tile always is), which flashes the picture big.
    /// The shown ones are matched by identity, state refreshed, the order aligned: installed
    /// styles once the fit is known, then the search results, by name.</summary>
    void RebuildStyleTiles()
	{
		// With no menu kind open there is nothing to build, and the shown tiles are left
		// untouched.
		if (_menuKind is not { } kind) return;
		var library = _hub.Styles;
		var profile = MenuProfile;
        // The active style for this kind and profile is the one tile marked Selected, matched by
        // id.
        var face = library.Active(kind, profile);
        var selected = ((Geometry)FindResource("IconCheck"));
        var boot = ((Geometry)FindResource("IconBoot"));
        var fresh = new List<object>();
		// Catalog listings, updates and listing tags are only used once a search for this kind has
		// succeeded, because `OnSearchStylesClick` adds the kind only after the fetch returns.
		var withSearched = _searchedKinds.Contains(kind);
        // OrderBy is stable, so fitting styles come first in the library's own order and
        // non-fitting ones follow in theirs.
        foreach (var style in library.List(kind).OrderBy(style => library.Fits(kind, style) ? 0 : 1))
        {
            // An installed pick shows its own listing's tags if the catalog still lists it
		    var listed = withSearched ? library.Listed(kind, style.Id) : null;
            // Listing tags win only while the catalog still has the style; otherwise the
            // manifest's own tags are shown.
            var tags = (listed?.Tags ?? style.Tags).Select(TagFor).ToList();
			var settings = library.OptionsFor(kind, style, profile);
			// the size the big widget runs this at (a pack's settings decide it for the pack's own styles)
			var (menuWidth, menuHeight) = style.BuiltIn && _menuPack is { } pack
				? Lanlevan.Hub.Widget.WidgetSizes.For(pack, _hub.Packs.SettingsFor(pack, profile))
				: Lanlevan.Hub.Widget.WidgetSizes.For(style, settings);
			var fits = library.Fits(kind, style);
			// A style with no folder gets 0, so its key only changes through the other parts.
			var doc = style.Folder is { } folder ? File.GetLastWriteTimeUtc(
				Path.Combine(folder, "style.html")).Ticks : 0;
			// custom picture: swapping a replaced image in re-renders
			var picture = _hub.Widget.TilePicture(kind, style.Id);
			// The key carries the picture's write time, so replacing the file gives a new key and
			// a fresh render.
			var artwork = picture is null ? 0 : File.GetLastWriteTimeUtc(picture).Ticks;
			// Footnote precedence: downloading beats not-fitting, which beats own look, then
			// shipped, else empty. A style being updated that also doesn't fit still reads as
			// downloading.
			StyleTile tile = new()
            {
                Name = style.Manifest.Name.Current,
                Author = ByLine(style.Manifest.Author), // its own byline over the searched work
                Footnote = _downloadingStyle == style.Id ?
                    Strings.Get("widgets.downloading")
                    : !fits ? Strings.Get("widgets.styleNotForVersion")
                    : style.BuiltIn ? Strings.Get("widgets.ownLook")
                    : style.Bundled ? Strings.Get("widgets.styleShipped")
                        : "",
                Tags = tags,
                Enabled = fits,
                Favourite = IsFavouriteStyle(kind, style.Id),
                CanDelete = !style.BuiltIn && !style.Bundled,
                Selected = style.Id == face.Id,
                Wanted = style.Id == _styleWanted,
                Glyph = selected,
                Installed = style,
				UpdateEntry = withSearched && _downloadingStyle == null
                    ? library.UpdateFor(style) : null,
				ThumbnailUrl = _hub.Widget.IsRunning
					? _hub.Widget.ThumbnailUrl(kind, style.Id) : null,
				// the picture saved in the stash doesn't change the html, so it has to be in the key
				ThumbnailKey   = string.Join("|",
					kind.Id, style.Id, style.Manifest.Version, doc, artwork,
					System.Text.Json.JsonSerializer.Serialize(settings), Lanlevan.Core.Localization.Strings.Current,
					menuWidth, menuHeight, "1.8.0", "own-settings"),
				// the size the big widget runs it at, so layout fits match the real one
				SourceWidth  = menuWidth,
				SourceHeight = menuHeight,
			};
            // Installed tiles always precede catalog tiles, and `SyncTiles` keeps exactly this
            // order.
            fresh.Add(tile);
        }
		// Catalog entries already installed for this kind are skipped, so each style shows once,
		// as its installed tile.
		if (withSearched && library.LastCatalog is { } catalog)
			foreach (var entry in catalog.Styles
			         .Where(entry => WidgetKinds.Parse(entry.Widget) == kind && library.Find(kind, entry.Id) == null)
			         .OrderBy(entry => entry.Name.Current))
			{
				// An entry needing a newer app stays visible but disabled, with no thumbnail URL,
				// so it never renders a preview.
				var runnable = StyleLibrary.CanRun(entry.MinAppVersion);
				fresh.Add(new StyleTile
				{
					Name = entry.Name.Current,
					Author = ByLine(entry.Author),
					Footnote = !runnable ? Strings.Get("widgets.needsNewer")
						: _downloadingStyle == entry.Id ? Strings.Get("widgets.downloading")
						: Strings.Get("widgets.available"),
					Tags = entry.Tags.Select(TagFor).ToList(),
					Enabled = runnable && _downloadingStyle == null,
					Wanted = entry.Id == _styleWanted,
					Glyph = boot,
					Available = entry,
					ThumbnailUrl = runnable && _hub.Widget.IsRunning
					               ? _hub.Widget.ThumbnailUrl(kind, entry.Id) : null,
					ThumbnailKey = string.Join("|", "preview", kind.Id, entry.Id,
					                           entry.Version, entry.Sha256, Strings.Current, "1.8.0"),
				});
			}
		// While a search runs the button shows the searching text and is disabled, which together
		// with the guard in `OnSearchStylesClick` allows one fetch at a time.
		WmLoadMore.Content = Strings.Get(
			_searchingStyles ? "widgets.searching" : "widgets.searchMore");
		WmLoadMore.IsEnabled = !_searchingStyles;
        // Called on every rebuild, so the shown tiles always end up equal to `fresh` in count and
        // order.
        SyncTiles(fresh);
    }

    /// <summary>Makes the shown tiles match the fresh list cell for cell and in its order, keeping
    /// identity: a shown tile with the same key takes the fresh one's state and moves into place,
    /// a new one is inserted at its cell, and whatever is left over at the end goes.</summary>
    void SyncTiles(List<object> fresh)
    {
        // The source is only reassigned when it differs, so an already bound collection keeps its
        // item containers.
        if (!ReferenceEquals(WmStyles.ItemsSource, _tiles)) WmStyles.ItemsSource = _tiles;
        // Invariant: after step i, cells 0..i hold `fresh[0..i]`, either reused shown tiles or
        // inserted new ones.
        for (var i = 0; i < fresh.Count; i++)
        {
            var target = fresh[i];
            var at = -1;
            // The search starts at i because earlier cells are already placed. Example: shown
            // [A,B,C], fresh [C,A]. C found at 2 moves to 0, giving [C,A,B]; A is already at 1; B
            // is trimmed at the end.
            for (var j = i; j < _tiles.Count; j++)
                if (_tiles[j] is StyleTile shown && target is StyleTile wanted
                    && shown.Key == wanted.Key)
                {
                    // The shown tile keeps its identity and takes the new state, so its thumbnail
                    // canvas and hover handlers survive.
                    shown.TakeStateFrom(wanted);
                    at = j;
                    break;
                }
            // A target that isn't a `StyleTile`, or has no matching key, is always inserted as a
            // new item.
            if (at < 0) _tiles.Insert(i, target);
            else if (at != i) _tiles.Move(at, i);
        }
        while (_tiles.Count > fresh.Count) _tiles.RemoveAt(_tiles.Count - 1);
    }

    /// <summary>
    /// Config stores favourites as kind id and style id joined by a colon, so the same style id
    /// under two kinds is starred separately.
    /// </summary>
    static string FavouriteKey(WidgetKind kind, string styleId) => kind.Id + ":" + styleId;

    /// <summary>
    /// A linear lookup in the config list on every tile build.
    /// </summary>
    bool IsFavouriteStyle(WidgetKind kind, string styleId)
        => _hub.Config.FavouriteStyles.Contains(FavouriteKey(kind, styleId));

    void OnStyleTileStarClick(object sender, RoutedEventArgs e)
    {
        // Marked handled first so the click never reaches the tile beneath, even when the guard
        // returns.
        e.Handled = true;
        if (_menuKind is not { } kind
            || sender is not FrameworkElement { DataContext: StyleTile { Installed: { } style } }) return;
        var key = FavouriteKey(kind, style.Id);
        // Toggle: when Remove finds nothing to take out, the key is added instead.
        if (!_hub.Config.FavouriteStyles.Remove(key)) _hub.Config.FavouriteStyles.Add(key);
        _hub.SaveConfig();
        RebuildStyleTiles();
    }

    void OnStyleTileBinClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Only deletable tiles, neither built-in nor bundled, can open the confirmation.
        if (sender is not FrameworkElement { DataContext: StyleTile { CanDelete: true } tile }) return;
        // Exactly one tile confirms at a time; opening one closes any other.
        foreach (var shown in _tiles.OfType<StyleTile>())
            shown.Confirming = ReferenceEquals(shown, tile);
    }

    /// <summary>
    /// Swallows mouse-button events on the confirm strip so they stop routing upward to the tile
    /// beneath.
    /// </summary>
    void OnStyleTileAskSwallow(object sender, MouseButtonEventArgs e) => e.Handled = true;

    void OnStyleTileAskNoClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Cancelling just hides the strip; nothing is removed.
        if (sender is FrameworkElement { DataContext: StyleTile tile }) tile.Confirming = false;
    }

    void OnStyleTileAskYesClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Besides the menu kind, the tile must hold an installed, non-built-in style.
        if (_menuKind is not { } kind
            || sender is not FrameworkElement { DataContext: StyleTile tile }
            || tile.Installed is not { BuiltIn: false } style) return;
        // The strip closes before the attempt, so a failure shows only in the status line.
        tile.Confirming = false;
        // On failure the style's favourite key and the tiles stay as they were.
        try { _hub.Styles.Remove(kind, style.Id); }
        catch (Exception ex)
        {
            _hub.Log.Warn("Removing style: " + ex.Message);
            ShowStylesStatus(ex.Message);
            return;
        }
        _hub.Log.Info($"Style \"{style.Manifest.Name.Current}\" removed.");
        // Config is saved only when the style really was a favourite.
        if (_hub.Config.FavouriteStyles.Remove(FavouriteKey(kind, style.Id))) _hub.SaveConfig();
        _hub.PublishStyles(true);
        RebuildStyleTiles();
        // Tiles are rebuilt before the widget size is refreshed.
        RefreshWidgetSize();
    }

    async void OnStyleTileUpdateClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // One download at a time: a set `_downloadingStyle` rejects further update clicks.
        if (_menuKind is null || _downloadingStyle != null
            || sender is not FrameworkElement { DataContext: StyleTile { UpdateEntry: { } entry } }) return;
        // Setting this before the rebuild makes every tile's `UpdateEntry` null and disables
        // catalog tiles until the download ends.
        _downloadingStyle = entry.Id;
        ShowStylesStatus(null);
        // The rebuild before the await shows the downloading footnote while the install runs.
        RebuildStyleTiles();
        try
        {
            // No cancellation token, so the install always runs to completion or to an exception.
            var style = await _hub.Styles.InstallAsync(entry, CancellationToken.None);
            _hub.Log.Info($"Style \"{style.Manifest.Name.Current}\" updated to version {style.Manifest.Version}.");
            _hub.PublishStyles(false);
        }
        catch (Exception ex)
        {
            _hub.Log.Warn("Style update: " + ex.Message);
            ShowStylesStatus(string.Format(Strings.Get("widgets.downloadFailed"), ex.Message));
        }
        finally
        {
            // Cleared in `finally`, so a failed install doesn't leave the menu locked in
            // downloading.
            _downloadingStyle = null;
            RebuildStyleTiles();
        }
    }

    /// <summary>A tag as a pill: its own label and colour, else the app's translated word for the
    /// id ("Random" reads in any language) - or, when the app doesn't know the word, the id
    /// itself capitalised, so nothing shows a raw <c>widgets.tag.x</c> key.</summary>
    static TagView TagFor(StyleTag tag)
    {
        // A tag's own text takes precedence; the translation route runs only when that text is
        // missing or blank.
        var label = tag.Text?.Current;
        if (string.IsNullOrWhiteSpace(label))
        {
            // Example: id "Random" gives key `widgets.tag.random`. When `Strings.Get` returns the
            // key itself the word is unknown, so "cozy" would read "Cozy".
            var key = $"widgets.tag.{tag.Id.ToLowerInvariant()}";
            var translated = Strings.Get(key);
            label = translated == key
                ? tag.Id is [] ? tag.Id : char.ToUpperInvariant(tag.Id[0]) + tag.Id[1..]
                : translated;
        }
        return TagView.Tinted(label, tag.ValidColor);
    }

    /// <summary>The byline under a tile's name: the author's name alone, without the rest of the
    /// record - or "" when there's no name to give.</summary>
    static string ByLine(string author)
    {
        var name = StyleAuthors.Name(author);
        // A null or empty name yields "", so the tile shows no "by" line at all.
        return name is not { Length: > 0 } ? "" : string.Format(Strings.Get("widgets.by"), name);
    }

    /// <summary>Fills the author's line for an installed style - the link from its manifest, else
    /// from its listing - as one name: the word "by" and the name are one translatable string,
    /// and only the name carries the link.</summary>
    void ShowAuthor(InstalledStyle style)
    {
        // Cleared on every call so inlines from a previous style never pile up.
        ScAuthor.Inlines.Clear();
        var manifest = style.Manifest;
        var name = StyleAuthors.Name(manifest.Author);
        if (name.Length == 0) { ScAuthor.Visibility = Visibility.Collapsed; return; }
        ScAuthor.Visibility = Visibility.Visible;
        // The translated string is split around its placeholder. The text before it opens the
        // line, the name sits in the middle, and any text after it closes the line.
        var parts = Strings.Get("widgets.by").Split("{0}");
        ScAuthor.Inlines.Add(new Run(parts[0]));
        // URL fallback: the manifest link, then the installed listing's, then the catalog listing
        // looked up by the manifest kind (or Poll when none), else "".
        var url = !string.IsNullOrWhiteSpace(manifest.AuthorUrl)
               ? manifest.AuthorUrl : style.Listing?.AuthorUrl ?? _hub.Styles
                                              .Listed(manifest.Kind ?? WidgetKind.Poll, style.Id)?.AuthorUrl ?? "";
        // Only a URL accepted by `StyleAuthors.Link` becomes a hyperlink; anything else shows the
        // name as plain text.
        if (StyleAuthors.Link(url) is { } link)
        {
            var hyperlink = new Hyperlink(new Run(name)) { NavigateUri = link,
                Foreground = (Brush)FindResource("Text"), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = link.ToString() };
            hyperlink.RequestNavigate += (_, e) => OpenAuthorLink(e.Uri);
            ScAuthor.Inlines.Add(hyperlink);
        }
        else
            ScAuthor.Inlines.Add(new Run(name) { Foreground = (Brush)FindResource("Text") });
        // A translation without a placeholder yields one part, so nothing follows the name.
        if (parts.Length > 1) ScAuthor.Inlines.Add(new Run(parts[1]));
    }

    /// <summary>Opens an author link in the user's browser - only if it still passes <see cref="StyleAuthors.Link"/>,
    /// so a scheme smuggled into the catalog never gets handed to the shell.</summary>
    void OpenAuthorLink(Uri uri)
    {
        // The clicked URI is checked again at open time, not only when the hyperlink was built.
        if (StyleAuthors.Link(uri.ToString()) is not { } link) return;
        // Shell execution opens the link with the system's default handler; a failure is logged
        // and otherwise ignored.
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(link.ToString()) { UseShellExecute = true }); }
        catch (Exception ex) { _hub.Log.Warn($"Could not open {link}: {ex.Message}"); }
    }

    /// <summary>Shows the status line; null clears it.</summary>
    void ShowStylesStatus(string? text)
        => WmStylesStatus.Text = text ?? "";

    /// <summary>The status after a search: "nothing new" when the catalog has no style of this kind
    /// that isn't installed yet, followed by how many installed styles have an update.</summary>
    string SearchSummary(WidgetKind kind, Catalog catalog)
    {
        var library = _hub.Styles;
        // Counts the same set the catalog tiles show: entries of this kind that aren't installed.
        var newCount = catalog.Styles.Count(entry => WidgetKinds.Parse(entry.Widget) == kind
            && library.Find(kind, entry.Id) == null);
        var updates = library.List(kind).Count(style
            => library.UpdateFor(style) is not null);
        var parts = new List<string>();
        if (newCount == 0) parts.Add(Strings.Get("widgets.nothingNew"));
		// Both parts can be empty: with new styles and no updates the summary is "", which leaves
		// the status line blank.
		if (updates > 0) parts.Add(string.Format(Strings.Get(UpdatesKey(updates)), updates));
        return string.Join(" ", parts);
    }

    /// <summary>Which of the updates keys the language's plural takes - the app's own catalog
    /// has no plural support, so the count is worked out here: English shape for the other
    /// languages; for this one 1/21 take the one form, 2-4/22-24 the few form, and the rest,
    /// 11-14 included, the many form.</summary>
    static string UpdatesKey(int count)
    {
        // Every language but the one singled out uses two forms: exactly 1 takes the one form, and
        // everything else, 0 included, takes the many form.
        if (Strings.Current != Lanlevan.Core.Localization.Language.Russian)
            return count == 1 ? "widgets.updatesOne" : "widgets.updatesMany";
        // Example: 21 gives 21 and then 1, so the one form; 23 gives the few form; 112 gives 12,
        // which falls in the 11–14 band and takes the many form.
        var twoDigits = count % 100;
        if (twoDigits is >= 11 and <= 14) return "widgets.updatesMany";
        return (count % 10) switch
        {
            1                  => "widgets.updatesOne",
            >= 2 and <= 4      => "widgets.updatesFew",
            _                  => "widgets.updatesMany",
        };
    }

	async void OnSearchStylesClick(object sender, RoutedEventArgs e)
    {
		// A second click during a search, or with no menu kind, does nothing.
		if (_searchingStyles || _menuKind is not { } kind) return;
		_searchingStyles = true;
        ShowStylesStatus(null);
        RebuildStyleTiles();
        try
        {
			var catalog = await _hub.Styles.FetchCatalogAsync(CancellationToken.None);
			// The kind is marked searched only after a successful fetch, so a failed search keeps
			// the catalog tiles hidden.
			_searchedKinds.Add(kind);
            ShowStylesStatus(SearchSummary(kind, catalog));
        }
        catch (Exception ex)
        {
			_hub.Log.Warn("Style catalog: " + ex.Message);
			ShowStylesStatus(string.Format(
				Strings.Get("widgets.searchFailed"), ex.Message));
        }
        finally
        {
			// Reset in `finally` so the search button is always enabled again, even after an
			// error.
			_searchingStyles = false;
            RebuildStyleTiles();
        }
    }

    /// <summary>Renders a style's thumbnail once its tile loads: the style's shipped picture when
    /// it has one, else its preview rendered through the widget's thumb page in a sandboxed
    /// WebView2, faded in over the dim placeholder. Hovering the tile then plays its clip.</summary>
    async void OnStyleThumbLoaded(object sender, RoutedEventArgs e)
    {
        // Renders once per canvas: a canvas that already has children, or a tile without a
        // thumbnail URL, is skipped.
        if (sender is not Canvas canvas || canvas.Children.Count > 0
		    || canvas.DataContext is not StyleTile { ThumbnailUrl: { } url } tile
			|| canvas.Parent is not Panel) return;
        // Kind comes from the installed manifest, else from the catalog entry's widget field, and
        // falls back to Poll.
        var kind = tile.Installed?.Manifest.Kind ?? WidgetKinds.Parse(tile.Available?.Widget ?? "") ?? WidgetKind.Poll;
	// the size it'll run at, so the fit below is the real one
	var sourceW = tile.SourceWidth;
	var sourceH = tile.SourceHeight;
	// A catalog tile has no installed size, so its preview style is fetched first; if the canvas
	// unloaded meanwhile, rendering stops.
	if (tile.Installed is null && tile.Available is { } catalogEntry)
	{
		if (await _hub.Styles.PreviewAsync(catalogEntry) is not { } previewStyle
			|| !canvas.IsLoaded) return;
		(sourceW, sourceH) = Lanlevan.Hub.Widget.WidgetSizes.For(previewStyle,
			_hub.Styles.OptionsFor(kind, previewStyle, null));
	}
		// The image starts at the full source size and is shrunk by the transform below, so the
		// page renders at its real layout.
		var still = new System.Windows.Controls.Image
		{
			Width = sourceW, Height = sourceH, IsHitTestVisible = false,
			Stretch = Stretch.Fill, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
			Opacity = 0,	// the picture fades in once it's there, over the dim placeholder
		};
		const double width = 156; const double height = 96;	// the thumbnail box
		// Example: a 312×192 source gives min(0.5, 0.5) = 0.5, multiplied by `ThumbFit`.
		var scale = Math.Min(width / sourceW, height / sourceH) * ThumbFit;
		still.RenderTransform = new ScaleTransform(scale, scale);
		// Centring the unscaled image is enough: with the transform origin at its middle, scaling
		// keeps it centred. For 312×192 the offsets are -78 and -48.
		Canvas.SetLeft(still, (width - sourceW) / 2); Canvas.SetTop(still, (height - sourceH) / 2);
		canvas.Children.Add(still);
		// shipped artwork first
		var id  = tile.Installed?.Id ?? tile.Available?.Id;
		var shipped = id is null ? null : _hub.Widget.TilePicture(kind, id);
		// After each await, a `still` no longer on the canvas means the render is dropped.
		if (shipped is not null && canvas.Children.Contains(still)
		    && await TileFrames.PlayInto(still, shipped, width, height))
		{
			still.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
				0, 1, TimeSpan.FromMilliseconds(250)));
			// A tile with shipped artwork returns here, so it never renders through WebView2 and
			// gets no hover clip.
			return;
		}
        // The thumbnail renderer is created on first use and shared by all later tiles.
        _thumbnails ??= new(this, WebViewEnvironmentAsync, _hub.Log);
		// The key decides when a rendered picture can be reused, so any change in the key's parts
		// renders anew.
		var picture = await _thumbnails.GetAsync(url, sourceW, sourceH, tile.ThumbnailKey);
        if (picture is null || !canvas.Children.Contains(still)) return;
		still.Source = picture;
        still.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
            0, 1, TimeSpan.FromMilliseconds(250)));
		// hovering the tile plays the clip; leaving it stops the clip and puts the still back
	if (canvas.TemplatedParent is not FrameworkElement item) return;
	// Shared by the hover handlers below: the clip that is currently streaming, if any.
	StreamPlayback? playing = null;
		// `playing` is set only after the stream starts, so a stream that starts once the pointer
		// has left is stopped at once, and a newer stream replaces an older one.
		item.MouseEnter += async (_, _) =>
		{
			try
			{
				StreamPlayback? started = await TileFrames.StreamInto(still, url, width, height, _hub.Log);
				if (!item.IsMouseOver) { started?.Stop(); still.Source = picture; return; }
				playing?.Stop();
				playing = started;
			}
			catch (Exception ex)	// fires as async void - a failure mustn't crash the menu
			{
				_hub.Log.Warn($"Tile clip: {ex.GetType().Name}: {ex.Message}");
			}
		};
		// Leaving stops the clip and restores the rendered still.
		item.MouseLeave += (_, _) => { playing?.Stop(); playing = null; still.Source = picture; };
		// Unloading stops a running clip, leaving no stream running for an unloaded tile.
		item.Unloaded  += (_, _) => { playing?.Stop(); playing = null; };
    }
}

/*
 * Bindable state for one entry in a style list. Identity and picture data are fixed at creation.
 * Display flags raise PropertyChanged only when a value actually changes. Derived properties are
 * announced by the setters they depend on.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// One entry in the style lists. All display state lives here, with PropertyChanged on
/// every change, so the list repaints in place as a style is installed, removed or updated.
/// </summary>
public sealed class StyleTile : INotifyPropertyChanged
{
    public required string Name { get; init; }
    /// <summary>
    /// Changing the footnote also announces Subline, which is built from it. Author is init-only,
    /// so it needs no such link.
    /// </summary>
    public string Footnote { get => _footnote; set { if (Set(ref _footnote, value)) Raise(nameof(Subline)); } }

    /// <summary>The line under the name: the author and the footnote, whichever are not empty.</summary>
    public string Subline
        => string.Join(" - ", new[] { Author, _footnote }.Where(t => t.Length > 0));
    public string Author { get; init; } = "";
    public IReadOnlyList<TagView> Tags { get => _tags; set => Set(ref _tags, value); }
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public bool Wanted { get => _wanted; set => Set(ref _wanted, value); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public bool Favourite { get => _favourite; set => Set(ref _favourite, value); }

    public bool CanDelete { get => _canDelete; set => Set(ref _canDelete, value); }
    public bool Confirming { get => _confirming; set => Set(ref _confirming, value); }
    public Geometry? Glyph { get; init; }
    public int SourceWidth { get; init; } = 420;
    public int SourceHeight { get; init; } = 560;
    public string? ThumbnailUrl { get; init; }
    /// <summary>
    /// This has no change notification of its own because ThumbnailUrl is init-only and cannot
    /// change.
    /// </summary>
    public bool HasThumbnail => ThumbnailUrl is not null;

    /// <summary>Part of the picture's cache key beside its URL.</summary>
    public string ThumbnailKey { get; init; } = "";
    public InstalledStyle? Installed { get => _installed; set => Set(ref _installed, value); }
    public CatalogEntry? Available { get => _available; set => Set(ref _available, value); }

    /// <summary>A newer version of the installed style, if there is one - the row offers to update.</summary>
    public CatalogEntry? UpdateEntry
    {
        get => _update;
        // HasUpdate is announced only when the stored entry really changed.
        set { if (Set(ref _update, value)) Raise(nameof(HasUpdate)); }
    }
    public bool HasUpdate => _update is not null;

    /// <summary>Carries the display state over from the tile this one replaces.</summary>
    public void TakeStateFrom(StyleTile other)
    {
        // Only settable state is copied. Identity and picture fields are init-only on the new
        // tile, and Confirming starts false again. Every assignment goes through Set, so only
        // values that differ raise events.
        Footnote = other.Footnote; Tags = other.Tags; Selected = other.Selected; Wanted = other.Wanted;
        Enabled = other.Enabled; Favourite = other.Favourite; CanDelete = other.CanDelete;
        Installed = other.Installed; Available = other.Available; UpdateEntry = other.UpdateEntry;
    }

    /// <summary>
    /// Identifies the tile's picture: the installed style with its picture's URL and key, or the
    /// available entry with its version.
    /// </summary>
    public string Key => Installed is { } s
        ? $"installed|{s.Id}|{ThumbnailUrl}|{ThumbnailKey}"
        : $"available|{Available?.Id}|{Available?.Version}";

    public event PropertyChangedEventHandler? PropertyChanged;

    private string _footnote = "";
    private IReadOnlyList<TagView> _tags = Array.Empty<TagView>();
    private bool _selected;
    private bool _wanted;
    /// <summary>
    /// Tiles start enabled, and every other flag starts false.
    /// </summary>
    private bool _enabled = true;
    private bool _favourite;
    private bool _canDelete;
    private bool _confirming;
    private InstalledStyle? _installed;
    private CatalogEntry? _available;
    private CatalogEntry? _update;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises its own name
    /// without spelling it out.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An equal value returns false and raises nothing. Equality is the default comparer for T,
        // so list and entry values compare by their type's own Equals.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

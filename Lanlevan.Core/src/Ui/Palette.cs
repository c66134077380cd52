/*
 * Keeps one observable swatch per colour key and per stop of a vertical shade gradient, and hands
 * out brushes bound one way to those swatches, so Apply only rewrites swatch colours and every
 * brush already in use changes in place. Each colour comes from the skin when the skin has its
 * key, otherwise from the light or dark column. Corner radii are handed out encoded: the scaled,
 * rounded radius plus a marker fraction that also carries the intended radius. ApplyShape stores
 * the typeface and roundness, rewrites every live PaletteResources, and then re-encodes the marked
 * Border corners in each open window; a Border Loaded handler does the same for borders that load
 * later.
 */
namespace Lanlevan.Core.Ui;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Holds the global palette state.
/// </summary>
public static class Palette {

    /// <summary>
    /// One palette colour by key, with its dark and light value.
    /// </summary>
    private readonly record struct Entry(
        string Key, uint Dark, uint Light);

    /// <summary>
    /// One observable colour that brushes and gradient stops bind to.
    /// </summary>
    private sealed class Swatch : INotifyPropertyChanged {
        /// <summary>
        /// Constructs Swatch.
        /// </summary>
        public Swatch(Color color) {
            _color = color;
        }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even for the same colour, and
        /// that notification is what pushes the colour into every bound brush and gradient stop.
        /// </summary>
        public Color Color {
            get => _color;
            set {
                _color = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }


        public event PropertyChangedEventHandler? PropertyChanged;
        private Color _color;

        /// <summary>
        /// The target property follows Color from now on; setting that property directly on the
        /// target later would replace the binding.
        /// </summary>
        public void Bind(DependencyObject target, DependencyProperty property) {
            var binding = new System.Windows.Data.Binding(nameof(Color)) {
                Source = this,
                Mode = System.Windows.Data.BindingMode.OneWay
            };

            System.Windows.Data.BindingOperations.SetBinding(target, property, binding);
        }
    }

    /// <summary>
    /// Returns the theme we have applied currently.
    /// </summary>
    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    /// <summary>
    /// Raised after new colours have been applied.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Raised after the applying which may have changed the roundness or the typeface.
    /// </summary>
    public static event Action? ShapeChanged;

    /// <summary>
    /// The skin's own colours if one is applied, and null otherwise.
    /// </summary>
    public static IReadOnlyDictionary<string, uint>? Skin { get; private set; }


    /// <summary>
    /// How round Lanlevan's geometry is right now, from 0 for square corners to 2.
    /// </summary>
    public static double Roundness { get; private set; } = 1.0;

    /// <summary>
    /// The default font Lanlevan uses.
    /// </summary>
    public static readonly FontFamily DefaultFont = new(
        new Uri("pack://application:,,,/Lanlevan.Core;component/"),
        "./Assets/Fonts/#Huninn, Segoe UI");

    /// <summary>
    /// The typeface the UI uses right now.
    /// </summary>
    public static FontFamily UiFont { get; private set; } = DefaultFont;


    /// <summary>
    /// Every palette colour by key, with its dark and light value.
    /// </summary>
    private static readonly Entry[] Entries = [
        new("Bg",                              0xFF191919u, 0xFFEDEDEDu),
        new("Inactive",                        0xFF202020u, 0xFFF6F6F6u),
        new("Active",                          0xFF252525u, 0xFFFFFFFFu),
        new("Highlight",                       0xFF2C2C2Cu, 0xFFE8E8E8u),
        new("Outline",                         0xFF2F2F2Fu, 0xFFD9D9D9u),
        new("OutlineHover",                    0xFF454545u, 0xFFB4B4B4u),
        new("OutlineChosen",                   0xFFFFFFFFu, 0xFF161616u),
        new("Accent",                          0xFF63E3D6u, 0xFF14A99Bu),
        new("Text",                            0xFFFFFFFFu, 0xFF161616u),
        new("TextSecondary",                   0xFFACACACu, 0xFF5E5E5Eu),
        new("TextFootnote",                    0xFF626262u, 0xFF9B9B9Bu),
        new("TextDisabled",                    0x59FFFFFFu, 0x59000000u),
        new("TextStressed",                    0xFFF2F2F2u, 0xFF000000u),
        new("TextMuted",                       0xFF878787u, 0xFF7C7C7Cu),
        new("Danger",                          0xFFE05252u, 0xFFD03B3Bu),
        new("DangerOutline",                   0xFF6A2E2Eu, 0xFFEBB9B9u),
        new("DangerFill",                      0xFF4A2222u, 0xFFF8DEDEu),
        new("Success",                         0xFF3FB950u, 0xFF27AE60u),
        new("BrandDim",                        0x0DFFFFFFu, 0x1F000000u),
        new("Selection",                       0x66FFFFFFu, 0x40000000u),
        new("Divider",                         0xFF3A3A3Au, 0xFFD6D6D6u),
        new("Chip",                            0xFF303030u, 0xFFE6E6E6u),
        new("RowAlt",                          0xFF222222u, 0xFFEFEFEFu),
        new("RowAltActive",                    0xFF282828u, 0xFFF3F3F3u),
        new("GridLine",                        0xFF2A2A2Au, 0xFFE3E3E3u),
        new("TabGlow",                         0xFF262626u, 0xFFFCFCFCu),
        new("ScrollBarFill",                   0xFF2C2C2Cu, 0xFFCDCDCDu),
        new("ScrollBarFillHover",              0xFF3A3A3Au, 0xFFAAAAAAu),
        new("Signature",                       0xFF2E2E2Eu, 0xFFD2D2D2u),
        new("DockBg",                          0xFF181818u, 0xFFF3F3F3u),
        new("DockRow",                         0xFF202020u, 0xFFFFFFFFu),
        new("DockSection",                     0xFF252525u, 0xFFFFFFFFu),
        new("DockCard",                        0xFF232323u, 0xFFF2F2F2u),
        new("DockTimer",                       0xFF202020u, 0xFFF5F5F5u),
        new("DockLine",                        0xFF2F2F2Fu, 0xFFDADADAu),
        new("DockHover",                       0xFF2A2A2Au, 0xFFEBEBEBu),
        new("DockSub",                         0xFFBEBEBEu, 0xFF555555u),
        new("DockGrey",                        0xFF9F9F9Fu, 0xFF6B6B6Bu),
        new("DockDim",                         0xFF5A5A5Au, 0xFFA8A8A8u),
        new("DockOffline",                     0xFF6E6E6Eu, 0xFF9A9A9Au),
        new("DockVersion",                     0x1AFFFFFFu, 0x33000000u),
        new("PreviewBg",                       0xFF101010u, 0xFFE4E4E4u),
        new("BadgeEdge",                       0xFF252525u, 0xFFD6D6D6u),
        new("BadgeWhisper",                    0xFF212121u, 0xFFD9D9D9u),
        new("SwitchTrack",                     0xFF242424u, 0xFFD9D9D9u),
        new("SwitchKnob",                      0xFFD9D9D9u, 0xFFFFFFFFu),
        new("SwitchKnobOff",                   0xFF8A8A8Au, 0xFFFFFFFFu),
        new("Track",                           0xFF333333u, 0xFFD6D6D6u),
        new("TrackTick",                       0xFF555555u, 0xFFB0B0B0u),
        new("TrackLabel",                      0xFF808080u, 0xFF8A8A8Au),
        new("TrackChosen",                     0xFF8A8A8Au, 0xFF8A8A8Au),
        new("ButtonFill",                      0xFF2E2E2Eu, 0xFFE6E6E6u),
        new("BtnSurface",                      0xFF252525u, 0xFFFFFFFFu),
        new("BtnGlow",                         0xFF2C2C2Cu, 0xFFE8E8E8u),
        new("BtnEdge",                         0xFF2F2F2Fu, 0xFFD9D9D9u),
        new("BtnEdgeHover",                    0x00000000u, 0x00000000u),
        new("BtnPressed",                      0x00000000u, 0x00000000u),
        new("ButtonFillHover",                 0xFF3A3A3Au, 0xFFDADADAu),
        new("ButtonText",                      0xFF9A9A9Au, 0xFF6A6A6Au),
        new("Scrim",                           0xB3101010u, 0x66000000u),
        new("ScrimStrong",                     0xD9101010u, 0xE6F2F2F2u),
        new("TileHover",                       0xE6141414u, 0xF0FFFFFFu),
        new("TileActionInk",                   0xB3FFFFFFu, 0xB3000000u),
        new("Veil",                            0xA6000000u, 0xB3FFFFFFu),
        new("VeilPressed",                     0xCC000000u, 0xD9FFFFFFu),
    ];

    /// <summary>
    /// Holds the stops of the tile shade gradient.
    /// </summary>
    private static readonly (double At, uint Dark, uint Light)[] ShadeStops = [
        (0.00, 0xE61C1C1Cu, 0xE6FFFFFFu),
        (0.38, 0xA61C1C1Cu, 0xA6FFFFFFu),
        (0.70, 0x401C1C1Cu, 0x40FFFFFFu),
        (1.00, 0x801C1C1Cu, 0x80FFFFFFu),
    ];

    /// <summary>
    /// Every swatch starts at its dark value, matching the initial Current of Dark, so a first
    /// Apply(Dark) with no skin can return early without leaving wrong colours.
    /// </summary>
    private static readonly Dictionary<string, Swatch> Swatches =
        Entries.ToDictionary(e => e.Key, e => new Swatch(ToColor(e.Dark)));


    /// <summary>
    /// One swatch per shade stop.
    /// </summary>
    private static readonly Swatch[] ShadeSwatches =
        [.. ShadeStops.Select(s => new Swatch(ToColor(s.Dark)))];

    /// <summary>
    /// Keep the key and the brush together.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Brushes =
        Swatches.ToDictionary(s => s.Key, s => {
            // Each brush starts with the swatch colour and is then bound to it; these same
            // instances go into every resource dictionary through All, so they are recoloured but
            // never replaced.
            var brush = new SolidColorBrush(s.Value.Color);
            s.Value.Bind(brush, SolidColorBrush.ColorProperty);
            return brush;
        });

    /// <summary>
    /// The vertical tile shade, bound to the shade swatches.
    /// </summary>
    private static readonly LinearGradientBrush Shade = MakeShade();

    /// <summary>
    /// Builds the vertical shade gradient from the shade stops.
    /// </summary>
    private static LinearGradientBrush MakeShade() {
        // The gradient runs from the top to the bottom of the painted area in relative units, so
        // each At value is a fraction of the height. MakeShade reads ShadeSwatches, which is
        // filled first because static fields initialise in textual order.
        var brush = new LinearGradientBrush {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        for (var i = 0; i < ShadeStops.Length; i++) {
            // Index i pairs a stop with the swatch built from ShadeStops[i], so both arrays must
            // keep the same order and length.
            var stop = new GradientStop(ShadeSwatches[i].Color, ShadeStops[i].At);
            ShadeSwatches[i].Bind(stop, GradientStop.ColorProperty);
            brush.GradientStops.Add(stop);
        }
        return brush;
    }

    /// <summary>
    /// Returns every key and its current brush.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, Brush>> All() {
        // TileShade is added here but has no Entry, so Get and ColorOf cannot reach it.
        foreach (var (key, brush) in Brushes) yield return new(key, brush);
        yield return new KeyValuePair<string, Brush>("TileShade", Shade);
    }

    /// <summary>
    /// Return brush.
    /// </summary>
    public static SolidColorBrush Get(string key) => Brushes[key];

    /// <summary>
    /// The current colour of a key.
    /// </summary>
    public static Color ColorOf(string key) => Swatches[key].Color;

    /// <summary>
    /// Every key with its dark and light value.
    /// </summary>
    public static IEnumerable<(string key, uint dark, uint light)> BaseColours
        => Entries.Select(e => (e.Key, e.Dark, e.Light));

    /// <summary>
    /// Shortcuts for the text brushes.
    /// </summary>
    public static SolidColorBrush Text => Get("Text");
    public static SolidColorBrush TextSecondary => Get("TextSecondary");

    /// <summary>
    /// Turns a packed ARGB value into a colour.
    /// </summary>
    private static Color ToColor(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// The radii offered as the resources Radius1 to Radius24.
    /// </summary>
    internal static readonly int[] RadiusSteps = [.. Enumerable.Range(1, 24)];

    /// <summary>
    /// The fraction that marks a corner as encoded.
    /// </summary>
    private const double CornerMark = 0.25;

    /// <summary>
    /// Per unit of radius.
    /// </summary>
    private const double CornerScale = 0.00001;
    /// <summary>
    /// Lets HookRecorner register the Border class handler only once.
    /// </summary>
    private static bool _recornerHooked;

    /// <summary>
    /// Applies the selected theme and, if given, the skin's own colours.
    /// </summary>
    public static void Apply(AppTheme theme, IReadOnlyDictionary<string, uint>? skin = null) {
        // Returns early only for the same theme and the very same skin instance; an equal but
        // separate dictionary still recolours everything.
        if (theme == Current && ReferenceEquals(skin, Skin)) return;

        Current = theme;
        Skin = skin;
        foreach (var e in Entries) {
            // A skin value beats both columns, and keys the skin lacks fall back to the theme. For
            // example, with Light and a skin holding only Accent, Accent takes the skin value and
            // every other key its Light value.
            var value = skin is not null && skin.TryGetValue(e.Key, out var override_)
                ? override_ : theme == AppTheme.Light ? e.Light : e.Dark;
            Swatches[e.Key].Color = ToColor(value);
        }
        // The shade stops ignore the skin and follow the theme alone.
        for (var i = 0; i < ShadeStops.Length; i++) {
            ShadeSwatches[i].Color = ToColor(
                theme == AppTheme.Light ? ShadeStops[i].Light : ShadeStops[i].Dark);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Applies a typeface and a roundness, then re-encodes the corners in every open window.
    /// </summary>
    public static void ApplyShape(FontFamily font, double roundness) {
        // With the fallback and the clamp done before the comparison, a request that clamps to the
        // current state does nothing, e.g. 3.5 becomes 2. The font is compared by reference, so an
        // equal but separate FontFamily still reapplies.
        font ??= DefaultFont;
        roundness = Math.Clamp(roundness, 0.0, 2.0);
        if (ReferenceEquals(font, UiFont) && roundness == Roundness) return;
        UiFont = font;
        Roundness = roundness;
        // The dictionaries are rewritten first, covering resource users; the window walk then
        // covers borders that hold an encoded corner as their own local value.
        PaletteResources.Reshape();
        // Outside a WPF application there is no Application.Current, so an empty array is walked.
        foreach (Window window in (System.Collections.IEnumerable?)Application.Current?.Windows ?? Array.Empty<Window>())
            Recorner(window);
        ShapeChanged?.Invoke();
    }

    /// <summary>
    /// Scales a radius by the roundness and keeps the intended radius in the fraction behind the mark.
    /// </summary>
    private static double Encode(double radius) =>
        Math.Round(radius * Roundness) + CornerMark + radius * CornerScale;

    /// <summary>
    /// Separate the encoded corner back into its intended radius and mark
    /// </summary>
    private static bool Decode(double value, out double radius) {
        // Example with Roundness 1.5 and radius 8: Encode gives Math.Round(12) + 0.25 + 0.00008 =
        // 12.25008; here the fraction is 0.25008 and (0.25008 - 0.25) / 0.00001 gives 8, rounded
        // to two places to absorb floating-point error.
        var fraction = value - Math.Floor(value);
        radius = Math.Round((fraction - CornerMark) / CornerScale, 2);
        // Only fractions from the mark up to 0.2601 count as marked, which covers intended radii
        // up to about 1010; whole-number radii set by other code have fraction 0 and fail.
        return fraction is >= CornerMark - 1e-9 and <= 0.2601;
    }

    /// <summary>
    /// A uniform corner radius, carrying its intended radius in the fraction so the regeometry pass reads it back.
    /// </summary>
    public static CornerRadius Corner(double radius) => new(Encode(radius));
    /// <summary>
    ///  Overload for a custom shape with non-uniform corner radii.
    /// </summary>
    public static CornerRadius Corner(double topLeft, double topRight,
        double bottomRight, double bottomLeft)
        => new(Encode(topLeft), Encode(topRight), Encode(bottomRight), Encode(bottomLeft));
    

    /// <summary>
    /// Walks a visual tree and re-encodes every marked border corner in it.
    /// </summary>
    private static void Recorner(DependencyObject root) {
        // Hooked first so borders loaded after this walk are re-encoded too.
        HookRecorner();
        // An explicit stack walks the tree without recursion; visiting order does not matter
        // because each border is handled on its own.
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0) {
            var node = stack.Pop();
            if (node is Border border) Recorner(border);
            // VisualTreeHelper accepts only Visual and Visual3D nodes, so any other object is
            // treated as a leaf.
            var children = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetChildrenCount(node) : 0;
            for (var i = 0; i < children; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
        }
    }
    /// <summary>
    /// Replaces a border's local corner radius with the freshly encoded one when it carries the mark.
    /// </summary>
    private static void Recorner(Border border) {
        // Only a locally set CornerRadius qualifies; values from styles come back unset and
        // bindings as an expression, and both are skipped.
        var local = border.ReadLocalValue(Border.CornerRadiusProperty);
        if (local is not CornerRadius current) return;
        // All four corners must carry the mark, so one plain corner leaves the whole border
        // untouched.
        if (!Decode(current.TopLeft, out var topLeft) || !Decode(current.TopRight, out var topRight)
            || !Decode(current.BottomRight, out var bottomRight) || !Decode(current.BottomLeft, out var bottomLeft)) return;
        // Uses the current Roundness; Math.Round rounds halves to even, so radius 5 at roundness
        // 0.5 encodes as 2.25005, not 3.25005.
        var wanted = Corner(topLeft, topRight, bottomRight, bottomLeft);
        // Borders already at the current roundness are not written to.
        if (wanted != current) border.CornerRadius = wanted;
    }

    /// <summary>
    /// Registers once a Loaded handler so borders loaded later get their corners re-encoded too.
    /// </summary>
    public static void HookRecorner() {
        if (_recornerHooked) return;
        _recornerHooked = true;
        // Runs for every Border in the process as it loads and leaves unmarked corners alone.
        EventManager.RegisterClassHandler(typeof(Border), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Recorner((Border)sender)));
    }
}

/*
 * Works out which look the hub is drawn with and applies it to the shared palette. Apply picks an
 * installed theme the user may use, or else the settings' appearance, and lays any valid accent
 * over Accent and OutlineChosen. It then writes the matching dock look to a JSON file. Themes are
 * built once per id and version into colour tables, a font and a background brush, and those
 * results are cached. DockLook and ShownFile read the palette and the shown theme that Apply left
 * behind, so they only reflect the last Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Media;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Ui;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub.Themes;

/// <summary>
/// The look The Hub is drawn with: the appearance from the settings, or one of the
/// installed themes, applied through the shared palette.
/// </summary>
internal static class AppSkins
{
    /// <summary>
    /// Written only by Apply. Readers copy it into a local once, so a single call never mixes two
    /// themes.
    /// </summary>
    private static volatile ShownTheme? _shown;
    private sealed record ShownTheme(AppSkin Skin, InstalledTheme Theme);

    /// <summary>
    /// What the next process reads before its server exists: the dock look, plus the
    /// files of the shown theme's background and font.
    /// </summary>
    public sealed record KeeperLook(DockLook Look, string? Background, string? Font);

    /// <summary>
    /// The chosen theme when the user may use it, otherwise the appearance from the
    /// settings; either one recoloured with <see cref="HubConfig.AccentColor"/> when it holds a colour.
    /// </summary>
    public static void Apply(HubConfig config, bool premium)
    {
        // Must be set before either branch, because WithAccent and DockLook read the field rather
        // than a parameter.
        _accent = AccentOf(config.AccentColor);
        if (ThemeLibrary.Shared.MayUse(config.ThemeSkin, premium)
            && Get(config.ThemeSkin) is { } skin)
        {
            // Stays null when the cached skin's theme is no longer installed. The palette is still
            // applied, but DockLook and ShownFile then act as if no theme were shown.
            _shown = ThemeLibrary.Shared.Installed(skin.Id) is { } installed ? new ShownTheme(skin, installed) : null;
            Palette.Apply(skin.Base, WithAccent(skin.Colours, skin.Base));
            Palette.ApplyShape(skin.Font, skin.Roundness);
        }
        else
        {
            _shown = null;
            // With no accent the palette gets null colours. With an accent it gets an otherwise
            // empty table holding only Accent and OutlineChosen.
            Palette.Apply(config.Theme, _accent == null ? null : WithAccent(new Dictionary<string, uint>(), config.Theme));
            Palette.ApplyShape(null, 1);
        }
        // Runs last because DockLook reads the palette that the calls above have just filled.
        SaveForKeeper();
    }

    /// <remarks>
    /// Null when the accent setting holds no valid colour.
    /// </remarks>
    private static volatile StrongBox<Color>? _accent;

    /// <summary>
    /// Accepts only the exact "#RRGGBB" form, so "#ABC" or "#80FFFFFF" give null. The TryParse
    /// check stops Parse from throwing on bad input.
    /// </summary>
    private static StrongBox<Color>? AccentOf(string hex)
        => hex.Length == 7 && hex[0] == '#' && uint.TryParse(hex[1..],
               System.Globalization.NumberStyles.HexNumber, null, out _)
            ? new(Parse(hex)) : null;

    /// <summary>
    /// The colours with the accent override set as Accent and OutlineChosen; unchanged
    /// when there is no override.
    /// </summary>
    private static IReadOnlyDictionary<string, uint>? WithAccent(
        IReadOnlyDictionary<string, uint> colours, AppTheme look)
    {
        // Returns the same table, not a copy, when there is no accent.
        if (_accent is not { } chosen) return colours;
        // Light's Accent is dark enough for text; a bright fill needs the same dim to hold it.
        var colour = look == AppTheme.Light ? Mix(chosen.Value, Colors.Black, 0.25) : chosen.Value;
        // Copies the table so the cached skin's own colours stay untouched. Example: #F5C542 on
        // Light has red 245 + (0 - 245) * 0.25 = 183.75, which truncates to 183.
        return new Dictionary<string, uint>(colours)
        {
            ["Accent"] = Argb(colour, 1),
            ["OutlineChosen"] = Argb(colour, 1),
        };
    }

    /// <summary>
    /// Where the dock look is saved, for the next process to read before its server exists.
    /// </summary>
    public static string KeeperFile => Path.Combine(LanlevanPaths.DataDirectory, "dock-look.json");

    private static void SaveForKeeper()
    {
        try
        {
            // With the default look the file is removed, so ReadForKeeper returns null on the next
            // start.
            if (DockLook() is not { } look) { File.Delete(KeeperFile); return; }
            var paged = new KeeperLook(look,
                ShownFile("background")?.File, ShownFile("font")?.File);
            // Any file or serialisation failure is swallowed, so Apply never fails because of
            // saving.
            File.WriteAllText(KeeperFile, JsonSerializer.Serialize(paged));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The dock look saved by the last <see cref="Apply"/>. Null for the default looks,
    /// or when the file cannot be read.
    /// </summary>
    public static KeeperLook? ReadForKeeper()
    {
        // A missing file, unreadable text or invalid JSON all give null.
        try { return File.Exists(KeeperFile) ? JsonSerializer.Deserialize<KeeperLook>(File.ReadAllText(KeeperFile)) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// What a web page needs to look like the hub does, drawn from the palette the
    /// widgets read. Null for the default looks, because the page has its own copy of those.
    /// </summary>
    public static DockLook? DockLook()
    {
        string Css(string key)
        {
            // Fully opaque colours become hex. Others become rgba with alpha to three places, for
            // example A = 33 gives 0.129.
            var c = Palette.ColorOf(key);
            return c.A == 255 ? $"#{c.R:x2}{c.G:x2}{c.B:x2}" : $"rgba({c.R},{c.G},{c.B},{c.A / 255.0:0.###})";
        }

        var shown = _shown;
        // No theme and no accent means the default look, which the page already has.
        if (shown is null && _accent is null) return null;
        var accent = Palette.ColorOf("Accent");
        var colours = new Dictionary<string, string>
        {
            ["page"] = Css("DockBg"), ["row"] = Css("DockRow"), ["section"] = Css("DockSection"),
            ["card"] = Css("DockCard"), ["line"] = Css("DockLine"), ["hover"] = Css("DockHover"),
            ["text"] = Css("Text"), ["sub"] = Css("DockSub"), ["grey"] = Css("DockGrey"),
            ["dim"] = Css("DockDim"), ["accent"] = Css("Accent"),
            // Text drawn on the accent: dark or light by the accent's luminance.
            ["ink"] = 0.2126 * accent.R + 0.7152 * accent.G + 0.0722 * accent.B > 150 ? "#111111" : "#ffffff",
        };
        // An accent-only look uses roundness 1, no font, and the page colour as the background.
        if (shown is null) return new DockLook(colours, 1, null, null, colours["page"]);
        var manifest = shown.Theme.Manifest;
        // The version in the URL makes the page fetch the files again when the theme is updated.
        var version = $"{manifest.Id}-{manifest.Version}";
        // A font given by name is passed as a family, while a font file is served by URL; an empty
        // font gives neither. The background follows the same order as Build: image over the page
        // colour, then gradient, then flat colour, then the page colour.
        return new DockLook(
            colours,
            shown.Skin.Roundness,
            ThemeLibrary.IsFontFile(manifest.Font) || manifest.Font == "" ? null : manifest.Font,
            ThemeLibrary.IsFontFile(manifest.Font) ? $"/theme/font?v={version}" : null,
            manifest.Background is { Image: not null } ? colours["page"] + $""" url("/theme/background?v={version}") center / cover no-repeat""" :
                manifest.Background is { Gradient: { } stops } ? $"linear-gradient({manifest.Background.Angle}deg, {string.Join(", ", stops)})" :
                manifest.Background is { Color: { } colour } ? colour : colours["page"]);
    }

    /// <returns>Null when this theme shows no file of that kind, or the file is gone.</returns>
    public static (string File, string MimeType)? ShownFile(string what)
    {
        // Read once into a local so a concurrent Apply cannot change the theme halfway through.
        if (_shown is not { } shown) return null;
        var manifest = shown.Theme.Manifest;
        var relative = what switch
        {
            "background" => manifest.Background?.Image,
            "font" => ThemeLibrary.IsFontFile(manifest.Font) ? manifest.Font : null,
            _ => null,
        };
        if (relative is null) return null;
        // Only the file name of the manifest path is kept, so the file is always looked up
        // directly inside the theme's folder.
        var path = Path.Combine(shown.Theme.Folder, Path.GetFileName(relative));
        // Any extension other than .png, .ttf or .otf is reported as image/jpeg.
        var mime = Path.GetExtension(relative).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".ttf" => "font/ttf", ".otf" => "font/otf", _ => "image/jpeg",
        };
        return File.Exists(path) ? (path, mime) : null;
    }

    /// <summary>
    /// The theme currently shown; null when the hub draws its own appearance.
    /// </summary>
    public static AppSkin? Shown => _shown?.Skin;

    // ── themes ──────────────────────────────────────────────────────────────

    private static readonly Dictionary<string, AppSkin> Built = new();

    /// <summary>
    /// Every entry has the "#RRGGBB" form that AccentOf accepts.
    /// </summary>
    public static readonly string[] AccentChoices =
    {
        "#4C8DFF", "#7B6CFF", "#B86BFF", "#FF6FB5", "#FF5A5F", "#FF9A3C", "#F5C542", "#3FB950", "#2EC4F0", "#D9D9D9",
    };

    /// <summary>
    /// A cached skin is reused only while the installed manifest's version matches. A newer version
    /// is rebuilt and replaces the entry.
    /// </summary>
    public static AppSkin? Get(string id)
    {
        var theme = ThemeLibrary.Shared.Installed(id);
        if (theme is null) return null;
        if (Built.TryGetValue(theme.Manifest.Id, out var built) && built.Version == theme.Manifest.Version)
            return built;
        // A failed build is not cached, so it is tried again on the next call.
        try { built = Build(theme); }
        catch (Exception) { return null; }   // a theme that cannot be built is treated as missing
        Built[theme.Manifest.Id] = built;
        return built;
    }

    private static AppSkin Build(InstalledTheme theme)
    {
        var m = theme.Manifest;
        // Any Base other than "light" builds a dark skin.
        bool light = m.Base == "light";
        var hl = Parse(m.Highlight);
        var panel = Parse(m.Panel);
        // The direction that derived shades are mixed toward: black on light themes, white on dark
        // ones.
        var inkBase = light ? Colors.Black : Colors.White;

        var colours = new Dictionary<string, uint>
        {
            ["Accent"] = Argb(hl, 1), ["OutlineChosen"] = Argb(hl, 1),
            ["Bg"] = Argb(panel, 1), ["Active"] = Argb(panel, m.Opacity), ["TabGlow"] = Argb(panel, m.Opacity),
            ["Inactive"] = Argb(Mix(panel, inkBase, 0.04), 0.95), ["Highlight"] = Argb(Mix(panel, inkBase, 0.11), 1),
            ["Outline"] = Argb(inkBase, 0.13), ["OutlineHover"] = Argb(inkBase, 0.28),
            ["Divider"] = Argb(inkBase, 0.15), ["Chip"] = Argb(inkBase, 0.11),
            ["RowAlt"] = Argb(inkBase, 0.03), ["RowAltActive"] = Argb(inkBase, 0.05), ["GridLine"] = Argb(inkBase, 0.08),
            // The page behind the dock, in three separations across every theme's own
            // panel — the dock stops being a fixed dark box under every look, and what sits on
            // it must be readable on every one of them.
            ["DockBg"] = Argb(Mix(panel, light ? Colors.White : Colors.Black, 0.25), 1),
            ["DockRow"] = Argb(panel, 1),
            ["DockSection"] = Argb(Mix(panel, inkBase, 0.04), 1),
            ["DockCard"] = Argb(Mix(panel, inkBase, 0.08), 1),
            ["DockTimer"] = Argb(panel, 1),
            ["DockLine"] = Argb(Mix(panel, inkBase, 0.14), 1),
            ["DockHover"] = Argb(Mix(panel, inkBase, 0.11), 1),
        };

        // The neutrals follow the theme too — a cool palette gets cool greys, and the
        // hub's own rule still shows through for a theme that does not reach one of them.
        var panelGrey = (panel.R + panel.G + panel.B) / 3;
        // Example: panel (20, 30, 50) has grey 100 / 3 = 33 by integer division, so the tint is
        // (-13, -3, 17).
        var panelCool = (panel.R - panelGrey, panel.G - panelGrey, panel.B - panelGrey);
        // A hub grey such as 0x202020 on a dark base passes the check and becomes (19, 29, 49)
        // with its alpha kept. Keys already set above, and pure black or white, are left alone.
        foreach (var (key, dark, lighter) in Palette.BaseColours)
        {
            uint v = light ? lighter : dark;
            byte alpha = (byte)(v >> 24), r = (byte)(v >> 16), g = (byte)(v >> 8), b = (byte)v;
            // On a light base only greys between 129 and 254 qualify; on a dark base, only greys
            // between 1 and 127.
            var hubChose = light ? r is > 128 and < 255 : r is > 0 and < 128;
            if (!colours.ContainsKey(key) && r == g && g == b && hubChose)
                colours[key] = (uint)alpha << 24 | (uint)ClampByte(r + panelCool.Item1) << 16 | (uint)ClampByte(g + panelCool.Item2) << 8
                               | ClampByte(b + panelCool.Item3);
        }

        // Applied last, so the manifest's own colours override every derived value.
        foreach (var (key, hex) in m.Colors) colours[key] = ParseArgb(hex);

        // Roundness is clamped to 0 through 2. The background is chosen in the order image,
        // gradient, flat colour, and otherwise the panel colour.
        return new AppSkin
        {
            Id = m.Id, Version = m.Version,
            Base = light ? AppTheme.Light : AppTheme.Dark,
            Colours = colours,
            Font = FontOf(theme),
            Roundness = Math.Clamp(m.Roundness, 0, 2),
            Background = m.Background switch
            {
                { Image: { } image } => Picture(Path.Combine(theme.Folder, Path.GetFileName(image))),
                { Gradient: { } stops } => Blend(stops, m.Background.Angle),
                { Color: { } flat } => Solid(flat),
                _ => Solid(m.Panel),
            },
        };
    }

    /// <remarks>
    /// A font named by family falls back to the app's own font and then Segoe UI; a font
    /// file in the theme's folder is loaded by its family name with the same fallbacks.
    /// </remarks>
    private static FontFamily? FontOf(InstalledTheme theme)
    {
        var name = theme.Manifest.Font;
        // An empty name gives null, and ApplyShape is then handed null for the font.
        if (name == "") return null;
        if (!ThemeLibrary.IsFontFile(name))
            return new FontFamily(name + ", pack://application:,,,/Lanlevan.Core;component/Assets/Fonts/#Huninn, Segoe UI");
        // Only the first family found in the file is used. A file that yields none gives null.
        var file = Fonts.GetFontFamilies(new Uri(Path.Combine(theme.Folder, Path.GetFileName(name)))).FirstOrDefault();
        if (file is null) return null;
        // Prefers the en-us family name, then any name, then the family's Source.
        var family = file.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out var en)
            ? en : file.FamilyNames.Values.FirstOrDefault() ?? file.Source;
        // The folder is trimmed and given exactly one trailing backslash so that "./file#family"
        // resolves inside it.
        return new FontFamily(new Uri(theme.Folder.TrimEnd('\\') + @"\"),
            $"./{Path.GetFileName(name)}#{family}, pack://application:,,,/Lanlevan.Core;component/Assets/Fonts/#Huninn, Segoe UI");
    }

    private static System.Windows.Media.Brush Solid(string hex) => Frozen(new SolidColorBrush(Parse(hex)));

    /// <summary>
    /// Throws on text that ColorConverter cannot read. Get catches this for whole themes.
    /// </summary>
    internal static Color Parse(string hex)
        => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Packs the colour as 0xAARRGGBB, keeping any alpha the hex string carries.
    /// </summary>
    private static uint ParseArgb(string hex)
    {
        var c = Parse(hex);
        return (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
    }

    /// <summary>
    /// Each channel is truncated by the byte cast, not rounded.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    internal static byte ClampByte(int v) => (byte)Math.Clamp(v, 0, 255);
    /// <summary>
    /// Opacity is rounded to a byte; for example 0.13 * 255 = 33.15 becomes 33.
    /// </summary>
    private static uint Argb(Color c, double opacity)
        => (uint)(byte)Math.Round(opacity * 255) << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    private static System.Windows.Media.Brush Blend(IReadOnlyList<string> colours, int angle)
    {
        // Angle 0 runs from the bottom centre (0.5, 1) to the top (0.5, 0). Angle 90 runs from the
        // left edge to the right edge.
        var radians = angle * Math.PI / 180;
        double dx = Math.Sin(radians) / 2, dy = -Math.Cos(radians) / 2;
        var brush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0.5 - dx, 0.5 - dy),
            EndPoint = new System.Windows.Point(0.5 + dx, 0.5 + dy),
        };
        // Stops are evenly spaced, so three colours sit at 0, 0.5 and 1.
        for (var i = 0; i < colours.Count; i++)
            brush.GradientStops.Add(new GradientStop(Parse(colours[i]), (double)i / (colours.Count - 1)));
        return Frozen(brush);
    }

    /// <remarks>
    /// Decoded at most 2560 pixels wide: a frozen brush's bitmap is held uncompressed
    /// for the whole run.
    /// </remarks>
    private static System.Windows.Media.Brush Picture(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
        image.DecodePixelWidth = 2560;
        image.UriSource = new Uri(path);
        image.EndInit();
        // Frozen brushes and images can be shared across threads and cannot change after this
        // point.
        image.Freeze();
        var brush = new System.Windows.Media.ImageBrush(image) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns the same instance it froze, so the call can wrap a constructor directly.
    /// </summary>
    private static TBrush Frozen<TBrush>(TBrush brush) where TBrush : System.Windows.Freezable
    { brush.Freeze(); return brush; }
}

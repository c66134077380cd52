/*
 * The picture sums behind a watcher script's LANLEVAN.match, find, difference, colorShare,
 * colorStats, average and hue. Every image is a RegionImage of RGBA bytes, four to a pixel; alpha
 * is ignored. Where two images of different sizes are compared, the second is read at the first's
 * size by nearest pixel. Scores run from 0 (nothing alike) to 1 (the same); hues are degrees 0..360.
 */
namespace Lanlevan.Hub.Watchers;

/// <summary>What <see cref="ImageMath.Find"/> compares: colours, grey levels, bright pixels or edges.</summary>
internal enum FindMode { Colour, Gray, Bright, Outline }

internal static class ImageMath
{
    /// <summary>"#RRGGBB" (the '#' may be left out) into its three channels.</summary>
    public static bool TryParseColor(string hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        var text = hex.StartsWith('#') ? hex[1..] : hex;
        if (text.Length != 6 || !int.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out var value))
            return false;
        r = (byte)(value >> 16);
        g = (byte)(value >> 8);
        b = (byte)value;
        return true;
    }

    /// <summary>Mean absolute difference of the colour channels, 0 (same) to 1.</summary>
    public static double Difference(RegionImage a, RegionImage b)
    {
        long total = 0;
        for (var y = 0; y < a.Height; y++)
            for (var x = 0; x < a.Width; x++)
            {
                int i = (y * a.Width + x) * 4, j = At(b, x, y, a);
                total += Math.Abs(a.Pixels[i] - b.Pixels[j]) + Math.Abs(a.Pixels[i + 1] - b.Pixels[j + 1])
                         + Math.Abs(a.Pixels[i + 2] - b.Pixels[j + 2]);
            }
        return a.Width * a.Height == 0 ? 0 : total / (a.Width * a.Height * 3 * 255.0);
    }

    /// <summary>How alike two images are: one minus their <see cref="Difference"/>.</summary>
    public static double Match(RegionImage a, RegionImage b) => 1 - Difference(a, b);

    /// <summary>How well the pixels that pass <paramref name="test"/> line up in the two images.</summary>
    public static double Match(RegionImage a, RegionImage b, Func<byte, byte, byte, bool> test) => Match(a, b, test, test);

    /// <summary>
    /// The overlap of the two masks (pixels of a passing testA, of b passing testB) over their
    /// union; 0 when neither has any.
    /// </summary>
    public static double Match(RegionImage a, RegionImage b, Func<byte, byte, byte, bool> testA, Func<byte, byte, byte, bool> testB)
    {
        int both = 0, either = 0;
        for (var y = 0; y < a.Height; y++)
            for (var x = 0; x < a.Width; x++)
            {
                int i = (y * a.Width + x) * 4, j = At(b, x, y, a);
                bool inA = testA(a.Pixels[i], a.Pixels[i + 1], a.Pixels[i + 2]);
                bool inB = testB(b.Pixels[j], b.Pixels[j + 1], b.Pixels[j + 2]);
                if (inA && inB) both++;
                if (inA || inB) either++;
            }
        return either == 0 ? 0 : both / (double)either;
    }

    /// <summary>Share of pixels whose every channel is within <paramref name="tolerance"/> of the colour.</summary>
    public static double ColorShare(RegionImage image, byte r, byte g, byte b, int tolerance)
    {
        var count = 0;
        var px = image.Pixels;
        for (var i = 0; i + 3 < px.Length; i += 4)
            if (Math.Abs(px[i] - r) <= tolerance && Math.Abs(px[i + 1] - g) <= tolerance && Math.Abs(px[i + 2] - b) <= tolerance)
                count++;
        return px.Length < 4 ? 0 : count / (px.Length / 4.0);
    }

    /// <summary>
    /// Within the area (fractions of the image; all of it when null): the mean colour of the
    /// pixels that pass the test (null when none do), their share of the area, and their mean
    /// lightness ((max + min) / 2, 0..1).
    /// </summary>
    public static (object? Mean, double Share, double Lightness) Stats(
        RegionImage image, Func<byte, byte, byte, bool> test, (double X, double Y, double W, double H)? area)
    {
        var (left, top, right, bottom) = Box(image, area);
        long r = 0, g = 0, b = 0, light = 0;
        int passing = 0, all = 0;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                var i = (y * image.Width + x) * 4;
                byte pr = image.Pixels[i], pg = image.Pixels[i + 1], pb = image.Pixels[i + 2];
                all++;
                if (!test(pr, pg, pb)) continue;
                passing++;
                r += pr; g += pg; b += pb;
                light += Math.Max(pr, Math.Max(pg, pb)) + Math.Min(pr, Math.Min(pg, pb));
            }
        if (passing == 0) return (null, 0, 0);
        object mean = new { r = Math.Round(r / (double)passing, 1), g = Math.Round(g / (double)passing, 1), b = Math.Round(b / (double)passing, 1) };
        return (mean, passing / (double)all, light / (passing * 510.0));
    }

    /// <summary>The mean of each colour channel.</summary>
    public static (double R, double G, double B) Average(RegionImage image)
    {
        long r = 0, g = 0, b = 0;
        var px = image.Pixels;
        for (var i = 0; i + 3 < px.Length; i += 4) { r += px[i]; g += px[i + 1]; b += px[i + 2]; }
        double n = Math.Max(1, px.Length / 4);
        return (Math.Round(r / n, 1), Math.Round(g / n, 1), Math.Round(b / n, 1));
    }

    /// <summary>
    /// A pixel test: hue between <paramref name="from"/> and <paramref name="to"/> degrees
    /// (wrapping through 0 when from is larger), with at least the given saturation and value (0..1).
    /// </summary>
    public static Func<byte, byte, byte, bool> Hue(double from, double to, double sat, double val)
    {
        from = Wrap(from);
        to = Wrap(to);
        return (r, g, b) =>
        {
            var (h, s, v) = Hsv(r, g, b);
            if (s < sat || v < val) return false;
            return from <= to ? h >= from && h <= to : h >= from || h <= to;
        };
    }

    /// <summary>
    /// The circular mean hue of the pixels with at least the given saturation and value, or null
    /// when they are fewer than <paramref name="minShare"/> of the image.
    /// </summary>
    public static double? HueCentre(RegionImage image, double sat, double val, double minShare)
    {
        double sin = 0, cos = 0;
        var count = 0;
        var px = image.Pixels;
        for (var i = 0; i + 3 < px.Length; i += 4)
        {
            var (h, s, v) = Hsv(px[i], px[i + 1], px[i + 2]);
            if (s < sat || v < val) continue;
            sin += Math.Sin(h * Math.PI / 180);
            cos += Math.Cos(h * Math.PI / 180);
            count++;
        }
        if (count == 0 || count < minShare * (px.Length / 4)) return null;
        return Math.Round(Wrap(Math.Atan2(sin, cos) * 180 / Math.PI), 1);
    }

    /// <summary>
    /// A test for the image's own main colour: its <see cref="HueCentre"/> ± 20°, or null when it
    /// has none.
    /// </summary>
    public static Func<byte, byte, byte, bool>? DominantHue(RegionImage image) =>
        HueCentre(image, 0.45, 0.45, 0.04) is { } centre ? Hue(centre - 20, centre + 20, 0.45, 0.45) : null;

    /// <summary>
    /// Looks for the reference in the image: scaled to heights from minHeight to maxHeight (keeping
    /// its shape) and slid over the area (fractions of the image; all of it when null). The score
    /// is the best likeness in the mode's terms; <paramref name="radius"/> is how far (0..100 of
    /// 255) two values may differ and still count as equal. Coarse steps first, then the three
    /// best places are searched again pixel by pixel.
    /// </summary>
    public static FindResult Find(RegionImage image, RegionImage reference, FindMode mode,
        int minHeight, int maxHeight, (double X, double Y, double W, double H)? within, int radius)
    {
        var (left, top, right, bottom) = Box(image, within);
        var plane = Plane(image, mode);
        var best = new FindResult(0, 0, 0, 0, 0);
        if (reference.Width == 0 || reference.Height == 0) return best;

        minHeight = Math.Max(1, minHeight);
        maxHeight = Math.Min(maxHeight, bottom - top);
        var heightStep = Math.Max(1, (maxHeight - minHeight) / 16);
        for (var height = minHeight; height <= maxHeight; height += heightStep)
        {
            var width = Math.Max(1, (int)Math.Round(reference.Width * height / (double)reference.Height));
            if (width > right - left) continue;
            var template = Plane(Scale(reference, width, height), mode);
            var step = Math.Max(1, Math.Min(width, height) / 4);
            // The three best coarse places, each searched again around itself one pixel at a time.
            List<(double Score, int X, int Y)> coarse = [];
            for (var y = top; y + height <= bottom; y += step)
                for (var x = left; x + width <= right; x += step)
                {
                    coarse.Add((Likeness(plane, image.Width, template, width, height, x, y, radius), x, y));
                    if (coarse.Count > 3) coarse.Remove(coarse.MinBy(c => c.Score));
                }
            FindResult here = new(-1, 0, 0, width, height);
            foreach (var (_, cx, cy) in coarse)
                for (var y = Math.Max(top, cy - step); y <= Math.Min(bottom - height, cy + step); y++)
                    for (var x = Math.Max(left, cx - step); x <= Math.Min(right - width, cx + step); x++)
                    {
                        var score = Likeness(plane, image.Width, template, width, height, x, y, radius);
                        if (score > here.Score) here = new(score, x, y, width, height);
                    }
            if (here.Score > best.Score) best = here;
        }
        return best;
    }

    /// <summary>1 minus the mean difference beyond the radius, over at most 24×24 sample points.</summary>
    private static double Likeness(float[][] plane, int stride, float[][] template, int width, int height, int x, int y, int radius)
    {
        var allowed = radius / 255f;
        int stepX = Math.Max(1, width / 24), stepY = Math.Max(1, height / 24);
        double total = 0;
        var count = 0;
        for (var ty = 0; ty < height; ty += stepY)
            for (var tx = 0; tx < width; tx += stepX)
            {
                int i = (y + ty) * stride + x + tx, j = ty * width + tx;
                for (var c = 0; c < plane.Length; c++)
                    total += Math.Max(0, Math.Abs(plane[c][i] - template[c][j]) - allowed);
                count += plane.Length;
            }
        return 1 - total / count;
    }

    /// <summary>The image as the mode's channels, each value 0..1.</summary>
    private static float[][] Plane(RegionImage image, FindMode mode)
    {
        int n = image.Width * image.Height;
        var px = image.Pixels;
        if (mode == FindMode.Colour)
        {
            float[] r = new float[n], g = new float[n], b = new float[n];
            for (var i = 0; i < n; i++) { r[i] = px[i * 4] / 255f; g[i] = px[i * 4 + 1] / 255f; b[i] = px[i * 4 + 2] / 255f; }
            return [r, g, b];
        }
        var gray = new float[n];
        for (var i = 0; i < n; i++) gray[i] = (0.299f * px[i * 4] + 0.587f * px[i * 4 + 1] + 0.114f * px[i * 4 + 2]) / 255f;
        if (mode == FindMode.Bright)
            for (var i = 0; i < n; i++) gray[i] = gray[i] >= 0.5f ? 1 : 0;
        if (mode != FindMode.Outline) return [gray];
        // Outline: the largest step to the right or downward neighbour.
        var edges = new float[n];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var i = y * image.Width + x;
                var across = x + 1 < image.Width ? Math.Abs(gray[i + 1] - gray[i]) : 0;
                var down = y + 1 < image.Height ? Math.Abs(gray[i + image.Width] - gray[i]) : 0;
                edges[i] = Math.Min(1, Math.Max(across, down) * 4);
            }
        return [edges];
    }

    /// <summary>The image read at another size by nearest pixel.</summary>
    private static RegionImage Scale(RegionImage image, int width, int height)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                Array.Copy(image.Pixels, ((y * image.Height / height) * image.Width + x * image.Width / width) * 4, pixels, (y * width + x) * 4, 4);
        return new RegionImage(width, height, pixels);
    }

    /// <summary>Byte offset in <paramref name="b"/> of the pixel matching (x, y) of an image the size of <paramref name="a"/>.</summary>
    private static int At(RegionImage b, int x, int y, RegionImage a) =>
        ((y * b.Height / a.Height) * b.Width + x * b.Width / a.Width) * 4;

    /// <summary>An area in fractions as pixel bounds inside the image (right and bottom exclusive).</summary>
    private static (int Left, int Top, int Right, int Bottom) Box(RegionImage image, (double X, double Y, double W, double H)? area)
    {
        var (x, y, w, h) = area ?? (0, 0, 1, 1);
        int left = Math.Clamp((int)Math.Round(x * image.Width), 0, image.Width);
        int top = Math.Clamp((int)Math.Round(y * image.Height), 0, image.Height);
        int right = Math.Clamp((int)Math.Round((x + w) * image.Width), left, image.Width);
        int bottom = Math.Clamp((int)Math.Round((y + h) * image.Height), top, image.Height);
        return (left, top, right, bottom);
    }

    private static double Wrap(double degrees) => ((degrees % 360) + 360) % 360;

    /// <summary>Hue in degrees, saturation and value 0..1.</summary>
    private static (double H, double S, double V) Hsv(byte r, byte g, byte b)
    {
        int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double delta = max - min;
        double h = delta == 0 ? 0
            : max == r ? 60 * (((g - b) / delta + 6) % 6)
            : max == g ? 60 * ((b - r) / delta + 2)
            : 60 * ((r - g) / delta + 4);
        return (h, max == 0 ? 0 : delta / max, max / 255.0);
    }
}

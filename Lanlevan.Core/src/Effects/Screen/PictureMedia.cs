/*
 * Decodes a picture once into premultiplied BGRA and publishes it: as one still frame, as one
 * alpha-only shape mask, or, for a gif of several frames, as an endless loop of composited frames.
 * In the loop every gif frame is drawn onto a shared canvas at its offset, published as a copy,
 * held for its delay, then disposed as the gif asks before the next is drawn. The mask is built
 * from alpha minus luminance, stretched to full range, then averaged down to a small grid and
 * blurred with repeated box filters. Length reads only frame delays, using the same rules as
 * playback, so both agree.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanlevan.Core.Effects.Screen;

/// <summary>
/// The first frame of a picture, which is all a png or a jpeg ever has, and all the
/// frames of an animated gif drawn over the canvas the gif says it's on — because
/// a gif's pieces of a frame are drawn where it puts them and left transparent
/// everywhere around them, so what each frame looks like depends on the last one, and
/// what it was allowed to erase.
///
/// Only a gif is played as an animation; any other picture shows its first frame.
///
/// A picture is decoded straight through into pixels and held, so playing it
/// doesn't decode anything again.
/// </summary>
internal sealed class PictureMedia : MediaSource
{
    /// <summary>
    /// The longest side of the blurred mask grid.
    /// </summary>
    private const int MaskSide = 160;

    public override bool IsVideo => false;
    private readonly string _file;
    private readonly double? _mask;

    /// <summary>
    /// Runs its decoding on an STA thread, which the base class sets up for it.
    /// </summary>
    public PictureMedia(string file, double? mask = null) : base(sta: true)
    {
        _file = file;
        _mask = mask;
    }

    protected override void Decode()
    {
        // OnLoad reads the whole image when the decoder is created, so the frames can be used
        // later from this thread.
        var decoder = BitmapDecoder.Create(
            new Uri(_file),
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
            throw new InvalidDataException("the file has no picture in it");

        // Only a gif with more than one frame is played as an animation.
        var animated = decoder is GifBitmapDecoder && decoder.Frames.Count > 1;

        if (_mask is { } softness)
        {
            // The picture's shape, drawn once as a single frame.
            var (alpha, maskWidth, maskHeight) = Mask(Scaled(decoder.Frames[0]), softness);
            // Width and Height are set before Opened, because Start returns as soon as it is set
            // and Rent sizes buffers from them.
            Width = maskWidth;
            Height = maskHeight;
            Opened();
            var frame = Rent();
            Buffer.BlockCopy(alpha, 0, frame, 0, alpha.Length);
            Publish(frame);
            return;
        }

        if (!animated)
        {
            var frame = Scaled(decoder.Frames[0]);
            Width = frame.PixelWidth;
            Height = frame.PixelHeight;
            Opened();
            var pixels = Rent();
            frame.CopyPixels(pixels, Width * 4, 0);
            // A still picture is published once and the thread ends; the frame waits in the slot
            // until the effect takes it.
            Publish(pixels);
            return;
        }

        var (canvasWidth, canvasHeight) = CanvasSize(decoder);
        Width = canvasWidth;
        Height = canvasHeight;
        Opened();
        // Kept here and copied into a fresh buffer for every frame, so the published frames never
        // share memory with the canvas.
        var canvas = new byte[canvasWidth * canvasHeight * 4];

        // Decoded once, ahead of time, rather than each time around the loop.
        var frames = decoder.Frames
            .Select(f => (pixels: PictureMedia.Pbgra(f), info: PictureMedia.FrameInfo.Of(f)))
            .ToList();

        while (!Stopping)
        {
            // Each pass round starts from a transparent canvas, so every loop looks the same as
            // the first.
            Array.Clear(canvas);
            foreach (var ((pictureBytes, pictureWidth, pictureHeight), info) in frames)
            {
                if (Stopping) return;
                // Taken before drawing because RestorePrevious returns to the canvas as it was
                // before this frame.
                var restore = info.Disposal == DisposalMethods.RestorePrevious
                    ? (byte[])canvas.Clone()
                    : null;

                Draw(canvas, canvasWidth, canvasHeight, (pictureBytes, pictureWidth, pictureHeight), info);
                var frame = Rent();
                Buffer.BlockCopy(canvas, 0, frame, 0, canvas.Length);
                Publish(frame);
                Pause(info.Delay);

                // Any other disposal leaves the frame where it is for the next one to draw over.
                switch (info.Disposal)
                {
                    case DisposalMethods.RestoreBackground:
                        // The background is treated as transparent: only this frame's rectangle is
                        // cleared.
                        Clear(canvas, canvasWidth, canvasHeight, info);
                        break;
                    case DisposalMethods.RestorePrevious when restore is not null:
                        Buffer.BlockCopy(restore, 0, canvas, 0, canvas.Length);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The picture's shape, turned into alpha: how far each pixel's own alpha is above
    /// its brightness, stretched to the whole range and, for a softness above zero,
    /// shrunk to at most <see cref="MaskSide"/> pixels on the side and blurred. Only the
    /// alpha byte of each pixel in the result is set.
    /// </summary>
    internal static (byte[] Alpha, int Width, int Height) Mask(BitmapSource picture, double softness)
    {
        var width = picture.PixelWidth;
        var height = picture.PixelHeight;
        var source = new byte[width * height * 4];
        picture.CopyPixels(source, width * 4, 0);

        // How much of the shape each pixel is: its alpha less its brightness, so a cut-out
        // picture keeps its own shape and a dark figure on a white background becomes one.
        var shape = new float[width * height];
        {
            var s = 0;
            var l = 0;
            while (s < shape.Length)
            {
                // Bytes are in B, G, R order, so the smallest weight goes on blue; opaque white
                // gives 1 - 1 = 0, opaque black 1 - 0 = 1, and fully transparent 0.
                var luminance = (0.0722f * source[l] + 0.7152f * source[l + 1] + 0.2126f * source[l + 2]) / 255;
                shape[s] = Math.Clamp(source[l + 3] / 255f - luminance, 0, 1);
                s++;
                l += 4;
            }
        }

        // Stretched to the whole range, unless it's nearly flat: a picture with next to
        // no difference in it doesn't get stretched out into noise.
        var darkest = shape.Min();
        var lightest = shape.Max();
        // For example, values from 0.2 to 0.8 become 0 to 1, with 0.5 staying 0.5.
        if (lightest - darkest > 0.05f)
            for (var i = 0; i < shape.Length; i++)
                shape[i] = (shape[i] - darkest) / (lightest - darkest);

        // The blur is done at a small fixed size rather than the picture's own, so its
        // cost doesn't grow with the picture.
        var maskWidth = width;
        var maskHeight = height;
        softness = Math.Clamp(softness, 0, 1);
        if (softness > 0.001)
        {
            // An 800 by 400 picture gives scale 0.2 and a 160 by 80 grid; smaller pictures keep
            // their size.
            var scale = Math.Min(1, (double)MaskSide / Math.Max(width, height));
            maskWidth = Math.Max(1, (int)Math.Round(width * scale));
            maskHeight = Math.Max(1, (int)Math.Round(height * scale));

            var small = new float[maskWidth * maskHeight];
            var samples = new int[maskWidth * maskHeight];
            for (var y = 0; y < height; y++)
            {
                // Integer division maps each source pixel to a grid cell, and each cell becomes
                // the mean of the pixels mapped to it.
                var targetRow = Math.Min(maskHeight - 1, y * maskHeight / height);
                for (var x = 0; x < width; x++)
                {
                    var target = targetRow * maskWidth + Math.Min(maskWidth - 1, x * maskWidth / width);
                    small[target] += shape[y * width + x];
                    samples[target]++;
                }
            }
            for (var i = 0; i < small.Length; i++) small[i] /= Math.Max(1, samples[i]);

            // Softness 1 on a 160 side gives 160 / 16 / 1.7 ≈ 5.9, so radius 6; softness 0.5 gives
            // 3; never below 1.
            var radius = Math.Max(1, (int)Math.Round(softness * Math.Max(maskWidth, maskHeight) / 16.0 / 1.7));
            // Three passes: a single box filter leaves a hard edge around the subject,
            // three each way come close to a gaussian.
            for (var pass = 0; pass < 3; pass++)
            {
                small = BoxBlur(small, maskWidth, maskHeight, radius, horizontal: true);
                small = BoxBlur(small, maskWidth, maskHeight, radius, horizontal: false);
            }
            shape = small;
        }

        var alpha = new byte[maskWidth * maskHeight * 4];
        for (var i = 0; i < shape.Length; i++)
            alpha[i * 4 + 3] = (byte)Math.Round(Math.Clamp(shape[i], 0f, 1f) * 255);

        return (alpha, maskWidth, maskHeight);
    }

    /// <summary>
    /// Blurs each row or each column with a window of 2 × radius + 1, reading past the edges as the
    /// edge value, so a border isn't darkened.
    /// </summary>
    private static float[] BoxBlur(float[] from, int width, int height, int radius, bool horizontal)
    {
        var to = new float[from.Length];
        var lines = horizontal ? height : width;
        var length = horizontal ? width : height;
        var window = radius * 2 + 1;
        for (var line = 0; line < lines; line++)
        {
            float At(int l)
            {
                l = Math.Clamp(l, 0, (horizontal ? width : height) - 1);
                return horizontal ? from[line * width + l] : from[l * width + line];
            }
            var sum = 0f;
            // Builds the first window, centred on position 0.
            for (var i = -radius; i <= radius; i++) sum += At(i);
            for (var i = 0; i < length; i++)
            {
                if (horizontal) to[line * width + i] = sum / window; else to[i * width + line] = sum / window;
                // Slides the window one place by adding the value entering it and taking away the
                // one leaving it, keeping each step constant-time whatever the radius.
                sum += At(i + radius + 1) - At(i - radius);
            }
        }
        return to;
    }

    /// <summary>How long a gif runs for once around, without drawing any of it. Anything
    /// that isn't a gif, and a gif of a single frame, has no length.</summary>
    public static TimeSpan? Length(string file)
    {
        // Decided by extension alone, as IsVideoFile is.
        if (!file.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) return null;
        using var stream = File.OpenRead(file);
        var decoder = BitmapDecoder.Create(
            stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count < 2) return null;
        // Three frames saying 0, 5 and 1 hundredths play 100, 50 and 100 ms, so 250 ms in all.
        return TimeSpan.FromTicks(decoder.Frames.Sum(f => FrameInfo.Of(f).Delay.Ticks));
    }

    /// <summary>
    /// Scaled down so neither side is over <see cref="MediaSource.MaxSide"/>, and
    /// converted to premultiplied BGRA.
    /// </summary>
    private static BitmapSource Scaled(BitmapSource source)
    {
        var largest = Math.Max(source.PixelWidth, source.PixelHeight);
        if (largest > MaxSide)
        {
            // A 7680 by 4320 picture is halved to 3840 by 2160.
            var scale = (double)MaxSide / largest;
            source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        }
        // Pbgra32 is four bytes a pixel, matching the Width × 4 stride used when copying pixels
        // out.
        return new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
    }

    private static (byte[] Pixels, int Width, int Height) Pbgra(BitmapFrame frame)
    {
        var bitmap = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
        return (pixels, bitmap.PixelWidth, bitmap.PixelHeight);
    }

    private static (int Width, int Height) CanvasSize(BitmapDecoder decoder)
    {
        try
        {
            // The gif's own logical screen size, when its metadata has one that isn't zero.
            if (decoder.Metadata is { } meta
                && meta.GetQuery("/logscrdesc/Width") is ushort width
                && meta.GetQuery("/logscrdesc/Height") is ushort height
                && width > 0 && height > 0)
                return (width, height);
        }
        catch (Exception) { }
        // No logical screen descriptor: the frames between them cover all of what's
        // drawn anywhere, which is close enough when there's no background to matter.
        var frames = decoder.Frames.Select(FrameInfo.Of).ToList();
        // Each frame's right and bottom edges, at least one pixel either way.
        return (Math.Max(1, frames.Max(i => i.Left + i.Width)), Math.Max(1, frames.Max(i => i.Top + i.Height)));
    }

    private static void Draw(
        byte[] canvas, int width, int height, (byte[] Pixels, int Width, int Height) picture, FrameInfo info)
    {
        for (var row = 0; row < picture.Height; row++)
        {
            var y = info.Top + row;
            if (y < 0 || y >= height) continue;
            for (var column = 0; column < picture.Width; column++)
            {
                var x = info.Left + column;
                if (x < 0 || x >= width) continue;
                var from = (row * picture.Width + column) * 4;
                // Fully transparent pixels are skipped so whatever is already on the canvas shows
                // through; any other pixel replaces the canvas pixel as it is, without blending.
                if (picture.Pixels[from + 3] == 0) continue;
                Buffer.BlockCopy(picture.Pixels, from, canvas, (y * width + x) * 4, 4);
            }
        }
    }

    private static void Clear(byte[] canvas, int width, int height, FrameInfo info)
    {
        // The frame's rectangle is cut to the canvas, so a frame placed partly off it clears only
        // what lies inside.
        for (var row = Math.Max(0, info.Top);
             row < Math.Min(height, info.Top + info.Height); row++)
        {
            var from = Math.Max(0, info.Left);
            var to = Math.Min(width, info.Left + info.Width);
            if (to <= from) continue;
            Array.Clear(canvas, (row * width + from) * 4, (to - from) * 4);
        }
    }

    /// <summary>A gif's disposal methods, as its graphics control extension numbers them.</summary>
    private static class DisposalMethods
    {
        public const int NotSpecified = 0;
        public const int RestoreBackground = 2;
        public const int RestorePrevious = 3;
    }

    /// <summary>One frame's place, how it's disposed of, and how long it stays. The
    /// delay is in hundredths of a second like everything else a gif's graphics control
    /// says: a gif that says zero or one gets 100 ms rather than playing flat out.</summary>
    private readonly record struct FrameInfo(int Left, int Top, int Width, int Height, int Disposal, TimeSpan Delay)
    {
        public static FrameInfo Of(BitmapFrame frame)
        {
            var meta = frame.Metadata as BitmapMetadata;
            int Number(string query, int fallback)
            {
                // A missing or unreadable value falls back rather than stopping the gif from
                // playing.
                try { return meta?.GetQuery(query) is { } value ? Convert.ToInt32(value) : fallback; }
                catch (Exception) { return fallback; }
            }
            // A frame without a delay gets 10 hundredths, so 100 ms.
            var hundredths = Number("/grctlext/Delay", 10);
            return new FrameInfo(
                Number("/imgdesc/Left", 0),
                Number("/imgdesc/Top", 0),
                Number("/imgdesc/Width", frame.PixelWidth),
                Number("/imgdesc/Height", frame.PixelHeight),
                Number("/grctlext/Disposal", DisposalMethods.NotSpecified),
                TimeSpan.FromMilliseconds((hundredths < 2 ? 10 : hundredths) * 10));
        }
    }
}

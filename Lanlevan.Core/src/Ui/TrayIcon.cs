/*
 * Converts a PNG logo stream into a tray-sized Icon through a fixed chain. OpaqueBounds finds the
 * crop, Bolder rescales that crop to 256 pixels tall and dilates it, and Sticker pads it and lays
 * a dark backing behind it. FromPng then shrinks the result into a square bitmap sized from the
 * system DPI. Every stage passes 32bpp premultiplied BGRA data, packed so pixels index as (y *
 * width + x) * 4 + channel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Lanlevan.Core.Ui;

/// <summary>
/// Builds the tray "dot" from the same logo PNG the window header uses: bolder, with a
/// drop-shadow sticker around it — the usual look for a logo shrunk to tray size. The
/// painted octagon is a hand copy of the mark; this is the mark itself.
/// </summary>
public static class TrayIcon
{
    /// <summary>
    /// Must outlast the 16px tray: the shape is grown in full 256px space, where the base
    /// diameter is plenty faithful, and GDI+ then folds it down to tray size itself.
    /// Boldening does that resampling blurry, which is what the rest of the code undoes.
    /// </summary>
    private const int WorkingHeight = 256;

    /// <summary>Pixel radius of the boldening, in working space.</summary>
    private const int Thicken = 2;

    /// <summary>Space left around the shape for the sticker.</summary>
    private const int Rim = 14;

    /// <summary>
    /// A near-black, fully opaque fill for the backing; Paint writes it as B, G, R, A bytes to
    /// match the in-memory order of 32bpp pixels.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(255, 25, 25, 25);

    /// <summary>
    /// Returns the system DPI, where 96 means 100% scaling, which is why FromPng divides by 96.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>Frees an icon handle this class created.</summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// An icon for the exact tray size in effect, value-copied and GDI-owned, so the caller
    /// frees it. Corners come out of the logo's alpha channel and clamp to that size.
    /// </summary>
    public static Icon FromPng(Stream png)
    {
        // The stages must run in this order, since each consumes the previous bitmap; each using
        // disposes its bitmap only after GetHicon has built the new icon handle.
        using var logo = new Bitmap(png);
        using var artwork = Bolder(logo, OpaqueBounds(logo));
        using var sticker = Sticker(artwork);

        // The bolder pass draws into a full-resolution buffer, so even tiny source art
        // arrives well resolved.
        var source = new Rectangle(0, 0, sticker.Width, sticker.Height);

        // Small-icon size, scaled to the system DPI.
        const int logicalSmallIcon = 16;
        // Rounded to whole pixels: 96 DPI gives 16, 120 DPI gives 20, 144 DPI gives 24.
        int size = (int)Math.Round(logicalSmallIcon * GetDpiForSystem() / 96.0);

        using var window = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(window))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Uniform scale, never stretched: the sticker is round and has to stay round.
            double fit = Math.Min((double)size / source.Width, (double)size / source.Height);
            // Worked example: a 300x200 crop becomes a 388x260 bolder buffer and a 416x288
            // sticker; at size 24, fit = min(24/416, 24/288) ≈ 0.0577, so w = 24 and h ≈ 16.6,
            // centred with about 3.7 transparent pixels above and below.
            float w = (float)(source.Width * fit);
            float h = (float)(source.Height * fit);
            g.DrawImage(sticker, new RectangleF((size - w) / 2f, (size - h) / 2f, w, h),
                source, GraphicsUnit.Pixel);
        }

        // GetHicon: the bitmap's own alpha channel survived the round-trip
        // (FromHbitmap mangles it to black, which is why the window icon uses HICON)
        IntPtr hicon = window.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(hicon);
            return (Icon)borrowed.Clone();
        }
        finally { DestroyIcon(hicon); }
    }

    /// <summary>
    /// Redraws the artwork at 1:1 and spreads every opaque pixel's colour through a
    /// 5×5 neighbourhood while lifting alpha to that pixel's maximum.
    ///
    /// Alpha-weighted filtering can't do this: the logo's fine lines are mostly semi-transparent
    /// pixels against opaque black (partial coverage from the source's own downscale), and
    /// weighting by alpha treats those as near-black — so the lines actually thinned out,
    /// which is what a dark logo on a dark tray looks like. This version takes the maximum
    /// over *opacity* alone and carries colour along with it, so partial coverage lifts
    /// exactly like solid ink.
    /// </summary>
    private static Bitmap Bolder(Bitmap original, Rectangle content)
    {
        const int size = WorkingHeight;

        // Work at the artwork's own aspect, never stretched square: a cover-logo that loses
        // its 3:2 shape into a square under here would come back squashed.
        int workW = (int)Math.Round(content.Width * ((double)size / content.Height));

        // The height is fixed at 256 and the width follows the crop's aspect, so a 300x200 crop
        // gives workW = round(300 * 256 / 200) = 384. The Thicken margin on every side lets the
        // dilation grow past the art's edges unclipped, giving a 388x260 buffer.
        using var expanded = new Bitmap(
            workW + Thicken * 2, size + Thicken * 2, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(expanded))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(original, new Rectangle(Thicken, Thicken, workW, size), content,
                GraphicsUnit.Pixel);
        }

        // Read returns packed premultiplied BGRA bytes, so channel 3 of each pixel is alpha.
        byte[] pixels = Read(expanded);
        int width = expanded.Width, height = expanded.Height;
        // Separate buffers keep the passes apart: growA holds the row result and growB the column
        // result, so no pass reads a value it has already widened.
        var growA = new byte[pixels.Length];
        var growB = new byte[pixels.Length];

        // two separable 1D max passes: horizontal, then vertical, each sweeping all four
        // channels so colour travels with opacity.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                for (int c = 0; c < 4; c++)
                {
                    // Each channel independently takes its largest value within Thicken pixels,
                    // clamped at the borders. Because the data is premultiplied, every colour byte
                    // is at most its own alpha, so the per-channel maxima still form a valid
                    // premultiplied pixel. A row max followed by a column max equals the max over
                    // the square.
                    byte best = 0;
                    for (int n = Math.Max(0, x - Thicken); n <= Math.Min(width - 1, x + Thicken); n++)
                        best = Math.Max(best, pixels[(y * width + n) * 4 + c]);
                    growA[(y * width + x) * 4 + c] = best;
                }

        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                for (int c = 0; c < 4; c++)
                {
                    byte best = 0;
                    for (int n = Math.Max(0, y - Thicken); n <= Math.Min(height - 1, y + Thicken); n++)
                        best = Math.Max(best, growA[(n * width + x) * 4 + c]);
                    growB[(y * width + x) * 4 + c] = best;
                }

        var output = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        var bits = output.LockBits(new Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < height; y++)
                Marshal.Copy(growB, y * width * 4, bits.Scan0 + y * bits.Stride, width * 4);
        }
        finally { output.UnlockBits(bits); }
        return output;
    }

    /// <summary>
    /// Colours the whole fill black — every pixel where the shape *might* be painted —
    /// whether or not it's actually drawn, then lays the claw (it's outline-only, so the
    /// backdrop shows through between lines).
    ///
    /// Painting by pixels-near-shape instead of painted-shape-pixels is what keeps the
    /// rounded outline at a constant width. Where the outline steps (one column wider than
    /// the row above it), pixels painted only by the *previous* row used to show through by
    /// themselves one pixel wide — which is what makes a round shape read as a staircase.
    /// </summary>
    private static Bitmap Sticker(Bitmap logo)
    {
        // Rim pixels of padding go on every side, so 388x260 art becomes a 416x288 sticker with
        // the art at offset (Rim, Rim).
        int width = logo.Width + Rim * 2, height = logo.Height + Rim * 2;
        byte[] art = Read(logo);

        // A pixel counts as shape only when its alpha exceeds 100 of 255. Fainter pixels neither
        // block the flood fill nor anchor the backing.
        var mask = new bool[width * height];
        for (int y = 0; y < logo.Height; y++)
            for (int x = 0; x < logo.Width; x++)
                mask[(y + Rim) * width + x + Rim] = art[(y * logo.Width + x) * 4 + 3] > 100;

        // pixels far enough from the shape to stay transparent
        var backdrop = new bool[width * height];
        // The flood fill is seeded from every border pixel and marks the non-shape pixels
        // reachable from outside. Holes enclosed by the shape, such as a letter's counter, stay
        // non-backdrop and end up painted with Ink. Duplicate seeds, like the corners, are
        // absorbed by the visited check.
        var queue = new Queue<int>();
        for (int x = 0; x < width; x++) { queue.Enqueue(x); queue.Enqueue((height - 1) * width + x); }
        for (int y = 0; y < height; y++) { queue.Enqueue(y * width); queue.Enqueue(y * width + width - 1); }
        while (queue.Count > 0)
        {
            int p = queue.Dequeue();
            if (backdrop[p] || mask[p]) continue;
            backdrop[p] = true;
            int px = p % width;
            if (px > 0) queue.Enqueue(p - 1);
            if (px < width - 1) queue.Enqueue(p + 1);
            if (p >= width) queue.Enqueue(p - width);
            if (p < width * (height - 1)) queue.Enqueue(p + width);
        }

        // a pixel is filled if it is part of the shape, or lies within Rim of it along its
        // row, scanning the row from both ends.
        bool[] filled = new bool[width * height];
        for (int y = 0; y < height; y++)
        {
            // The sentinel keeps gap too far away to fill anything before the row's first
            // non-backdrop pixel. The forward pass fills backdrop within Rim to the right of the
            // shape. The backward pass marks non-backdrop pixels themselves and fills within Rim
            // to their left.
            int gap = -1_000_000;
            for (int x = 0; x < width; x++)
            {
                if (!backdrop[y * width + x]) gap = x;
                    else if (x - gap <= Rim) filled[y * width + x] = true;
            }
            gap = 1_000_000;
            for (int x = width - 1; x >= 0; x--)
            {
                if (!backdrop[y * width + x]) { gap = x; filled[y * width + x] = true; }
                    else if (gap - x <= Rim) filled[y * width + x] = true;
            }
        }

        var shape = new byte[width * height * 4];
        void Paint(int p)
        {
            shape[p * 4] = Ink.B; shape[p * 4 + 1] = Ink.G; shape[p * 4 + 2] = Ink.R; shape[p * 4 + 3] = 255;
        }

        // A pixel is painted when a filled pixel lies within Rim above or below it, itself
        // included at distance 0. With the row pass, this inks every pixel inside a 29x29 square
        // around any non-backdrop pixel. Pixels left unpainted stay all-zero, which is
        // transparent.
        for (int x = 0; x < width; x++)
        {
            int gap = -1_000_000;
            for (int y = 0; y < height; y++)
            {
                if (filled[y * width + x]) gap = y;
                if (y - gap <= Rim) Paint(y * width + x);
            }
            gap = 1_000_000;
            for (int y = height - 1; y >= 0; y--)
            {
                if (filled[y * width + x]) gap = y;
                if (gap - y <= Rim) Paint(y * width + x);
            }
        }

        var output = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        var bits = output.LockBits(new Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < height; y++)
                Marshal.Copy(shape, y * width * 4, bits.Scan0 + y * bits.Stride, width * 4);
        }
        finally { output.UnlockBits(bits); }

        using (var g = Graphics.FromImage(output))
        {
            // SourceOver blends the premultiplied logo onto the opaque ink, so its
            // semi-transparent edge pixels darken toward Ink rather than punching through it.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            g.DrawImageUnscaled(logo, Rim, Rim);
        }
        return output;
    }

    /// <summary>
    /// LockBits converts whatever the source format is to premultiplied 32bpp. Rows are copied one
    /// at a time because Stride may include padding beyond width * 4.
    /// </summary>
    private static byte[] Read(Bitmap bitmap)
    {
        int width = bitmap.Width;
        var pixels = new byte[width * bitmap.Height * 4];
        var bits = bitmap.LockBits(new Rectangle(0, 0, width, bitmap.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < bitmap.Height; y++)
                Marshal.Copy(bits.Scan0 + y * bits.Stride, pixels, y * width * 4, width * 4);
        }
        finally { bitmap.UnlockBits(bits); }
        return pixels;
    }

    /// <summary>
    /// The source artwork is line art on transparency with little in the way of margin —
    /// squaring and filtering it as-is gives the tray icon error noise along its whole edge,
    /// which is what showed up as tiny black dots.
    ///
    /// Takes the opaque keys' bounding box directly rather than Alpha > 32: the source
    /// blends its line coverage into a softened edge that runs well past core opacity, and
    /// a >32 cut clipped the top of the line art — which is what shaved the apex of "q"
    /// when squaring's cover-crop then shifted the fit window downward. Rim space counters
    /// that at the Sticker step below, so taking everything opaque is safe here.
    /// </summary>
    private static Rectangle OpaqueBounds(Bitmap bitmap)
    {
        // The bounds start inverted so the first pixel with any alpha sets all four; right stays
        // -1 only when every pixel has zero alpha.
        int left = bitmap.Width, right = -1, top = bitmap.Height, bottom = -1;
        var bits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            var row = new byte[bits.Stride];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, bits.Stride);
                for (int x = 0; x < bitmap.Width; x++)
                {
                    if (row[x * 4 + 3] == 0) continue;
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
            }
        }
        finally { bitmap.UnlockBits(bits); }

        // FromLTRB takes exclusive right and bottom edges, hence the +1: one opaque pixel at (5,
        // 7) gives a 1x1 rectangle there. A fully transparent image falls back to the whole
        // bitmap.
        return right < 0
            ? new Rectangle(0, 0, bitmap.Width, bitmap.Height)
            : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }
}

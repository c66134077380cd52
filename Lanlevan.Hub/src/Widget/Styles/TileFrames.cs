/*
 * Decodes animated covers and keeps them cheap to show again. First frames go into an unbounded
 * still cache and full frame lists into a two-entry most-recently-used list, both behind one lock
 * that is never held while decoding. PlayInto opens a Player on the thread pool, paints its buffer
 * into a bitmap sized in device pixels, and calls Start, whose background loop advances a frame
 * through Next and marshals each write to the dispatcher. Loaded and Unloaded on the image start
 * and stop that loop. A player disposes itself when its loop ends, so a new one is opened each
 * time the image comes back.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// A tile's moving cover: the still a thumbnail shows, the decoded frames of an animated cover, and a player that
/// composites the animation into a live image while it is on screen.
/// </summary>
public static partial class TileFrames
{
    private const int MaxSide = 360;        // the widest it is ever drawn, so larger is wasted memory

    private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(40);

    /// <summary>Thumbnails do not animate, so a re-laid-out gallery must not decode the same cover again and again.</summary>
    private static readonly Dictionary<string, BitmapSource> Stills = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the last two animations are kept: decoding can take a while and the same cover is asked for more than
    /// once, but remembering every animation would hold all their frames in memory.
    /// </summary>
    private static readonly List<(string File, IReadOnlyList<Frame> Frames)> Animations = [];

    /// <summary>
    /// Held only around cache lookups and inserts, never around Decode, so one slow decode does not
    /// block other callers' cache hits.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>The cover's first frame — what a tile shows while it is offscreen. Thread-safe, cached.</summary>
    public static BitmapSource? Still(string file)
    {
        // Built outside the lock because it reads the file's write time from disk.
        var key = Key(file);
        lock (Gate)
        {
            if (Stills.TryGetValue(key, out var cached)) { return cached; }
        }

        // Still passes 1 to Decode where All passes int.MaxValue. A file that yields nothing
        // returns null and leaves nothing cached, so the next call tries again.
        var first = Decode(file, 1)?.FirstOrDefault();
        if (first is null) { return null; }

        lock (Gate) { Stills[key] = first.Image; }
        return first.Image;
    }

    /// <summary>
    /// Every frame, with how long each stays. Cached under the same key a thumbnail uses.
    /// </summary>
    public static IReadOnlyList<Frame>? All(string file)
    {
        var key = Key(file);
        lock (Gate)
        {
            // Example: with A then B cached, asking for A reorders the list to B, A. Decoding C
            // then gives B, A, C, and the trim below drops B.
            var at = Animations.FindIndex(entry => entry.File == key);
            if (at >= 0)
            {
                var entry = Animations[at];
                Animations.RemoveAt(at);    // moved to the end, so this is what is kept when something has to go
                Animations.Add(entry);
                return entry.Frames;
            }
        }

        var frames = Decode(file, int.MaxValue);
        if (frames is null || frames.Count <= 0) { return null; }

        lock (Gate)
        {
            Animations.Add((key, frames));
            // Index 0 is always the least recently used entry, because hits and new entries both
            // go to the end.
            while (Animations.Count > 2) { Animations.RemoveAt(0); }
        }
        return frames;
    }

    /// <summary>
    /// Keyed on what is saved rather than where it came from: the file can be replaced without its path changing, and
    /// the image cache must not hand back the first version forever.
    /// </summary>
    private static string Key(string file) => file + "|" + File.GetLastWriteTimeUtc(file).Ticks;

    /// <summary>The picture scaled down so its longer side is at most <see cref="MaxSide"/>. Frozen.</summary>
    private static BitmapSource Small(BitmapSource picture)
    {
        // Example: 720×480 gives scale 360/720 = 0.5 and a 360×240 copy. 200×100 gives min(1, 1.8)
        // = 1, and the picture itself is frozen and returned.
        var scale = Math.Min(1, MaxSide / (double)Math.Max(picture.PixelWidth, picture.PixelHeight));
        var small = scale < 1
            ? new WriteableBitmap(new TransformedBitmap(picture, new ScaleTransform(scale, scale)))
            : picture;
        small.Freeze();
        return small;
    }

    /// <summary>
    /// Plays the cover inside a live image at the size it is drawn. Playing starts when the image is loaded, stops
    /// when it is unloaded, and starts again on the next Loaded.
    /// </summary>
    public static async Task<bool> PlayInto(Image image, string file, double width, double height)
    {
        // Converts the layout size to device pixels. Example: a 180-wide tile at DpiScaleX 1.5
        // asks the player for 270 pixels.
        var dpi = VisualTreeHelper.GetDpi(image).DpiScaleX;    // the DPI the card runs at
        // Opening happens on the thread pool to keep the UI thread free. A null player means the
        // file cannot be played: the caller gets false and image.Source is left untouched.
        var play = await Task.Run(() => Player.Open(file, width * dpi, height * dpi));
        if (play is null) { return false; }

        // Pbgra32 is the layout Buffer holds, so the stride is width times four bytes. The buffer
        // is written once before playing starts so the image is not blank meanwhile.
        var bitmap = new WriteableBitmap(play.Width, play.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, play.Width, play.Height), play.Buffer, play.Width * 4, 0);
        image.Source = bitmap;
        // Captured by Show and Stop so that each Loaded or Unloaded acts on whichever player is
        // current. An image not yet loaded keeps the bitmap but gets its player only on its first
        // Loaded.
        Player? running = play;
        if (image.IsLoaded) { running.Start(image, bitmap); }
        else { running.Dispose(); }

        async void Show(object _, RoutedEventArgs _1)
        {
            // A player still running, as when Loaded is raised twice without an Unloaded between,
            // needs nothing. Once its loop has ended, Stopped is true and a new player is opened
            // from the file.
            if (running is { Stopped: false }) { return; }
            var begun = await Task.Run(() => Player.Open(file, width * dpi, height * dpi));
            running = begun;

            // A player of another size would write pixels the bitmap cannot take, and an image unloaded meanwhile
            // has nothing to animate.
            if (begun is null || !image.IsLoaded || begun.Width != bitmap.PixelWidth || begun.Height != bitmap.PixelHeight) { begun?.Dispose(); return; }
            begun.Start(image, bitmap);
        }

        // This only asks the loop to end. The player disposes itself in Start's finally once its
        // current await returns.
        void Stop(object _, RoutedEventArgs _1) => running?.Stop();

        image.Loaded += Show;
        image.Unloaded += Stop;
        return true;
    }

    /// <summary>A decoded frame and how long it stays on screen.</summary>
    public sealed record Frame(BitmapSource Image, TimeSpan Delay);

    /// <summary>A compositor being driven a frame at a time while the card is on screen.</summary>
    private sealed partial class Player : IDisposable
    {
        private readonly Api _api;
        private readonly GCHandle _bytes;
        private readonly int _canvasWidth;
        private readonly int _canvasHeight;
        private IntPtr _decoder;
        private int _before;

        private Player(Api api, GCHandle bytes, IntPtr decoder, int canvasWidth, int canvasHeight, int width, int height)
        {
            _api = api;
            _bytes = bytes;
            _decoder = decoder;
            _canvasWidth = canvasWidth;
            _canvasHeight = canvasHeight;
            Width = width;
            Height = height;
            // Four bytes per pixel in the same premultiplied BGRA order as the bitmap, so a whole
            // frame goes to the bitmap in one WritePixels.
            Buffer = new byte[width * height * 4];
        }

        /// <summary>
        /// Volatile because Stop and the dispatcher callback touch it on the UI thread while the
        /// loop reads it on the thread pool.
        /// </summary>
        private volatile bool _stop;

        public int Width { get; }

        public int Height { get; }

        public byte[] Buffer { get; }

        public bool Stopped => _stop;

        /// <summary>
        /// Box-filters the composited canvas down to the player's size into <see cref="Buffer"/>; a straight copy when
        /// the sizes match.
        /// </summary>
        private unsafe void Shrink(byte* source)
        {
            var fromWidth = _canvasWidth;
            var fromHeight = _canvasHeight;
            var toWidth = Width;
            var toHeight = Height;
            if (toWidth == fromWidth && toHeight == fromHeight)
            {
                Marshal.Copy((IntPtr)source, Buffer, 0, Buffer.Length);
                return;
            }

            fixed (byte* target = Buffer)
            {
                for (var y = 0; y < toHeight; y++)
                {
                    // Each target pixel averages the source block it covers. Example: shrinking
                    // 720 rows to 360, target row 5 spans source rows 10 and 11.
                    var top = y * fromHeight / toHeight;
                    // Math.Max keeps at least one source row when enlarging. Example: from 100 to
                    // 200 rows, target row 1 gets top 0 and bottom max(1, 1) = 1, so it copies
                    // source row 0.
                    var bottom = Math.Max(top + 1, (y + 1) * fromHeight / toHeight);
                    for (var x = 0; x < toWidth; x++)
                    {
                        var left = x * fromWidth / toWidth;
                        var right = Math.Max(left + 1, (x + 1) * fromWidth / toWidth);

                        // Premultiplied BGRA — averaging these is correct, straight alpha would bleed the colour
                        // hidden behind a transparent pixel into its edges.
                        uint blue = 0, green = 0, red = 0, alpha = 0, n = 0;
                        for (var sy = top; sy < bottom; sy++)
                        {
                            // Offsets are computed in long so that a large canvas's byte offset
                            // cannot overflow int.
                            var row = source + (((long)sy * fromWidth + left) * 4);
                            for (var sx = left; sx < right; sx++, row += 4)
                            {
                                blue += row[0];
                                green += row[1];
                                red += row[2];
                                alpha += row[3];
                                n++;
                            }
                        }
                        var pixel = target + (((long)y * toWidth + x) * 4);
                        // Integer division truncates each average, so a block of 3 and 4 gives 3.
                        pixel[0] = (byte)(blue / n);
                        pixel[1] = (byte)(green / n);
                        pixel[2] = (byte)(red / n);
                        pixel[3] = (byte)(alpha / n);
                    }
                }
            }
        }

        /// <summary>
        /// Plays until stopped or the file runs out; while the card is off screen it only checks every 250 ms whether
        /// it has come back. The player is disposed when playing ends.
        /// </summary>
        public void Start(Image image, WriteableBitmap bitmap) => _ = Task.Run(async () =>
        {
            // Starts true so the first frame plays without waiting out a visibility poll.
            var onScreen = true;
            var rect = new Int32Rect(0, 0, Width, Height);
            try
            {
                while (!_stop)
                {
                    // A card not being looked at is not animated.
                    if (!onScreen)
                    {
                        await Task.Delay(250);
                        // Background priority runs the check after pending layout and input, so
                        // polling an offscreen card does not compete with the UI.
                        onScreen = await image.Dispatcher.InvokeAsync(() => OnScreen(image), DispatcherPriority.Background);
                        continue;
                    }

                    var started = Environment.TickCount64;
                    var delay = Next();
                    // A null delay from Next ends the loop, and with it playing.
                    if (delay is null) { break; }

                    onScreen = await image.Dispatcher.InvokeAsync(() =>
                    {
                        // _stop is checked again on the UI thread because Stop may have run
                        // between Next and this callback. The visibility result decides whether
                        // the next pass plays or polls.
                        if (!_stop) { bitmap.WritePixels(rect, Buffer, Width * 4, 0); }
                        return OnScreen(image);
                    }, DispatcherPriority.Render);

                    // Waits out what is left of the frame's delay after decoding and drawing it.
                    var wait = delay.Value.TotalMilliseconds - (Environment.TickCount64 - started);
                    if (wait > 0) { await Task.Delay(TimeSpan.FromMilliseconds(wait)); }
                }
            }
            catch (Exception)
            {
                // the card went away mid-frame, and there is nobody left to tell
            }
            finally
            {
                // Setting _stop here makes Stopped true for Show, even when the loop ended on its
                // own or through an exception, which is how a later Loaded knows to open a new
                // player.
                _stop = true;
                Dispose();
            }
        });

        public void Stop() => _stop = true;

        /// <summary>
        /// Whether the cover is actually being looked at: visible, in a window that is not minimized, and inside the
        /// viewport of the nearest scroll viewer above it.
        /// </summary>
        private static bool OnScreen(Image image)
        {
            // A zero width means the image has not been laid out yet, so it has nothing to show.
            if (!image.IsVisible || image.ActualWidth <= 0) { return false; }
            if (Window.GetWindow(image) is { WindowState: WindowState.Minimized }) { return false; }

            ScrollViewer? viewer = null;
            // Climbs visual parents while it can and switches to logical parents at anything that
            // is not a Visual.
            for (DependencyObject? at = image; at is not null; at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            {
                if (at is ScrollViewer found) { viewer = found; break; }
            }
            // Without a scroll viewer above it, a visible image in an open window counts as on
            // screen.
            if (viewer is null) { return true; }

            try
            {
                // Maps the image's own rectangle into the viewer's coordinates. Any overlap with
                // the viewport counts, so a card scrolled half out of view keeps playing.
                var onViewer = image.TransformToAncestor(viewer).TransformBounds(new Rect(image.RenderSize));
                return onViewer.IntersectsWith(new Rect(0, 0, viewer.ViewportWidth, viewer.ViewportHeight));
            }
            catch (InvalidOperationException)
            {
                return false;    // detached mid-pass — there is nobody left to animate into
            }
        }
    }

    private static Api? _api;
    private static bool _tried;

    /// <summary>What the animation decoder reports about the canvas.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WebPAnimInfo
    {
        public uint CanvasWidth;
        public uint CanvasHeight;
        public uint LoopCount;
        public uint BgColor;
        public uint FrameCount;
        public fixed uint Pad[4];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WebPAnimDecoderOptions
    {
        public int ColorMode;
        public int UseThreads;
        public fixed uint Padding[7];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WebPData
    {
        public IntPtr Bytes;
        public nuint Size;
    }

    private const int DemuxAbi = 0x107;
    private const int ModePremultipliedBgra = 8;
    private const long MaxFileBytes = 16_777_216;
}

/*
 * The decoding half of the tile covers. Animated WebP goes through libwebp's animation decoder
 * (libwebpdemux, loaded once on first use; without it no cover decodes and the tiles keep their
 * rendered stills). A Player pins the file's bytes, asks for premultiplied BGRA frames at the
 * canvas size and shrinks each into its buffer; Decode drives one through the file for the still
 * and frame caches. StreamInto plays a style's demo page instead, through a thumbnail renderer of
 * its own, into a tile's image until the returned playback is stopped.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Microsoft.Web.WebView2.Core;

namespace Lanlevan.Hub.Widget.Styles;

public static partial class TileFrames
{
    /// <summary>The renderer hover clips play through, made on the first hover.</summary>
    private static StyleThumbnails? _clips;
    private static Task<CoreWebView2Environment>? _clipBrowser;

    /// <summary>libwebp's animation decoder, loaded on the first cover; null when it is not beside the program.</summary>
    private static Api? Native()
    {
        lock (Gate)
        {
            if (!_tried)
            {
                _tried = true;
                _api = Api.Load();
            }
            return _api;
        }
    }

    /// <summary>Up to <paramref name="max"/> frames of the file, each shrunk for a tile. Null when it yields none.</summary>
    private static IReadOnlyList<Frame>? Decode(string file, int max)
    {
        try
        {
            // Opened at the canvas's own size: Small does the shrinking, as for any picture.
            using var player = Player.Open(file, double.MaxValue, double.MaxValue);
            if (player is null) { return null; }
            var frames = new List<Frame>();
            for (var i = 0; i < Math.Min(max, player.FrameCount); i++)
            {
                if (player.Next() is not { } delay) { break; }
                var picture = BitmapSourceOf(player);
                frames.Add(new Frame(Small(picture), delay));
            }
            return frames.Count > 0 ? frames : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The player's current buffer as a picture of its own.</summary>
    private static System.Windows.Media.Imaging.BitmapSource BitmapSourceOf(Player player) =>
        System.Windows.Media.Imaging.BitmapSource.Create(player.Width, player.Height, 96, 96,
            PixelFormats.Pbgra32, null, player.Buffer, player.Width * 4);

    /// <summary>
    /// Plays a style's demo page into <paramref name="image"/>, frame by frame as the page draws
    /// it, at the size the image lays the page out at. Null when the image is in no window.
    /// </summary>
    public static Task<StreamPlayback?> StreamInto(Image image, string url, double width, double height, AppLog log)
    {
        if (Window.GetWindow(image) is not { } owner) { return Task.FromResult<StreamPlayback?>(null); }
        // The same browser folder and switches as the Hub's own previews, so the two share one browser.
        _clips ??= new StyleThumbnails(owner, () => _clipBrowser = _clipBrowser is { IsFaulted: false, IsCanceled: false } cached ? cached : CoreWebView2Environment.CreateAsync(
            null, Path.Combine(LanlevanPaths.DataDirectory, "webview"),
            new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required")), log);

        var playback = new StreamPlayback();
        var w = (int)Math.Round(double.IsNaN(image.Width) ? width : image.Width);
        var h = (int)Math.Round(double.IsNaN(image.Height) ? height : image.Height);
        _ = _clips.PlayAsync(url, Math.Max(1, w), Math.Max(1, h), frame => image.Dispatcher.InvokeAsync(() =>
        {
            // A frame that arrives after Stop must not cover the still the caller put back.
            if (!playback.Token.IsCancellationRequested) { image.Source = frame; }
        }), playback.Token);
        return Task.FromResult<StreamPlayback?>(playback);
    }

    /// <summary>The entry points of libwebpdemux this needs, by their exported names.</summary>
    private sealed unsafe class Api
    {
        public readonly delegate* unmanaged[Cdecl]<WebPAnimDecoderOptions*, int, int> OptionsInit;
        public readonly delegate* unmanaged[Cdecl]<WebPData*, WebPAnimDecoderOptions*, int, IntPtr> New;
        public readonly delegate* unmanaged[Cdecl]<IntPtr, WebPAnimInfo*, int> GetInfo;
        public readonly delegate* unmanaged[Cdecl]<IntPtr, byte**, int*, int> GetNext;
        public readonly delegate* unmanaged[Cdecl]<IntPtr, int> HasMoreFrames;
        public readonly delegate* unmanaged[Cdecl]<IntPtr, void> Reset;
        public readonly delegate* unmanaged[Cdecl]<IntPtr, void> Delete;

        private Api(IntPtr library)
        {
            OptionsInit = (delegate* unmanaged[Cdecl]<WebPAnimDecoderOptions*, int, int>)NativeLibrary.GetExport(library, "WebPAnimDecoderOptionsInitInternal");
            New = (delegate* unmanaged[Cdecl]<WebPData*, WebPAnimDecoderOptions*, int, IntPtr>)NativeLibrary.GetExport(library, "WebPAnimDecoderNewInternal");
            GetInfo = (delegate* unmanaged[Cdecl]<IntPtr, WebPAnimInfo*, int>)NativeLibrary.GetExport(library, "WebPAnimDecoderGetInfo");
            GetNext = (delegate* unmanaged[Cdecl]<IntPtr, byte**, int*, int>)NativeLibrary.GetExport(library, "WebPAnimDecoderGetNext");
            HasMoreFrames = (delegate* unmanaged[Cdecl]<IntPtr, int>)NativeLibrary.GetExport(library, "WebPAnimDecoderHasMoreFrames");
            Reset = (delegate* unmanaged[Cdecl]<IntPtr, void>)NativeLibrary.GetExport(library, "WebPAnimDecoderReset");
            Delete = (delegate* unmanaged[Cdecl]<IntPtr, void>)NativeLibrary.GetExport(library, "WebPAnimDecoderDelete");
        }

        /// <summary>The library under the names it ships as, or null when none loads or one lacks an entry point.</summary>
        public static Api? Load()
        {
            foreach (var name in new[] { "libwebpdemux", "webpdemux", "libwebpdemux-2" })
            {
                if (!NativeLibrary.TryLoad(name, typeof(TileFrames).Assembly, null, out var library)) { continue; }
                try { return new Api(library); }
                catch (EntryPointNotFoundException) { NativeLibrary.Free(library); }
            }
            return null;
        }
    }

    private sealed partial class Player
    {
        /// <summary>How many frames one pass of the file has.</summary>
        public int FrameCount { get; private init; }

        /// <summary>How often the file asks to be played; 0 for ever.</summary>
        private int _loops;
        private int _played;
        private bool _disposed;

        /// <summary>
        /// A decoder for the file, drawing at the largest size that fits
        /// <paramref name="width"/>×<paramref name="height"/> on its shorter fit and never above the
        /// canvas. Null when the library is missing or the file is not an animation it can read.
        /// </summary>
        public static unsafe Player? Open(string file, double width, double height)
        {
            if (Native() is not { } api) { return null; }
            var info = new FileInfo(file);
            if (!info.Exists || info.Length == 0 || info.Length > MaxFileBytes) { return null; }

            var bytes = GCHandle.Alloc(File.ReadAllBytes(file), GCHandleType.Pinned);
            var decoder = IntPtr.Zero;
            try
            {
                var options = new WebPAnimDecoderOptions();
                if (api.OptionsInit(&options, DemuxAbi) == 0) { throw new InvalidDataException(); }
                options.ColorMode = ModePremultipliedBgra;
                options.UseThreads = 0;
                var data = new WebPData { Bytes = bytes.AddrOfPinnedObject(), Size = (nuint)info.Length };
                decoder = api.New(&data, &options, DemuxAbi);
                WebPAnimInfo anim;
                if (decoder == IntPtr.Zero || api.GetInfo(decoder, &anim) == 0 || anim.CanvasWidth == 0 || anim.CanvasHeight == 0)
                {
                    throw new InvalidDataException();
                }

                // Covers the box on its shorter fit, so a tile never shows it stretched up.
                var scale = Math.Min(1, Math.Max(width / anim.CanvasWidth, height / anim.CanvasHeight));
                var w = Math.Max(1, (int)Math.Round(anim.CanvasWidth * scale));
                var h = Math.Max(1, (int)Math.Round(anim.CanvasHeight * scale));
                return new Player(api, bytes, decoder, (int)anim.CanvasWidth, (int)anim.CanvasHeight, w, h)
                {
                    FrameCount = (int)Math.Max(1, anim.FrameCount),
                    _loops = (int)anim.LoopCount,
                };
            }
            catch (Exception)
            {
                if (decoder != IntPtr.Zero) { api.Delete(decoder); }
                bytes.Free();
                return null;
            }
        }

        /// <summary>
        /// Draws the next frame into <see cref="Buffer"/> and gives how long it stays. Starts over
        /// while the file asks to loop; null once it has played as often as it asks.
        /// </summary>
        public unsafe TimeSpan? Next()
        {
            if (_decoder == IntPtr.Zero) { return null; }
            if (_api.HasMoreFrames(_decoder) == 0)
            {
                if (_loops != 0 && ++_played >= _loops) { return null; }
                _api.Reset(_decoder);
                _before = 0;
            }

            byte* frame;
            int timestamp;
            if (_api.GetNext(_decoder, &frame, &timestamp) == 0) { return null; }
            Shrink(frame);
            // The timestamp is when this frame ends, counted from the start of the pass.
            var delay = timestamp - _before;
            _before = timestamp;
            return delay > 0 ? TimeSpan.FromMilliseconds(delay) : DefaultDelay;
        }

        public unsafe void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            if (_decoder != IntPtr.Zero)
            {
                _api.Delete(_decoder);
                _decoder = IntPtr.Zero;
            }
            var bytes = _bytes;
            bytes.Free();
        }
    }
}

/// <summary>A tile's hover clip, streaming until <see cref="Stop"/>.</summary>
public sealed class StreamPlayback
{
    private readonly CancellationTokenSource _stop = new();

    internal CancellationToken Token => _stop.Token;

    /// <summary>Ends the clip; the tile's image keeps whatever the caller puts back.</summary>
    public void Stop() => _stop.Cancel();
}

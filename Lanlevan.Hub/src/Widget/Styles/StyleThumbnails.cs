/*
 * Makes preview pictures of a style page by loading it in one hidden WebView2 controller and
 * capturing what it draws as PNG. GetAsync returns a cached PNG from the thumbs folder when one
 * decodes. Otherwise it renders the page once through RenderAsync and reads the result back.
 * PlayAsync instead captures the page's timed demo in a loop and hands each frame to a callback.
 * Both hold the one semaphore for their whole use of the shared controller, so a hover playback
 * waits behind pending stills and the reverse.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Microsoft.Web.WebView2.Core;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// A style's entry picture: the Hub renders the style's own example offscreen in WebView2,
/// waits for the screen to settle, saves what it drew, and reads that picture back.
///
/// One capture happens at a time (there is one browser). A picture already on disk under
/// the same key is used as it is.
/// </summary>
public sealed class StyleThumbnails
{
    /// <summary>
    /// This is the pause after navigation completes (or its 10 s wait runs out) before the still is
    /// taken. On a thumbnail page the runtime re-sends its busy showcase every 300 ms for 3 s, so a
    /// capture 1.5 s after load normally falls inside that window.
    /// </summary>
    private const int SettleMs = 1500;

    private readonly Window _owner;
    private readonly Func<Task<CoreWebView2Environment>> _environment;
    private readonly AppLog _log;
    /// <summary>
    /// It has a capacity of one and is held across a whole render or a whole playback, so the
    /// shared controller never serves two pages at once.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    public StyleThumbnails(Window owner, Func<Task<CoreWebView2Environment>> environment, AppLog log)
    {
        _owner = owner;
        _environment = environment;
        _log = log;
    }

    /// <summary>
    /// Each cached file here is named by Hash of the caller's key, so the same key always maps to
    /// the same file, whatever the URL.
    /// </summary>
    private static string Folder => Path.Combine(LanlevanPaths.DataDirectory, "thumbs");

    /// <summary>
    /// Play a style's example live, handing each rendered frame to <paramref name="frame"/> until
    /// <paramref name="stop"/> is set. The same capture pipeline as the still pictures, so it works
    /// however the page draws. One capture uses the one browser, so this waits behind anything
    /// already being captured.
    /// </summary>
    public async Task PlayAsync(string url, int width, int height, Action<ImageSource> frame, CancellationToken stop)
    {
        try
        {
            // If the wait is cancelled, the method returns before the outer try, so a semaphore
            // that was never taken is never released.
            await _one.WaitAsync(stop);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            var web = await BrowserAsync(width, height);
            // ?demo asks the thumbnail page for the demo proper rather than its still.
            char glue = url.Contains('?') ? '&' : '?';
            var loaded = new TaskCompletionSource();
            // The handler is attached before Navigate so that a fast completion is not missed.
            // TrySetResult ignores any repeated completion events.
            void done(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult();
            web.CoreWebView2.NavigationCompleted += done;
            try
            {
                // For url "x/p" this navigates to "x/p?demo=1", and for "x/p?a=b" to
                // "x/p?a=b&demo=1". On a thumbnail page the runtime sees the demo parameter and
                // plays the timed demo instead of the still showcase.
                web.CoreWebView2.Navigate($"{url}{glue}demo=1");
                // The load wait is capped at 5 s, and then playback starts anyway. The extra 150
                // ms gives the first frame time to draw. If stop is set here, the catch returns
                // and the outer finally still blanks the page and releases the semaphore.
                await Task.WhenAny(loaded.Task, Task.Delay(5000, stop));
                await Task.Delay(150, stop);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                web.CoreWebView2.NavigationCompleted -= done;
            }

            // Each pass awaits one full capture before starting the next, so the frame rate is set
            // by how fast WebView2 captures, with no timer in between. A capture that finishes
            // after stop is set is dropped.
            while (!stop.IsCancellationRequested)
            {
                using var png = new MemoryStream();
                await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
                if (stop.IsCancellationRequested) break;

                png.Position = 0;
                // OnLoad reads the bytes during EndInit, so the stream can go afterwards.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = png;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable from other threads before it goes
                // to the callback.
                bitmap.Freeze();
                frame(bitmap);
            }
        }
        catch (Exception e)
        {
            // Any failure, including one thrown by the frame callback, ends playback with a
            // warning and is not passed on to the caller.
            _log.Warn($"Style demo: {e.Message}");
        }
        finally
        {
            // Blanking the page stops the demo's timers in the hidden browser. Errors here are
            // swallowed so that the release below always runs.
            try { _browser?.CoreWebView2.Navigate("about:blank"); } catch (Exception) { }
            _one.Release();
        }
    }

    /// <summary>
    /// The style's picture at the given size, on disk if already rendered under this key, else
    /// rendered once from <paramref name="url"/>. Null if it cannot be made.
    /// </summary>
    public async Task<ImageSource?> GetAsync(string url, int width, int height, string key)
    {
        // The name is the first 12 bytes of the key's SHA-256 digest, written as 24 lowercase hex
        // characters, plus ".png". Width and height are used only when rendering, so a cached
        // picture comes back at whatever size it was taken.
        string file = Path.Combine(Folder, Hash(key) + ".png");
        var shown = Load(file);
        if (shown is not null) return shown;

        await _one.WaitAsync();
        try
        {
            // This second check after taking the semaphore keeps two tiles with the same key from
            // rendering twice.
            shown = Load(file);   // another tile took the same picture while this one waited
            if (shown is not null) return shown;

            await RenderAsync(url, width, height, file);
            // The result is read back through Load, so a PNG that fails to decode is deleted and
            // null is returned.
            return Load(file);
        }
        catch (Exception e)
        {
            _log.Error($"Style picture for {url}", e);
            return null;
        }
        finally
        {
            _one.Release();
        }
    }

    private async Task RenderAsync(string url, int width, int height, string file)
    {
        var web = await BrowserAsync(width, height);

        var loaded = new TaskCompletionSource<bool>();
        ulong? navigation = null;
        // Only the completion of this page's own navigation counts; a blank page still loading from
        // an earlier use is skipped.
        void starting(object? s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri != "about:blank") navigation = e.NavigationId;
        }
        void done(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.NavigationId == navigation) loaded.TrySetResult(e.IsSuccess);
        }
        web.CoreWebView2.NavigationStarting += starting;
        web.CoreWebView2.NavigationCompleted += done;
        try
        {
            web.CoreWebView2.Navigate(url);
            // The 10 s cap is not tied to any cancellation. Once it passes, the capture goes ahead
            // whether or not the page has finished loading.
            await Task.WhenAny(loaded.Task, Task.Delay(10000));
        }
        finally
        {
            web.CoreWebView2.NavigationStarting -= starting;
            web.CoreWebView2.NavigationCompleted -= done;
        }

        if (loaded.Task.IsCompleted && !loaded.Task.Result)
            throw new InvalidOperationException($"Style page did not load: {url}");

        await Task.Delay(SettleMs);

        Directory.CreateDirectory(Folder);
        // The PNG is written to a .part file and then moved into place, so Load never opens a
        // half-written file under the final name. It would treat such a file as corrupt and delete
        // it.
        string partial = file + ".part";
        await using (var png = File.Create(partial))
            await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
        File.Move(partial, file, overwrite: true);

        web.CoreWebView2.Navigate("about:blank");
    }

    /// <summary>
    /// One off-screen browser for the life of the window, sized per capture. The monitor's
    /// scaling is left alone - the picture is one pixel per CSS pixel at any scaling.
    /// </summary>
    private CoreWebView2Controller? _browser;

    private async Task<CoreWebView2Controller> BrowserAsync(int width, int height)
    {
        if (_browser is null)
        {
            // EnsureHandle supplies a window handle even before the owner is shown, and the
            // controller has to be parented to one.
            nint parent = new WindowInteropHelper(_owner).EnsureHandle();
            _browser = await (await _environment()).CreateCoreWebView2ControllerAsync(parent);
            // With the scale fixed at 1 and monitor changes ignored, a 420 by 560 request captures
            // exactly 420 by 560 pixels at any display scaling.
            _browser.ShouldDetectMonitorScaleChanges = false;
            _browser.RasterizationScale = 1;
            // Areas the page leaves unpainted stay transparent in the captured PNG.
            _browser.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            // Visible, so it renders; the bounds below keep it off-screen.
            _browser.IsVisible = true;
            var settings = _browser.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
        }

        // Far off-screen, so it is never seen.
        _browser.Bounds = new System.Drawing.Rectangle(-10000, -10000, width, height);
        return _browser;
    }

    private static ImageSource? Load(string file)
    {
        if (!File.Exists(file)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(file);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            // An unreadable file is removed so that the next request renders it again. A failed
            // delete is ignored and null is still returned.
            try { File.Delete(file); } catch (Exception) { }
            return null;
        }
    }

    private static string Hash(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))[..12]).ToLowerInvariant();
}

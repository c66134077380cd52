/*
 * Reports, for each widget slot that uses the backdrop feed and passes the wanted filter, what
 * part of the screen lies behind that widget in OBS. One background loop keeps an OBS connection
 * and refreshes slot placements and canvas size every four seconds, retrying every ten when OBS is
 * disabled or failing. A second loop runs once a second, reads those shared fields, and pushes
 * either a colour grid or a state string (noobs, notfound, offscreen) to each slot through the
 * widget server. Dispose cancels both loops.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Obs;
using WinScreen = System.Windows.Forms.Screen;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// Samples the screen behind each widget placed in OBS and sends a coarse grid
/// of colours, brightness and detail to the widgets that use this feed.
/// </summary>
public sealed class BackdropFeed : IDisposable
{
    private readonly AppLog _log;
    private readonly WidgetServer _server;
    /// <summary>
    /// Filter over slot names; only slots for which it returns true are located and fed.
    /// </summary>
    private readonly Func<string, bool> _wanted;
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Always replaced whole, never changed in place, so the screen loop can read a snapshot
    /// without locking.
    /// </summary>
    private Dictionary<string, ObsPlacements.Placement> _placements = [];
    /// <summary>
    /// OBS canvas size, used to scale placement coordinates to screen pixels. The default holds
    /// until the first successful lookup.
    /// </summary>
    private (int Width, int Height) _canvas = (1920, 1080);
    /// <summary>
    /// Empty while OBS answers; otherwise it is the state sent to every slot. It starts as noobs so
    /// nothing is sampled before the first lookup.
    /// </summary>
    private string _obsProblem = "noobs";
    public const string Feed = "backdrop";
    /// <summary>
    /// Number of cells along the longer side of the grid; the shorter side is scaled to the
    /// widget's aspect ratio.
    /// </summary>
    private const int LongSide = 24;
    private static readonly TimeSpan PlacementRecheck = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ObsRetry = TimeSpan.FromSeconds(10);

    public BackdropFeed(AppLog log, WidgetServer server, Func<string, bool> wanted)
    {
        _log = log;
        _server = server;
        _wanted = wanted;
        // Both loops start at construction and run on the thread pool until Dispose cancels the
        // token.
        _ = Task.Run(() => ObsLoopAsync(_stop.Token));
        _ = Task.Run(() => ScreenLoopAsync(_stop.Token));
    }

    private async Task ObsLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var settings = ObsConfig.Read();
                if (settings is null || !settings.Enabled)
                {
                    Lost("noobs");
                    await Task.Delay(ObsRetry, ct);
                    continue;
                }
                // The connection is reused for every recheck until a call throws, or OBS's settings
                // change. The connection is then dropped, and the loop retries (after the delay if a
                // call threw).
                await using var obs = await ObsSocket.ConnectAsync(settings.Port, settings.Password, ct);
                while (!ct.IsCancellationRequested)
                {
                    var now = ObsConfig.Read();
                    if (now is not { Enabled: true } || now.Port != settings.Port || now.Password != settings.Password) break;
                    await FindAsync(obs);
                    // Cleared only after a successful lookup, which lets the screen loop resume
                    // sampling.
                    _obsProblem = "";
                    await Task.Delay(PlacementRecheck, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Logged only on the first failure after OBS was answering, so repeated retries do
                // not flood the log.
                if (_obsProblem == "") _log.Info($"Backdrop for widgets: OBS is not answering ({ex.Message}).");
                Lost("noobs");
                try { await Task.Delay(ObsRetry, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private void Lost(string why)
    {
        _obsProblem = why;
        _placements = [];
    }

    private async Task FindAsync(ObsSocket obs)
    {
        // When no slot uses the feed, OBS is not queried at all.
        var slots = Slots();
        if (slots.Count == 0)
        {
            _placements = [];
            return;
        }
        var found = await ObsPlacements.LocateAsync(obs, slots, _server);
        _placements = found.Found;
        _canvas = found.Canvas;
    }

    private List<string> Slots() =>
        [.. _server.SlotsUsing(Feed).Where(_wanted)];

    private async Task ScreenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); }
            catch (OperationCanceledException) { break; }
            try
            {
                // Read once, so every slot in this pass uses the same placement set.
                var placements = _placements;
                foreach (var slot in Slots())
                {
                    object what;
                    if (_obsProblem != "") what = new { state = _obsProblem };
                    else if (placements.TryGetValue(slot, out var p) && p.Found) what = Read(p);
                    else what = new { state = "notfound" };
                    _server.SetSlotFeed(slot, Feed, what);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Backdrop for widgets: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Maps the placement from canvas to the screen of the foreground window, captures that region,
    /// and averages it into a grid. For example, a 1920×1080 canvas on a 2560×1440 screen gives a
    /// scale of 4/3, so a 480×270 widget at (960, 540) is captured as 640×360 pixels. Being wide,
    /// it becomes 24 columns by 14 rows (24 × 270/480 = 13.5, rounded to even 14).
    /// </summary>
    private object Read(ObsPlacements.Placement p)
    {
        var screen = WinScreen.FromHandle(GetForegroundWindow()).Bounds;
        var fx = (double)screen.Width / _canvas.Width;
        var fy = (double)screen.Height / _canvas.Height;
        // Clipped to the screen, so a widget partly off screen captures only its visible part.
        var capture = Rectangle.Intersect(screen, new Rectangle(
            screen.X + (int)Math.Round(p.X * fx), screen.Y + (int)Math.Round(p.Y * fy),
            Math.Max(1, (int)Math.Round(p.Width * fx)), Math.Max(1, (int)Math.Round(p.Height * fy))));
        var wide = p.Width >= p.Height;
        var w = wide ? LongSide : Math.Max(1, (int)Math.Round(LongSide * (double)p.Width / p.Height));
        var h = wide ? Math.Max(1, (int)Math.Round(LongSide * (double)p.Height / p.Width)) : LongSide;
        // A region with fewer pixels than cells would leave cells empty, so it is reported as
        // offscreen instead.
        if (capture.Width < w || capture.Height < h) return new { state = "offscreen" };
        using var shot = new Bitmap(capture.Width, capture.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(capture.Location, Point.Empty, capture.Size, CopyPixelOperation.SourceCopy);
        // Rows are stride bytes apart, and each pixel is stored as B, G, R, A, which is why blue
        // is read first.
        var data = shot.LockBits(new Rectangle(0, 0, capture.Width, capture.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var stride = data.Stride;
            var bytes = new byte[stride * capture.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            var cells = new object[w * h];
            for (var cy = 0; cy < h; cy++)
            {
                // x0 and x1 bound the pixel rows of cell row cy, and y0 and y1 below bound the
                // pixel columns. Integer division spreads any remainder across cells: with 360
                // rows and 14 cells, row 0 covers pixels 0 to 24.
                var x0 = cy * capture.Height / h;
                var x1 = (cy + 1) * capture.Height / h;
                for (var cx = 0; cx < w; cx++)
                {
                    var y0 = cx * capture.Width / w;
                    var y1 = (cx + 1) * capture.Width / w;
                    double red = 0, green = 0, blue = 0, light = 0, squared = 0;
                    var n = 0;
                    // Every second pixel in each direction is sampled, cutting the work to about a
                    // quarter.
                    for (var y = x0; y < x1; y += 2)
                        for (var x = y0; x < y1; x += 2)
                        {
                            var i = y * stride + x * 4;
                            var b = bytes[i]; var gr = bytes[i + 1]; var r = bytes[i + 2];
                            // Relative luminance with Rec. 709 weights, scaled to the range 0 to
                            // 1.
                            var v = (0.2126 * r + 0.7152 * gr + 0.0722 * b) / 255.0;
                            red += r; green += gr; blue += b; light += v; squared += v * v; n++;
                        }
                    // Guards the division when a cell sampled no pixels.
                    n = Math.Max(1, n);
                    var mean = light / n;
                    // Standard deviation of brightness, computed from the running sums and clamped
                    // at zero against rounding error. busy multiplies it by 4 and caps it at 1, so
                    // a spread of 0.25 or more reads as fully busy.
                    var spread = Math.Sqrt(Math.Max(0, squared / n - mean * mean));
                    cells[cy * w + cx] = new
                    {
                        color = $"#{(int)(red / n):X2}{(int)(green / n):X2}{(int)(blue / n):X2}",
                        luma = Math.Round(mean, 3),
                        busy = Math.Round(Math.Min(1, spread * 4), 3),
                    };
                }
            }
            // Cells are in row order: cell (cx, cy) is at index cy × cols + cx.
            return new { state = "ok", cols = w, rows = h, cells };
        }
        finally { shot.UnlockBits(data); }
    }

    public void Dispose()
    {
        // Cancelling stops both loops at their next delay or check; the tasks are not awaited.
        _stop.Cancel();
        _stop.Dispose();
    }
}

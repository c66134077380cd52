/*
 * One game's window, shared by every watcher of that game. Poll finds the process's main window
 * and tells the watchers when it opens, is minimized or closes. While it is open a thread of its
 * own captures it with Windows.Graphics.Capture (Core's GraphicsCapture), copies each new frame
 * into a CPU-readable texture, and at each watcher's interval cuts that watcher's regions out of
 * it (fractions of the window, averaged down to the region's output size, as RGBA bytes), plus a
 * preview of the whole window while the dev view looks. The same thread polls the keys the
 * watchers asked for. A window that yields no frame within a few seconds of opening, or cannot be
 * captured at all, raises Blind once; from then, while UseObs is set and the window still gives no
 * frame, the thread asks OBS for a screenshot of its window or game capture of that window and cuts
 * the regions out of that instead. An OBS that does not answer within ObsRetry counts as failed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Obs;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Lanlevan.Hub.Watchers;

/// <summary>The capture of one game's window, feeding its <see cref="IGameSink"/>s.</summary>
internal sealed class GameCapture : IDisposable
{
    /// <summary>Output sides are held to this, so a script cannot ask for a giant image.</summary>
    private const int MaxSide = 1024;
    /// <summary>How long an open window may go without a first frame before it counts as blind.</summary>
    private static readonly TimeSpan BlindAfter = TimeSpan.FromSeconds(5);
    /// <summary>How long OBS is left alone after it failed or had no capture of the game.</summary>
    private static readonly TimeSpan ObsRetry = TimeSpan.FromSeconds(5);

    private readonly AppLog _log;
    /// <summary>Guards the sinks, their due times and key states, and the window fields.</summary>
    private readonly Lock _gate = new();
    private readonly List<IGameSink> _sinks = [];
    /// <summary>Stopwatch tick at which each sink wants its next frame.</summary>
    private readonly Dictionary<IGameSink, long> _next = [];
    private readonly Dictionary<(IGameSink Sink, string Key), bool> _down = [];
    private Thread? _thread;
    private volatile bool _disposed;
    /// <summary>The open window the thread captures; zero while closed or minimized.</summary>
    private nint _window;
    /// <summary>Stopwatch ticks of the last open and of the last frame the window gave.</summary>
    private long _openedAt, _frameAt;
    /// <summary>Why the window could not be captured, until it is captured again.</summary>
    private volatile string? _failure;
    private bool _blindRaised;
    /// <summary>The capture thread's connection to OBS, kept while OBS supplies the frames.</summary>
    private ObsSocket? _obs;
    /// <summary>Stopwatch tick before which OBS is not asked again; whether its failure is logged.</summary>
    private long _obsRetryAt;
    private bool _obsTold;
    /// <summary>The OBS capture of the window found last, kept until a call to OBS fails.</summary>
    private string? _obsSource;

    /// <summary>Window capture (GraphicsCaptureItem.CreateForWindow) arrived in Windows 10 1903.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362);

    public GameCapture(AppLog log, string processName)
    {
        _log = log;
        ProcessName = processName;
    }

    /// <summary>The executable name as the pack wrote it, e.g. "game.exe".</summary>
    public string ProcessName { get; }
    public GameState State { get; private set; } = GameState.Closed;
    /// <summary>Width of the whole-window preview added to each frame; 0 for none.</summary>
    public int PreviewWidth { get; set; }
    /// <summary>
    /// The user's choice to let OBS supply frames of windows this capture cannot see: once the
    /// window is blind, and until it gives a frame of its own.
    /// </summary>
    public bool UseObs { get; set; }
    /// <summary>The window is open but gives no frames.</summary>
    public event Action<GameCapture>? Blind;

    public bool HasSinks
    {
        get { lock (_gate) return _sinks.Count > 0; }
    }

    /// <summary>Adds a watcher, which hears the window's current state at once.</summary>
    public void Subscribe(IGameSink sink)
    {
        // Polled before the sink joins, so a change found now is told to it only once, below.
        Poll();
        lock (_gate)
        {
            if (_sinks.Contains(sink)) return;
            _sinks.Add(sink);
            _next[sink] = 0;
        }
        sink.OnGameState(State);
    }

    public void Unsubscribe(IGameSink sink)
    {
        lock (_gate)
        {
            _sinks.Remove(sink);
            _next.Remove(sink);
            foreach (var key in _down.Keys.Where(k => k.Sink == sink).ToList()) _down.Remove(key);
        }
    }

    /// <summary>Looks for the window again: its state, the capture thread, and whether it is blind.</summary>
    public void Poll()
    {
        if (_disposed) return;
        var window = FindWindow();
        var state = window == 0 ? GameState.Closed : Native.IsIconic(window) ? GameState.Minimized : GameState.Open;
        List<IGameSink>? tell = null;
        bool blind = false;
        lock (_gate)
        {
            _window = state == GameState.Open ? window : 0;
            if (state != State)
            {
                State = state;
                tell = [.. _sinks];
                if (state == GameState.Open)
                {
                    _openedAt = Stopwatch.GetTimestamp();
                    _blindRaised = false;
                }
            }
            if (state == GameState.Open && _thread is null)
            {
                _thread = new Thread(Run) { IsBackground = true, Name = $"Capture {ProcessName}" };
                _thread.Start();
            }
            // Blind once per opening: capture failed, or no frame came since the window opened.
            if (state == GameState.Open && !_blindRaised && _sinks.Count > 0 &&
                (_failure is not null || (_frameAt < _openedAt && Stopwatch.GetElapsedTime(_openedAt) > BlindAfter)))
            {
                _blindRaised = blind = true;
            }
        }
        if (tell is not null)
            foreach (var sink in tell) sink.OnGameState(state);
        if (blind)
        {
            _log.Warn($"Cannot see {ProcessName}'s window{(_failure is null ? "" : ": " + _failure)}.");
            Blind?.Invoke(this);
        }
    }

    /// <summary>The first visible main window of a process of that name; zero when none runs.</summary>
    private nint FindWindow()
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ProcessName));
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    if (process.MainWindowHandle != 0) return process.MainWindowHandle;
                }
                catch (InvalidOperationException) { } // exited while listed
            }
            return 0;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    // --- The capture thread ------------------------------------------------

    private void Run()
    {
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        IDXGIDevice? dxgi = null;
        GraphicsCapture? capture = null;
        ID3D11Texture2D? staging = null;
        nint capturing = 0;
        try
        {
            device = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0]);
            context = device.ImmediateContext;
            dxgi = device.QueryInterface<IDXGIDevice>();

            while (!_disposed)
            {
                nint window;
                lock (_gate) window = _window;
                if (window != capturing)
                {
                    // A new window (or none): the old session and its last picture go.
                    capture?.Dispose();
                    capture = null;
                    staging?.Dispose();
                    staging = null;
                    capturing = window;
                    if (window != 0)
                    {
                        try
                        {
                            capture = GraphicsCapture.ForWindow(dxgi.NativePointer, window);
                            _failure = null;
                        }
                        catch (Exception e) when (e is COMException or ArgumentException or InvalidOperationException)
                        {
                            _failure = e.Message;
                        }
                    }
                }
                if (window == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }

                PollKeys();

                // The newest picture replaces the kept one; an unchanged window gives none, and the
                // kept one is read again.
                capture?.TryTake(texture =>
                {
                    Marshal.AddRef(texture);
                    using var source = new ID3D11Texture2D(texture);
                    var size = source.Description;
                    if (staging is null || staging.Description.Width != size.Width || staging.Description.Height != size.Height)
                    {
                        staging?.Dispose();
                        staging = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, size.Width, size.Height,
                            1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, 1, 0, ResourceOptionFlags.None));
                    }
                    context.CopyResource(staging, source);
                    lock (_gate) _frameAt = Stopwatch.GetTimestamp();
                });

                if (staging is not null) Deliver(context, staging);
                else if (UseObs && Blinded) FromObs();
                Thread.Sleep(5);
            }
        }
        catch (Exception e)
        {
            _failure = e.Message;
            _log.Warn($"Capturing {ProcessName} stopped: {e.Message}");
        }
        finally
        {
            capture?.Dispose();
            staging?.Dispose();
            _obs?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _obs = null;
            dxgi?.Dispose();
            context?.Dispose();
            device?.Dispose();
            lock (_gate) _thread = null;
        }
    }

    /// <summary>Tells each sink about its keys that went down or up since the last look.</summary>
    private void PollKeys()
    {
        List<(IGameSink Sink, string Key, bool Down)> changes = [];
        lock (_gate)
        {
            foreach (var sink in _sinks)
                foreach (var key in sink.Keys.Where(GameKeys.IsKnown))
                {
                    var down = GameKeys.IsDown(key);
                    if (_down.GetValueOrDefault((sink, key)) == down) continue;
                    _down[(sink, key)] = down;
                    changes.Add((sink, key, down));
                }
        }
        foreach (var (sink, key, down) in changes) sink.OnKey(key, down);
    }

    /// <summary>Cuts a frame for every sink whose interval has passed, from the kept picture.</summary>
    private unsafe void Deliver(ID3D11DeviceContext context, ID3D11Texture2D staging)
    {
        var due = Due();
        if (due.Count == 0) return;

        int width = (int)staging.Description.Width, height = (int)staging.Description.Height;
        var mapped = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        List<(IGameSink Sink, GameFrame Frame)> frames;
        try
        {
            frames = Frames(due, new Picture((byte*)mapped.DataPointer, (int)mapped.RowPitch, width, height), width, height);
        }
        finally
        {
            context.Unmap(staging, 0);
        }
        foreach (var (sink, frame) in frames) sink.OnFrame(frame);
    }

    /// <summary>The sinks whose interval has passed, each given its next due time.</summary>
    private List<IGameSink> Due()
    {
        var now = Stopwatch.GetTimestamp();
        List<IGameSink> due;
        lock (_gate)
        {
            due = [.. _sinks.Where(s => s.Interval > TimeSpan.Zero && _next[s] <= now)];
            foreach (var sink in due)
                _next[sink] = now + (long)(sink.Interval.TotalSeconds * Stopwatch.Frequency);
        }
        return due;
    }

    /// <summary>Each due sink's regions (and the preview) cut from a picture of the window.</summary>
    private List<(IGameSink Sink, GameFrame Frame)> Frames(List<IGameSink> due, Picture source, int width, int height)
    {
        List<(IGameSink Sink, GameFrame Frame)> frames = [];
        var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        RegionImage? preview = PreviewWidth > 0
            ? source.Cut(0, 0, 1, 1, PreviewWidth, Math.Max(1, PreviewWidth * height / Math.Max(1, width)))
            : null;
        foreach (var sink in due)
        {
            var regions = new Dictionary<string, RegionImage>();
            foreach (var r in sink.Regions)
                regions[r.Name] = source.Cut(r.X, r.Y, r.Width, r.Height, r.OutWidth, r.OutHeight);
            frames.Add((sink, new GameFrame(at, width, height, regions, preview)));
        }
        return frames;
    }

    // --- Frames from OBS ---------------------------------------------------

    /// <summary>Blind was raised for this opening of the window.</summary>
    private bool Blinded
    {
        get { lock (_gate) return _blindRaised; }
    }

    /// <summary>
    /// Takes the due frames from OBS, keeping one connection (from <see cref="ObsConfig.Read"/>)
    /// while it answers. A failure, no answer within <see cref="ObsRetry"/>, or OBS having no capture
    /// of the game, is logged once and leaves OBS alone for <see cref="ObsRetry"/>.
    /// </summary>
    private void FromObs()
    {
        if (Stopwatch.GetTimestamp() < _obsRetryAt) return;
        try
        {
            if (_obs is null)
            {
                var settings = ObsConfig.Read();
                if (settings is not { Enabled: true })
                    throw new ObsException("OBS's WebSocket server is not on.", ObsException.Reason.Unreachable);
                using var timeout = new CancellationTokenSource(ObsRetry);
                _obs = ObsSocket.ConnectAsync(settings.Port, settings.Password, timeout.Token).GetAwaiter().GetResult();
            }
            if (!FromObsAsync(_obs, DecodeBgra).WaitAsync(ObsRetry).GetAwaiter().GetResult())
                throw new ObsException($"OBS has no window or game capture of {ProcessName}.", ObsException.Reason.Failed);
            _obsTold = false;
        }
        catch (Exception e) when (e is ObsException or OperationCanceledException or TimeoutException or FormatException or NotSupportedException)
        {
            if (!_obsTold) _log.Warn($"No frames of {ProcessName} from OBS: {e.Message}");
            _obsTold = true;
            _obs?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _obs = null;
            _obsRetryAt = Stopwatch.GetTimestamp() + (long)(ObsRetry.TotalSeconds * Stopwatch.Frequency);
        }
    }

    /// <summary>
    /// Gives each due sink its regions of OBS's screenshot of the first window or game capture
    /// whose window ("title:class:exe") is this process's. False when OBS has no such capture. The
    /// capture found is asked for again only after a call fails.
    /// </summary>
    /// <param name="decode">The screenshot's PNG into BGRA pixels and their size.</param>
    internal async Task<bool> FromObsAsync(ObsSocket obs, Func<byte[], (byte[] Bgra, int Width, int Height)> decode)
    {
        var due = Due();
        if (due.Count == 0) return true;
        // Cleared until the calls below succeed, so a failed one has the capture looked for again.
        var source = _obsSource;
        _obsSource = null;
        foreach (var input in source is null ? (await obs.CallAsync("GetInputList"))["inputs"] as JsonArray ?? [] : [])
        {
            if (input?["inputKind"]?.GetValue<string>() is not ("window_capture" or "game_capture") ||
                input["inputName"]?.GetValue<string>() is not { } name) continue;
            var window = (await obs.CallAsync("GetInputSettings", new JsonObject { ["inputName"] = name }))
                ["inputSettings"]?["window"]?.GetValue<string>();
            if (window is not null && string.Equals(Path.GetFileNameWithoutExtension(window.Split(':')[^1]),
                    Path.GetFileNameWithoutExtension(ProcessName), StringComparison.OrdinalIgnoreCase))
            {
                source = name;
                break;
            }
        }
        if (source is null) return false;

        // A data URI: "data:image/png;base64,…".
        var data = (await obs.CallAsync("GetSourceScreenshot",
            new JsonObject { ["sourceName"] = source, ["imageFormat"] = "png" }))["imageData"]?.GetValue<string>() ?? "";
        var (bgra, width, height) = decode(Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]));
        List<(IGameSink Sink, GameFrame Frame)> frames;
        unsafe
        {
            fixed (byte* pixels = bgra) frames = Frames(due, new Picture(pixels, width * 4, width, height), width, height);
        }
        foreach (var (sink, frame) in frames) sink.OnFrame(frame);
        _obsSource = source;
        return true;
    }

    /// <summary>A picture file's pixels as BGRA, decoded as the watchers' reference pictures are.</summary>
    private static (byte[] Bgra, int Width, int Height) DecodeBgra(byte[] image)
    {
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(new MemoryStream(image),
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame,
            System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
        return (pixels, converted.PixelWidth, converted.PixelHeight);
    }

    /// <summary>A mapped BGRA picture, read only while it stays mapped.</summary>
    private readonly unsafe struct Picture(byte* pixels, int pitch, int width, int height)
    {
        /// <summary>
        /// The part at fractions (x, y, w, h) of the picture, averaged down to out × out pixels of
        /// RGBA; each output pixel averages up to 4 × 4 samples of its source box.
        /// </summary>
        public RegionImage Cut(double x, double y, double w, double h, int outWidth, int outHeight)
        {
            outWidth = Math.Clamp(outWidth, 1, MaxSide);
            outHeight = Math.Clamp(outHeight, 1, MaxSide);
            var result = new byte[outWidth * outHeight * 4];
            double left = x * width, top = y * height, across = w * width / outWidth, down = h * height / outHeight;
            for (var oy = 0; oy < outHeight; oy++)
            {
                int y0 = Math.Clamp((int)(top + oy * down), 0, height - 1);
                int y1 = Math.Clamp((int)(top + (oy + 1) * down), y0 + 1, height);
                int stepY = Math.Max(1, (y1 - y0) / 4);
                for (var ox = 0; ox < outWidth; ox++)
                {
                    int x0 = Math.Clamp((int)(left + ox * across), 0, width - 1);
                    int x1 = Math.Clamp((int)(left + (ox + 1) * across), x0 + 1, width);
                    int stepX = Math.Max(1, (x1 - x0) / 4);
                    int b = 0, g = 0, r = 0, a = 0, n = 0;
                    for (var sy = y0; sy < y1; sy += stepY)
                    {
                        var row = pixels + (long)sy * pitch;
                        for (var sx = x0; sx < x1; sx += stepX)
                        {
                            var p = row + sx * 4;
                            b += p[0]; g += p[1]; r += p[2]; a += p[3]; n++;
                        }
                    }
                    var i = (oy * outWidth + ox) * 4;
                    result[i] = (byte)(r / n);
                    result[i + 1] = (byte)(g / n);
                    result[i + 2] = (byte)(b / n);
                    result[i + 3] = (byte)(a / n);
                }
            }
            return new RegionImage(outWidth, outHeight, result);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        lock (_gate)
        {
            _sinks.Clear();
            _next.Clear();
            _down.Clear();
        }
    }

    private static class Native
    {
        [DllImport("user32.dll")] public static extern bool IsIconic(nint window);
    }
}

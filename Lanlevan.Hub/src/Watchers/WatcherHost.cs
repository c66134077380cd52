/*
 * Runs one watcher script in a Jint engine on a dedicated thread, and funnels every input into one
 * blocking queue that this thread drains in order: frames from the reader, game-state changes,
 * keys, answers, panel presses, settings changes and timer ticks. Run reads the script, binds the
 * __h_ host functions, runs the prelude with the pack id and profile filled in, runs the script,
 * tells the owner it started, and then consumes the queue. The prelude builds the LANLEVAN object
 * and passes each emitted event to the handlers registered for it. Frame images are reached by
 * positive handles that are removed once their frame's handler returns. Reference images get
 * negative handles that are kept. Five failures within a minute stop the host and report it to the
 * owner.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Speech.Synthesis;
using System.Text.Json;
using Lanlevan.Core;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;
using Jint;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Options = Jint.Options;
using Timer = System.Threading.Timer;

namespace Lanlevan.Hub.Watchers;

// One installed copy of one watcher, on its own thread with its own script
// engine: whatever it does wrong, the thing around it keeps going.
//
// Everything the script does is a method here. Timers fire on their own
// threads; the frame arrives on the reader's; the rest are the script's calls.
// All of it lands on this one thread, in order — the engine is not
// thread-safe, and one thread is what keeps handlers from stepping on each other.
internal sealed partial class WatcherHost : IGameSink, IDisposable
{
    /// <summary>
    /// Cap on live timers in _timers; AddTimer throws once 64 are pending.
    /// </summary>
    private const int MaxTimers = 64;
    /// <summary>
    /// Limit for Save, measured in UTF-8 bytes rather than characters.
    /// </summary>
    private const int MaxStateBytes = 16 * 1024;
    /// <summary>
    /// Watch keeps only the first 12 properties of the regions object and drops the rest without an
    /// error.
    /// </summary>
    private const int MaxRegions = 12;
    /// <summary>
    /// Ceiling on the requested rate, so the shortest interval is 1/60 s, about 16.7 ms.
    /// </summary>
    private const double MaxFps = 60;
    /// <summary>
    /// Number of failures inside a sliding 60-second window that stops the script.
    /// </summary>
    private const int FailuresToStop = 5;

    private readonly WatcherService _owner;
    /// <summary>
    /// Every action the engine runs passes through here. CompleteAdding in Dispose ends the
    /// consuming loop in Run.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    /// <summary>
    /// Script timer id to its timer. Always accessed under lock, because Dispose runs on a thread
    /// other than the host's.
    /// </summary>
    private readonly Dictionary<int, Timer> _timers = [];

    // Images the script was handed, by the handle it was given. Cleared after
    // each frame: they point into the reader's buffer, which the next one will
    // overwrite, and the script is not allowed to keep them.
    private readonly Dictionary<int, RegionImage> _images = [];
    /// <summary>
    /// Relative path to the negative handle of its decoded reference. It is case-insensitive, so
    /// "a.png" and "A.PNG" share one decoded copy.
    /// </summary>
    private readonly Dictionary<string, int> _references = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches failed loads as well, with a null model and the reason, so a broken model is not
    /// reopened on every Classify call.
    /// </summary>
    private readonly Dictionary<string, (WatcherModel? Model, string Problem)> _models =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concurrent because OnKey writes from the caller's thread while __h_key reads on the host
    /// thread. A key never reported reads as false.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _keys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// TickCount64 times of recent failures, oldest first, trimmed to the last 60 s by Failed.
    /// </summary>
    private readonly Queue<long> _failures = [];

    // Only filled while the dev view is watching; otherwise the script may
    // draw, but nothing shows it.
    private readonly List<WatcherMark> _marks = [];
    /// <summary>
    /// Reference path to whether its file existed. It is copied into every debug frame.
    /// </summary>
    private readonly Dictionary<string, bool> _wanted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last status text from the script, cut to 200 characters and sent with each debug frame.
    /// </summary>
    private string? _status;

    /// <summary>
    /// Frame image handles start at 1 and only grow, so they stay positive and apart from the
    /// negative reference handles.
    /// </summary>
    private int _nextImage = 1;
    /// <summary>
    /// Start of the current 60-second log window. Log resets it together with _logBudget.
    /// </summary>
    private long _logBudgetAt;
    private int _logBudget = 20;
    /// <summary>
    /// Null until Run builds it. Emit, DeliverFrame and Fire return early while it is missing.
    /// </summary>
    private Engine? _engine;

    /// <summary>
    /// Holds at most one frame. A non-null value means a DeliverFrame is already queued to pick it
    /// up.
    /// </summary>
    private GameFrame? _pendingFrame;

    /// <summary>
    /// Written by OnGameState on the caller's thread and read by __h_game on the host thread.
    /// </summary>
    private volatile GameState _game;
    /// <summary>
    /// Replaced as a whole list by Watch and read by Regions from other threads, so readers see
    /// either the old list or the new one, never a mix.
    /// </summary>
    private volatile IReadOnlyList<WatchRegion> _regions = [];
    /// <summary>
    /// Zero when the script gave no positive, finite rate. Otherwise it is 1/fps with fps capped at
    /// MaxFps.
    /// </summary>
    private TimeSpan _interval = TimeSpan.Zero;

    /// <summary>
    /// The thread is only created here. Nothing of the script runs until Start is called.
    /// </summary>
    public WatcherHost(WatcherService owner, InstalledPack pack, string? profile)
    {
        _owner = owner;
        Pack = pack;
        Profile = profile;
        // The slot joins pack id and profile. It keys this copy's saved state, and it names the
        // thread.
        Slot = PackLibrary.Slot(pack.Id, profile);
        // The null-forgiving operator assumes the manifest declares a watcher; the constructor
        // does not check it.
        Watcher = pack.Manifest.Watcher!;
        _thread = new Thread(Run) { IsBackground = true, Name = $"Watcher {Slot}" };
        _thread.SetApartmentState(ApartmentState.STA);
    }

    public InstalledPack Pack { get; }
    public string? Profile { get; }
    public string Slot { get; }
    public PackWatcher Watcher { get; }

    // Why it stopped, once it has — shown on its settings page and in the log.
    public string? Error { get; private set; }

    // What it asks for, as the owner resolves each region for this slot.
    public IReadOnlyList<WatchRegion> Regions =>
        _regions.Select(r => _owner.Effective(Slot, r)).ToList();

    /// <summary>
    /// Read by the owner, which Watch prompts through Retune.
    /// </summary>
    public TimeSpan Interval => _interval;

    // The buttons this one declared.
    public IReadOnlyList<string> Keys => Watcher.Keys;

    public void Start() => _thread.Start();

    // --- Input, from the other threads ----------------------------------

    public void OnFrame(GameFrame frame)
    {
        // Only the newest matters: a frame already waiting for the script is
        // replaced rather than queued up behind it.
        if (Interlocked.Exchange(ref _pendingFrame, frame) is null)
        {
            // Posts only when the exchange replaced nothing. For example, if frames A and B arrive
            // before the queue reaches the delivery, A posts it, B replaces A, and the single
            // DeliverFrame hands the script B.
            Post(DeliverFrame);
        }
    }

    public void OnGameState(GameState state)
    {
        // Stored before posting, so __h_game already returns the new state while older queued work
        // is still running.
        _game = state;
        Post(() => Emit("game", Name(state)));
    }

    public void OnKey(string key, bool down)
    {
        // The key map is updated at once, and the "key" event follows later in queue order, so
        // LANLEVAN.key can be ahead of the events handled so far.
        _keys[key] = down;
        Post(() => Emit("key", key, down));
    }

    /// <summary>
    /// The settings are read when the action runs on the host thread, not when the change is
    /// reported.
    /// </summary>
    public void OnSettingsChanged() => Post(() => Emit("settings", _owner.SettingsOf(this)));
    public void OnAnswer(string id, string value) => Post(() => Emit("answer", id, value));
    public void OnPanelPress(string id) => Post(() => Emit("panel", id));

    private static string Name(GameState state) => state.ToString().ToLowerInvariant();

    private void Post(Action action)
    {
        // The pre-check skips closed queues cheaply. The catch covers a Dispose that lands between
        // the check and the Add.
        if (!_queue.IsAddingCompleted)
        {
            try { _queue.Add(action); }
            catch (InvalidOperationException) { } // a concurrent Dispose closed the queue first
        }
    }

    // --- The thread -----------------------------------------------------

    private void Run()
    {
        // Only startup is guarded here. Any failure stops the host with a message, and Started is
        // never called.
        try
        {
            // The manifest path uses '/', which is converted to the local separator before being
            // joined to the pack folder.
            var source = File.ReadAllText(Path.Combine(Pack.Folder, Watcher.Script.Replace('/', Path.DirectorySeparatorChar)));

            // Strict mode, a 64 MB memory ceiling, a 500 ms run-time limit per execution and a
            // recursion depth of 256 bound whatever the script does.
            _engine = new Engine(options =>
            {
                // Leave room below the app's own failsafe: this one should fire
                // first, with a sentence the developer can act on.
                options.Strict()
                    .LimitMemory(64 * 1024 * 1024)
                    .TimeoutInterval(TimeSpan.FromMilliseconds(500))
                    .LimitRecursion(256);
            });

            // Bound before any script runs, because the script's top level may already call
            // LANLEVAN functions that rely on these names.
            Bind(_engine);
            // The placeholders are swapped for JSON literals, so quotes in the id or profile stay
            // inside a valid JavaScript string. A null profile becomes the literal null.
            _engine.Execute(Prelude
                .Replace("/*WIDGET*/null", JsonSerializer.Serialize(Pack.Id))
                .Replace("/*PROFILE*/null", Profile == null ? "null" : JsonSerializer.Serialize(Profile)), "lanlevan-runtime.js");
            // The script is executed under its manifest path, which is the name its errors carry.
            _engine.Execute(source, Watcher.Script);
        }
        catch (Exception ex)
        {
            Stop("The script did not start: " + Describe(ex));
            return;
        }

        // Reached only after the prelude and the script ran without throwing.
        _owner.Started(this);

        // Whatever comes next, runs here, one at a time. If the script keeps
        // throwing, this stops it and the rest of the app is untouched — which
        // is the whole point of Jint rather than a DLL.
        foreach (var task in _queue.GetConsumingEnumerable())
        {
            // Once Error is set, the thread returns and the actions still queued are never run.
            if (Error != null) return;
            // A throwing action is counted by Failed, and the loop moves on to the next one.
            try { task(); }
            catch (Exception ex) { Failed(ex); }
        }
    }

    // --- Script → app ----------------------------------------------------

    private void Emit(string type, params object?[] args)
    {
        // The arguments become one JSON array that the prelude spreads into each handler. For
        // example, Emit("key", "F", true) sends ["F",true], and every key handler is called as
        // fn("F", true).
        if (_engine is null || Error != null) return;
        _engine.Invoke(_engine.GetValue("__lanlevan").Get("emit"), type, JsonSerializer.Serialize(args, StyleLibrary.Json));
    }

    private void DeliverFrame()
    {
        // Clearing the slot while taking the frame lets the next OnFrame post a fresh delivery.
        var frame = Interlocked.Exchange(ref _pendingFrame, null);
        if (frame is null || _engine is null) return;

        var regions = new Dictionary<string, object?>();
        var handles = new List<int>();
        // Each frame gets new handles, so a handle kept from an earlier frame fails in Image with
        // the "image is gone" message.
        foreach (var (name, image) in frame.Regions)
        {
            var handle = _nextImage++;
            handles.Add(handle);
            _images[handle] = image;
            regions[name] = new { handle, width = image.Width, height = image.Height };
        }
        // Taken before the script runs, because a handler calling watch may replace _regions. The
        // debug frame then shows what this frame was captured for.
        var wanted = Regions;

        // Marks describe a single frame only, so the list starts empty each time.
        _marks.Clear();
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                at = frame.At,
                width = frame.WindowWidth,
                height = frame.WindowHeight,
                regions
            });
            // An exception here still runs the finally block, then reaches Run's loop, where
            // Failed counts it.
            _engine.Invoke(_engine.GetValue("__lanlevan").Get("frame"), json);
        }
        finally
        {
            // Only while the dev view is watching: this is what it shows.
            if (_owner.Debugging)
            {
                // The marks and _wanted are copied, so later frames do not change what was already
                // published.
                _owner.PublishDebug(new WatcherDebugFrame(Slot, Pack.Manifest.Name.Current, Pack.Folder,
                    frame, wanted, [.. _marks], _status, new Dictionary<string, bool>(_wanted)));
            }

            // Runs even when the handler threw, so no frame image outlives its handler.
            foreach (var h in handles) _images.Remove(h);
        }
    }

    private void Failed(Exception ex)
    {
        _owner.Log.Warn($"Widget \"{Pack.Manifest.Name.Current}\" watcher: {Describe(ex)}");

        // Example: failures at 0, 10, 20 and 30 s and a fifth at 50 s leave five in the window,
        // and the script stops. If the fifth comes at 65 s instead, the one from 0 s is dropped
        // first and the count is four.
        var now = Environment.TickCount64;
        _failures.Enqueue(now);
        while (_failures.Count > 0 && now - _failures.Peek() > 60_000) _failures.Dequeue();
        if (_failures.Count >= FailuresToStop) Stop("The script kept failing: " + Describe(ex));
    }

    private void Stop(string error)
    {
        // Setting Error ends Run's loop at the next action and makes Emit and Fire do nothing.
        Error = error;
        _owner.Log.Warn($"Widget \"{Pack.Manifest.Name.Current}\" watcher stopped. {error}");
        _owner.Stopped(this);
    }

    public void Dispose()
    {
        // Closing the queue lets Run finish the actions already queued, then leave its loop. A
        // timer callback that fires afterwards meets a closed queue and is ignored by Post.
        _queue.CompleteAdding();
        lock (_timers)
        {
            foreach (var timer in _timers.Values) timer.Dispose();
            _timers.Clear();
        }
    }

    // --- What the script can call ----------------------------------------

    private void Bind(Engine engine)
    {
        // Each name matches a call in the prelude. Numbers arrive as double because that is the
        // only JavaScript number type.
        engine.SetValue("__h_watch", new Action<string, double>(Watch));
        engine.SetValue("__h_set", new Func<string, string, string?, bool>(Set));
        engine.SetValue("__h_save", new Action<string>(Save));
        engine.SetValue("__h_state", new Func<string?>(() => _owner.StateOf(Slot)));
        engine.SetValue("__h_settings", new Func<string>(SettingsJson));
        engine.SetValue("__h_shared", new Func<string?>(() => _owner.SharedOf(this)));
        engine.SetValue("__h_ask", new Action<string>(json => _owner.Ask(this, json)));
        engine.SetValue("__h_dismiss", new Action<string>(id => _owner.Dismiss(this, id)));
        engine.SetValue("__h_panel", new Action<string?>(json => _owner.SetPanel(this, json)));
        engine.SetValue("__h_log", new Action<string>(Log));
        engine.SetValue("__h_mark", new Action<string, string, string>((region, label, color) =>
        {
            // Marks are only kept while the dev view is on, at most 32 per frame, with labels cut
            // to 80 characters.
            if (_owner.Debugging && _marks.Count < 32)
            {
                _marks.Add(new WatcherMark(region, label.Length > 80 ? label[..80] : label, color));
            }
        }));
        engine.SetValue("__h_status", new Action<string>(text => _status = text.Length > 200 ? text[..200] : text));
        // A key never reported reads as not pressed.
        engine.SetValue("__h_key", new Func<string, bool>(key => _keys.GetValueOrDefault(key)));
        engine.SetValue("__h_game", new Func<string>(() => Name(_game)));
        engine.SetValue("__h_language", new Func<string>(() => Strings.Current.ToString()));

        engine.SetValue("__h_timer", new Action<double, double, bool>(AddTimer));
        // Ids come from the prelude's counter, so the cast to int only drops the fraction of whole
        // numbers.
        engine.SetValue("__h_cancel", new Action<double>(id => CancelTimer((int)id)));

        engine.SetValue("__h_image", new Func<string, string?>(LoadReference));
        // The prelude's image wrapper calls this lazily and keeps the result, so each wrapper asks
        // at most once.
        engine.SetValue("__h_pixels", new Func<double, Jint.Native.JsValue>(handle =>
            engine.Intrinsics.Uint8Array.Construct((ReadOnlySpan<byte>)Image(handle).Pixels)));

        engine.SetValue("__h_match", new Func<double, double, string?, double>((a, b, spec) =>
            Match(Image(a), Image(b), spec)));
        engine.SetValue("__h_find", new Func<double, double, string, string>((a, b, spec) =>
            Find(Image(a), Image(b), spec)));
        engine.SetValue("__h_classify", new Func<double, string, string>((handle, path) => Classify(Image(handle), path)));

        // Both handles go through Image, so each may be either a frame region or a reference.
        engine.SetValue("__h_diff", new Func<double, double, double>((a, b) => ImageMath.Difference(Image(a), Image(b))));
        engine.SetValue("__h_share", new Func<double, string, double, double>(Share));
        engine.SetValue("__h_stats", new Func<double, string, string>(Stats));
        // A missing hue is returned as -1, and the prelude's hue() turns that into null.
        engine.SetValue("__h_hue", new Func<double, double>(handle =>
            ImageMath.HueCentre(Image(handle), 0.45, 0.45, 0.04) is { } hue ? hue : -1));
        engine.SetValue("__h_average", new Func<double, string>(handle =>
        {
            var (r, g, b) = ImageMath.Average(Image(handle));
            return JsonSerializer.Serialize(new { r, g, b });
        }));
    }

    /// <summary>
    /// The double from JavaScript is cast to int. Positive values name this frame's regions,
    /// negative ones name references.
    /// </summary>
    private RegionImage Image(double handle)
    {
        if (!_images.TryGetValue((int)handle, out var image))
        {
            throw new InvalidOperationException("That image is gone: a frame's images only last until its handler returns.");
        }
        return image;
    }

    /// <summary>
    /// The colour must parse as #RRGGBB or the call throws. The tolerance is clamped to 0–255, and
    /// the prelude passes 40 when none is given.
    /// </summary>
    private double Share(double handle, string color, double tolerance)
    {
        if (!ImageMath.TryParseColor(color, out var r, out var g, out var b))
            throw new ArgumentException($"\"{color}\" is not a #RRGGBB colour.");
        return ImageMath.ColorShare(Image(handle), r, g, b, (int)Math.Clamp(tolerance, 0, 255));
    }

    /// <summary>
    /// The same JSON is read twice: here only for the optional area, and in Test for the colour
    /// rule. A spec without a hue, color or bright entry therefore throws.
    /// </summary>
    private string Stats(double handle, string json)
    {
        using var doc = JsonDocument.Parse(json);
        (double X, double Y, double W, double H)? area = null;
        if (doc.RootElement.TryGetProperty("area", out var rectangle) && rectangle.ValueKind == JsonValueKind.Object)
        {
            double Part(string name, double fallback) =>
                rectangle.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : fallback;
            // Missing fields fall back to x 0, y 0, w 1, h 1. Without an area object, null is
            // passed on.
            area = (Part("x", 0), Part("y", 0), Part("w", 1), Part("h", 1));
        }
        var (mean, share, lightness) = ImageMath.Stats(Image(handle), Test(json), area);
        return JsonSerializer.Serialize(new { mean, share, lightness });
    }

    /// <summary>
    /// There are three cases. No spec compares the raw images. A spec containing "auto" tests each
    /// image with its own dominant hue. Any other spec builds one pixel test shared by both images.
    /// </summary>
    private static double Match(RegionImage a, RegionImage b, string? spec)
    {
        if (spec == null) return ImageMath.Match(a, b);

        // With "auto", each image is tested against its own dominant hue, and
        // an image without one matches nothing.
        if (spec.Contains("\"auto\"", StringComparison.Ordinal))
        {
            var testA = ImageMath.DominantHue(a);
            var testB = ImageMath.DominantHue(b);
            return testA != null && testB != null ? ImageMath.Match(a, b, testA, testB) : 0;
        }

        return ImageMath.Match(a, b, Test(spec));
    }

    private static string Find(RegionImage image, RegionImage reference, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var spec = doc.RootElement;
        // A missing mode means colour. Unknown values throw with the offending text in the
        // message.
        var mode = spec.TryGetProperty("mode", out var m) ? m.GetString() switch
        {
            "colour" or "color" => FindMode.Colour,
            "gray" or "grey" => FindMode.Gray,
            "bright" => FindMode.Bright,
            "outline" => FindMode.Outline,
            var other => throw new ArgumentException($"LANLEVAN.find's mode is 'colour', 'gray', 'bright' or 'outline', not '{other}'.")
        } : FindMode.Colour;
        // The default band runs from 3 to the image's height. A region of 64 rows gives 3..64, a
        // span of 61. An array of exactly two numbers replaces both ends, each rounded.
        var low = 3;
        var high = image.Height;
        if (spec.TryGetProperty("height", out var band) && band.ValueKind == JsonValueKind.Array && band.GetArrayLength() == 2)
        {
            low = (int)Math.Round(band[0].GetDouble());
            high = (int)Math.Round(band[1].GetDouble());
        }

        // The search is a sliding comparison, so this is where a pack's slow
        // watcher could be made expensive by accident: bound it here rather than
        // hope the widget passed sensible numbers.
        if (high - low > 400) throw new ArgumentException("LANLEVAN.find's height range is up to 400 pixels wide.");

        (double X, double Y, double W, double H)? within = null;
        if (spec.TryGetProperty("area", out var rectangle) && rectangle.ValueKind == JsonValueKind.Object)
        {
            double Part(string name, double fallback) =>
                rectangle.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : fallback;
            // Missing area fields fall back to x 0, y 0, w 1, h 1, as in Stats.
            within = (Part("x", 0), Part("y", 0), Part("w", 1), Part("h", 1));
        }

        // The radius is rounded and clamped to 0–100, and it is 0 when absent or not a number.
        var radius = spec.TryGetProperty("radius", out var r) && r.ValueKind == JsonValueKind.Number ? (int)Math.Round(r.GetDouble()) : 0;
        var match = ImageMath.Find(image, reference, mode, low, high, within, Math.Clamp(radius, 0, 100));
        // The score is rounded to four decimals before it is returned to the script.
        return JsonSerializer.Serialize(new { score = Math.Round(match.Score, 4), x = match.X, y = match.Y, width = match.Width, height = match.Height });
    }

    /// <summary>
    /// Builds the per-pixel test from a JSON spec, checking hue first, then color, then bright. For
    /// example, {"color":"#FF0000"} with the default tolerance of 40 accepts (230,30,20) but
    /// rejects (200,0,0), since 255−200 = 55.
    /// </summary>
    private static Func<byte, byte, byte, bool> Test(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var spec = doc.RootElement;
        if (spec.TryGetProperty("hue", out var range) && range.ValueKind == JsonValueKind.Array && range.GetArrayLength() == 2)
        {
            // Saturation and value fall back to 0.5 and 0.3 when not given as numbers.
            return ImageMath.Hue(range[0].GetDouble(), range[1].GetDouble(), Geometry("sat", 0.5), Geometry("val", 0.3));
        }
        if (spec.TryGetProperty("color", out var color) && ImageMath.TryParseColor(color.GetString() ?? "", out var r, out var g, out var b))
        {
            var tolerance = (int)Math.Clamp(Geometry("tolerance", 40), 0, 255);
            return (pr, pg, pb) => Math.Abs(pr - r) <= tolerance && Math.Abs(pg - g) <= tolerance && Math.Abs(pb - b) <= tolerance;
        }
        if (spec.TryGetProperty("bright", out var bright) && bright.ValueKind == JsonValueKind.Number)
        {
            // Example: bright 0.5 gives Math.Round(127.5) = 128, so a pixel passes when its
            // largest channel is at least 128.
            var least = (int)Math.Round(Math.Clamp(bright.GetDouble(), 0, 1) * 255);
            return (pr, pg, pb) => Math.Max(pr, Math.Max(pg, pb)) >= least;
        }
        throw new ArgumentException("A colour is { hue: [from, to], sat, val }, { color: '#RRGGBB', tolerance } or { bright }.");

        double Geometry(string name, double fallback) =>
            spec.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;
    }

    /// <summary>
    /// Replaces the whole region list. Missing x, y, w and h read as 0, and the last two numbers
    /// default to 64. The owner is then told through Retune to pick up the new regions and
    /// interval.
    /// </summary>
    private void Watch(string json, double fps)
    {
        var regions = new List<WatchRegion>();
        using (var doc = JsonDocument.Parse(json))
        {
            foreach (var property in doc.RootElement.EnumerateObject().Take(MaxRegions))
            {
                var r = property.Value;
                double Number(string name, double fallback) =>
                    r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;
                var x = Number("x", 0);
                var y = Number("y", 0);
                var w = Number("w", 0);
                var h = Number("h", 0);
                regions.Add(new WatchRegion(property.Name, x, y, w, h, (int)Number("width", 64), (int)Number("height", 64)));
            }
        }

        _regions = regions;
        // For example, 30 fps gives 33.3 ms, 120 is capped to 60 and gives 16.7 ms, and 0 or NaN
        // gives zero. The prelude passes 1 when fps is omitted.
        _interval = double.IsFinite(fps) && fps > 0 ? TimeSpan.FromSeconds(1 / Math.Min(fps, MaxFps)) : TimeSpan.Zero;
        _owner.Retune(this);
    }

    // A watcher writes only the keys it declared, and only values that the
    // option accepts.
    private bool Set(string key, string json, string? note)
    {
        // The key must be listed in the watcher's writes and also exist as a setting. Otherwise
        // the script just gets false.
        if (!(Watcher.Writes.Contains(key) &&
              Pack.Manifest.Settings.FirstOrDefault(o => o.Key == key) is { } option)) return false;

        // Cloned so the value no longer depends on the parsed document once it is handed to Write.
        var value = JsonDocument.Parse(json).RootElement.Clone();
        // A value the option does not accept is refused with false, and nothing is written.
        if (!PackLibrary.Accepts(option, value)) return false;

        LocalizedText? localized = null;
        if (note is not null) localized = JsonSerializer.Deserialize<LocalizedText>(note, StyleLibrary.Json);
        _owner.Write(this, key, value, localized);
        return true;
    }

    private void Save(string json)
    {
        // Counts UTF-8 bytes, so 16,384 bytes pass and 16,385 throw, whatever the character count.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxStateBytes)
        {
            throw new InvalidOperationException($"LANLEVAN.save takes up to {MaxStateBytes / 1024} KB.");
        }
        _owner.SaveState(Slot, json);
    }

    private string SettingsJson() => JsonSerializer.Serialize(_owner.SettingsOf(this), StyleLibrary.Json);

    private void Log(string text)
    {
        // Without this, one buggy widget watching the game could drown the log.
        var now = Environment.TickCount64;
        // The first call more than 60 s after the window began opens a new window with 20 lines.
        // The 21st call inside a window is dropped without an error, and text is cut to 300
        // characters.
        if (now - _logBudgetAt > 60_000)
        {
            _logBudgetAt = now;
            _logBudget = 20;
        }
        if (_logBudget-- > 0) _owner.Log.Info($"Widget \"{Pack.Manifest.Name.Current}\": {(text.Length > 300 ? text[..300] : text)}");
    }

    // --- Timers ---------------------------------------------------------

    private void AddTimer(double id, double milliseconds, bool repeat)
    {
        // Locked because Dispose clears the same dictionary from another thread.
        lock (_timers)
        {
            // Once Dispose has closed the queue, a new timer could never be cleared or delivered.
            if (_queue.IsAddingCompleted) return;
            if (_timers.Count >= MaxTimers)
            {
                throw new InvalidOperationException($"A watcher can have up to {MaxTimers} timers at once.");
            }
            // The delay is clamped to 0..int.MaxValue ms. A repeating timer waits at least 50 ms
            // between ticks, so setInterval(fn, 10) first fires after 10 ms and then every 50 ms.
            var due = (long)Math.Clamp(milliseconds, 0, int.MaxValue);
            var key = (int)id;
            // The callback does not run script code itself. It posts Fire onto the queue, so the
            // tick runs on the host thread in order with everything else.
            _timers[key] = new Timer(_ => Post(() => Fire(key, repeat)), null,
                due, repeat ? Math.Max(due, 50) : Timeout.Infinite);
        }
    }

    private void Fire(int id, bool repeat)
    {
        // A one-shot timer is disposed and removed before the script runs, which frees its place
        // under MaxTimers even if the handler throws.
        if (!repeat) CancelTimer(id);
        if (_engine is null || Error != null) return;
        _engine.Invoke(_engine.GetValue("__lanlevan").Get("timer"), id);
    }

    private void CancelTimer(int id)
    {
        lock (_timers)
        {
            // Unknown ids are ignored, so cancelling twice does nothing.
            if (_timers.Remove(id, out var timer)) timer.Dispose();
        }
    }

    // --- Model --------------------------------------------------------

    private string Classify(RegionImage image, string relative)
    {
        // Results are cached per relative path, case-insensitively, whether the load succeeded or
        // not. A cached failure returns "null" straight away.
        if (!_models.TryGetValue(relative, out var entry))
        {
            try
            {
                // InPack refuses paths that leave the pack folder or do not end in .json. The
                // throw is caught below and stored as the reason.
                var definition = InPack(relative, ".json")
                    ?? throw new InvalidDataException("a model is a .json inside the widget's folder");
                if (!File.Exists(definition))
                {
                    // A missing file is cached too, so a model that is not there is checked and
                    // logged only once.
                    _models[relative] = (null, "not there");
                    _owner.Log.Info($"Widget \"{Pack.Manifest.Name.Current}\": has no {relative}.");
                    return "null";
                }
                // Weight files are resolved from the model's own folder and must be a .bin inside
                // the pack.
                var folder = Path.GetDirectoryName(Path.GetRelativePath(Pack.Folder, definition)) ?? "";
                var loaded = WatcherModel.Load(definition,
                    weights => InPack(Path.Combine(folder, weights), ".bin"));
                // A loaded model has no problem text, hence the null!.
                entry = (loaded, null!);
                _owner.Log.Info($"Widget \"{Pack.Manifest.Name.Current}\": loaded {relative} ({string.Join(", ", loaded.Labels)}).");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException
                                                or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                entry = (null, ex.Message);
                _owner.Log.Warn($"Widget \"{Pack.Manifest.Name.Current}\": could not load {relative}: {ex.Message}");
            }
            _models[relative] = entry;
        }

        if (entry.Model is null) return "null";

        // Scores come back in label order. For example, labels [open, closed] with scores
        // [0.912345678, 0.0876] give {"open":0.91235,"closed":0.0876}.
        var scores = entry.Model.Run(image);
        var result = new Dictionary<string, double>(scores.Length);
        for (var i = 0; i < scores.Length; i++) result[entry.Model.Labels[i]] = Math.Round(scores[i], 5);
        return JsonSerializer.Serialize(result);
    }

    private string? InPack(string relative, string extension)
    {
        // The trailing separator on the folder makes the prefix test exact, so a sibling folder
        // such as "Pack2" does not pass as inside "Pack". A path like "../other/x.json" resolves
        // outside and gives null.
        var folder = Path.GetFullPath(Pack.Folder + Path.DirectorySeparatorChar);
        var path = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase)) return null;
        return path;
    }

    private string? LoadReference(string relative)
    {
        // Only successful loads are cached. A missing file is checked again on each call, and
        // _wanted records the latest answer.
        if (!_references.TryGetValue(relative, out var handle))
        {
            var folder = Path.GetFullPath(Pack.Folder + Path.DirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // Only .png, .jpg and .jpeg inside the pack folder are read. Anything else returns
            // null without touching the disk.
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                || extension is not (".png" or ".jpg" or ".jpeg")) return null;

            _wanted[relative] = File.Exists(path);
            if (!_wanted[relative]) return null;

            using var stream = File.OpenRead(path);

            // Decoded once, on first use: the widget calls this dozens of times a
            // second to compare against the same few pictures, and decoding the
            // file each time would be the main cost of watching.
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            // Larger pictures throw, and the throw counts as a script failure.
            if (frame.PixelWidth > 1024 || frame.PixelHeight > 1024)
                throw new InvalidOperationException($"{relative} is larger than 1024×1024.");

            // Converted to Bgra32 first. Swapping bytes 0 and 2 of each pixel below leaves them in
            // R, G, B, A order.
            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame,
                System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
            converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
            for (var i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);

            // References get handles that can never collide with the frame's,
            // and never expire.
            handle = -_references.Count - 1;
            _images[handle] = new RegionImage(converted.PixelWidth, converted.PixelHeight, pixels);
            _references[relative] = handle;
        }

        // The handle is still present because DeliverFrame removes only the handles it created for
        // its own frame.
        var image = _images[handle];
        return JsonSerializer.Serialize(new { handle, width = image.Width, height = image.Height });
    }

    // The script's side of the bridge: handlers, timers and the LANLEVAN object.
    private const string Prelude = """
        (function () {
          const handlers = {};
          const timers = new Map();
          let nextTimer = 1;

          function image(info) {
            let pixels = null;
            return {
              width: info.width, height: info.height, handle: info.handle,
              get pixels() { return pixels || (pixels = __h_pixels(info.handle)); }
            };
          }

          function emit(type, ...args) {
            for (const fn of handlers[type] || []) fn(...args);
          }

          globalThis.__lanlevan = {
            emit(type, json) { emit(type, ...JSON.parse(json)); },
            frame(json) {
              const f = JSON.parse(json);
              const regions = {};
              for (const name in f.regions) regions[name] = image(f.regions[name]);
              emit('frame', { at: f.at, width: f.width, height: f.height, regions });
            },
            timer(id) {
              const t = timers.get(id);
              if (!t) return;
              if (!t.repeat) timers.delete(id);
              t.fn();
            }
          };

          function addTimer(fn, ms, repeat) {
            if (typeof fn !== 'function') throw new TypeError('setTimeout needs a function');
            const id = nextTimer++;
            timers.set(id, { fn, repeat });
            __h_timer(id, Math.max(0, +ms || 0), repeat);
            return id;
          }

          function clear(id) {
            if (timers.delete(id)) __h_cancel(id);
          }

          globalThis.setTimeout = (fn, ms) => addTimer(fn, ms, false);
          globalThis.setInterval = (fn, ms) => addTimer(fn, ms, true);
          globalThis.clearTimeout = clear;
          globalThis.clearInterval = clear;

          const handle = img => {
            if (!img || typeof img.handle !== 'number') throw new TypeError('not an image');
            return img.handle;
          };

          globalThis.LANLEVAN = Object.freeze({
            widget: /*WIDGET*/null,
            profile: /*PROFILE*/null,
            get language() { return __h_language(); },
            get settings() { return JSON.parse(__h_settings()); },
            get shared() { const s = __h_shared(); return s ? JSON.parse(s) : null; },
            get state() { const s = __h_state(); return s ? JSON.parse(s) : null; },
            get game() { return __h_game(); },
            save(value) { __h_save(JSON.stringify(value === undefined ? null : value)); },
            watch(regions, fps) { __h_watch(JSON.stringify(regions || {}), fps == null ? 1 : +fps); },
            set(key, value, note) { return __h_set(String(key), JSON.stringify(value), note == null ? null : JSON.stringify(note)); },
            ask(question) { __h_ask(JSON.stringify(question)); },
            dismiss(id) { __h_dismiss(String(id)); },
            panel(card) { __h_panel(card == null ? null : JSON.stringify(card)); },
            key(name) { return __h_key(String(name)); },
            image(path) { const info = __h_image(String(path)); return info ? image(JSON.parse(info)) : null; },
            match(a, b, colour) { return __h_match(handle(a), handle(b), colour == null ? null : JSON.stringify(colour)); },
            find(img, ref, spec) { return JSON.parse(__h_find(handle(img), handle(ref), JSON.stringify(spec || {}))); },
            classify(img, model) { return JSON.parse(__h_classify(handle(img), String(model))); },
            difference(a, b) { return __h_diff(handle(a), handle(b)); },
            colorShare(img, color, tolerance) { return __h_share(handle(img), String(color), tolerance == null ? 40 : +tolerance); },
            average(img) { return JSON.parse(__h_average(handle(img))); },
            colorStats(img, spec) { return JSON.parse(__h_stats(handle(img), JSON.stringify(spec || {}))); },
            hue(img) { const h = __h_hue(handle(img)); return h < 0 ? null : h; },
            on(type, fn) {
              if (typeof fn !== 'function') throw new TypeError('LANLEVAN.on needs a function');
              (handlers[type] = handlers[type] || []).push(fn);
            },
            log(...parts) { __h_log(parts.map(String).join(' ')); },
            // Only seen in the dev build's watcher view; free otherwise.
            mark(region, label, color) { __h_mark(String(region), label == null ? '' : String(label), color == null ? '#3FB950' : String(color)); },
            status(text) { __h_status(text == null ? '' : String(text)); }
          });
        })();
        """;
}

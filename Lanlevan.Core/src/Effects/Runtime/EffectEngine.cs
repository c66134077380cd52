/*
 * Runs effects on this PC and keeps the books on them. Run hands an effect to the start function
 * (on Windows, EffectRunners: hooks, the screen layer, sound) and keeps what it returns until the
 * run's time is up, Stop or StopAll ends it, or a newer run takes its place: the same effect fired
 * again, one of the same conflict group ("wasd", "pointer"), or, since input injection is
 * exclusive, another effect that injects input. An effect that fires once (zero duration) is not
 * kept. AllowInjection off turns away the effects that post input.
 */
using System.Runtime.CompilerServices;
using Lanlevan.Core.Logging;

[assembly: InternalsVisibleTo("Lanlevan.Tests")]
// The Hub's hotkeys and keyboard grab ride the same low-level hooks (InputHooks), and its elevated helper sends with SendKeys.
[assembly: InternalsVisibleTo("Lanlevan.Hub")]

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>The effects running on this PC, each with its time left.</summary>
public sealed class EffectEngine : IDisposable
{
    private readonly AppLog _log;
    /// <summary>Starts an effect for a time and gives back what ends it; null for one that fires once.</summary>
    private readonly Func<EffectDefinition, TimeSpan, IDisposable?> _start;
    private readonly IDisposable? _host;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Running> _running = new(StringComparer.Ordinal);
    private bool _disposed;

    /// <summary>One run: what it is, when it ends, what undoes it and the timer that ends it.</summary>
    private sealed record Running(EffectDefinition Effect, DateTime Ends, IDisposable? Handle, Timer Timer);

    /// <summary>The engine with the real Windows side behind it.</summary>
    public EffectEngine(AppLog log)
    {
        _log = log;
        var runners = new EffectRunners(this, log);
        _host = runners;
        _start = runners.Start;
    }

    /// <summary>An engine whose effects are started by <paramref name="start"/> (the tests' seam).</summary>
    internal EffectEngine(AppLog log, Func<EffectDefinition, TimeSpan, IDisposable?> start)
    {
        _log = log;
        _start = start;
    }

    /// <summary>Which monitor the screen effects cover: its place in the order Windows lists the monitors.</summary>
    public int MonitorIndex { get; set; }
    /// <summary>Whether effects that post keys or mouse input may run.</summary>
    public bool AllowInjection { get; set; } = true;
    /// <summary>The microphone a "replace microphone" effect stands in for; null or empty picks automatically.</summary>
    public string? ReplacedMicrophone { get; set; }

    /// <summary>The ids of the effects running now (a copy, so a caller may stop them while looping).</summary>
    public IEnumerable<string> ActiveEffectIds
    {
        get { lock (_gate) return _running.Keys.ToList(); }
    }

    /// <summary>Each running effect with its whole seconds left, rounded up.</summary>
    public IReadOnlyList<(string id, int remaining)> ActiveSnapshot()
    {
        var now = DateTime.UtcNow;
        lock (_gate)
            return _running.Select(r => (r.Key, Math.Max(0, (int)Math.Ceiling((r.Value.Ends - now).TotalSeconds)))).ToList();
    }

    /// <summary>
    /// Starts <paramref name="effect"/> for <paramref name="duration"/>; an effect whose default is
    /// zero fires once. A lasting effect sent with no time runs its default time. Gives back why
    /// the effect did not start, or null when it did.
    /// </summary>
    public string? Run(EffectDefinition effect, TimeSpan duration)
    {
        if (effect.InjectsInput && !AllowInjection)
        {
            _log.Warn($"\"{effect.Id}\" sends keys or mouse input, which is turned off in Settings.");
            return "keys and mouse input are turned off in Settings";
        }
        var once = effect.DefaultDuration <= TimeSpan.Zero;
        if (!once && duration <= TimeSpan.Zero) duration = effect.DefaultDuration;

        // What this run replaces ends before it starts, so two never fight over the same keys.
        List<IDisposable?> replaced;
        lock (_gate)
        {
            if (_disposed) return "the app is closing";
            replaced = _running.Where(r => r.Key == effect.Id || Clashes(r.Value.Effect, effect))
                .Select(r => r.Key).ToList().Select(Take).ToList();
        }
        replaced.ForEach(End);

        IDisposable? handle;
        try
        {
            handle = _start(effect, once ? TimeSpan.Zero : duration);
        }
        catch (Exception e)
        {
            _log.Warn($"\"{effect.Id}\" could not run: {e.Message}");
            return e.Message;
        }
        // Fired once: whatever it left going (a key being let go, a fling) finishes by itself.
        if (once || handle is null) return null;

        IDisposable? stale;
        lock (_gate)
        {
            // Disposed meanwhile, this run ends at once; the same effect started meanwhile from
            // another thread gives way to this one.
            stale = _disposed ? handle : _running.ContainsKey(effect.Id) ? Take(effect.Id) : null;
            if (!_disposed)
            {
                Running? run = null;
                var timer = new Timer(_ => Expire(effect.Id, run!));
                run = new Running(effect, DateTime.UtcNow + duration, handle, timer);
                _running[effect.Id] = run;
                timer.Change(duration, Timeout.InfiniteTimeSpan);
            }
        }
        End(stale);
        _log.Info($"Running \"{effect.Id}\" for {duration.TotalSeconds:0.#} s.");
        return null;
    }

    /// <summary>Ends one effect at once and puts back what it changed; nothing if it is not running.</summary>
    public void Stop(string id)
    {
        IDisposable? handle;
        lock (_gate)
        {
            if (!_running.ContainsKey(id)) return;
            handle = Take(id);
        }
        End(handle);
    }

    /// <summary>Ends every running effect.</summary>
    public void StopAll()
    {
        List<IDisposable?> all;
        lock (_gate) all = _running.Keys.ToList().Select(Take).ToList();
        all.ForEach(End);
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        StopAll();
        _host?.Dispose();
    }

    /// <summary>
    /// Whether two different effects may not run together: the same conflict group, or both
    /// injecting input.
    /// </summary>
    internal static bool Clashes(EffectDefinition running, EffectDefinition next) =>
        (running.Conflict is not null && running.Conflict == next.Conflict)
        || (running.InjectsInput && next.InjectsInput);

    /// <summary>The timer's end of a run, unless that run was already replaced or stopped.</summary>
    private void Expire(string id, Running run)
    {
        IDisposable? handle;
        lock (_gate)
        {
            if (!_running.TryGetValue(id, out var current) || !ReferenceEquals(current, run)) return;
            handle = Take(id);
        }
        End(handle);
    }

    /// <summary>Removes a run from the books (under the lock) and gives back its handle to end outside it.</summary>
    private IDisposable? Take(string id)
    {
        var run = _running[id];
        _running.Remove(id);
        run.Timer.Dispose();
        return run.Handle;
    }

    private void End(IDisposable? handle)
    {
        try { handle?.Dispose(); }
        catch (Exception e) { _log.Warn("An effect did not end cleanly: " + e.Message); }
    }
}

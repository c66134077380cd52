/*
 * Drives EffectEngine through a Recorder. Its start function notes each id and returns a handle
 * that counts ends, so the asserts read exactly what the engine started and ended without touching
 * the machine. The tests follow a run from Run through the ActiveEffectIds and ActiveSnapshot
 * listings to its end, whether by running out, Stop, StopAll, replacement by a clashing run, or
 * Dispose. They also cover what the engine refuses: injecting effects while AllowInjection is
 * false, anything after Dispose, and, on the real engine, effects that cannot start, which it logs
 * instead of listing.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Logging;

namespace Lanlevan.Tests;

/// <summary>The engine's books: what runs, for how long, what ends it and what it refuses.</summary>
public class EffectEngineTests
{
    /// <summary>An engine whose effects only record that they started and ended.</summary>
    private sealed class Recorder
    {
        /// <summary>
        /// Ends can come from the engine's own timing while the test thread is reading. Both
        /// collections are therefore read and written only under a lock on themselves.
        /// </summary>
        public readonly List<string> Started = [];
        public readonly Dictionary<string, int> Ended = [];
        public readonly EffectEngine Engine;
        /// <summary>
        /// The second constructor argument starts an effect and returns an IDisposable. The engine
        /// ends the run by disposing that handle.
        /// </summary>
        public Recorder() => Engine = new EffectEngine(new AppLog(), (effect, _) =>
        {
            lock (Started) Started.Add(effect.Id);
            // Ends are counted rather than flagged, so an effect ended twice would show 2 and fail
            // the "ended once" asserts.
            return new Handle(() => { lock (Ended) Ended[effect.Id] = Ended.GetValueOrDefault(effect.Id) + 1; });
        });
        public int EndsOf(string id) { lock (Ended) return Ended.GetValueOrDefault(id); }
    }

    private sealed class Handle(Action end) : IDisposable { public void Dispose() => end(); }

    private static EffectDefinition Builtin(string id) => EffectCatalog.Find(id)!;
    /// <summary>
    /// The custom id is "custom_" plus the enum name, for example "custom_SpamKey". The theory
    /// below parses that form back.
    /// </summary>
    private static EffectDefinition Custom(CustomAction action) =>
        new CustomEffect { Id = "custom_" + action, Action = action, Key = 'Q', Seconds = 5 }.ToDefinition();

    [Fact]
    public void A_run_is_listed_with_its_time_left_and_runs_out_on_time()
    {
        var r = new Recorder();
        r.Engine.Run(Builtin("black_screen"), TimeSpan.FromSeconds(7));
        r.Engine.Run(Builtin("mute_audio"), TimeSpan.FromMilliseconds(150));

        Assert.Equal(["black_screen", "mute_audio"], r.Engine.ActiveEffectIds.Order());
        // Read straight after Run, the snapshot reports the whole seconds still left, 7 of 7.
        Assert.Contains(("black_screen", 7), r.Engine.ActiveSnapshot());

        // The 150 ms run is polled for up to five seconds, so a slow machine does not fail the
        // test. Only that run should have ended.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (r.Engine.ActiveEffectIds.Contains("mute_audio") && DateTime.UtcNow < until) Thread.Sleep(20);
        Assert.Equal(["black_screen"], r.Engine.ActiveEffectIds);
        Assert.Equal(1, r.EndsOf("mute_audio"));
        Assert.Equal(0, r.EndsOf("black_screen"));
    }

    [Fact]
    public void Stop_ends_one_at_once_and_StopAll_ends_the_rest()
    {
        var r = new Recorder();
        foreach (var id in new[] { "black_screen", "mute_audio", "invert_mouse" })
            r.Engine.Run(Builtin(id), TimeSpan.FromSeconds(30));

        r.Engine.Stop("mute_audio");
        // Stopping an id that is not running does nothing: it throws no error and records no end.
        r.Engine.Stop("not_running");
        Assert.Equal(1, r.EndsOf("mute_audio"));
        Assert.Equal(["black_screen", "invert_mouse"], r.Engine.ActiveEffectIds.Order());

        // The ids are a copy, so the Hub's loop that stops while reading them works.
        foreach (var id in r.Engine.ActiveEffectIds) r.Engine.Stop(id);
        r.Engine.Run(Builtin("peephole"), TimeSpan.FromSeconds(30));
        r.Engine.StopAll();
        Assert.Empty(r.Engine.ActiveEffectIds);
        Assert.All(new[] { "black_screen", "invert_mouse", "peephole" }, id => Assert.Equal(1, r.EndsOf(id)));
    }

    [Fact]
    public void With_injection_off_effects_that_post_input_are_refused()
    {
        var r = new Recorder();
        r.Engine.AllowInjection = false;
        r.Engine.Run(Builtin("hold_strafe"), TimeSpan.FromSeconds(4));
        r.Engine.Run(Custom(CustomAction.SpamKey), TimeSpan.FromSeconds(4));
        // Hold_strafe and SpamKey are refused when injection is off. DisableKey still starts, so
        // it does not count as injecting input.
        r.Engine.Run(Custom(CustomAction.DisableKey), TimeSpan.FromSeconds(4));

        Assert.Equal(["custom_DisableKey"], r.Started);
        r.Engine.AllowInjection = true;
        r.Engine.Run(Builtin("hold_strafe"), TimeSpan.FromSeconds(4));
        Assert.Contains("hold_strafe", r.Engine.ActiveEffectIds);
    }

    [Theory]
    // The same conflict group, both injecting input, or the same effect again: the newer takes over.
    [InlineData("swap_wasd_random", "swap_movement_keys", true)]
    [InlineData("dpi_up", "dpi_down", true)]
    [InlineData("hold_strafe", "custom_HoldKey", true)]
    [InlineData("invert_mouse", "invert_mouse", true)]
    // Otherwise both run.
    [InlineData("swap_wasd_random", "dpi_up", false)]
    [InlineData("hold_strafe", "custom_DisableKey", false)]
    [InlineData("black_screen", "blur_screen", false)]
    public void A_clashing_run_replaces_the_one_before(string first, string second, bool replaces)
    {
        // Turns "custom_HoldKey" into a custom effect with that action and any other id into the
        // catalog entry.
        static EffectDefinition Of(string id) => id.StartsWith("custom_")
            ? Custom(Enum.Parse<CustomAction>(id["custom_".Length..])) : Builtin(id);
        var r = new Recorder();
        r.Engine.Run(Of(first), TimeSpan.FromSeconds(30));
        r.Engine.Run(Of(second), TimeSpan.FromSeconds(10));

        // The second run is listed with its own 10 seconds. When it replaces the first, the first
        // has ended once and only one run remains.
        Assert.Equal(replaces ? 1 : 0, r.EndsOf(first));
        Assert.Contains((second, 10), r.Engine.ActiveSnapshot());
        Assert.Equal(replaces ? 1 : 2, r.Engine.ActiveEffectIds.Count());
    }

    [Fact]
    public void An_effect_with_no_duration_fires_once_and_a_lasting_one_sent_with_none_runs_its_default()
    {
        var r = new Recorder();
        r.Engine.Run(Builtin("fling_mouse"), TimeSpan.Zero);
        r.Engine.Run(Custom(CustomAction.PressKey), TimeSpan.FromSeconds(3));
        r.Engine.Run(Builtin("lights_out"), TimeSpan.Zero);

        Assert.Equal(["fling_mouse", "custom_PressKey", "lights_out"], r.Started);
        // Fling_mouse and PressKey fire and are never listed, even though PressKey was given 3
        // seconds. Lights_out, sent with zero, runs its default of 12 seconds.
        Assert.Equal([("lights_out", 12)], r.Engine.ActiveSnapshot());
    }

    [Fact]
    public void After_Dispose_everything_has_ended_and_nothing_new_runs()
    {
        var r = new Recorder();
        r.Engine.Run(Builtin("freeze_frame"), TimeSpan.FromSeconds(6));
        // Dispose ends freeze_frame, and the later Run of black_screen is neither started nor
        // listed.
        r.Engine.Dispose();
        r.Engine.Run(Builtin("black_screen"), TimeSpan.FromSeconds(6));

        Assert.Equal(1, r.EndsOf("freeze_frame"));
        Assert.Empty(r.Engine.ActiveEffectIds);
    }

    /// <summary>The real engine: an effect that cannot start is logged and not listed, and the refusal comes before any Windows call.</summary>
    [Fact]
    public void The_real_engine_lists_nothing_that_could_not_start()
    {
        var log = new AppLog();
        // The real engine, built without a start function, with injection turned off.
        using var engine = new EffectEngine(log) { AllowInjection = false };
        // An id the catalog does not hold cannot start, so the engine should log it and not list
        // it.
        engine.Run(new EffectDefinition("retired_effect", EffectCategory.Input, TimeSpan.FromSeconds(5), 1000), TimeSpan.FromSeconds(5));
        engine.Run(new CustomEffect { Id = "custom_gone", Action = CustomAction.PlaySound, SoundFile = "/nowhere/gone.mp3", Seconds = 5 }.ToDefinition(), TimeSpan.FromSeconds(5));
        engine.Run(Builtin("hold_strafe"), TimeSpan.FromSeconds(4));

        Assert.Empty(engine.ActiveEffectIds);
        var said = log.Snapshot();
        Assert.Contains("\"retired_effect\" could not run", said);
        Assert.Contains("\"custom_gone\" could not run", said);
        // Hold_strafe gets its own message about sending input, separate from "could not run".
        Assert.Contains("\"hold_strafe\" sends keys or mouse input", said);
    }
}

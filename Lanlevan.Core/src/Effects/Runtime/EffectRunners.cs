/*
 * What each effect does on Windows, for EffectEngine. Start maps every built-in of
 * EffectCatalog.Builtin and every CustomAction to its behaviour and gives back what ends it:
 * keyboard and mouse effects as filters on the low-level hooks (InputHooks), screen looks on the
 * ScreenOverlay layer of the engine's monitor, sound through SoundEffects, FlashbangSound and
 * AudioMute. Effects that fire once (a fling, a key press, minimising) do their thing and give back
 * null.
 */
using System.IO;
using System.Runtime.InteropServices;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Core.Logging;
using NAudio.CoreAudioApi;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>The Windows side of the engine: starts effects and keeps the hooks and the screen layer they share.</summary>
internal sealed class EffectRunners(EffectEngine engine, AppLog log) : IDisposable
{
    private const int W = 'W', A = 'A', S = 'S', D = 'D';
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int show);

    private readonly InputHooks _hooks = new();
    private readonly Lock _layerGate = new();
    private ScreenOverlay? _layer;

    /// <summary>Starts <paramref name="effect"/>; what is returned ends it and puts back what it changed.</summary>
    public IDisposable? Start(EffectDefinition effect, TimeSpan duration)
    {
        if (effect.Custom is { } custom) return Custom(custom, duration);
        return effect.Id switch
        {
            // Keyboard.
            "hold_strafe" => _hooks.Add(new HoldFilter([Random.Shared.Next(2) == 0 ? A : D])),
            "swap_wasd_random" => _hooks.Add(new RemapFilter(Shuffled([W, A, S, D]))),
            "swap_movement_keys" => _hooks.Add(new RemapFilter(new Dictionary<int, int> { [W] = S, [S] = W, [A] = D, [D] = A })),
            "block_keyboard" => _hooks.Add(new BlockFilter(e => !KeyNames.IsMouse(e.Key))),
            // Mouse.
            "dpi_up" => _hooks.Add(new PointerFilter(2.5)),
            "dpi_down" => _hooks.Add(new PointerFilter(0.35)),
            "fling_mouse" => Fling(),
            "freeze_cursor" => _hooks.Add(new PointerFilter(0)),
            "block_mouse_buttons" => _hooks.Add(new BlockFilter(e => KeyNames.IsMouse(e.Key))),
            "invert_mouse" => _hooks.Add(new PointerFilter(-1)),
            "swap_mouse_buttons" => _hooks.Add(new RemapFilter(new Dictionary<int, int>
                { [KeyNames.MouseLeft] = KeyNames.MouseRight, [KeyNames.MouseRight] = KeyNames.MouseLeft })),
            // Screen.
            "black_screen" => Look(ScreenLook.Solid(0, 0, 0)),
            "partial_cover" => Look(ScreenLook.HalfCover()),
            "spinning_half" => Look(ScreenLook.SpinningHalf()),
            "peephole" => Look(ScreenLook.Peephole()),
            "lights_out" => Look(ScreenLook.LightsOut()),
            "white_screen" => Together(FlashbangSound.Play(duration),
                Look(ScreenLook.Flashbang(duration.TotalSeconds), fallback: ScreenLook.WhiteFlash(duration.TotalSeconds))),
            "flip_screen" => Look(ScreenLook.Flip()),
            "blur_screen" => Look(ScreenLook.Blur()),
            "freeze_frame" => Look(ScreenLook.FreezeFrame()),
            "invert_colors" => Look(ScreenLook.Invert()),
            "shift_colors" => Look(ScreenLook.ShiftColors()),
            "minimize_window" => Minimize(),
            // Sound.
            "mute_audio" => new AudioMute(DataFlow.Render, _ => false),
            "mute_mic" => new AudioMute(DataFlow.Capture, _ => false),
            _ => throw new InvalidOperationException("this version does not have that effect"),
        };
    }

    /// <summary>A streamer's own effect.</summary>
    private IDisposable? Custom(CustomEffect custom, TimeSpan duration)
    {
        var keys = custom.AllKeys.Select(KeyNames.Normalise).ToList();
        switch (custom.Action)
        {
            case CustomAction.PressKey:
                Task.Run(() => SendKeys.Tap(keys));
                return null;
            case CustomAction.HoldKey:
                return _hooks.Add(new HoldFilter(keys));
            case CustomAction.DisableKey:
                return _hooks.Add(new BlockFilter(e => keys.Contains(KeyNames.Normalise(e.Key))));
            case CustomAction.SpamKey:
                return Repeat(() => SendKeys.Tap(keys, 30), 90);
            case CustomAction.SwapKeys:
                int one = KeyNames.Normalise(custom.Key), two = KeyNames.Normalise(custom.Key2);
                return _hooks.Add(new RemapFilter(new Dictionary<int, int> { [one] = two, [two] = one }));
            case CustomAction.PlaySound:
                return SoundEffects.Play(custom, duration, log);
            case CustomAction.ReplaceMic:
                var mic = SoundEffects.ReplaceMic(custom, duration, log, engine.ReplacedMicrophone ?? "");
                // The game's talk key held for as long as the clip stands in for the microphone.
                return custom.TalkKey == 0 ? mic : Together(mic, _hooks.Add(new HoldFilter([KeyNames.Normalise(custom.TalkKey)])));
            case CustomAction.ShowMedia:
                return Media(custom, duration);
            default:
                throw new InvalidOperationException("this version does not have that action");
        }
    }

    /// <summary>A picture or video over the screen, with its sound: a video's own, or the one a picture brings.</summary>
    private IDisposable Media(CustomEffect custom, TimeSpan duration)
    {
        var file = custom.SoundFile is { Length: > 0 } f && File.Exists(f) ? f
            : throw new FileNotFoundException("The picture or video for this effect is gone.");
        var monitors = ScreenOverlay.Monitors();
        var width = monitors.Count > engine.MonitorIndex && engine.MonitorIndex >= 0
            ? monitors[engine.MonitorIndex].Area.Right - monitors[engine.MonitorIndex].Area.Left : 0;
        var media = MediaSource.Open(file, custom.MediaStart, custom.MediaEnd, loop: true, maxWidth: width,
            mask: custom.MediaMask ? custom.MediaSoftness : null);
        var sound = media.IsVideo ? SoundEffects.PlayTrack(file, custom.Volume, custom.MediaStart, custom.MediaEnd, true, log)
            : custom.MediaSound is { Length: > 0 } extra ? SoundEffects.PlayTrack(extra, custom.Volume, 0, 0, false, log)
            : null;
        var look = ScreenLook.ShowMedia(media, custom.MediaFill, custom.MediaStretch, custom.MediaOpacity, custom.MediaFade, duration.TotalSeconds);
        return Together(Look(look, media.Dispose), sound);
    }

    /// <summary>A look on the layer over the engine's monitor, opening a layer when none is showing there.</summary>
    private IDisposable Look(ScreenLook look, Action? ended = null, ScreenLook? fallback = null)
    {
        lock (_layerGate)
        {
            var monitor = engine.MonitorIndex;
            if (_layer is { } layer && layer.Monitor == monitor && layer.Show(look, ended, fallback) is { } shown) return shown;
            _layer = new ScreenOverlay(monitor, log);
            var handle = _layer.Show(look, ended, fallback)!;
            _layer.Start();
            return handle;
        }
    }

    /// <summary>Throws the pointer a long way in a random direction, fast, as a flick of the mouse would.</summary>
    private static IDisposable? Fling()
    {
        var angle = Random.Shared.NextDouble() * Math.Tau;
        var distance = 900 + Random.Shared.Next(900);
        Task.Run(() =>
        {
            const int steps = 12;
            for (var i = 0; i < steps; i++)
            {
                SendKeys.Move((int)(Math.Cos(angle) * distance / steps), (int)(Math.Sin(angle) * distance / steps));
                Thread.Sleep(8);
            }
        });
        return null;
    }

    /// <summary>Minimises the window in front.</summary>
    private static IDisposable? Minimize()
    {
        ShowWindow(GetForegroundWindow(), 6);
        return null;
    }

    /// <summary>A mapping of the keys onto themselves in which none stays where it was.</summary>
    private static Dictionary<int, int> Shuffled(int[] keys)
    {
        int[] order;
        do order = keys.OrderBy(_ => Random.Shared.Next()).ToArray();
        while (order.Where((k, i) => k == keys[i]).Any());
        return keys.Select((k, i) => (k, order[i])).ToDictionary(p => p.k, p => p.Item2);
    }

    /// <summary>Does <paramref name="act"/> over and over, <paramref name="pauseMs"/> apart, until disposed.</summary>
    private static IDisposable Repeat(Action act, int pauseMs)
    {
        var stop = new CancellationTokenSource();
        var loop = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                act();
                stop.Token.WaitHandle.WaitOne(pauseMs);
            }
        });
        return new Ends(() => { stop.Cancel(); loop.Wait(1000); stop.Dispose(); });
    }

    /// <summary>Several things that end together, in the order given.</summary>
    private static IDisposable Together(params IDisposable?[] parts) => new Ends(() =>
    {
        foreach (var part in parts) part?.Dispose();
    });

    private sealed class Ends(Action end) : IDisposable
    {
        private Action? _end = end;
        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }

    public void Dispose() => _hooks.Dispose();
}

/*
 * Synthesises a flashbang as 44.1 kHz mono float samples and plays it on the default output for
 * the effect's length, and disposing the returned output stops it early. Bang mixes a low-passed
 * noise burst and a 55 Hz thump, which die away within a fraction of a second, with a 3.6 kHz ring
 * that swells in and fades to silence at the end.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>
/// The sound of a flashbang, for as long as the flash lasts - generated rather
/// than a recorded file shipped with the app: filtered noise with a low thump for
/// the bang, then a high ring under it that fades over the rest of the effect.
/// </summary>
public static class FlashbangSound
{
    /// <summary>Plays the bang for as long as the flash lasts and ends with it, like
    /// the screen does.</summary>
    public static IDisposable Play(TimeSpan duration)
    {
        var output = new WaveOutEvent();
        try
        {
            // The length is clamped to 0.5–60 s, so a 0.1 s flash still gets a half-second bang;
            // Gain(1) gives 0.5 at Master 1.
            output.Init(new VolumeSampleProvider(new Bang(Math.Clamp(duration.TotalSeconds, .5, 60))) { Volume = SoundEffects.Gain(1) });
            output.Play();
            return output;
        }
        catch
        {
            output.Dispose();
            throw;
        }
    }

    /// <summary>A bang with a ringing tail, the given number of seconds long.</summary>
    private sealed class Bang : ISampleProvider
    {
        private double _seconds;
        private const int Rate = 44100;
        private readonly int _length;
        private readonly Random _noise = new();
        private int _position;
        private float _low;
        private double _phase;

        public Bang(double seconds)
        {
            _seconds = seconds;
            // Total samples, for example 88,200 for 2 s; Read stops once _position reaches it.
            _length = (int)(_seconds * Rate);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int written = 0;
            while (written < count && _position < _length)
            {
                double time = (double)_position / Rate;

                // The bang: noise filtered most of the way down, so it has body
                // without being a hiss, and a low thump under it.
                float noise = (float)(_noise.NextDouble() * 2 - 1);
                // A one-pole low-pass: each sample moves 18% of the way toward the new noise
                // value.
                _low += (noise - _low) * .18f;
                double body = _low * Math.Exp(-time / .07) * 1.6
                    + Math.Sin(time * (2 * Math.PI) * 55) * Math.Exp(-time / .12) * .6;

                // The ring: a high tone with a slight vibrato, under a swell about a
                // quarter second long, fading over the rest of the flash.
                double swell = Math.Clamp((time - .05) / .25, 0, 1);
                // Falls from 1 to 0 over the flash; halfway through a 2 s flash it is 0.5^1.5,
                // about 0.35.
                double tail = Math.Pow(1 - time / _seconds, 1.5);
                double frequency = 3600 + Math.Sin(time * 5) * 12;
                // The phase is accumulated and wrapped, not computed from time, so the wavering
                // frequency stays continuous.
                _phase = (_phase + (2 * Math.PI) * frequency / Rate) % (2 * Math.PI);
                double ring = Math.Sin(_phase) * .09 * swell * tail;

                buffer[offset + written] = (float)Math.Clamp((body + ring) * .45, -1, 1);
                written++;
                _position++;
            }
            // Fewer than count once the length is reached, which ends playback.
            return written;
        }
    }
}

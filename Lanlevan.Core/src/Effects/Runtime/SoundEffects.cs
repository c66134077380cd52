/*
 * Starts sound clips and returns an IDisposable whose disposal stops them, so an effect's lifetime
 * decides how long its sound lasts. Every path opens a file, wraps it in a reader scaled by Gain,
 * and plays it on a WaveOut or WASAPI output. When several outputs and held settings belong to one
 * effect, All bundles them so a single Dispose undoes everything. ReplaceMic chooses a route:
 * through VoiceMeeter via ThroughVoiceMeeter when a bus applies or VoiceMeeter is running, and
 * otherwise to the speakers and a cable while AudioMute holds microphones back. VoiceMeeterChanges
 * remembers VoiceMeeter switch values and gives them back, sharing that state across overlapping
 * effects under one lock.
 */
using System.IO;
using Lanlevan.Core.Interop;
using Lanlevan.Core.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>
/// The sound behind an effect: played to the speakers, into the cable the game
/// records, or through VoiceMeeter, with the microphone held back where the
/// clip replaces it.
/// </summary>
public static class SoundEffects
{
    /// <summary>How loud a clip plays, set once from Settings. Kept out of <see cref="Play"/>'s
    /// signature so that callers do not each have to read the setting to pass the same number along.</summary>
    public static double Master { get; set; } = 1.0;

    /// <summary>Plays the effect's clip until the returned handle is disposed.</summary>
    public static IDisposable Play(CustomEffect custom, TimeSpan duration, AppLog log)
    {
        // FileOf throws FileNotFoundException before any output is opened, so a missing clip never
        // leaves a device half-started.
        string file = FileOf(custom);
        // The clip volume is clamped to 0–1 here and then scaled again by Gain inside Player, so a
        // Volume of 0.8 at Master 1 plays at 0.4.
        var player = new Player(file, volume: (float)Math.Clamp(custom.Volume, 0, 1));
        log.Info($"Playing {Path.GetFileName(file)}.");
        return player;
    }

    /// <summary>
    /// A clip that is the sound itself rather than narration over it: its own
    /// volume and its own trim, held until the caller stops it. This replaces
    /// what a user now does in an audio editor - "remove the first two seconds"
    /// became a second wherever it has to start and end.
    /// </summary>
    /// <remarks>
    /// The volume is this app's to set. Windows has a volume knob for every process
    /// (the mixer), but it is a setting somebody must remember to change once per
    /// clip.
    /// </remarks>
    public static IDisposable? PlayTrack(string file, double volume, double start, double end, bool loop, AppLog log)
    {
        MediaFoundationReader reader;
        try
        {
            // Any of the formats the browser chooser offers, not just WAV. If the
            // file will not open at all, the place that imports it is the one that
            // should have refused; refusing here would throw into whatever started
            // a clip mid-play.
            reader = new MediaFoundationReader(file);
        }
        catch (Exception)
        {
            // A file that will not open gives null, the one failure here that does not throw,
            // which is why the return type is nullable.
            return null;
        }

        var output = new WaveOutEvent();
        try
        {
            // A negative start becomes 0, and an end is passed only when it lies after the start;
            // LoopedClip then also drops an end past the file's length. Gain folds in Master, so a
            // volume of 1 at Master 1 gives 0.5.
            output.Init(new VolumeSampleProvider(new LoopedClip(reader, TimeSpan.FromSeconds(Math.Max(0, start)),
                end > start ? TimeSpan.FromSeconds(end) : null, loop)) { Volume = Gain(volume) });
            output.Play();
        }
        catch
        {
            // If Init or Play throws, both the output and the reader are released before
            // rethrowing, since no Track exists yet to own them.
            output.Dispose();
            reader.Dispose();
            throw;
        }
        // From here Track owns both; disposing it stops playback and closes the file.
        return new Track(output, reader);
    }

    /// <summary>The volume a clip is played at, from the track's 0–100% and the
    /// gain set in Settings.</summary>
    public static float Gain(double volume) => (float)Math.Clamp(Math.Clamp(volume, 0, 1) * Math.Clamp(Master, 0, 2) * .5, 0, 1);

    /// <summary>
    /// The clip once - without the <see cref="PlayTrack"/> item's trims or its
    /// keep-playing loop - for a button on the Sound tab that is meant for
    /// hearing a sound, where the track's own start and end would get in the way.
    /// </summary>
    /// <remarks>
    /// It still errors if the file is gone, unlike everything else on that path
    /// whose contract is never to throw: this plays the file the user is sitting
    /// on, which is the one place a absent file should be heard rather than not
    /// heard. Catch it where the button lives.
    /// </remarks>
    public static IDisposable PlayFile(string file, double volume, AppLog log) =>
        File.Exists(file)
            ? new Player(file, volume: (float)Math.Clamp(volume, 0, 1))
            : throw new FileNotFoundException("The sound for this picture is gone. Delete the effect and make it again.");

    /// <summary>
    /// Plays the clip while holding the microphone back, for as long as the
    /// effect runs. "Replaces" is the label the item picker and the sense of the
    /// effect both say, so this must actually replace the microphone rather than
    /// talk over it: the game hears this clip, and never whoever was speaking.
    /// Which is why those are the two places this has to reach - the cable the
    /// game records, and the speakers the speaker hears on - and why the
    /// microphone has to be quiet while they are both playing at once.
    /// Windows has no per-application microphone mix, so "quiet" means muted or
    /// a level of zero, which is what the Sound settings tab says it will do.
    /// </summary>
    /// <remarks>
    /// The microphone the stream hears goes through VoiceMeeter instead when that
    /// is what Settings say this PC speaks through: muting the PC's microphones
    /// there would not mute anything whose input strip carries another one.
    /// </remarks>
    public static IDisposable ReplaceMic(CustomEffect custom, TimeSpan duration, AppLog log, string microphone)
    {
        // As in Play, a missing file throws before anything is changed, so no microphone is left
        // muted.
        string file = FileOf(custom);
        float volume = (float)Math.Clamp(custom.Volume, 0, 1);
        using var devices = new MMDeviceEnumerator();
        // An empty ID means no microphone was chosen; otherwise the chosen one must be an active
        // capture device with exactly that ID.
        MMDevice? picked = microphone == "" ? null
            : devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .FirstOrDefault(d => d.ID == microphone);
        // A chosen but absent microphone is then treated the same as none, after a warning.
        if (microphone != "" && picked == null)
        {
            log.Warn("The microphone picked in Settings for sound effects is not connected - doing it automatically.");
        }

        // Through VoiceMeeter: the microphone it speaks through is held back there,
        // and the clip is played into its input strip - which is what the game
        // records and the stream hears. Muting the PC's own microphone here would
        // not be heard by VoiceMeeter, whose input strips carry their own recording
        // source and read that themselves. The other fallbacks stay for setups where
        // VoiceMeeter is installed but not what the voice goes through.
        int? bus = picked != null ? SoundMicrophones.VoiceMeeterBus(picked.FriendlyName) : null;
        // VoiceMeeter is tried when the picked microphone maps to one of its buses, or when
        // nothing was picked and it is running. A null from ThroughVoiceMeeter falls through to
        // the Windows route below; the warning appears only when a bus was named, since only then
        // was VoiceMeeter expected to carry the sound.
        if (bus.HasValue || (picked == null && VoiceMeeter.IsRunning))
        {
            IDisposable? through = ThroughVoiceMeeter(file, volume, bus, log);
            if (through is not null)
            {
                return through;
            }
            if (bus.HasValue)
            {
                log.Warn("Falling back to muting microphones in Windows, which VoiceMeeter does not hear.");
            }
        }

        // Each output and the mute is added here as it starts, so a failure partway can stop
        // everything already started.
        var parts = new List<IDisposable>();
        try
        {
            // Only active playback devices are candidates, listed once for both cable searches
            // below.
            var endpoints = devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
            // Where the game records: the cable the sound is played into. Normally
            // the one the virtual microphone reads from, so dig down from the part
            // this PC's microphone picker knows about.
            string? direct = picked is not null ? SoundMicrophones.CableInputFor(picked.FriendlyName) : null;
            // With a picked microphone, the cable is the first render device whose name starts
            // with the name CableInputFor gives. Without one, it is any render device whose name,
            // with " Input" turned into " Output", CableInputFor recognises.
            MMDevice? cable = direct is not null
                ? endpoints.FirstOrDefault(d => d.FriendlyName.StartsWith(direct, StringComparison.OrdinalIgnoreCase))
                : endpoints.FirstOrDefault(d => SoundMicrophones.CableInputFor(d.FriendlyName.Replace(" Input", " Output", StringComparison.OrdinalIgnoreCase)) is not null);
            // The default multimedia output, or null when Windows has none.
            MMDevice? speakers = devices.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                ? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : null;

            // The local speaker first, and only as itself. Playing it to every
            // playback device instead would put the original back on the cable
            // whenever the cable is the one Windows has as the default.
            if (cable is null || (speakers is not null && speakers.ID != cable.ID))
            {
                // The speaker copy on the default device through WaveOutEvent. It plays when there
                // is no cable, or when the default output is a different device from the cable;
                // when the default is the cable, or there is no default, only the cable copy below
                // plays.
                parts.Add(new Player(file, volume));
            }
            if (cable is not null)
            {
                // The cable copy goes through WASAPI to that specific device, not to the default.
                parts.Add(new Player(file, volume, cable));
                log.Info($"Playing {Path.GetFileName(file)} into {cable.FriendlyName} in place of the microphone.");
                // This fires when the picked microphone is not one CableInputFor maps to a cable,
                // meaning the cable was found by the search over all devices instead.
                if (picked is not null && SoundMicrophones.CableInputFor(picked.FriendlyName) is null)
                {
                    log.Warn("Your game hears this only if it records the cable, not " + picked.FriendlyName + ".");
                }
            }
            else
            {
                // Still worth doing: the game is told nothing was heard, and the
                // speakers at least say it is happening.
                log.Warn("No virtual audio cable on this PC, so the game cannot hear the sound - your microphone is muted while it plays, and you and the stream hear it. Install VB-Audio Virtual Cable and pick CABLE Output as the game's microphone for teammates to hear it.");
            }

            // The game hears a microphone as whichever of the two is active - the
            // physical one, or a virtual microphone playing whatever is on a
            // cable. Hold it back rather than closing it, since the microphone is
            // wanted again the instant the effect ends.
            string? only = picked is not null && !SoundMicrophones.IsVirtual(picked.FriendlyName) ? picked.ID : null;
            // The predicate given to AudioMute depends on whether a physical microphone was
            // picked: with one, it compares device IDs against that microphone; otherwise it goes
            // by whether SoundMicrophones.IsVirtual recognises the device name.
            var muted = new AudioMute(DataFlow.Capture,
                d => only is not null ? d.ID != only : SoundMicrophones.IsVirtual(d.FriendlyName));
            // Added last, so All stops both players before it gives the microphones back.
            parts.Add(muted);
            log.Info($"Muted {muted.DeviceCount} microphone(s) while the sound plays.");
        }
        catch
        {
            // On any failure, everything already started is disposed in start order and the
            // exception rethrown, so no player keeps playing.
            foreach (IDisposable part in parts)
            {
                part.Dispose();
            }
            throw;
        }
        // All disposes the parts in the order added and carries on past any that throw.
        return new All(parts);
    }

    /// <summary>
    /// Plays the clip through VoiceMeeter at the level the user asked for, towards
    /// the game's microphone only: the inputs reaching the game's buses are muted
    /// for the length of the effect, and the clip goes into VoiceMeeter's own
    /// input, switched onto those buses. A second copy is played to the speakers
    /// when that input does not already reach a hardware output.
    /// </summary>
    /// <remarks>
    /// VoiceMeeter's own gain is not used, because every level in this app goes
    /// through the Volume slider. Returns null when it cannot be done (the setup
    /// looks different from what this expects), so the caller can fall back.
    /// </remarks>
    private static IDisposable? ThroughVoiceMeeter(string file, float volume, int? bus, AppLog log)
    {
        // A Kind of 0 is taken to mean VoiceMeeter did not answer, and SoundInput is not asked at
        // all.
        int kind = VoiceMeeter.Kind;
        (int Index, string Name)? input = kind != 0 ? VoiceMeeter.SoundInput(kind) : null;
        if (input is null)
        {
            log.Warn("VoiceMeeter does not answer, so the sound cannot go through it.");
            return null;
        }

        // The bus by number, which is what VoiceMeeter prints next to each button.
        // Only when nothing better could be said - see the caller.
        List<int> buses = bus is int number
            ? new List<int> { number }
            : Enumerable.Range(1, VoiceMeeter.VirtualBuses(kind)).ToList();
        // The inputs that reach one of those buses.
        List<int> strips = VoiceMeeter.Inputs()
            .Select(i => i.Index)
            .Where(s => buses.Any(b => VoiceMeeter.Get($"Strip[{s}].B{b}") >= .5f))
            .ToList();
        // Without a named bus, only the buses some input actually reaches.
        List<int> targets = bus is not null ? buses
            : buses.Where(b => strips.Any(s => VoiceMeeter.Get($"Strip[{s}].B{b}") >= .5f)).ToList();
        // With a named bus, targets is that bus even if no strip reaches it; without one, it is
        // the virtual buses that at least one input has switched on, with a value of .5 or more
        // counting as on. Example: strips 0 and 2 on B1 and none on B2 gives targets [1] and mutes
        // strips 0 and 2.
        if (targets.Count == 0)
        {
            log.Warn("None of VoiceMeeter's inputs go to a B bus, so no game hears them through VoiceMeeter.");
            return null;
        }

        // The playback device for VoiceMeeter's input, by the name VoiceMeeter itself
        // prints.
        using var devices = new MMDeviceEnumerator();
        // Matched by prefix, case-insensitively, against the name SoundInput returned; the first
        // active render device that matches wins.
        MMDevice? monitor = devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .FirstOrDefault(d => d.FriendlyName.StartsWith(input.Value.Name, StringComparison.OrdinalIgnoreCase));
        if (monitor is null)
        {
            log.Warn("VoiceMeeter's \"" + input.Value.Name + "\" playback device is missing or switched off in Windows.");
            return null;
        }

        // The mutes for every input that reaches those buses, and the switches
        // putting VoiceMeeter's own input onto them, with the value each had
        // remembered so they can be given back. Held for the length of the effect,
        // like the microphone mute.
        IDisposable mixer = VoiceMeeterChanges.Hold(strips.Select(s => ($"Strip[{s}].Mute", 1f))
            .Concat(targets.Select(b => ($"Strip[{input.Value.Index}].B{b}", 1f))).ToList());
        // The mixer changes are already in force here, so the catch below gives them back through
        // mixer.Dispose as well as stopping any player that started.
        var held = new List<IDisposable>();
        try
        {
            // The file once, into VoiceMeeter.
            held.Add(new Player(file, volume, monitor));
            // And to the speakers, unless VoiceMeeter's input already reaches a
            // hardware output.
            bool heldBack = Enumerable.Range(1, VoiceMeeter.HardwareBuses(kind))
                .Any(a => VoiceMeeter.Get($"Strip[{input.Value.Index}].A{a}") >= .5f);
            // heldBack is true when the AUX input is switched onto any hardware A bus. VoiceMeeter
            // then already plays the clip locally, and a second copy to the speakers would double
            // it.
            if (!heldBack)
            {
                held.Add(new Player(file, volume, null));
            }
        }
        catch
        {
            foreach (IDisposable h in held)
            {
                h.Dispose();
            }
            mixer.Dispose();
            throw;
        }
        // Added after the players, so All stops the clip before the mutes and bus switches are
        // restored.
        held.Add(mixer);
        // Strip indices are printed plus one, so strip 0 is logged as input 1.
        log.Info((strips.Count > 0 ? "Muted VoiceMeeter input " + string.Join(", ", strips.Select(s => s + 1)) + " and playing " : "Playing ")
            + Path.GetFileName(file) + " through its AUX input onto " + string.Join(", ", targets.Select(b => "B" + b)) + ".");
        return new All(held);
    }

    /// <summary>VoiceMeeter's input-strip switches during an effect, with the values
    /// they had before, given back when the last holder goes - so the stream is
    /// unchanged afterwards, whatever the user had set those switches to. Held as a
    /// reference count, so two effects holding the microphone at once give it back
    /// once rather than the first restoring it for both.</summary>
    private static class VoiceMeeterChanges
    {
        /// <summary>
        /// One lock guards Before and _holders for every effect, so overlapping Hold and Dispose
        /// calls see a consistent count.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// The value each parameter had before the first current holder changed it, keyed by name
        /// with ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, float> Before = new(StringComparer.Ordinal);
        /// <summary>
        /// Handles not yet disposed; the saved values are written back only when this drops to
        /// zero.
        /// </summary>
        private static int _holders;

        public static IDisposable Hold(IReadOnlyList<(string Param, float Value)> changes)
        {
            lock (Gate)
            {
                foreach ((string param, float value) in changes)
                {
                    // Only the first holder's reading is kept. If a second effect sets the same
                    // mute while the first still holds it, Get would return 1, and saving that
                    // would restore the mute instead of the user's setting.
                    if (!Before.ContainsKey(param))
                    {
                        Before[param] = VoiceMeeter.Get(param);
                    }
                    VoiceMeeter.Set(param, value);
                }
                _holders++;
            }
            // Each Hold gets its own Release, so each holder decrements the count once.
            return new Release();
        }

        private sealed class Release : IDisposable
        {
            private bool _done;
            public void Dispose()
            {
                lock (Gate)
                {
                    // A second Dispose of the same handle stops here, so it cannot release another
                    // holder's share.
                    if (_done)
                    {
                        return;
                    }
                    _done = true;
                    // Example: with two effects holding, the first release takes the count from 2
                    // to 1 and returns, and the second takes it to 0 and restores.
                    if (--_holders > 0)
                    {
                        return;
                    }
                    foreach ((string param, float was) in Before)
                    {
                        VoiceMeeter.Set(param, was);
                    }
                    // Cleared so the next first holder reads fresh values.
                    Before.Clear();
                }
            }
        }
    }

    /// <summary>A clip that can start and end somewhere inside itself, and plays
    /// either once or over again from its start.</summary>
    private sealed class LoopedClip : ISampleProvider
    {
        /// <summary>
        /// Kept alongside _samples because Position and CurrentTime are read and reset on the
        /// reader itself, while samples come through the converted provider.
        /// </summary>
        private readonly MediaFoundationReader _reader;
        private readonly ISampleProvider _samples;
        private readonly TimeSpan _start;
        private readonly long _endByte;
        private readonly bool _loop;

        public LoopedClip(MediaFoundationReader reader, TimeSpan start, TimeSpan? end, bool loop = true)
        {
            _reader = reader;
            _loop = loop;
            _samples = reader.ToSampleProvider();
            // A start at or past the end of the file falls back to the beginning.
            _start = start < reader.TotalTime ? start : TimeSpan.Zero;
            // The end is worked out in the reader's own bytes because Read compares it with the
            // reader's Position. At 44.1 kHz 16-bit stereo (176,400 bytes a second, BlockAlign 4),
            // an end of 2.5 s gives 441,000, and the divide-then-multiply rounds any value down to
            // a whole frame. An end not after the start, or not before the file's length, gives
            // long.MaxValue, meaning no end.
            WaveFormat format = reader.WaveFormat;
            // End after the start only means something, and is ignored otherwise -
            // a Start of 3s and an End of 1s clips to the whole file rather than to
            // nothing.
            _endByte = end is TimeSpan e && e > _start && e < reader.TotalTime
                ? (long)(e.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign
                : long.MaxValue;
            // Seeks once here; Read seeks back to _start on each loop.
            reader.CurrentTime = _start;
        }

        public WaveFormat WaveFormat => _samples.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int written = 0;
            int empty = 0;
            while (written < count)
            {
                // With an end, wanted is the number of samples left before it: bytes left divided
                // by BlockAlign gives frames, and times channels gives float samples. Example: 400
                // bytes left at BlockAlign 4 and 2 channels gives 200. Past the end this is zero
                // or negative, and nothing is read.
                int wanted = _endByte == long.MaxValue ? count - written
                    : (int)Math.Min(count - written, (_endByte - _reader.Position) / _reader.WaveFormat.BlockAlign * WaveFormat.Channels);
                int got = wanted > 0 ? _samples.Read(buffer, offset + written, wanted) : 0;
                if (got > 0)
                {
                    written += got;
                    empty = 0;
                    continue;
                }
                // When not looping, a short or zero count is returned, which tells the output the
                // clip has ended.
                if (!_loop)
                {
                    return written;
                }
                // The guard against a file MediaFoundation reports as longer than
                // it decodes, which was an endless loop rather than a clip.
                if (++empty > 2)
                {
                    // After two rewinds that still yield nothing, the rest of the buffer is filled
                    // with silence and a full count returned. A looping clip then keeps its output
                    // open, silent, until disposed.
                    Array.Clear(buffer, offset + written, count - written);
                    return count;
                }
                // Rewinds for the next pass; empty resets only when a read returns samples.
                _reader.CurrentTime = _start;
            }
            return written;
        }
    }

    /// <summary>
    /// Owns PlayTrack's output and the reader feeding it; Stop sits in a try so both are still
    /// disposed if stopping throws.
    /// </summary>
    private sealed class Track(IWavePlayer output, IDisposable source) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                output.Stop();
            }
            finally
            {
                output.Dispose();
                source.Dispose();
            }
        }
    }

    /// <summary>
    /// A null, empty, or no-longer-existing path all throw the same FileNotFoundException.
    /// </summary>
    private static string FileOf(CustomEffect custom)
    {
        string? file = custom.SoundFile;
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            throw new FileNotFoundException("The sound file for this effect is gone. Delete the effect and make it again.");
        }
        return file;
    }

    /// <summary>Plays a file and stops it when disposed.</summary>
    private sealed class Player : IDisposable
    {
        private readonly AudioFileReader _reader;
        private readonly IWavePlayer _output;

        /// <summary>With a device, the file is played the way Windows plays it -
        /// shared mode and its own format rather than the fixed 16-bit PCM
        /// WaveOut insists on.</summary>
        public Player(string file, float volume, MMDevice? device = null)
        {
            // Gain is applied on the reader, so the volume passed in is master-scaled here and
            // nowhere else on this path.
            _reader = new AudioFileReader(file) { Volume = Gain(volume) };
            try
            {
                // With no device, WaveOutEvent plays on the default output; with one, WASAPI uses
                // shared mode, event callbacks and a 100 ms latency.
                _output = device is null ? new WaveOutEvent()
                    : new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
                _output.Init(_reader);
                _output.Play();
            }
            catch
            {
                // A throwing constructor means Dispose is never called, so the output and the open
                // file are closed here.
                _output?.Dispose();
                _reader.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                // Same order as Track: stop, then the output, then the file, with the last two in
                // finally.
                _output.Stop();
            }
            finally
            {
                _output.Dispose();
                _reader.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds several handles as one; ReplaceMic and ThroughVoiceMeeter order their lists so players
    /// stop before held settings are given back.
    /// </summary>
    private sealed class All(List<IDisposable> parts) : IDisposable
    {
        public void Dispose()
        {
            foreach (IDisposable part in parts)
            {
                try
                {
                    part.Dispose();
                }
                catch
                {
                    // One held open by something else must not leave the rest open.
                }
            }
        }
    }
}

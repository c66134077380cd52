/*
 * Captures microphone audio, finds where spoken sentences begin and end, and has a speech
 * recogniser read them, both while they are said and once they end. The capture callback pushes
 * timestamped buffers into a bounded queue. One worker thread drains that queue, cuts the audio
 * into 30 ms frames and builds an utterance; it sends that utterance to the recogniser, which must
 * return per-character confidences and times. Each reading is searched for the configured phrases,
 * and a trusted match raises a clip or marker request stamped with when the phrase was said.
 * Start, Stop and a microphone failure all tear down and rebuild the capture, queue and worker
 * under one lock, and the worker always owns and disposes the recogniser.
 */
using System.Collections.Concurrent;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Localization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// Listens to the microphone, finds speech, and turns it into text.
///
/// <para>Words are read while they are being said, roughly every
/// <see cref="IRecogniser.PartialEvery"/>, and once more when a pause ends the
/// sentence. A command phrase found in a reading asks for a clip or a marker,
/// timed from when the phrase was said.</para>
///
/// <para>The recognisers' own confidence in each word is kept, so a phrase the
/// recogniser was not sure of is ignored.</para>
/// </summary>
public sealed class VoiceListener : IDisposable
{
    /// <summary>
    /// Every conversion between samples and time in this class divides by this rate, so the audio
    /// the capture delivers is treated as 16 kHz throughout.
    /// </summary>
    private const int SampleRate = 16000;
    /// <summary>
    /// At 16 kHz, 480 samples is 30 ms, and every voiced/silent decision is made per frame of this
    /// size.
    /// </summary>
    private const int FrameSamples = 480;

    /// <summary>A sentence needs this much speech in it to be read.</summary>
    private const int MinVoicedFrames = 5;

    /// <summary>How sure the recogniser has to be of a phrase's words for it to count.</summary>
    private const double MinConfidence = 0.40;

    private readonly AppLog _log;

    public VoiceListener(AppLog log) { _log = log; }

    /// <summary>
    /// Serialises Start, Stop and the microphone-failure hand-off, so only one caller at a time
    /// creates or tears down the capture, queue and worker.
    /// </summary>
    private readonly Lock _gate = new();
    private MicCapture? _capture;
    /// <summary>
    /// Each entry is one capture buffer with the time it arrived. Start creates it bounded at 12000
    /// entries, and when it is full TryAdd drops the buffer instead of blocking the capture.
    /// </summary>
    private BlockingCollection<(float[] Samples, DateTimeOffset At)>? _queue;
    private Thread? _worker;
    /// <summary>
    /// The worker rebuilds this at the start of Recognise. Start empties it first, so a new session
    /// never matches an old phrase list. Match.Phrase and Utterance.Candidate are indexes into this
    /// array.
    /// </summary>
    private Phrase[] _commands = Array.Empty<Phrase>();

    /// <summary>A reading of what is being said, partial or final.</summary>
    public event Action<HeardLine>? Heard;

    /// <summary>
    /// A clip phrase was heard: the language, when the phrase was said, and the
    /// sentence it was heard in.
    /// </summary>
    public event Action<Language, DateTimeOffset, string>? ClipRequested;

    /// <summary>
    /// A marker phrase was heard, with the same arguments as <see cref="ClipRequested"/>.
    /// </summary>
    public event Action<Language, DateTimeOffset, string>? MarkerRequested;

    /// <summary>
    /// Shared across utterances: once a command fires, no other fires until CommandCooldown has
    /// passed, even in a new sentence.
    /// </summary>
    private DateTimeOffset _lastCommand = DateTimeOffset.MinValue;
    private static readonly TimeSpan CommandCooldown = TimeSpan.FromSeconds(8);

    /// <summary>
    /// 0.7 s of frames that are not voiced ends a sentence: 0.7 × 16000 / 480 = 23.3, truncated to
    /// 23 frames.
    /// </summary>
    private static readonly TimeSpan PauseToEnd = TimeSpan.FromSeconds(0.7);
    /// <summary>
    /// 0.3 s, or 4800 samples, of audio before speech starts is kept, so the first syllable is not
    /// cut off.
    /// </summary>
    private static readonly TimeSpan PreRoll = TimeSpan.FromSeconds(0.3);
    /// <summary>
    /// 12 s, or 192000 samples, ends a sentence even without a pause, which bounds how much audio a
    /// single reading has to handle.
    /// </summary>
    private static readonly TimeSpan LongestUtterance = TimeSpan.FromSeconds(12);

    /// <summary>The phrases that ask for a marker rather than a clip, in canonical form.</summary>
    public IReadOnlyList<string> MarkerPhrases
    {
        get => _markerPhrases;
        // Each phrase is normalised, empty results are dropped and duplicates removed, so "Mark
        // it!" and "mark it" become the single entry "mark it".
        set => _markerPhrases = value.Select(Normal).Where(p => p.Length > 0).Distinct().ToArray();
    }
    private string[] _markerPhrases = Array.Empty<string>();

    public bool IsListening { get; private set; }
    public string? ListeningOn { get; private set; }

    /// <summary>Why listening is not on, if it stopped without being asked.</summary>
    public string? LastFailure { get; private set; }

    /// <summary>Raised when listening starts or stops: (listening, what happened).</summary>
    public event Action<bool, string?>? StateChanged;

    /// <summary>
    /// The phrases listened for, each with what it normalises to, so that
    /// what was typed into settings can be matched against what came down.
    /// </summary>
    public IReadOnlyList<string> PhraseReport => _commands.Select(c => c.Report).ToList();

    /// <summary>
    /// Same as MarkerPhrases: phrases are kept in canonical form, without empties or duplicates. A
    /// phrase in both lists is treated as a clip phrase when the worker builds its command list.
    /// </summary>
    public IReadOnlyList<string> ClipPhrases
    {
        get => _phrases;
        set => _phrases = value.Select(Normal).Where(p => p.Length > 0).Distinct().ToArray();
    }
    private string[] _phrases = Array.Empty<string>();

    /// <summary>
    /// Any session already running is stopped first, so calling Start again replaces it. A failure
    /// leaves listening off, sets LastFailure and raises StateChanged(false, message) instead of
    /// throwing.
    /// </summary>
    public void Start(string? microphoneId, Language language, IReadOnlyList<string> phrases,
        SpeechEngine engine, IReadOnlyList<string>? markerPhrases = null)
    {
        lock (_gate)
        {
            StopLocked();
            IRecogniser? listener = null;
            try
            {
                // A model that is not installed throws here. The catch below turns that into a
                // failed start.
                var model = SpeechModels.For(engine, language);
                if (!model.IsInstalled)
                    throw new InvalidOperationException("The speech model is not installed.");

                // The stored lists are normalised, but the recogniser's prompt below is built from
                // the phrases as they were typed.
                ClipPhrases = phrases;
                MarkerPhrases = markerPhrases ?? Array.Empty<string>();
                // The recogniser is prompted with the clip phrases and the marker phrases both.
                phrases = phrases.Concat(markerPhrases ?? Array.Empty<string>()).ToArray();

                // The Tone model is used whatever engine was asked for. Otherwise Vosk or Whisper
                // is chosen, and only Whisper is given the phrases as a prompt.
                listener = model == SpeechModels.Tone ? new ToneRecogniser(model)
                    : engine == SpeechEngine.Vosk ? new VoskRecogniser(model)
                    : new WhisperRecogniser(model, language, phrases);
                _queue = new BlockingCollection<(float[], DateTimeOffset)>(12000);
                _commands = Array.Empty<Phrase>();

                // The callback captures this local, so it keeps adding to this session's queue
                // even after the field is replaced. A buffer that arrives after CompleteAdding
                // throws InvalidOperationException, which is swallowed, and that buffer is lost.
                var handle = _queue;
                _capture = new MicCapture(microphoneId, (samples, at) =>
                {
                    try { handle.TryAdd((samples, at)); }
                    catch (InvalidOperationException) { }
                });
                _capture.Failed += OnMicrophoneFailed;

                // Locals are captured so the worker reads from this session's queue and
                // recogniser, not from fields a later Start may overwrite.
                var reader = _queue;
                var ear = listener;
                _worker = new Thread(() => Recognise(reader, ear, language))
                {
                    IsBackground = true,
                    Name = "Lanlevan speech"
                };
                // Ownership of the recogniser passes to the worker, whose finally disposes it.
                // Clearing the local keeps the catch below from disposing it a second time.
                listener = null;
                // The worker starts before the capture, so buffers have a consumer from the first
                // one on.
                _worker.Start();
                _capture.Start();

                IsListening = true;
                ListeningOn = $"{_capture.DeviceName} ({engine}, {language}, model {model.Name})";
                LastFailure = null;
                _log.Info($"Listening on {_capture.DeviceName} ({engine}, {language}).");
            }
            catch (Exception ex)
            {
                // Disposes the recogniser only if it was never handed to a worker, then tears down
                // whatever was built before the failure.
                listener?.Dispose();
                StopLocked();
                _log.Error("Could not start listening", ex);
                LastFailure = $"{DateTime.Now:HH:mm:ss} could not start: {ex.Message}";
                StateChanged?.Invoke(false, ex.Message);
                return;
            }
        }
        // Raised after the lock is released, so a handler can call Start or Stop without blocking
        // on _gate.
        StateChanged?.Invoke(true, null);
    }

    /// <summary>
    /// StateChanged is raised only if a session was actually running, so a repeated Stop is silent.
    /// </summary>
    public void Stop()
    {
        bool wasListening;
        lock (_gate)
        {
            wasListening = IsListening;
            StopLocked();
        }
        if (wasListening) StateChanged?.Invoke(false, null);
    }

    /// <summary>
    /// The caller must hold _gate. The capture is disposed first so no new buffers arrive.
    /// CompleteAdding then lets the worker's loop finish what is queued and exit, and the queue is
    /// disposed only after waiting up to 5 s for the worker.
    /// </summary>
    private void StopLocked()
    {
        IsListening = false;
        ListeningOn = null;
        if (_capture is not null)
        {
            _capture.Failed -= OnMicrophoneFailed;
            _capture.Dispose();
            _capture = null;
        }
        _queue?.CompleteAdding();
        _worker?.Join(TimeSpan.FromSeconds(5));
        _worker = null;
        _queue?.Dispose();
        _queue = null;
    }

    /// <summary>
    /// Records the failure at once, then stops listening on a pool thread, since this handler runs
    /// on the capture's own thread and stopping disposes that capture.
    /// </summary>
    private void OnMicrophoneFailed(Exception error)
    {
        _log.Warn("Stopped listening: " + error.Message);
        LastFailure = $"{DateTime.Now:HH:mm:ss} stopped: {error.Message}";
        // Do not stop the capture from its own thread; hand off to another one.
        _ = Task.Run(() => { lock (_gate) StopLocked(); StateChanged?.Invoke(false, error.Message); });
    }

    public void Dispose() => Stop();

    // Timings are converted to samples at 16 kHz.

    private void Recognise(BlockingCollection<(float[] Samples, DateTimeOffset At)> queue,
        IRecogniser recogniser, Language language)
    {
        // Runs on the worker thread for one session. current gathers samples into 480-sample
        // frames across buffer boundaries. before is a rolling pre-roll of the latest non-speech
        // audio. speech is the sentence in progress, or null between sentences.
        var current = new List<float>(FrameSamples);
        var before = new Queue<float>();
        var preRoll = (int)(PreRoll.TotalSeconds * SampleRate);
        // 0.7 × 16000 / 480 = 23.33, truncated to 23 silent frames.
        var pauseFrames = (int)(PauseToEnd.TotalSeconds * SampleRate / FrameSamples);
        // In samples: Whisper's 0.9 s gives 14400, and the 0.3 s of Vosk and Tone gives 4800.
        var partialEvery = (int)(recogniser.PartialEvery.TotalSeconds * SampleRate);
        var tooLong = (int)(LongestUtterance.TotalSeconds * SampleRate);

        // Starting estimate of the background RMS level, before any frame has been measured.
        double background = 0.010;
        Utterance? speech = null;

        try
        {
            // Built on this thread when the session starts. Clip phrases come first, and a marker
            // phrase that is also a clip phrase is left out, so a phrase in both lists acts as a
            // clip. Shown and Normal are both the canonical text here.
            _commands = _phrases.Select(n => new Phrase(n, n))
                .Concat(_markerPhrases.Where(n => !_phrases.Contains(n)).Select(n => new Phrase(n, n, Marker: true)))
                .ToArray();
            foreach (var clip in _commands) _log.Info("Clip phrase " + clip.Report);

            // Blocks until a buffer arrives, and ends once CompleteAdding has been called and the
            // queue has been drained.
            foreach (var (samples, frameAt) in queue.GetConsumingEnumerable())
            {
                for (var i = 0; i < samples.Length; i++)
                {
                    current.Add(samples[i]);
                    if (current.Count < FrameSamples) continue;

                    // Each frame is judged against the background level, which follows
                    // a quieter frame at once and a louder one only slowly.
                    var frame = Rms(current);
                    // Example: with background 0.010, a frame at 0.020 moves it only to 0.01002,
                    // while a frame at 0.004 sets it to 0.004 at once. The voiced threshold is
                    // then max(0.006, 3.5 × 0.004) = 0.014.
                    background = frame < background ? frame : background + (frame - background) * 0.002;
                    var voiced = frame > Math.Max(0.006, background * 3.5);
                    // Voiced speech changes sign less often than hiss or breath,
                    // so only such frames count towards a sentence.
                    var tonal = voiced && Crossings(current) < 0.25;

                    // Between sentences: a voiced frame starts a new sentence, and any other frame
                    // only adds to the pre-roll.
                    if (speech is null)
                    {
                        if (voiced)
                        {
                            // The sentence begins where its pre-roll begins, taken back from
                            // when this buffer arrived.
                            var walk = (samples.Length - 1 - i) + before.Count + current.Count;
                            // walk is the number of samples from the start of the pre-roll to the
                            // end of this buffer, treating the buffer's time as that of its last
                            // sample. Example: a 1600-sample buffer with i = 959, a full
                            // 4800-sample pre-roll and a 480-sample frame gives 640 + 4800 + 480 =
                            // 5920, so Began is 0.37 s before frameAt.
                            speech = new Utterance
                            {
                                Began = frameAt - TimeSpan.FromSeconds(walk / (double)SampleRate),
                                Voiced = tonal ? 1 : 0,
                            };
                            // The pre-roll comes first, so Began and the audio start at the same
                            // sample, and times the recogniser reports from the start of the audio
                            // line up with Began.
                            speech.Audio.AddRange(before);
                            speech.Audio.AddRange(current);
                            before.Clear();
                        }
                        else
                        {
                            // Keeps only the most recent 4800 samples, dropping the oldest first.
                            foreach (var value in current) before.Enqueue(value);
                            while (before.Count > preRoll) before.Dequeue();
                        }
                    }
                    else
                    {
                        speech.Audio.AddRange(current);
                        // Any voiced frame resets the pause count, even one that does not count as
                        // tonal, so breath within speech does not end the sentence.
                        speech.Silent = voiced ? 0 : speech.Silent + 1;
                        if (tonal) speech.Voiced++;

                        // A pause ends what was being said; so does a sentence that runs too long.
                        if (speech.Silent >= pauseFrames || speech.Audio.Count >= tooLong)
                        {
                            // A sentence with fewer than 5 tonal frames (150 ms) is dropped
                            // without a final reading. The recogniser is reset either way, so the
                            // next sentence starts with no state from this one.
                            if (speech.Voiced >= MinVoicedFrames)
                                Transcribe(recogniser, language, speech, final: true);
                            recogniser.Reset();
                            speech = null;
                        }
                    }
                    // Clearing after every full frame keeps current at most 480 samples, which Rms
                    // and Crossings rely on.
                    current.Clear();
                }

                // Partial results are skipped while the worker is catching up,
                // or they add to the very lag they are reporting.
                if (speech is not null && speech.Voiced >= MinVoicedFrames && queue.Count < 5
                    && speech.Audio.Count - speech.TranscribedAt >= partialEvery)
                    Transcribe(recogniser, language, speech, final: false);
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            // Runs whether the loop ends because the queue was completed, by one of the two
            // filtered exceptions, or by any other exception escaping the thread.
            recogniser.Dispose();
        }
    }

    /// <summary>What is being said, from where it began.</summary>
    private sealed class Utterance
    {
        /// <summary>
        /// When the first pre-roll sample was captured; phrase times are offsets from here.
        /// </summary>
        public DateTimeOffset Began;
        public readonly List<float> Audio = new();
        /// <summary>
        /// Consecutive frames that were not voiced, compared against the pause length.
        /// </summary>
        public int Silent;
        /// <summary>
        /// Count of tonal frames, which must reach MinVoicedFrames before any reading is made.
        /// </summary>
        public int Voiced;

        /// <summary>How far into the recording it has last been read.</summary>
        public int TranscribedAt;

        /// <summary>A command has been met in these words, so that it is not met twice.</summary>
        public bool Fired;

        /// <summary>Why the phrase heard was not trusted, shown with the final reading.</summary>
        public string? Rejected;

        /// <summary>Which command the last reading heard, so that a partial reading must hear it twice.</summary>
        public int Candidate = -1;
    }

    /// <summary>
    /// How often a frame's sign changes, per sample. Low for voiced speech,
    /// high for hiss and breath.
    /// </summary>
    private static double Crossings(List<float> frame)
    {
        // Always called with a full 480-sample frame, so the division never sees zero. Example: 60
        // sign changes in 480 samples gives 0.125, below the 0.25 tonal limit.
        var count = 0;
        for (var i = 1; i < frame.Count; i++)
            if (frame[i - 1] < 0 != frame[i] < 0) count++;
        return (double)count / frame.Count;
    }
    private static double Rms(List<float> frame)
    {
        // Root mean square of the frame's samples, the level compared against the background.
        double sum = 0;
        foreach (var v in frame) sum += v * v;
        return Math.Sqrt(sum / frame.Count);
    }

    /// <summary>
    /// Reads what has been said and reacts to it.
    ///
    /// <para>A phrase found in a partial reading counts only once the reading
    /// before it found the same one; a final reading decides on its own.</para>
    /// </summary>
    private void Transcribe(IRecogniser recogniser, Language language, Utterance speech, bool final)
    {
        // The mark is moved before Hear, so the next partial is spaced from this attempt even if
        // this one fails. Vosk and Tone take checkedAt as the start of the audio they have not yet
        // seen.
        var checkedAt = speech.TranscribedAt;
        speech.TranscribedAt = speech.Audio.Count;

        Recognised heard;
        // A recogniser error is logged, and this reading is skipped. ObjectDisposedException and
        // InvalidOperationException propagate to Recognise, where they end the worker.
        try { heard = recogniser.Hear(speech.Audio, checkedAt, final); }
        catch (Exception ex) when (ex is not ObjectDisposedException and not InvalidOperationException)
        {
            _log.Warn("Speech recognition failed: " + ex.Message);
            return;
        }

        var commandHeard = false;
        string? notHeard = null;
        var match = FindClipPhrase(heard.Normal);
        if (match is { } found)
        {
            var phrase = _commands[found.Phrase];
            // Example: a partial reading finds phrase 0 while Candidate is -1, so it only records
            // 0. The next partial finds phrase 0 again and settles. A final reading settles on its
            // first sighting.
            var settle = final || speech.Candidate == found.Phrase;
            speech.Candidate = found.Phrase;

            // Once a command has fired in this sentence, later readings only flag it as heard and
            // never raise a second request.
            if (speech.Fired)
                commandHeard = true;

            else if (settle)
            {
                var (bad, sure) = Check(heard, found);
                if (bad is not null)
                {
                    speech.Rejected = bad;
                    if (final) _log.Info($"Clip phrase \"{phrase.Shown}\" in \"{heard.Text}\" made no clip ({sure}).");
                }
                else
                {
                    commandHeard = true;
                    speech.Rejected = null;
                    // A trusted phrase within 8 s of the last command counts as heard but raises
                    // nothing, and Fired stays false, so a later reading of the same sentence can
                    // still fire once the cooldown has passed.
                    if (DateTimeOffset.UtcNow - _lastCommand > CommandCooldown)
                    {
                        speech.Fired = true;
                        _lastCommand = DateTimeOffset.UtcNow;
                        _log.Info($"{(phrase.Marker ? "Marker" : "Clip")} phrase \"{phrase.Shown}\" in \"{heard.Text}\" ({sure}).");
                        // The time the phrase was said, not when the sentence ended.
                        (phrase.Marker ? MarkerRequested : ClipRequested)?.Invoke(
                            language, speech.Began + heard.TimeAt(found.At), heard.Text);
                    }
                }
            }
        }
        else
        {
            // Losing the phrase resets the candidate, so a partial reading has to find it twice in
            // a row again.
            speech.Candidate = -1;
        }

        // Only a final reading that fired nothing reports the last reason a phrase was not
        // trusted.
        if (final && !speech.Fired) notHeard = speech.Rejected;
        // Empty partial readings are not reported, but an empty final reading is, so a display
        // always sees each sentence end.
        if (!final && heard.Text.Length == 0) return;
        Heard?.Invoke(new HeardLine(language, heard.Text, final, commandHeard, notHeard));
    }

    /// <summary>Whether a heard phrase is trusted, and how sure the recogniser was.</summary>
    private static (string? Bad, string Sure) Check(Recognised heard, Match match)
    {
        // Example: an average confidence of 0.35 is below 0.40, so the localised "unsure" note is
        // returned with the report "sure 0.35 of 0.40". NaN, meaning no confidences at all, such
        // as a Vosk partial, is always trusted.
        var sure = heard.SureOf(match.At, match.Length);
        var report = double.IsNaN(sure) ? "sure: not given" : $"sure {sure:0.00} of {MinConfidence:0.00}";
        return (double.IsNaN(sure) || sure >= MinConfidence ? null : Strings.Get("voice.note.unsure"), report);
    }

    /// <summary>Whisper's segments as one reading, without what it made up.</summary>
    private static Recognised Read(IEnumerable<Whisper.net.SegmentData> segments, TimeSpan length)
    {
        // Skips a segment Whisper rates as more than 60% likely to hold no speech, and a segment
        // that is empty after stage directions are removed or matches a known made-up line. The
        // shown text has those directions removed, while the raw text keeps them as spaces, so
        // character positions still match the segment.
        var reading = new Reading();
        foreach (var segment in segments)
        {
            if (segment.NoSpeechProbability > 0.6f) continue;
            var spoken = Spoken(segment.Text);
            if (spoken.Length == 0 || IsMadeUp(spoken)) continue;
            var raw = Blanked(segment.Text);
            var (sure, at) = PerCharacter(segment, raw, length);
            reading.Add(spoken, raw, sure, at);
        }
        return reading.Done();
    }

    /// <summary>
    /// For each character of a segment, how sure Whisper was of the tokens it
    /// came from and when they were said. Characters no token is found for keep
    /// the segment's average, spread evenly over its time.
    /// </summary>
    private static (float[] Sure, TimeSpan[] At) PerCharacter(Whisper.net.SegmentData segment, string raw, TimeSpan length)
    {
        var count = raw.Length;
        var sure = new float[count];
        var at = new TimeSpan[count];
        // Both ends are clamped to the real audio length, because Process may have padded the
        // audio with silence Whisper can time into.
        var start = Min(segment.Start, length);
        var end = Min(segment.End, length);
        // Tokens starting with "[_" or "<|" are Whisper's special tokens, not spoken text, so they
        // are left out of both the average and the matching.
        var tokens = (segment.Tokens ?? Array.Empty<Whisper.net.WhisperToken>())
            .Where(t => t.Text is { } text && !text.StartsWith("[_") && !text.StartsWith("<|"))
            .ToList();
        var overall = tokens.Count > 0 ? tokens.Average(t => t.Probability) : segment.Probability;

        // Default spread: with 20 characters between 1 s and 2 s, character 10 is placed at 1.5 s.
        for (var i = 0; i < count; i++)
        {
            sure[i] = overall;
            at[i] = start + (end - start) * ((double)i / Math.Max(1, count));
        }

        // done is how far into raw has been assigned. pending gathers tokens whose text has not
        // yet been found, so a run of tokens that only together make a visible character shares
        // one confidence and one start time.
        var done = 0;
        var pending = new List<Whisper.net.WhisperToken>();
        foreach (var token in tokens)
        {
            pending.Add(token);
            // U+FFFD comes from a token holding only part of a multi-byte character. Once it is
            // removed, such a token is often empty, and it waits in pending for the token that
            // completes it.
            var text = (token.Text ?? "").Replace("\uFFFD", "");
            // The search looks at most 8 characters beyond the token's own length. This keeps a
            // short token from matching text much further on. Example: at done 0 in " Hello there"
            // (12 characters), the token " Hello" gets a window of min(12, 6 + 8) = 12.
            var window = Math.Min(count - done, text.Length + 8);
            if (text.Length == 0 || window < text.Length) continue;

            var found = raw.IndexOf(text, done, window, StringComparison.Ordinal);
            if (found < 0) continue;

            var tokenSure = pending.Average(p => p.Probability);
            var time = TokenTime(pending[0], segment, length);
            // Characters skipped between done and the match, such as blanked stage directions,
            // take this token's values too.
            for (var i = done; i < found + text.Length; i++)
            {
                sure[i] = tokenSure;
                if (time is { } when) at[i] = when;
            }
            done = found + text.Length;
            pending.Clear();
        }
        return (sure, at);
    }

    /// <summary>When a token was said, if Whisper gave a time that fits its segment.</summary>
    private static TimeSpan? TokenTime(Whisper.net.WhisperToken token, Whisper.net.SegmentData segment, TimeSpan length)
    {
        // A token with neither a start nor an end is taken as untimed.
        if (token.Start <= 0 && token.End <= 0) return null;
        // The token's Start is in units of 10 ms: 150 becomes 1.5 s. A time more than 1 s outside
        // its segment is ignored, and the character keeps its even-spread time.
        var at = TimeSpan.FromMilliseconds(token.Start * 10);
        if (at < segment.Start - TimeSpan.FromSeconds(1) || at > segment.End + TimeSpan.FromSeconds(1)) return null;
        return Min(at, length);
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// Text in canonical form: lower case, letters and digits only, ё read as е,
    /// apostrophes dropped so that "don't" matches "dont", and everything else a
    /// single space between words.
    /// </summary>
    public static string Normal(string text) => NormalMap(text).Normal;

    /// <summary>
    /// <paramref name="text"/> in canonical form, and for each character of it
    /// the character of <paramref name="text"/> it came from. Needed because
    /// confidences are per character of the original, and a phrase is found
    /// in the canonical form.
    /// </summary>
    private static (string Normal, int[] From) NormalMap(string text)
    {
        // Each character appended to letters gets one entry in from, so from[k] is where canonical
        // character k came from in text.
        var letters = new StringBuilder(text.Length);
        var from = new List<int>(text.Length);
        // Starting as if a space was just written means leading punctuation or spaces produce no
        // leading space.
        var pendingSpace = true;
        for (var i = 0; i < text.Length; i++)
        {
            // Example: "Don't, STOP!" becomes "dont stop", with from = [0,1,2,4,5,7,8,9,10]. The
            // apostrophe at 3 is skipped, the comma at 5 gives the one space, and the space at 6
            // is absorbed.
            var c = char.ToLowerInvariant(text[i]);
            if (c is '\'' or '\u2019') continue;
            if (char.IsLetterOrDigit(c))
            {
                letters.Append(c is 'ё' ? 'е' : c);
                from.Add(i);
                pendingSpace = false;
            }
            else if (!pendingSpace)
            {
                letters.Append(' ');
                from.Add(i);
                pendingSpace = true;
            }
        }

        // A trailing space, left by final punctuation such as the "!" above, is removed with its
        // map entry, so both stay the same length.
        if (letters.Length > 0 && letters[^1] == ' ')
        {
            letters.Length--;
            from.RemoveAt(from.Count - 1);
        }
        return (letters.ToString(), from.ToArray());
    }

    private sealed record Phrase(string Shown, string Normal, bool Marker = false)
    {
        /// <summary>
        /// One line per phrase, logged when the worker starts and shown through PhraseReport.
        /// </summary>
        public string Report => $"\"{Shown}\": matches \"{Normal}\", sure >= {MinConfidence:0.00}";
    }

    /// <summary>
    /// The first command phrase said, as whole words, and where it begins.
    /// An ordinary word that merely begins like a phrase does not count.
    /// </summary>
    private Match? FindClipPhrase(string normal)
    {
        // Matching is on whole words: "clipping" never matches "clip". Word positions are the
        // outer loop, so the phrase said first wins, and at the same word the earlier command
        // wins, which puts clip phrases ahead of marker phrases.
        if (normal.Length == 0) return null;
        var words = normal.Split(' ');

        // The field is read once, so the whole search uses a single phrase list.
        var commands = _commands;
        for (var w = 0; w < words.Length; w++)
            for (var a = 0; a < commands.Length; a++)
            {
                var name = commands[a].Normal;
                var nameWords = name.Split(' ');
                if (w + nameWords.Length > words.Length) continue;

                var starts = true;
                for (var i = 0; i < nameWords.Length && starts; i++)
                    starts = words[w + i] == nameWords[i];

                if (starts)
                    return new Match(a, words.Take(w).Sum(x => x.Length + 1), name.Length);
            }

        return null;
    }

    /// <summary>Where, in the line, a phrase was found, and of what length.</summary>
    private readonly record struct Match(int Phrase, int At, int Length);

    /// <summary>
    /// What was said, as the recogniser wrote it and in canonical form, with
    /// how sure it was of each character of the canonical form and when it was said.
    /// </summary>
    private sealed record Recognised(
        string Text, string Normal, float[] Sure, TimeSpan[] At)
    {
        /// <summary>When a character of the canonical text was said, measured from the start.</summary>
        public TimeSpan TimeAt(int at) =>
            at < 0 || at >= At.Length ? TimeSpan.Zero : At[at];

        /// <summary>
        /// How sure the recogniser was of the letters a phrase was found in,
        /// leaving out the spaces between words; NaN when none were given.
        /// </summary>
        public double SureOf(int at, int length)
        {
            // Indexes count canonical characters, and spaces and NaN entries are skipped. Example:
            // "go now" with letter confidences 0.9, 0.7, 0.5, 0.5, 0.6 averages 3.2 / 5 = 0.64.
            double total = 0;
            var letters = 0;
            for (var i = Math.Max(0, at);
                 i < Math.Min(Sure.Length, at + length); i++)
            {
                if (float.IsNaN(Sure[i]) || Normal[i] == ' ') continue;
                total += Sure[i];
                letters++;
            }
            return letters == 0 ? double.NaN : total / letters;
        }
    }

    /// <summary>
    /// A speech recogniser: reads what has been said so far, with its own
    /// confidence in every word of it.
    /// </summary>
    private interface IRecogniser : IDisposable
    {
        /// <summary>How often a reading of what has been said so far is asked for.</summary>
        TimeSpan PartialEvery { get; }

        /// <summary>
        /// Reads the sentence so far. <paramref name="from"/> is where the last
        /// reading stopped, for recognisers that take the audio in pieces.
        /// </summary>
        Recognised Hear(List<float> audio, int from, bool final);

        /// <summary>After a sentence ends, so that what was said before is never heard again.</summary>
        void Reset();
    }

    /// <summary>
    /// Whisper, through Whisper.net. It reads the whole sentence every time,
    /// prompted with the phrases it listens for.
    /// </summary>
    private sealed class WhisperRecogniser : IRecogniser
    {
        private readonly Whisper.net.WhisperFactory _factory;
        private readonly Whisper.net.WhisperProcessor _plain, _prompted;

        public WhisperRecogniser(SpeechModel model, Language language, IReadOnlyList<string> prompt)
        {
            // The native library is loaded before the factory opens the model file.
            WhisperNative.EnsureLoaded();
            _factory = Whisper.net.WhisperFactory.FromPath(model.Path);
            _plain = Configure(language).Build();
            // The prompt joins the phrases into one sentence, such as "clip that, mark it.", to
            // make Whisper more likely to write them. With no phrases, only the plain processor
            // exists.
            _prompted = prompt.Count == 0 ? null
                : Configure(language)
                    .WithPrompt(string.Join(", ", prompt) + ".")
                    .Build();
        }

        private Whisper.net.WhisperProcessorBuilder Configure(Language language)
        {
            var builder = _factory.CreateBuilder();
            // Any language other than Russian is read as English.
            builder = language == Language.Russian ? builder.WithLanguage("ru") : builder.WithLanguage("en");
            // Half the processor count, kept between 1 and 4: 8 cores give 4 threads, 2 cores give
            // 1.
            builder = builder.WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 4));
            // Reads are independent: no memory of the last one, and a smaller audio context.
            builder = builder.WithNoContext().WithAudioContextSize(768);
            // Token probabilities and timestamps are what PerCharacter turns into per-character
            // confidences and times.
            return builder.WithProbabilities().WithTokenTimestamps();
        }

        /// <summary>Whisper reads the whole sentence each time, so it is asked less often.</summary>
        public TimeSpan PartialEvery => TimeSpan.FromSeconds(0.9);

        public Recognised Hear(List<float> audio, int from, bool final)
        {
            // The whole sentence is read every time, so from is not used. The prompted processor
            // is used whenever it exists.
            return Process(_prompted ?? _plain, audio.ToArray());
        }

        private static Recognised Process(Whisper.net.WhisperProcessor processor, float[] audio)
        {
            // Whisper.net drops rather than returns a window shorter than a second.
            float[] padded;
            // Shorter audio is padded with zeros to exactly one second. The unpadded length is
            // passed to Read, so no time goes past the real audio.
            if (audio.Length < SampleRate)
            {
                var pad = new float[SampleRate - audio.Length];
                var joined = new float[audio.Length + pad.Length];
                Array.Copy(audio, joined, audio.Length);
                Array.Copy(pad, 0, joined, audio.Length, pad.Length);
                padded = joined;
            }
            else padded = audio;

            // Blocks the worker thread until Whisper has produced every segment of this reading.
            var segments = processor.ProcessAsync(padded).ToBlockingEnumerable().ToList();
            return Read(segments, TimeSpan.FromSeconds(audio.Length / (double)SampleRate));
        }

        /// <summary>
        /// Each read starts from scratch, so there is nothing to clear between sentences.
        /// </summary>
        public void Reset() { }

        public void Dispose()
        {
            _prompted?.Dispose();
            _plain.Dispose();
            _factory.Dispose();
        }
    }

    /// <summary>
    /// Vosk. It takes the audio in pieces as it comes and keeps its own state
    /// until the sentence ends.
    /// </summary>
    private sealed class VoskRecogniser : IRecogniser
    {
        private readonly Vosk.Model _model;
        private readonly Vosk.VoskRecognizer _engine;

        public VoskRecogniser(SpeechModel model)
        {
            // The native library is loaded before the model is opened from its folder.
            VoskNative.EnsureLoaded();
            _model = new Vosk.Model(model.Path);
            _engine = new Vosk.VoskRecognizer(_model, SampleRate);
            // Asks Vosk for the per-word array in final results, which is where Finished gets
            // confidences and start times.
            _engine.SetWords(true);
        }

        public TimeSpan PartialEvery => TimeSpan.FromSeconds(0.3);

        public Recognised Hear(List<float> audio, int from, bool final)
        {
            // Only the samples added since the last reading are passed on, since Vosk keeps what
            // it has already been given until Reset.
            Accept(audio, from, audio.Count - from);
            var length = TimeSpan.FromSeconds(audio.Count / (double)SampleRate);
            return final ? Finished(_engine.FinalResult(), length) : Partial(_engine.PartialResult(), length);
        }

        /// <summary>Hands the new audio to Vosk as 16-bit samples.</summary>
        private void Accept(IReadOnlyList<float> audio, int from, int count)
        {
            // Little-endian 16-bit PCM. Example: 0.5 scales to 16383 (0x3FFF), written as the
            // bytes 0xFF then 0x3F. Values beyond ±1 are clamped first.
            var bytes = new byte[count * 2];
            for (var i = 0; i < count; i++)
            {
                var sample = (short)Math.Clamp(audio[from + i] * 32767f, -32768f, 32767f);
                bytes[i * 2] = (byte)sample;
                bytes[i * 2 + 1] = (byte)(sample >> 8);
            }
            // When no new samples have arrived there is nothing to pass on.
            if (bytes.Length > 0) _engine.AcceptWaveform(bytes, bytes.Length);
        }

        /// <summary>A partial result has no confidences; its time is spread over the audio.</summary>
        private static Recognised Partial(string json, TimeSpan length)
        {
            // Unparsable JSON or a missing "partial" field gives an empty reading. NaN confidences
            // make Check trust any phrase found in it.
            var text = "";
            try
            {
                using var document = JsonDocument.Parse(json);
                text = document.RootElement.TryGetProperty("partial", out var partial) ? partial.GetString() ?? "" : "";
            }
            catch (JsonException) { }

            var sure = Enumerable.Repeat(float.NaN, text.Length).ToArray();
            var at = Enumerable.Range(0, text.Length)
                .Select(i => length * ((double)i / Math.Max(1, text.Length)))
                .ToArray();
            var reading = new Reading();
            reading.Add(text, text, sure, at);
            return reading.Done();
        }

        /// <summary>A final result, word by word with confidence and start time when given.</summary>
        private static Recognised Finished(string json, TimeSpan length)
        {
            // Without a word array, the whole "text" is used with no confidences and every
            // character at time zero. Otherwise each word's characters share that word's
            // confidence and its start time, clamped to the audio length.
            var reading = new Reading();
            try
            {
                using var document = JsonDocument.Parse(json);
                if (!document.RootElement.TryGetProperty("result", out var words) || words.ValueKind != JsonValueKind.Array)
                {
                    var text = document.RootElement.TryGetProperty("text", out var whole) ? whole.GetString() ?? "" : "";
                    reading.Add(text, text, Enumerable.Repeat(float.NaN, text.Length).ToArray(),
                        Enumerable.Repeat(TimeSpan.Zero, text.Length).ToArray());
                    return reading.Done();
                }

                foreach (var word in words.EnumerateArray())
                {
                    var said = word.TryGetProperty("word", out var value) ? value.GetString() ?? "" : "";
                    var sure = word.TryGetProperty("conf", out var conf) ? (float)conf.GetDouble() : float.NaN;
                    var start = word.TryGetProperty("start", out var begin) ? TimeSpan.FromSeconds(begin.GetDouble()) : TimeSpan.Zero;
                    reading.Add(said, said, Enumerable.Repeat(sure, said.Length).ToArray(),
                        Enumerable.Repeat(Min(start, length), said.Length).ToArray());
                }
            }
            catch (JsonException) { }
            return reading.Done();
        }

        /// <summary>
        /// Clears Vosk's state, so the next sentence is not read together with this one.
        /// </summary>
        public void Reset() => _engine.Reset();

        public void Dispose()
        {
            _engine.Dispose();
            _model.Dispose();
        }
    }

    /// <summary>
    /// A streaming ONNX model that reads Russian letters from 8 kHz audio. The
    /// audio is low-passed and halved in rate, fed in chunks with the model's
    /// state carried between them, and the letters read off greedily.
    /// </summary>
    private sealed class ToneRecogniser : IRecogniser
    {
        private const string Letters = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя ";
        /// <summary>
        /// Chunk size in 8 kHz samples, 0.3 s of audio per model run.
        /// </summary>
        private const int Chunk = 2400;
        private const int StateSize = 219729;
        /// <summary>
        /// The output index taken as a break between words.
        /// </summary>
        private const int Space = 33;
        /// <summary>
        /// Each output frame is timed 30 ms after the one before it. FrameDelay is subtracted and
        /// the result floored at zero: frame 40 gives 1.2 − 0.85 = 0.35 s.
        /// </summary>
        private const double FrameSeconds = 0.03;
        private const double FrameDelay = 0.8500000000000001;

        private readonly InferenceSession _session;
        /// <summary>
        /// Index in the 16 kHz audio of the next sample to convert; it advances by 2 for each 8 kHz
        /// sample.
        /// </summary>
        private int _converted;
        private bool _started;
        private Float16[] _state = new Float16[StateSize];
        /// <summary>
        /// 8 kHz samples that have been converted but not yet run as part of a whole chunk.
        /// </summary>
        private readonly List<int> _pending = new();
        /// <summary>
        /// Every output frame since the sentence began. Each Hear decodes them all again, so the
        /// text always covers the whole sentence.
        /// </summary>
        private readonly List<float[]> _frames = new();

        public ToneRecogniser(SpeechModel model)
        {
            var options = new SessionOptions
            {
                IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 4, 1, 2),
                InterOpNumThreads = 1
            };
            // The model file is model.onnx inside the model's folder.
            _session = new InferenceSession(Path.Combine(model.Path, "model.onnx"), options);
        }

        public TimeSpan PartialEvery => TimeSpan.FromSeconds(0.3);

        public Recognised Hear(List<float> audio, int from, bool final)
        {
            Feed(audio, final);
            return Decode(TimeSpan.FromSeconds(audio.Count / (double)SampleRate));
        }

        /// <summary>
        /// Clears the carried state and all buffers, so the next sentence starts from silence
        /// again.
        /// </summary>
        public void Reset()
        {
            Array.Clear(_state);
            _pending.Clear();
            _frames.Clear();
            _converted = 0;
            _started = false;
        }

        /// <summary>
        /// Converts the audio not yet converted to 8 kHz samples and runs every
        /// whole chunk; at the end of a sentence the rest is padded out with silence.
        /// </summary>
        private void Feed(List<float> audio, bool final)
        {
            // The first call of a sentence puts one chunk of silence before the audio.
            if (!_started)
            {
                _started = true;
                _pending.AddRange(new int[Chunk]);
            }

            // half is 15 for the 31-tap filter. Partial calls stop 15 samples short of the end, so
            // every output sees its full window. Example: 4800 samples convert positions 0, 2, …,
            // 4784, giving 2393 samples. A final call converts to the end instead.
            var half = LowPass.Length / 2;
            while (_converted + 1 < audio.Count && (final || _converted + half < audio.Count))
            {
                double sum = 0;
                for (var i = 0; i < LowPass.Length; i++)
                {
                    var at = _converted + i - half;
                    if (at >= 0 && at < audio.Count) sum += audio[at] * LowPass[i];
                }
                _pending.Add((int)Math.Clamp(sum * 32767, -32768, 32767));
                _converted += 2;
            }

            // At the end, one chunk of silence is added, then padding to a whole chunk, then
            // another chunk. Example: 1000 pending becomes 3400, then 4800, then 7200, which is
            // three runs.
            if (final)
            {
                _pending.AddRange(new int[Chunk]);
                _pending.AddRange(new int[(Chunk - _pending.Count % Chunk) % Chunk]);
                _pending.AddRange(new int[Chunk]);
            }

            // Only whole chunks run. A partial call leaves the rest for later.
            while (_pending.Count >= Chunk)
            {
                Run(_pending.GetRange(0, Chunk).ToArray());
                _pending.RemoveRange(0, Chunk);
            }
        }

        private void Run(int[] chunk)
        {
            // The chunk goes in as shape [1, 2400, 1], with the state carried from the last run.
            var signal = new DenseTensor<int>(chunk, new[] { 1, Chunk, 1 });
            var state = new DenseTensor<Float16>(_state, new[] { 1, StateSize });
            using var results = _session.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor("signal", signal),
                NamedOnnxValue.CreateFromTensor("state", state),
            });

            foreach (var result in results)
            {
                if (result.Name == "logprobs")
                {
                    var logProbs = result.AsTensor<float>();
                    for (var frame = 0; frame < logProbs.Dimensions[1]; frame++)
                    {
                        var row = new float[logProbs.Dimensions[2]];
                        for (var letter = 0; letter < row.Length; letter++)
                            row[letter] = logProbs[0, frame, letter];
                        _frames.Add(row);
                    }
                }
                else if (result.Name == "state_next")
                {
                    // The returned state replaces the old one, so the next chunk continues where
                    // this one ended.
                    _state = result.AsTensor<Float16>().ToArray();
                }
            }
        }

        /// <summary>
        /// The most likely letter of each frame, repeats and blanks left out,
        /// with its probability and when it was said.
        /// </summary>
        private Recognised Decode(TimeSpan length)
        {
            var text = new StringBuilder();
            var sure = new List<float>();
            var at = new List<TimeSpan>();
            var last = -1;

            for (var f = 0; f < _frames.Count; f++)
            {
                var frame = _frames[f];
                var best = 0;
                for (var i = 1; i < frame.Length; i++)
                    if (frame[i] > frame[best]) best = i;

                // A letter is kept only when it differs from the previous frame's choice. An index
                // past the end of Letters acts as a blank and writes nothing. A space needs a
                // letter before it. last is updated even for blanks, so a letter repeated across a
                // blank is written twice.
                if (best != last && best < Letters.Length
                    && (best != Space || text.Length > 0 && text[^1] != ' '))
                {
                    text.Append(Letters[best]);
                    // Exp turns the log-probability into a probability between 0 and 1. Spaces get
                    // NaN, which SureOf skips.
                    sure.Add(best == Space ? float.NaN : (float)Math.Exp(frame[best]));
                    at.Add(Min(TimeSpan.FromSeconds(Math.Max(0, f * FrameSeconds - FrameDelay)), length));
                }
                last = best;
            }

            // Trailing spaces are removed together with their confidence and time, so all three
            // stay the same length.
            while (text.Length > 0 && text[^1] == ' ')
            {
                text.Length--;
                sure.RemoveAt(sure.Count - 1);
                at.RemoveAt(at.Count - 1);
            }

            var said = text.ToString();
            var reading = new Reading();
            reading.Add(said, said, sure.ToArray(), at.ToArray());
            return reading.Done();
        }

        /// <summary>A windowed-sinc low-pass filter, its weights summing to one.</summary>
        private static float[] MakeLowPass(int taps, double cutoff)
        {
            var weights = new double[taps];
            double sum = 0;
            for (var i = 0; i < taps; i++)
            {
                var x = i - (taps - 1) / 2.0;
                var sinc = x == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
                var hamming = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (taps - 1));
                weights[i] = sinc * hamming;
                sum += weights[i];
            }
            return weights.Select(v => (float)(v / sum)).ToArray();
        }

        public void Dispose() => _session.Dispose();

        /// <summary>
        /// 31 taps with cutoff 0.225 of 16 kHz, which is 3600 Hz, below the 4 kHz limit of the 8
        /// kHz audio Feed produces.
        /// </summary>
        private static readonly float[] LowPass = MakeLowPass(31, 0.225);
    }

    /// <summary>
    /// Lines Whisper makes up over silent audio, learnt from subtitled footage.
    /// Matched on word boundaries of the canonical text.
    /// </summary>
    private static readonly string[] MadeUp =
    {
        "редактор субтитров", "корректор", "субтитры сделал", "субтитры создавал",
        "субтитры подогнал", "продолжение следует", "спасибо за просмотр",
        "подписывайтесь на канал", "ставьте лайки", "olegvetrov", "amara org",
        "thanks for watching", "thank you for watching", "subtitles by", "please subscribe",
        "like and subscribe",
    };

    private static bool IsMadeUp(string said)
    {
        // The text is padded with spaces, so every entry matches only as whole words: " thanks for
        // watching everyone " contains " thanks for watching ".
        var normal = " " + Normal(said) + " ";
        return MadeUp.Any(line => normal.Contains(" " + line + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// What was said, with Whisper's stage directions in brackets, parentheses
    /// or asterisks taken out.
    /// </summary>
    private static string Spoken(string segment) =>
        Regex.Replace(segment, Added, "").Trim();

    /// <summary>
    /// Square brackets, parentheses and asterisk pairs, none of them nested.
    /// </summary>
    private const string Added = @"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*";

    /// <summary>
    /// The same text with every stage direction turned into spaces, so that
    /// positions still line up with the segment.
    /// </summary>
    private static string Blanked(string segment)
    {
        // Each match is replaced by the same number of spaces, so positions in the result are
        // positions in the segment, which PerCharacter needs to match token text.
        return Regex.Replace(segment, Added, m => new string(' ', m.Length));
    }

    /// <summary>
    /// Builds a <see cref="Recognised"/> out of a recogniser's pieces, keeping
    /// the shown text and the canonical text side by side.
    /// </summary>
    private sealed class Reading
    {
        /// <summary>
        /// _sure and _at have one entry per character of _normal, which is the alignment SureOf and
        /// TimeAt rely on.
        /// </summary>
        private readonly StringBuilder _text = new(), _normal = new();
        private readonly List<float> _sure = new();
        private readonly List<TimeSpan> _at = new();

        /// <summary>
        /// sure and at must be indexed like raw, since NormalMap's map points into raw. shown only
        /// goes into the displayed text.
        /// </summary>
        public void Add(string shown, string raw, float[] sure, TimeSpan[] at)
        {
            // The sentence is kept as the recogniser wrote it, with its
            // capitals and its full stops; the canonical form is what
            // matching is done in.
            if (shown.Length > 0)
            {
                if (_text.Length > 0) _text.Append(' ');
                _text.Append(shown);
            }

            var (normal, from) = NormalMap(raw);
            if (normal.Length == 0) return;
            // The space joining two pieces gets no confidence and takes the time of the new
            // piece's first character.
            if (_normal.Length > 0)
            {
                _normal.Append(' ');
                _sure.Add(float.NaN);
                _at.Add(at[from[0]]);
            }
            _normal.Append(normal);
            foreach (var at_ in from)
            {
                _sure.Add(sure[at_]);
                _at.Add(at[at_]);
            }
        }

        /// <summary>
        /// Turns the pieces gathered so far into one reading, the text as written alongside its
        /// canonical form.
        /// </summary>
        public Recognised Done() => new(
            _text.ToString(), _normal.ToString(), _sure.ToArray(), _at.ToArray());
    }
}

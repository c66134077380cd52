/*
 * Speaks a widget's text and returns it as a base64 WAV data URL, together with the name and
 * language of the voice that actually spoke. SayAsync reads and clamps the arguments, then picks a
 * path. It uses the OneCore synthesizer when a newer voice is available, and otherwise hands the
 * request to SpeechHost's SAPI voices. List merges both sets into one catalogue. SAPI entries in
 * that catalogue get a "sapi:" id, so a page that passes such an id back lands on the SAPI path.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Windows.Foundation;
using Windows.Media.SpeechSynthesis;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// The widget's speech: say a text aloud, in a voice the system has.
///
/// <para>Two sources of voices: the OneCore voices (Windows' own),
/// synthesised into a wav the browser plays; and, failing those or when
/// one is asked for, the older SAPI ones, spoken through
/// <see cref="SpeechHost"/>.</para>
///
/// <para>The wav goes back as a data URL. A few seconds of speech is far
/// under any useful size of one.</para>
/// </summary>
public static class PageSpeech
{
    /// <summary>A voice the system has, as a page picks one.</summary>
    public sealed record Voice(string Id, string Name, string Language, string Gender);

    /// <summary>
    /// Speak this text.
    /// <para><c>{ text, voice?, rate?, pitch? }</c> — rate 1 and pitch 1 are the
    /// voice's own; the voice is one of <see cref="List"/>'s ids, or its name or
    /// language ("ru-RU"), and without one a Cyrillic text gets a Russian voice.
    /// A text can be up to a thousand characters; a widget says its sentences,
    /// not its novels.</para>
    /// </summary>
    public static async Task<object> SayAsync(JsonElement args)
    {
        // A missing or non-string text becomes empty and is rejected by the next line. Trimming
        // happens before the length check, so whitespace alone counts as nothing to say.
        var text = args.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()!.Trim() : "";
        if (text.Length == 0) throw new ArgumentException("What to say? Pass { text }.");
        if (text.Length > MaxText) text = text[..MaxText];

        // Out-of-range values are clamped rather than refused, so a rate of 5 becomes 3. A string
        // such as "fast" falls back to 1.
        var rate = Number(args, "rate", 1, 0.5, 3);
        var pitch = Number(args, "pitch", 1, 0, 2);
        var wanted = args.TryGetProperty("voice", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString()!.Trim() : "";
        // A text of more Cyrillic letters than Latin ones wants a Russian voice.
        var voices = NewerVoices();
        // Only ASCII letters count on the Latin side, and a tie is not Cyrillic. For example,
        // "Привет, Bob" gives 6 against 3, which is true.
        var cyrillic = text.Count(c => c >= '\u0400' && c <= '\u04FF') > text.Count(char.IsAsciiLetter);
        // A "sapi:" id, or a system with no OneCore voices, goes straight to the SAPI path without
        // trying PickNewer.
        if (wanted.StartsWith(SapiPrefix, StringComparison.OrdinalIgnoreCase) || voices.Count == 0)
            return await SayClassicAsync(text, wanted, rate, pitch, cyrillic);

        // No newer voice by that name, but an older one has it: speak in that one.
        var chosen = PickNewer(voices, wanted, cyrillic);
        // The SAPI fallback applies only when a voice was named. An unnamed request with no
        // Russian match keeps the synthesizer's default voice.
        if (chosen is null && wanted.Length > 0 && FindClassic(wanted) is not null)
            return await SayClassicAsync(text, wanted, rate, pitch, cyrillic);

        using var synth = new SpeechSynthesizer();
        if (chosen is not null) synth.Voice = chosen;
        synth.Options.SpeakingRate = rate;
        synth.Options.AudioPitch = pitch;

        using var speech = await synth.SynthesizeTextToStreamAsync(text);
        // The size is checked on the synthesized stream before any bytes are copied into memory.
        if (speech.Size > MaxBytes) throw new ArgumentException("too-big: say less at once.");
        using var source = speech.AsStreamForRead();
        using var wav = new MemoryStream();
        await source.CopyToAsync(wav);

        // Reads the voice back from the synthesizer, so the answer names the default voice when
        // none was chosen.
        return Answer(wav, synth.Voice.DisplayName, synth.Voice.Language);
    }

    private static object Answer(MemoryStream wav, string voice, string language) =>
        new
        {
            url = "data:audio/wav;base64," + Convert.ToBase64String(wav.GetBuffer(), 0, (int)wav.Length),
            voice,
            language,
        };

    // The newer, OneCore voices; none when this system lacks them.
    private static IReadOnlyList<VoiceInformation> NewerVoices()
    {
        // Where reading AllVoices throws, the empty list makes SayAsync use the SAPI voices
        // instead.
        try { return [.. SpeechSynthesizer.AllVoices]; }
        catch (Exception) { return []; }
    }

    // An id, a name or a language when one is wanted; a Russian voice
    // for a Cyrillic text otherwise; null leaves the system's own.
    private static VoiceInformation? PickNewer(IReadOnlyList<VoiceInformation> voices, string wanted, bool cyrillic)
    {
        // The match order is exact id, then a case-insensitive name substring, then a language
        // prefix, so "ru" matches "ru-RU". A named voice with no match returns null here even when
        // the text is Cyrillic.
        if (wanted.Length > 0)
            return voices.FirstOrDefault(v => v.Id == wanted)
                ?? voices.FirstOrDefault(v => v.DisplayName.Contains(wanted, StringComparison.OrdinalIgnoreCase))
                ?? voices.FirstOrDefault(v => v.Language.StartsWith(wanted, StringComparison.OrdinalIgnoreCase));
        if (!cyrillic) return null;
        return voices.FirstOrDefault(v => v.Language.StartsWith("ru", StringComparison.OrdinalIgnoreCase));
    }

    // The older set: the host's, or else the ones this process sees.
    private static IReadOnlyList<SpeechHost.ClassicVoice> SapiVoices()
    {
        // A non-null list from the host is used as it is. Only a null list falls back to the
        // voices this process can enumerate.
        var host = SpeechHost.List();
        if (host is not null) return host;
        var all = new List<SpeechHost.ClassicVoice>();
        all.AddRange(SpeechHost.Installed().Select(v => new SpeechHost.ClassicVoice(
            v.Name, v.Culture.Name, v.Gender.ToString().ToLowerInvariant())));
        return all;
    }

    private static SpeechHost.ClassicVoice? FindClassic(string wanted) =>
        SpeechHost.Find(SapiVoices(), v => v.Name, v => v.Language, wanted);

    // Through the host first; when there is no host, in this process.
    private static async Task<object> SayClassicAsync(string text, string wanted,
        double rate, double pitch, bool cyrillic)
    {
        // A null result from the host means the request is synthesized in-process on a pool thread
        // instead.
        var said = await SpeechHost.SayAsync(text, wanted, rate, pitch, cyrillic).ConfigureAwait(false)
            ?? await Task.Run(() => SpeechHost.Say(text, wanted, rate, pitch, cyrillic)).ConfigureAwait(false);
        var (sound, name, language) = said;
        // The stream is built with publiclyVisible set, because Answer calls GetBuffer and that
        // call throws on a stream created without it.
        using var wav = new MemoryStream(sound, 0, sound.Length, writable: false, publiclyVisible: true);
        return Answer(wav, name, language);
    }

    /// <summary>
    /// Read the computer's voices again — for a pack fitted while the
    /// program runs.
    /// </summary>
    public static void Refresh() => SpeechHost.Restart();

    /// <summary>The voices to choose from, names and all — the same for every widget.</summary>
    public static object Voices() => List().Select(v => new { id = v.Id, name = v.Name, language = v.Language, gender = v.Gender }).ToList();

    /// <summary>
    /// The voices the software can use, all of them: the newer set
    /// first, then the older.
    /// </summary>
    public static IReadOnlyList<Voice> List()
    {
        var all = new List<Voice>();
        try { all.AddRange(SpeechSynthesizer.AllVoices.Select(v => new Voice(v.Id, v.DisplayName, v.Language, v.Gender.ToString().ToLowerInvariant()))); }
        catch (Exception) { /* the newer set is absent on this system */ }
        // A SAPI voice whose name matches a listed OneCore voice, ignoring case, is left out. The
        // ones kept get the "sapi:" prefix that SayAsync routes on.
        foreach (var info in SapiVoices())
            if (!all.Any(v => string.Equals(v.Name, info.Name, StringComparison.OrdinalIgnoreCase)))
                all.Add(new Voice(SapiPrefix + info.Name, info.Name, info.Language, info.Gender));
        return all;
    }
    /// <summary>
    /// A non-numeric value, or NaN or Infinity, yields the fallback. Any other number is clamped
    /// into [min, max].
    /// </summary>
    private static double Number(JsonElement args, string key, double fallback, double min, double max) =>
        args.TryGetProperty(key, out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var d) && double.IsFinite(d)
            ? Math.Clamp(d, min, max)
            : fallback;

    // A text a thousand characters long is already a long speech; a widget
    // says "won" or "she is in the kitchen", not paragraphs. And a wav that
    // long is nothing a widget needs.
    private const int MaxText = 1000;
    /// <summary>
    /// This 12 MiB cap is checked only on the OneCore path. SAPI output is returned at whatever
    /// size it arrives.
    /// </summary>
    private const int MaxBytes = 12 * 1024 * 1024;

    // Marks the id of an older, SAPI voice apart from a newer voice's own.
    private const string SapiPrefix = "sapi:";
}

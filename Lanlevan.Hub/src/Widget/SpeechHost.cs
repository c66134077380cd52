/*
 * Runs Windows text-to-speech in a child copy of the same executable and talks to it one JSON line
 * at a time. In the child, Run reads requests from stdin and Handle answers "list" or "say". Say
 * picks a voice through Find, synthesizes into memory and returns the audio as base64. In the
 * parent, List and SayAsync go through AskAsync, which the Gate semaphore limits to one request at
 * a time so each reply line matches its request. AskAsync starts the child on demand and retries
 * once when it has died. Restart and Stop discard the child so the next request starts a new one.
 */
using System.Diagnostics;
using System.IO;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// Windows' own text to speech, run as a second copy of Lanlevan that speaks through
/// <c>System.Speech</c> and nothing else.
///
/// <para>The child answers a voice list and speaks a line into a WAV in memory. It
/// exits the moment its parent does, which a stdin pipe gives it for free.</para>
/// </summary>
public static class SpeechHost
{
    /// <summary>
    /// The parent passes this argument when it starts the child.
    /// </summary>
    public const string Argument = "--speech-host";

    /// <summary>The widget's cap.</summary>
    private const int MaxBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Classic voices are what they are named here, so that a voice chosen with
    /// one provider does not come up missing with another.
    /// </summary>
    private const string Prefix = "sapi:";

    /// <summary>
    /// The current child, or null when none is running. Start sets it, and Stop clears it.
    /// </summary>
    private static Process? _process;
    /// <summary>
    /// This ensures the exit handler is registered only once, however many times the child is
    /// restarted.
    /// </summary>
    private static bool _watchingExit;
    /// <summary>
    /// AskAsync and Restart take this gate, so only one request is in flight on the pipe at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static int Run()
    {
        // ReadLine returns null when the parent closes the pipe or exits, which ends the loop and
        // the child.
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // AutoFlush sends each reply at once, which matters because the parent is waiting on
        // ReadLine.
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        for (; ; )
        {
            var line = input.ReadLine();
            if (line is null) break;
            string reply;
            // Any failure, such as a missing property, bad JSON or no voices, becomes an {error}
            // reply rather than ending the child.
            try { reply = Handle(line); }
            catch (Exception ex) { reply = JsonSerializer.Serialize(new { error = ex.Message }); }
            output.WriteLine(reply);
        }
        return 0;
    }

    private static string Handle(string line)
    {
        using var body = JsonDocument.Parse(line);
        // A request without "op" throws here, and Run turns that into an error reply.
        var op = body.RootElement.GetProperty("op").GetString();
        switch (op)
        {
            case "list":
                return JsonSerializer.Serialize(new
                {
                    voices = Installed().Select(v => new
                    {
                        name = v.Name,
                        language = v.Culture.Name,
                        gender = v.Gender.ToString().ToLowerInvariant(),
                    }),
                });
            case "say":
                // All five properties are required; a missing one throws, and the caller gets it
                // back as an error.
                var (wav, voice, language) = Say(
                    body.RootElement.GetProperty("text").GetString() ?? "",
                    body.RootElement.GetProperty("voice").GetString() ?? "",
                    body.RootElement.GetProperty("rate").GetDouble(),
                    body.RootElement.GetProperty("pitch").GetDouble(),
                    body.RootElement.GetProperty("cyrillic").GetBoolean());
                return JsonSerializer.Serialize(new { wav = Convert.ToBase64String(wav), voice, language });
            default:
                throw new ArgumentException("Unknown request.");
        }
    }

    /// <summary>
    /// The voices that are on, which is not all of them: a voice can be installed
    /// and switched off, and only the ones that are on turn up in Settings, so
    /// saying so belongs here rather than in whatever reads the list.
    /// </summary>
    internal static IReadOnlyList<VoiceInfo> Installed()
    {
        try
        {
            using var synth = new SpeechSynthesizer();
            // Only enabled voices are kept, and the VoiceInfo is copied out before the synthesizer
            // is disposed.
            return synth.GetInstalledVoices().Where(voice => voice.Enabled).Select(voice => voice.VoiceInfo).ToList();
        }
        catch (Exception)
        {
            // A synthesizer that cannot be created reads as no voices, which Say reports as
            // "no-voices".
            return Array.Empty<VoiceInfo>();
        }
    }

    /// <summary>
    /// Picks a voice for <paramref name="wanted"/>: the exact name, then a name
    /// that contains it, then one in the same language. Generic so that any list
    /// of voices can be searched by the same rules.
    /// </summary>
    internal static T? Find<T>(IReadOnlyList<T> voices, Func<T, string> name, Func<T, string> language, string wanted) where T : class
    {
        // The prefix is removed case-insensitively, so "SAPI:x" and "x" look up the same name.
        var key = wanted.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? wanted[Prefix.Length..] : wanted;
        // Each rule is tried only when the previous one finds nothing, and the first match in list
        // order wins. For example, a wanted value of "en-US" that matches no name falls through to
        // the first voice whose culture name starts with "en-US".
        return voices.FirstOrDefault(voice => string.Equals(name(voice), key, StringComparison.OrdinalIgnoreCase))
            ?? voices.FirstOrDefault(voice => name(voice).Contains(key, StringComparison.OrdinalIgnoreCase))
            ?? voices.FirstOrDefault(voice => language(voice).StartsWith(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <returns>
    /// The WAV, the voice that spoke it, and its language, named the way Windows
    /// names it, so whatever chose the word can say what it chose.
    /// </returns>
    /// <exception cref="ArgumentException">Caller mistake, shown as such.</exception>
    internal static (byte[] wav, string voice, string language) Say(string text, string wanted, double rate, double pitch, bool cyrillic)
    {
        var voices = Installed();
        if (voices.Count == 0) throw new ArgumentException("no-voices: Windows has no voices to speak with. Add one in Settings, Time and language, Speech.");

        // An empty name skips the search and goes straight to the fallback.
        var voice = wanted.Length > 0 ? Find(voices, v => v.Name, v => v.Culture.Name, wanted) : null;
        if (voice is null)
        {
            // The line is not in the language the word was suggested in, and an English
            // voice would say it letter by letter. Prefer a Russian one when some Windows has.
            voice = cyrillic
                ? voices.FirstOrDefault(v => v.Culture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase))
                : null;
            // When nothing else matches, the first installed voice is used; the earlier check
            // means there is always one.
            voice ??= voices[0];
        }

        using var synth = new SpeechSynthesizer();
        synth.SelectVoice(voice.Name);
        // SAPI's own scale is a logarithm of the multiplier (3 to the power of rate / 10),
        // so 0.8x lands on about -2. Out of range it throws rather than clamping.
        synth.Rate = (int)Math.Clamp(Math.Round(10 * Math.Log(rate) / Math.Log(3)), -10, 10);

        using var wav = new MemoryStream();
        synth.SetOutputToWaveStream(wav);
        // A pitch within 0.05 of 1, for example 0.96 or 1.04, is treated as unchanged.
        if (Math.Abs(pitch - 1) < .05)
        {
            // No SSML when the pitch is left as it is.
            synth.Speak(text);
        }
        else
        {
            // The buckets are: below 0.4 is x-low, below 0.85 is low, up to 1.15 is medium, below
            // 1.6 is high, and anything above is x-high. For example, 0.7 gives low and 1.3 gives
            // high.
            var level = pitch < .4 ? "x-low" : pitch < .85 ? "low" : pitch <= 1.15 ? "medium" : pitch < 1.6 ? "high" : "x-high";
            // The text is escaped so characters such as < or & in the line cannot break the SSML
            // markup.
            synth.SpeakSsml($"<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"{voice.Culture.Name}\">" +
                $"<prosody pitch=\"{level}\">{System.Security.SecurityElement.Escape(text)}</prosody></speak>");
        }
        // This detaches the stream from the synthesizer before its bytes are copied.
        synth.SetOutputToNull();
        // The size is checked after synthesis, so an oversized line fails with "too-big" instead
        // of returning audio.
        if (wav.Length > MaxBytes) throw new ArgumentException("too-big: say less at once.");
        return (wav.ToArray(), voice.Name, voice.Culture.Name);
    }

    /// <summary>The Windows voices available, in the shape of the voice list to pick from, or <c>null</c> when there is no child to ask.</summary>
    public static IReadOnlyList<ClassicVoice>? List()
    {
        // This blocks the caller until AskAsync finishes, for up to 10 seconds; running it through
        // Task.Run keeps it off the caller's synchronization context.
        var reply = Task.Run(() => AskAsync(new { op = "list" }, TimeSpan.FromSeconds(10))).GetAwaiter().GetResult();
        if (reply is not { } r || !r.TryGetProperty("voices", out var voices)) return null;
        return voices.EnumerateArray().Select(v => new ClassicVoice(
            v.GetProperty("name").GetString() ?? "",
            v.GetProperty("language").GetString() ?? "",
            v.GetProperty("gender").GetString() ?? "")).Where(v => v.Name.Length > 0).ToList();
    }

    /// <summary>Speaks a line and returns the WAV, the voice that spoke it, and its language, or <c>null</c> when there is no child to ask.</summary>
    public static async Task<(byte[] wav, string voice, string language)?> SayAsync(string text, string voice, double rate, double pitch, bool cyrillic)
    {
        var reply = await AskAsync(new { op = "say", text, voice, rate, pitch, cyrillic }, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        if (reply is not { } r) return null;
        // Errors raised in the child come back here as an ArgumentException with the child's
        // message.
        if (r.TryGetProperty("error", out var error)) throw new ArgumentException(error.GetString());
        return (Convert.FromBase64String(r.GetProperty("wav").GetString() ?? ""), r.GetProperty("voice").GetString() ?? "", r.GetProperty("language").GetString() ?? "");
    }

    /// <summary>
    /// Throws the host away so the next request starts it afresh.
    /// </summary>
    public static void Restart()
    {
        // Taking the gate first means a request in progress is never killed halfway.
        Gate.Wait();
        try { Stop(); }
        finally { Gate.Release(); }
    }

    /// <returns><c>null</c> when there is no child to ask.</returns>
    private static async Task<JsonElement?> AskAsync(object request, TimeSpan timeout)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A child that closed its output or broke the pipe is replaced and the request sent
            // once more; a timeout is not retried.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // A child that has exited is replaced by a new one.
                if (_process is { HasExited: true }) Stop();
                var process = _process is { HasExited: false } existing ? existing : Start();
                if (process is null) return null;
                try
                {
                    await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request)).ConfigureAwait(false);
                    await process.StandardInput.FlushAsync().ConfigureAwait(false);

                    var read = process.StandardOutput.ReadLineAsync();
                    if (await Task.WhenAny(read, Task.Delay(timeout)).ConfigureAwait(false) != read)
                    {
                        // On a timeout the child is killed, so its late reply cannot be read as
                        // the answer to the next request.
                        Stop();
                        return null;
                    }
                    var line = await read.ConfigureAwait(false);
                    if (line is null) { Stop(); continue; }

                    using var doc = JsonDocument.Parse(line);
                    // The element is cloned because the document is disposed when this method
                    // returns.
                    return doc.RootElement.Clone();
                }
                catch (IOException) { Stop(); }
            }
            return null;
        }
        finally { Gate.Release(); }
    }

    private static Process? Start()
    {
        try
        {
            // This starts the same executable again in child mode, with no window and both
            // standard streams redirected.
            _process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Argument)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                // UTF-8 without a byte order mark, so neither end reads one as part of the first line.
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
            });
            if (_process is not null && !_watchingExit)
            {
                // One handler for the whole run, not one per retry.
                _watchingExit = true;
                // Kills the child when the parent shuts down normally.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
            }
            return _process;
        }
        catch (Exception)
        {
            // A child that fails to start makes AskAsync return null, which callers read as "no
            // child to ask".
            _process = null;
            return null;
        }
    }

    private static void Stop()
    {
        var p = _process;
        // The field is cleared before the kill, so later requests start a new child even if the
        // kill fails.
        _process = null;
        if (p is null) return;
        // The child may exit between the check and Kill, so errors from Kill are ignored.
        try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
        p.Dispose();
    }

    public sealed record ClassicVoice(string Name, string Language, string Gender);
}

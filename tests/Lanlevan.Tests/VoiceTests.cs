/*
 * Voice commands: the canonical text phrases are matched in, which phrase a line says first, when a
 * phrase is trusted, the microphone's conversion to 16 kHz mono, the choice of speech engine per
 * language, and model and engine downloads from a loopback listener (the engine's libraries are
 * refused when their SHA-256 is not the pinned one). Moments are kept newest first, 30 at most,
 * and settled when read back.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Voice;
using NAudio.Wave;

namespace Lanlevan.Tests;

public class VoiceTests
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Theory]
    [InlineData("Don't, STOP!", "dont stop")]
    [InlineData("  Клип ЁЖ — да ", "клип еж да")]
    [InlineData("...", "")]
    public void Normal_IsLowerCaseWordsWithSingleSpaces(string said, string normal) =>
        Assert.Equal(normal, VoiceListener.Normal(said));

    // Commands: 0 "clip that" (clip), 1 "clip" (marker), 2 "mark it" (marker).
    [Theory]
    [InlineData("ok clip that now", 0, 3)]    // whole phrase, at its character position
    [InlineData("clip this", 1, 0)]           // the clip phrase does not fit, the marker does
    [InlineData("mark it then clip that", 2, 0)] // the phrase said first wins
    [InlineData("clipping that", -1, 0)]      // whole words only
    public void FindClipPhrase_TakesTheEarliestWholeWordPhrase(string line, int phrase, int at)
    {
        var listener = new VoiceListener(new AppLog());
        Set(listener, "_commands", Phrases(("clip that", false), ("clip", true), ("mark it", true)));
        var match = Call(listener, "FindClipPhrase", line);
        Assert.Equal(phrase, match is null ? -1 : Get<int>(match, "Phrase"));
        if (match is not null) Assert.Equal(at, Get<int>(match, "At"));
    }

    [Theory]
    [InlineData(0.5f, true)]
    [InlineData(0.3f, false)]
    [InlineData(float.NaN, true)]   // no confidences given
    public void Check_TrustsAPhraseFromFortyPercent(float letters, bool trusted)
    {
        // "go now": the space between the words carries 0 and is left out of the average.
        var sure = new[] { letters, letters, 0f, letters, letters, letters };
        var recognised = Type("Recognised");
        var heard = Activator.CreateInstance(recognised, "go now", "go now", sure, new TimeSpan[6])!;
        var match = Activator.CreateInstance(Type("Match"), 0, 0, 6)!;
        var (bad, _) = ((string?, string))Call(null, "Check", heard, match)!;
        Assert.Equal(trusted, bad is null);
    }

    [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "ToMono")]
    private static extern float[] ToMono(MicCapture? _, WaveFormat format, byte[] buffer, int bytes);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "Resample")]
    private static extern float[] Resample(MicCapture capture, float[] input, int rate);

    public static TheoryData<WaveFormat, byte[], float> MonoCases => new()
    {
        // 16-bit stereo 0.5 and 0: averaged; the trailing half frame is dropped.
        { new WaveFormat(48000, 16, 2), [.. BitConverter.GetBytes((short)16384), 0, 0, 1, 2], 0.25f },
        // 24-bit: 0x400000 is half of full scale.
        { new WaveFormat(48000, 24, 1), [0, 0, 0x40], 0.5f },
        { WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), [.. BitConverter.GetBytes(0.25f), .. BitConverter.GetBytes(0.75f)], 0.5f },
    };

    [Theory]
    [MemberData(nameof(MonoCases))]
    public void ToMono_AveragesChannelsToOneFloatPerFrame(WaveFormat format, byte[] bytes, float mono) =>
        Assert.Equal([mono], ToMono(null, format, bytes, bytes.Length));

    [Theory]
    [InlineData(48000)]
    [InlineData(44100)]
    public void Resample_To16kHz_CarriesItsPlaceAcrossBuffers(int rate)
    {
        // A ramp (sample i has value i) resampled in two buffers reads value k × rate / 16000 at
        // output k, as if it had been one buffer.
        var capture = (MicCapture)RuntimeHelpers.GetUninitializedObject(typeof(MicCapture));
        var ramp = Enumerable.Range(0, 200).Select(i => (float)i).ToArray();
        var output = Resample(capture, ramp[..97], rate).Concat(Resample(capture, ramp[97..], rate)).ToArray();
        var step = rate / 16000.0;
        Assert.Equal((int)Math.Ceiling(199 / step), output.Length);
        for (var k = 0; k < output.Length; k++) Assert.Equal(k * step, output[k], 0.001);
    }

    [Theory]
    [InlineData(Language.Russian, SpeechEngine.Tone, SpeechEngine.Vosk, "vosk-model-small-ru-0.22")]
    [InlineData(Language.English, SpeechEngine.Whisper, SpeechEngine.Vosk, "vosk-model-small-en-us-0.15")]
    [InlineData(Language.English, SpeechEngine.Whisper, SpeechEngine.Tone, "ggml-base.bin")]
    public void SpeechModels_PickPerLanguage(Language language, SpeechEngine best, SpeechEngine engine, string model)
    {
        Assert.Equal(best, SpeechModels.BestFor(language));
        Assert.Equal(model, SpeechModels.For(engine, language).Name);
    }

    [Fact]
    public async Task DownloadAsync_WritesTheModelWhole_AndLeavesNothingOnFailure()
    {
        var body = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        using var server = new Server(new() { ["/model.bin"] = body });
        var name = $"test-{Guid.NewGuid():N}.bin";
        var model = new SpeechModel(name, server.Url + "model.bin", 10, false);
        var reports = new Reports();

        await SpeechModels.DownloadAsync(model, reports, CancellationToken.None);
        Assert.Equal(body, File.ReadAllBytes(model.Path));
        Assert.True(model.IsInstalled);
        Assert.Equal(1, reports.Values[^1]);
        Assert.True(reports.Values.SequenceEqual(reports.Values.Order()));
        SpeechModels.Delete(model);
        Assert.False(File.Exists(model.Path));

        var missing = model with { Url = server.Url + "gone.bin" };
        await Assert.ThrowsAsync<HttpRequestException>(() => SpeechModels.DownloadAsync(missing, reports, CancellationToken.None));
        Assert.False(File.Exists(missing.Path) || File.Exists(missing.Path + ".part"));
    }

    [Fact]
    public async Task VoskEngine_IsRefusedWhenALibraryIsNotThePinnedFile()
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var library in new[] { "libwinpthread-1.dll", "libgcc_s_seh-1.dll", "libstdc++-6.dll", "libvosk.dll" })
                using (var entry = archive.CreateEntry(library).Open()) entry.Write([1, 2, 3]);
        using var server = new Server(new() { ["/engine.zip"] = zip.ToArray() });
        var installed = File.Exists(Path.Combine(VoskNative.Folder, "libvosk.dll"));

        var download = (Task)typeof(VoskNative).GetMethod("DownloadFromAsync", Hidden)!
            .Invoke(null, [server.Url + "engine.zip", new Reports(), CancellationToken.None])!;
        await Assert.ThrowsAsync<InvalidDataException>(() => download);
        Assert.Equal(installed, File.Exists(Path.Combine(VoskNative.Folder, "libvosk.dll")));
        Assert.False(File.Exists(Path.Combine(SpeechModels.Folder, "vosk-engine.part")));
        Assert.False(Directory.Exists(Path.Combine(SpeechModels.Folder, "native.part")));
    }

    [Fact]
    public void MomentList_SettlesUnfinishedMomentsAndKeepsTheNewest30()
    {
        var file = Path.Combine(LanlevanPaths.DataDirectory, "moments.json");
        var kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            File.WriteAllText(file, JsonSerializer.Serialize(new[]
            {
                new Moment { Id = "a", State = "making" },
                new Moment { Id = "b", State = "saving", Slug = "Slug" },
                new Moment { Id = "c", Kind = "marker", State = "making", EditUntil = DateTimeOffset.UtcNow },
            }));
            var list = new MomentList();
            Assert.Equal(["failed", "ready", "ready"], list.All().Select(m => m.State));
            Assert.Null(list.Find("c")!.EditUntil);

            for (var i = 0; i < 30; i++) list.Add(new Moment { Id = $"n{i}" });
            Assert.Equal(30, list.All().Count);
            Assert.Equal("n29", list.Newest()!.Id);
            Assert.Equal(list.All().Select(m => m.Id), new MomentList().All().Select(m => m.Id));
        }
        finally
        {
            if (kept is null) File.Delete(file);
            else File.WriteAllText(file, kept);
        }
    }

    private static Type Type(string name) => typeof(VoiceListener).GetNestedType(name, BindingFlags.NonPublic)!;

    private static Array Phrases(params (string Text, bool Marker)[] phrases)
    {
        var list = Array.CreateInstance(Type("Phrase"), phrases.Length);
        for (var i = 0; i < phrases.Length; i++)
            list.SetValue(Activator.CreateInstance(Type("Phrase"), phrases[i].Text, phrases[i].Text, phrases[i].Marker), i);
        return list;
    }

    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, Hidden)!.SetValue(target, value);

    private static object? Call(VoiceListener? target, string method, params object[] args) =>
        typeof(VoiceListener).GetMethod(method, Hidden)!.Invoke(target, args);

    private static T Get<T>(object value, string property) => (T)value.GetType().GetProperty(property)!.GetValue(value)!;

    /// <summary>Every report, in order, as it is made.</summary>
    private sealed class Reports : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    /// <summary>A loopback server for the given paths; anything else is 404.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string Url;

        public Server(Dictionary<string, byte[]> files)
        {
            Url = $"http://127.0.0.1:{Loopback.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}

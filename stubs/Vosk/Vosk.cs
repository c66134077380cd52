/*
 * Stand-in for the Vosk package's .NET API (no registry serves it): Model, VoskRecognizer and the
 * static Vosk.SetLogLevel, only the members the Hub calls. Each hands on to the native libvosk
 * library through P/Invoke. Nothing here finds the library: VoskNative loads it and points this
 * assembly's "libvosk" imports at the loaded handle. Strings cross as UTF-8, as libvosk takes and
 * gives them; the result strings belong to the recogniser and are copied before the next call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Vosk;

/// <summary>The engine's process-wide settings.</summary>
public static class Vosk
{
    /// <summary>How much the engine logs: -1 silences it, 0 is the default.</summary>
    public static void SetLogLevel(int level) => Native.vosk_set_log_level(level);
}

/// <summary>A recognition model opened from its folder (the one holding am/, conf/, graph/).</summary>
public sealed class Model : IDisposable
{
    internal nint Handle { get; private set; }

    /// <summary>Opens the model in <paramref name="path"/>; throws when the engine cannot.</summary>
    public Model(string path)
    {
        Handle = Native.vosk_model_new(Utf8(path));
        if (Handle == nint.Zero) throw new IOException($"The speech model in {path} could not be opened.");
    }

    public void Dispose()
    {
        if (Handle != nint.Zero) Native.vosk_model_free(Handle);
        Handle = nint.Zero;
    }

    /// <summary>A zero-terminated UTF-8 copy of the text.</summary>
    internal static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");
}

/// <summary>One stream of 16-bit mono PCM at a fixed rate, read against a model.</summary>
public sealed class VoskRecognizer : IDisposable
{
    private nint _handle;

    public VoskRecognizer(Model model, float sampleRate)
    {
        _handle = Native.vosk_recognizer_new(model.Handle, sampleRate);
        if (_handle == nint.Zero) throw new InvalidOperationException("The speech recogniser could not be created.");
    }

    /// <summary>Whether final results carry the per-word array (word, conf, start, end).</summary>
    public void SetWords(bool words) => Native.vosk_recognizer_set_words(_handle, words ? 1 : 0);

    /// <summary>Feeds <paramref name="length"/> bytes of little-endian 16-bit PCM; true when an utterance ended.</summary>
    public bool AcceptWaveform(byte[] data, int length) =>
        Native.vosk_recognizer_accept_waveform(_handle, data, length) != 0;

    /// <summary>The reading so far as JSON: {"partial": "..."}.</summary>
    public string PartialResult() => Marshal.PtrToStringUTF8(Native.vosk_recognizer_partial_result(_handle)) ?? "";

    /// <summary>The reading of everything fed since the last reset, as JSON with "text" (and "result" words).</summary>
    public string FinalResult() => Marshal.PtrToStringUTF8(Native.vosk_recognizer_final_result(_handle)) ?? "";

    /// <summary>Forgets what was fed, so the next audio starts a new utterance.</summary>
    public void Reset() => Native.vosk_recognizer_reset(_handle);

    public void Dispose()
    {
        if (_handle != nint.Zero) Native.vosk_recognizer_free(_handle);
        _handle = nint.Zero;
    }
}

/// <summary>libvosk's C API (vosk_api.h), as far as the members above use it.</summary>
internal static class Native
{
    private const string Library = "libvosk";

    [DllImport(Library)] public static extern void vosk_set_log_level(int level);
    [DllImport(Library)] public static extern nint vosk_model_new(byte[] path);
    [DllImport(Library)] public static extern void vosk_model_free(nint model);
    [DllImport(Library)] public static extern nint vosk_recognizer_new(nint model, float sampleRate);
    [DllImport(Library)] public static extern void vosk_recognizer_set_words(nint recognizer, int words);
    [DllImport(Library)] public static extern int vosk_recognizer_accept_waveform(nint recognizer, byte[] data, int length);
    [DllImport(Library)] public static extern nint vosk_recognizer_partial_result(nint recognizer);
    [DllImport(Library)] public static extern nint vosk_recognizer_final_result(nint recognizer);
    [DllImport(Library)] public static extern void vosk_recognizer_reset(nint recognizer);
    [DllImport(Library)] public static extern void vosk_recognizer_free(nint recognizer);
}

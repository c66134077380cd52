/*
 * The speech recognisers voice commands can run on; SpeechModels picks the model per engine and
 * language.
 */
namespace Lanlevan.Hub.Voice;

public enum SpeechEngine
{
    /// <summary>whisper.cpp through Whisper.net; any language.</summary>
    Whisper,
    /// <summary>The Vosk library; English or Russian.</summary>
    Vosk,
    /// <summary>T-one, a Russian streaming model (shown as "T-one").</summary>
    Tone,
}

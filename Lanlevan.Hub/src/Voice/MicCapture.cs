/*
 * Captures one Windows input device and turns each buffer into 16 kHz mono floats for the callback
 * given at construction. The constructor picks the device and wires NAudio's events. Start begins
 * capture, and OnData down-mixes each buffer with ToMono and resamples it with Resample, while
 * recording errors surface through Failed. Resample keeps its position and last sample between
 * buffers, so it relies on buffers arriving in order from this one capture.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// One microphone, captured through WASAPI in shared mode and handed to the recogniser as
/// 16 kHz mono: the channels are down-mixed and the samples resampled here.
/// </summary>
internal sealed class MicCapture : IDisposable
{
    public const int SampleRate = 16_000;

    private readonly WasapiCapture _capture;
    private readonly Action<float[], DateTimeOffset> _onAudio;

    /// <summary>Resampling position carried between buffers, so no gap falls at one.</summary>
    private double _phase;

    /// <summary>The last sample of the previous buffer, for interpolating across the seam.</summary>
    private float _previous;

    public event Action<Exception>? Failed;

    public string DeviceName { get; }

    public MicCapture(string? id, Action<float[], DateTimeOffset> onAudio)
    {
        _onAudio = onAudio;
        using var enumerator = new MMDeviceEnumerator();
        var device = OpenDevice(enumerator, id);
        DeviceName = device.FriendlyName;
        // Shared mode leaves the device format to Windows, which is why ToMono and Resample handle
        // whatever rate, channel count and sample type arrive.
        _capture = new WasapiCapture(device) { ShareMode = AudioClientShareMode.Shared };
        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += OnStopped;
    }

    public void Start() => _capture.StartRecording();

    /// <summary>Open the saved device, or the endpoint Windows has marked for communications.</summary>
    private static MMDevice OpenDevice(MMDeviceEnumerator enumerator, string? id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            try
            {
                var chosen = enumerator.GetDevice(id);
                // A device that exists but is not active is passed over for the default as well.
                if (chosen.State == DeviceState.Active) return chosen;
            }
            catch (Exception)
            {
                // Unplugged or renamed, so fall through to the default rather than fail.
            }
        }
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        // A normal stop carries no exception and is not reported.
        if (e.Exception != null) Failed?.Invoke(e.Exception);
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0) return;
        var mono = ToMono(_capture.WaveFormat, e.Buffer, e.BytesRecorded);
        // The timestamp is taken when the buffer is handled, not when its first sample was
        // recorded.
        _onAudio(Resample(mono, _capture.WaveFormat.SampleRate), DateTimeOffset.UtcNow);
    }

    private static float[] ToMono(WaveFormat format, byte[] buffer, int bytes)
    {
        var channels = Math.Max(1, format.Channels);
        var bits = format.BitsPerSample;
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat ||
            (format.Encoding == WaveFormatEncoding.Extensible &&
             (format as WaveFormatExtensible)?.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        var bytesPerSample = bits / 8;
        // Integer division drops a trailing partial frame.
        var frames = bytes / (bytesPerSample * channels);
        var output = new float[frames];

        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                var i = (f * channels + c) * bytesPerSample;
                // Each sample is scaled to about -1 to 1; 24-bit bytes go into the top three bytes
                // of an int so the sign comes out right, and unknown bit depths read as silence.
                float s = bits switch
                {
                    16 => BitConverter.ToInt16(buffer, i) / 32768f,
                    32 when isFloat => BitConverter.ToSingle(buffer, i),
                    32 => BitConverter.ToInt32(buffer, i) / 2147483648f,
                    24 => ((buffer[i] << 8) | (buffer[i + 1] << 16) | (buffer[i + 2] << 24)) / 2147483648f,
                    _ => 0,
                };
                sum += s;
            }
            // Channels are averaged, so a stereo pair of 0.5 and -0.5 becomes 0.
            output[f] = sum / channels;
        }
        return output;
    }

    /// <summary>Linear resample to 16 kHz, continuous across buffers.</summary>
    private float[] Resample(float[] input, int rate)
    {
        if (rate == SampleRate) return input;
        // At 48 kHz the step is 3, taking every third input position; at 44.1 kHz it is 2.75625
        // and most outputs fall between samples.
        var step = rate / (double)SampleRate;
        var output = new List<float>(input.Length * SampleRate / rate + 2);

        var position = _phase;
        // With step 3 and 10 samples, positions 0, 3 and 6 are produced and 9 ends the loop,
        // leaving phase -1; the next buffer starts at -1, which reads the saved last sample with
        // fraction 0.
        while (position < input.Length - 1)
        {
            var i = (int)Math.Floor(position);
            var fraction = (float)(position - i);
            var a = i < 0 ? _previous : input[i];
            var b = input[i + 1];
            output.Add(a + (b - a) * fraction);
            position += step;
        }
        _phase = position - input.Length;
        _previous = input.Length > 0 ? input[^1] : _previous;
        return output.ToArray();
    }

    public void Dispose()
    {
        // Handlers come off first so no buffer or stop reaches the callbacks during teardown, and
        // a stop that throws does not block disposal.
        _capture.DataAvailable -= OnData;
        _capture.RecordingStopped -= OnStopped;
        try { _capture.StopRecording(); } catch (Exception) { }
        _capture.Dispose();
    }
}

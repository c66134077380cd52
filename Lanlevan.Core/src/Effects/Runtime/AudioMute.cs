/*
 * Mutes every active audio endpoint of one direction except those a predicate spares, and gives
 * each its earlier mute state back on Dispose. The devices stay open while held, so the restore
 * writes to the same endpoints that were muted.
 */
using NAudio.CoreAudioApi;

namespace Lanlevan.Core.Effects.Runtime;

/// <summary>Holds the endpoints of one direction muted until disposed.</summary>
/// <remarks>
/// Declared here rather than in Interop because NAudio.CoreAudioApi has its own AudioMute, and
/// this namespace wins over the usings in SoundEffects.
/// </remarks>
public sealed class AudioMute : IDisposable
{
    private readonly List<(MMDevice Device, bool WasMuted)> _held = [];

    /// <summary>
    /// Mutes every active endpoint of <paramref name="flow"/> for which <paramref name="spare"/>
    /// is false. If muting fails part way, those already muted are restored and the error is
    /// rethrown.
    /// </summary>
    public AudioMute(DataFlow flow, Func<MMDevice, bool> spare)
    {
        try
        {
            using MMDeviceEnumerator enumerator = new();
            foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                if (spare(device))
                {
                    device.Dispose();
                    continue;
                }
                var volume = device.AudioEndpointVolume;
                _held.Add((device, volume.Mute));
                volume.Mute = true;
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>How many endpoints are held muted.</summary>
    public int DeviceCount => _held.Count;

    /// <summary>Puts every held endpoint's mute back as it was, and closes the devices.</summary>
    public void Dispose()
    {
        foreach (var (device, wasMuted) in _held)
        {
            // One endpoint that has gone away does not keep the others muted.
            try { device.AudioEndpointVolume.Mute = wasMuted; } catch (Exception) { }
            device.Dispose();
        }
        _held.Clear();
    }
}

/*
 * The microphones of this PC for the setup's picker: every active capture device with its
 * endpoint id and name, and which one Windows uses by default.
 */
using NAudio.CoreAudioApi;

namespace Lanlevan.Core.Interop;

public static class MicrophoneCatalog
{
    /// <summary>Every active capture device; empty when Core Audio cannot be asked.</summary>
    public static IReadOnlyList<MicrophoneInfo> All()
    {
        List<MicrophoneInfo> found = [];
        try
        {
            using MMDeviceEnumerator enumerator = new();
            string? standard = null;
            // A PC without a default capture device throws here; the list then has no default.
            try
            {
                using var fallback = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                standard = fallback.ID;
            }
            catch (Exception) { }
            foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (device) found.Add(new MicrophoneInfo(device.ID, device.FriendlyName, device.ID == standard));
            }
        }
        catch (Exception) { }
        return found;
    }
}

/// <summary>A capture device: its endpoint id, its name, and whether Windows uses it by default.</summary>
public sealed record MicrophoneInfo(string Id, string Name, bool IsDefault)
{
    /// <summary>The picker shows the name.</summary>
    public override string ToString() => Name;
}

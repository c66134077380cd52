/*
 * Lists the active capture devices for a picker and sorts device names by plain text matching. All
 * builds the list with the automatic entry first, then adds each endpoint's ID and friendly name.
 * IsVirtual, VoiceMeeterBus and CableInputFor look only at a name string and share no state.
 */
using System.Text.RegularExpressions;

using NAudio.CoreAudioApi;

using Lanlevan.Core.Localization;

namespace Lanlevan.Core.Interop;

/// <summary>
/// Which microphone the forwarding routes to the virtual cable.
/// </summary>
public static class SoundMicrophones
{
    /// <summary>The value that means "let Windows decide".</summary>
    public const string Automatic = "";

    /// <summary>Every active capture device, with the automatic choice first.</summary>
    public static IReadOnlyList<SoundMicrophone> All()
    {
        // The automatic entry goes in before the device query, so it survives a throwing query and
        // the list is never empty.
        List<SoundMicrophone> found = [new SoundMicrophone(Automatic, Strings.Get("settings.soundMic.auto"))];

        // Any Core Audio failure is swallowed, so the caller gets the automatic entry plus
        // whatever devices were added before the error.
        try
        {
            using MMDeviceEnumerator enumerator = new();
            foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // Each MMDevice wraps a COM object, and it is disposed as soon as its ID and name
                // are copied into the record.
                using (device)
                {
                    found.Add(new SoundMicrophone(device.ID, device.FriendlyName));
                }
            }
        }
        catch (Exception)
        {
        }

        return found;
    }

    /// <summary>
    /// True if this device is a software line: a virtual cable, or a bus of
    /// VoiceMeeter or VB-CABLE.
    /// </summary>
    /// <remarks>
    /// Such a line is an input and an output at once, so where one is both the
    /// microphone and the player they loop into each other.
    /// </remarks>
    public static bool IsVirtual(string name) => name.Contains("CABLE", StringComparison.OrdinalIgnoreCase)
        || name.Contains("VoiceMeeter", StringComparison.OrdinalIgnoreCase)
        || name.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase);

    /// <summary>On a VoiceMeeter output, which bus the line is; null for any other device.</summary>
    public static int? VoiceMeeterBus(string name)
    {
        // Only the single digit after B is captured, so "Voicemeeter Out B2 (VB-Audio ...)" gives
        // 2.
        Match match = Regex.Match(name, @"^Voicemeeter Out B(\d)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return int.Parse(match.Groups[1].Value);
        }

        // The unnumbered "Voicemeeter Output" line counts as bus 1, and any other name gives null.
        return name.StartsWith("Voicemeeter Output", StringComparison.OrdinalIgnoreCase) ? 1 : null;
    }

    /// <summary>
    /// The playback line that feeds this device, or null if it is not a VB-CABLE output.
    ///
    /// For VB-CABLE the virtual microphone is the same line seen from the other side:
    /// "CABLE Output" is fed by "CABLE Input", not the other way round.
    /// </summary>
    public static string? CableInputFor(string name)
    {
        // The match is anchored at the start, and the optional "Hi-Fi " prefix and letter suffix
        // stay in the captured group, so "CABLE-A Output (...)" becomes "CABLE-A Input" and "Hi-Fi
        // CABLE Output" becomes "Hi-Fi CABLE Input".
        Match match = Regex.Match(name, @"^((?:Hi-Fi )?CABLE(?:-[A-Z])?) Output", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value + " Input" : null;
    }
}

/// <summary>A capture device for the picker: its endpoint id (empty for automatic) and name.</summary>
public sealed record SoundMicrophone(string Id, string Name);

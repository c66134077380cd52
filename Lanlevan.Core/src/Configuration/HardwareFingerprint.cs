/*
 * A few stable facts about this PC as a JSON object, sent to the site as a device's "hw" entry:
 * processor name and cores, memory, operating system, machine name and the system drive's volume
 * serial. The same machine gives the same text on every call, since the account link hashes it to
 * tell whether the machine changed. A fact that cannot be read is left null; Collect never throws.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Lanlevan.Core.Configuration;

public static class HardwareFingerprint
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPathName, IntPtr volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        IntPtr fileSystemNameBuffer, int fileSystemNameSize);

    public static JsonObject Collect() => new()
    {
        ["cpu"] = Read(() => (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", null) as string)?.Trim()),
        ["cores"] = Environment.ProcessorCount,
        // Whole gibibytes, so the figure does not wander with what the system reserves.
        ["memory_gb"] = (long)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (double)(1L << 30)),
        ["os"] = RuntimeInformation.OSDescription,
        ["arch"] = RuntimeInformation.OSArchitecture.ToString(),
        ["machine"] = Environment.MachineName,
        ["disk"] = Read(SystemDriveSerial),
    };

    /// <summary>The volume serial of the drive Windows is on, as eight hex digits.</summary>
    private static string? SystemDriveSerial()
    {
        string root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        return GetVolumeInformationW(root, IntPtr.Zero, 0, out uint serial, out _, out _, IntPtr.Zero, 0)
            ? serial.ToString("X8") : null;
    }

    private static string? Read(Func<string?> fact)
    {
        try { return fact(); }
        catch (Exception) { return null; }
    }
}

/*
 * Makes double-clicking a .lanlevan file launch the running exe for the current Windows user. It
 * maps the extension to a ProgID whose open command passes the file path. Register does nothing
 * when the exe runs from a bin folder or when all three registry values already match. Otherwise
 * it writes the keys and notifies the shell. It only logs failures, so startup carries on. FilesIn
 * picks pack paths out of the arguments such a launch receives.
 */
using System.IO;
using System.Runtime.InteropServices;
using Lanlevan.Core.Logging;
using Microsoft.Win32;

namespace Lanlevan.Hub.Services;

/// <summary>
/// Claims <c>.lanlevan</c> for the running Hub build, so a pack opens straight in it.
/// </summary>
/// <remarks>
/// <para>
/// The extension and its ProgID are written under
/// <c>HKEY_CURRENT_USER\Software\Classes</c>.
/// </para>
/// </remarks>
public static class FileAssociation
{
    public const string Extension = ".lanlevan";
    private const string ProgId = "Lanlevan.Style";
    private const string TypeName = "lanlevan file";

    /// <summary>Tells Explorer the mapping changed, so it stops serving the old one.</summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);
    /// <summary>
    /// An association-changed event with flag 0, so both item pointers are passed as zero.
    /// </summary>
    private const int ShcneAssocChanged = 0x08000000;
    private const int ShcnfIdList = 0x00000000;

    /// <summary>
    /// Points <c>.lanlevan</c> at this build's exe, but only when it does not run
    /// from a build output folder. A developer's <c>dotnet run</c> would
    /// otherwise repoint the Open With default at the build output.
    /// </summary>
    public static void Register(AppLog log)
    {
        // ProcessPath can be null, and then nothing is registered.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) || IsBuildOutput(exe))
        {
            return;
        }

        // The quotes keep paths with spaces as one argument each. The shell replaces %1 with the
        // opened file's path.
        var command = $"\"{exe}\" \"%1\"";
        try
        {
            using var classes = Registry.CurrentUser.CreateSubKey("Software\\Classes");
            // Skip the write when the keys already match, so launching the Hub
            // does not notify Explorer every time.
            using (var openCommand = classes.OpenSubKey($@"{ProgId}\shell\open\command"))
            using (var progIdKey = classes.OpenSubKey(ProgId))
            {
                // All three values must match exactly. A missing key reads as null and falls
                // through to a full rewrite.
                if (openCommand?.GetValue(null) is string existing && existing == command
                    && progIdKey?.GetValue("FriendlyTypeName") is string typeName && typeName == TypeName
                    && classes.OpenSubKey(Extension)?.GetValue(null) is string ext && ext == ProgId)
                {
                    return;
                }
            }

            using (var lanlevan = classes.CreateSubKey(Extension))
            {
                lanlevan.SetValue(null, ProgId);
                lanlevan.SetValue("Content Type", "application/x-lanlevan");
            }

            using (var progId = classes.CreateSubKey(ProgId))
            {
                progId.SetValue(null, TypeName);
                progId.SetValue("FriendlyTypeName", TypeName);
                using (var icon = progId.CreateSubKey("DefaultIcon"))
                {
                    // The ,0 suffix selects the first icon resource in the exe.
                    icon.SetValue(null, $"\"{exe}\",0");
                }
                using (var openVerb = progId.CreateSubKey(@"shell\open\command"))
                {
                    openVerb.SetValue(null, command);
                }
            }

            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
            log.Info(".lanlevan files now open in the Hub.");
        }
        catch (Exception ex)
        {
            // The error is only logged and not rethrown, so a failed registration never stops the
            // Hub.
            log.Warn("Could not register .lanlevan files: " + ex.Message);
        }
    }

    /// <summary>The <c>.lanlevan</c> paths on a command line as full paths, with quotes trimmed and <c>lanlevan:</c> links skipped.</summary>
    public static IReadOnlyList<string> FilesIn(IEnumerable<string> args)
        => args.Where(a => a.Trim('"').EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                        && !a.Trim('"').StartsWith("lanlevan:", StringComparison.OrdinalIgnoreCase))
               .Select(a => Path.GetFullPath(a.Trim('"')))
               .ToList();

    /// <summary>True while the exe sits under a build output folder.</summary>
    private static bool IsBuildOutput(string exe)
        => (Path.GetDirectoryName(exe) ?? "").Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
}

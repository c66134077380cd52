/*
 * Appends timestamped, role-tagged lines to one log file in the data directory and reads back its
 * last lines. A single lock serialises writing, rotating and reading, and every error is
 * swallowed.
 */
using System.IO;
using Lanlevan.Core.Configuration;

namespace Lanlevan.Core.Protocol;

/// <summary>
/// A line per connection event, in one file the streamer can copy.
/// </summary>
public static class NetworkLog
{
    /// <summary>Small enough to be read whole and attached to a message.</summary>
    private const long MaxBytes = 2 << 20;

    /// <summary>
    /// Tail and Write share this lock, so within the process a read never meets the file halfway
    /// through rotation.
    /// </summary>
    private static readonly Lock Gate = new();

    public static string Path => System.IO.Path.Combine(LanlevanPaths.DataDirectory, "network.log");

    public static string Tail(int lines)
    {
        try
        {
            using (Gate.EnterScope())
            {
                // A missing file or any read error gives an empty string.
                return File.Exists(Path) ? string.Join(Environment.NewLine, File.ReadLines(Path).TakeLast(lines)) : "";
            }
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static void Write(string role, string message)
    {
        try
        {
            using (Gate.EnterScope())
            {
                string path = Path;
                var info = new FileInfo(path);
                // 2 << 20 is 2 MiB. The size is checked before the append, so the file can pass
                // the limit by one line; the previous log is kept as '.1' and replaced at each
                // rotation.
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}  [{role}]  {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // diagnostics must never kill the feature they observe
        }
    }
}

/*
 * Persists each widget slot as one JSON text file under the data directory's "page-storage"
 * folder. A single lock serializes every read and write. A write goes to a ".tmp" file that is
 * then moved over the real one, so a read never sees a half-written slot. Failures stay quiet:
 * Read returns null as if nothing were saved, and Write logs a warning.
 */
using System.IO;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// Keeps what a widget saved between sessions: one small JSON per slot, on the
/// machine. A widget that remembers nothing starts from scratch every time it is
/// opened.
/// </summary>
public static class PageStorage
{
    /// <summary>
    /// Most of what one widget may keep at a time — a record or a status line, not
    /// a library.
    /// </summary>
    public const int MaxBytes = 1_048_576; // 1 MiB

    private static readonly object Gate = new();

    private static string Folder
        => Path.Combine(Lanlevan.Core.Configuration.LanlevanPaths.DataDirectory, "page-storage");

    /// <summary>
    /// Escaping keeps any slot name a single file name, so "a/b" becomes "a%2Fb.json" and cannot
    /// reach another folder.
    /// </summary>
    private static string FileOf(string slot)
        => Path.Combine(Folder, Uri.EscapeDataString(slot) + ".json");

    public static string? Read(string slot)
    {
        // Any I/O error is reported as null, the same as a slot that was never saved.
        lock (Gate)
            try { var file = FileOf(slot); return File.Exists(file) ? File.ReadAllText(file) : null; }
            catch (Exception) { return null; }
    }

    public static void Write(string slot, string json, AppLog log)
    {
        lock (Gate)
            try
            {
                Directory.CreateDirectory(Folder);
                var file = FileOf(slot);
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, json);
                // The move replaces the old file in one step. If the write fails, the previous
                // data is left in place.
                File.Move(tmp, file, overwrite: true);
            }
            catch (Exception ex) { log.Warn($"Widget {slot}'s saved data could not be written: {ex.Message}"); }
    }
}

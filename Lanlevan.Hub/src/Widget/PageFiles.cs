/*
 * Maps paths written by pages to real files and answers four read-only requests: list a folder,
 * read a file or byte range, list zip entries, and unpack chosen entries as base64. Every path is
 * checked first: a kept user-file name must be in the picked set, anything else must resolve at or
 * under an allowed folder. Zip reads share a small cache of open archives behind one lock, so
 * repeated reads of one pack reuse a handle. Failures are thrown with short reason strings that
 * reach the page.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Widget;

/// <summary>The host's half of the pages' file requests: expand a written
/// path, and answer list, read, entries and unzip requests, read-only and only
/// inside the allowed folders.</summary>
public static class PageFiles
{
    /// <summary>The most bytes one read or unzip answers.</summary>
    public const long MaxBytes = 64 * 1024 * 1024;
    /// <summary>Zip handles held open across the many reads of one pack, by
    /// path: time stamp, handle and last use. At most three are kept; one
    /// unused for a minute or whose file changed is disposed.</summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Entries stay in opening order; a hit updates its stamp and last use in place, so index 0 is
    /// always the earliest opened handle still held.
    /// </summary>
    private static readonly List<(string Path, DateTime Stamp, ZipArchive Zip, DateTime Used)> Open = [];

    /// <summary>Folder tokens a page may write in place of a real folder.</summary>
    private static readonly (string Token, Environment.SpecialFolder Folder)[] Tokens =
    [
        ("%APPDATA%", Environment.SpecialFolder.ApplicationData),
        ("%LOCALAPPDATA%", Environment.SpecialFolder.LocalApplicationData),
        ("%USERPROFILE%", Environment.SpecialFolder.UserProfile),
        ("%DOCUMENTS%", Environment.SpecialFolder.MyDocuments),
        ("%PROGRAMFILES%", Environment.SpecialFolder.ProgramFiles),
        ("%PROGRAMFILES(X86)%", Environment.SpecialFolder.ProgramFilesX86),
        ("%PROGRAMDATA%", Environment.SpecialFolder.CommonApplicationData),
    ];

    /// <summary>Expands a path that starts with a folder token to a full path;
    /// anything else, or a path with empty, "." or ".." parts, gives null.</summary>
    public static string? Expand(string written)
    {
        string text = written.Trim().Replace('\\', '/');
        foreach ((string token, Environment.SpecialFolder folder) in Tokens)
        {
            if (!text.StartsWith(token + "/", StringComparison.OrdinalIgnoreCase)) continue;
            // For "%APPDATA%/Packs/a.json" the rest is "Packs/a.json"; a bare token with no slash
            // after it never matches and gives null.
            string rest = text[(token.Length + 1)..].Trim('/');
            if (rest.Length == 0 || rest.Split('/').Any(p => p is "" or "." or "..")) return null;
            string at = Environment.GetFolderPath(folder);
            // An unavailable special folder comes back as an empty path, which gives null rather
            // than a path relative to the working directory.
            return at.Length == 0 ? null : Path.GetFullPath(Path.Combine(at, rest.Replace('/', Path.DirectorySeparatorChar)));
        }
        return null;
    }

    /// <summary>The full path of a folder or file, with a leading token
    /// expanded, if it lies in or under one of the allowed folders; otherwise
    /// null.</summary>
    private static string? Inside(string path, IReadOnlyList<string> folders)
    {
        string full;
        try
        {
            string text = path.Replace('\\', '/');
            (string Token, Environment.SpecialFolder Folder) hit = Tokens.FirstOrDefault(t =>
                text.StartsWith(t.Token + "/", StringComparison.OrdinalIgnoreCase)
                || text.Equals(t.Token, StringComparison.OrdinalIgnoreCase));
            if (hit.Token != null)
            {
                string at = Environment.GetFolderPath(hit.Folder);
                // Unlike Expand, a bare token is accepted and "." or ".." parts are allowed;
                // GetFullPath below folds them away before the folder test.
                text = at + text[hit.Token.Length..];
            }
            // Relative paths are refused before GetFullPath could resolve them against the working
            // directory.
            if (!Path.IsPathFullyQualified(text)) return null;
            full = Path.GetFullPath(text).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch (Exception) { return null; }
        // A folder must match whole or be followed by a separator, ignoring case: with folder
        // C:\Packs, C:\Packs\a.zip passes but C:\PacksOld\a.zip does not.
        return folders.Any(f => full.Equals(f, StringComparison.OrdinalIgnoreCase)
                                || full.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            ? full : null;
    }

    /// <summary>A kept name resolves only if it was picked; any other path has
    /// to lie inside the allowed folders.</summary>
    private static string? Resolve(string path, IReadOnlySet<string> picked, IReadOnlyList<string> folders) =>
        UserFiles.IsKeptName(path) ? picked.Contains(path) ? UserFiles.PathOf(path) : null : Inside(path, folders);

    /// <summary>Answer one request; throws with the reason the page sees.</summary>
    public static object? Answer(string op, string path, IReadOnlyList<string> names, IReadOnlySet<string> picked,
        IReadOnlyList<string> folders)
    {
        if (op == "list")
        {
            string? folder = Inside(path, folders);
            if (folder == null) throw new UnauthorizedAccessException("not-allowed");
            // A missing folder is not an error and answers items as null, while a folder outside
            // the allowed ones throws; at most 5000 entries are listed, folders with size 0.
            if (!Directory.Exists(folder)) return new { items = (object?)null };
            // The page never sees a full path.
            return new
            {
                items = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                    .Select(i => new
                    {
                        name = i.Name,
                        folder = i is DirectoryInfo,
                        size = i is FileInfo f ? f.Length : 0,
                        modified = new DateTimeOffset(i.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                    }).Take(5000).ToList(),
            };
        }
        // List checks only the allowed folders; every other op goes through Resolve, which also
        // accepts picked kept names.
        string file = Resolve(path, picked, folders) ?? throw new UnauthorizedAccessException("not-allowed");
        if (!File.Exists(file)) return new { missing = true };
        switch (op)
        {
            case "read":
            {
                var info = new FileInfo(file);
                // Names doubles as arguments here: two numbers mean a byte range, start then
                // count, and anything else reads the whole file within MaxBytes.
                if (names.Count == 2 && long.TryParse(names[0], out long from) && long.TryParse(names[1], out long count))
                {
                    if (from < 0 || count <= 0 || count > MaxBytes) throw new InvalidOperationException("bad-range");
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The buffer is clipped to the bytes left: start 100 and count 50 on a
                    // 120-byte file read 20, and a start past the end gives an empty buffer with
                    // the seek stopped at the end.
                    var buffer = new byte[Math.Max(0L, Math.Min(count, info.Length - from))];
                    stream.Seek(Math.Min(from, info.Length), SeekOrigin.Begin);
                    stream.ReadExactly(buffer);
                    return new { data = Convert.ToBase64String(buffer), size = info.Length };
                }
                if (info.Length > MaxBytes) throw new InvalidOperationException("too-big");
                return new { data = Convert.ToBase64String(File.ReadAllBytes(file)), size = info.Length };
            }
            case "entries":
                // Directory entries, whose names end in a slash, are left out; size is the
                // uncompressed length.
                return WithArchive(file, zip => new
                {
                    entries = zip.Entries.Where(e => !e.FullName.EndsWith('/'))
                        .Select(e => new { name = e.FullName, size = e.Length }).ToList(),
                });
            case "unzip":
                return WithArchive(file, zip =>
                {
                    var data = new Dictionary<string, string?>();
                    long total = 0;
                    // Duplicate names are read once, at most 20000 are tried, and a name absent
                    // from the zip maps to null.
                    foreach (string want in names.Distinct().Take(20000))
                    {
                        ZipArchiveEntry? entry = zip.GetEntry(want);
                        if (entry == null) { data[want] = null; continue; }
                        // The running total of uncompressed sizes is checked before each copy, so
                        // passing MaxBytes fails the whole answer instead of returning part of it.
                        total += entry.Length;
                        if (total > MaxBytes) throw new InvalidOperationException("too-big");
                        using var stream = entry.Open();
                        // The stream is presized from the entry length, and GetBuffer with the
                        // written length encodes without a further copy.
                        using var mem = new MemoryStream((int)entry.Length);
                        stream.CopyTo(mem);
                        data[want] = Convert.ToBase64String(mem.GetBuffer(), 0, (int)mem.Length);
                    }
                    return new { entries = data };
                });
            default:
                throw new InvalidOperationException("unknown-op");
        }
    }

    /// <summary>Runs a read on the zip at the file, kept open across the many
    /// reads of one pack; a handle whose file changed is dropped, and a file
    /// that is no zip gives "not-an-archive".</summary>
    private static object WithArchive(string file, Func<ZipArchive, object> read)
    {
        // All archive access, the caller's read included, runs under one lock, so eviction cannot
        // dispose a handle while another request is still reading it.
        lock (Gate)
        {
            DateTime stamp = File.GetLastWriteTimeUtc(file);
            // Evict: unused for a minute (each read restamps it), replaced, or
            // the oldest of more than three.
            for (int i = Open.Count - 1; i >= 0; i--)
                if (DateTime.UtcNow - Open[i].Used > TimeSpan.FromMinutes(1) || (Open[i].Path == file && Open[i].Stamp != stamp))
                {
                    Open[i].Zip.Dispose();
                    Open.RemoveAt(i);
                }
            int hit = Open.FindIndex(o => o.Path == file);
            ZipArchive zip;
            if (hit >= 0)
            {
                zip = Open[hit].Zip;
                // A hit restamps its write time and last use in place, keeping its position in the
                // list.
                Open[hit] = (file, stamp, zip, DateTime.UtcNow);
            }
            else
            {
                // Only InvalidDataException, which ZipFile raises for a file that is no zip,
                // becomes not-an-archive; other IO errors pass through unchanged.
                try { zip = ZipFile.OpenRead(file); }
                catch (InvalidDataException) { throw new InvalidOperationException("not-an-archive"); }
                Open.Add((file, stamp, zip, DateTime.UtcNow));
                // A fourth handle pushes out the earliest opened one, which is never the one just
                // added.
                if (Open.Count > 3) { Open[0].Zip.Dispose(); Open.RemoveAt(0); }
            }
            return read(zip);
        }
    }
}

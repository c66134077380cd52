/*
 * Decides whether an effect's media file may be sent and describes it by SHA-256 hash, size and
 * extension. Hashes are cached by path, so a repeated clip is read from disk again only when its
 * size or write time changes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Core.Effects;

/// <summary>What an effect's file is when it travels: a hash, and the checks that decide whether it may.</summary>
public static class EffectFiles
{
    /// <summary>The media file extensions a clip may use.</summary>
    public static readonly string[] SoundExtensions =
        [".mp3", ".wav", ".ogg", ".wma", ".aac", ".m4a", ".flac", ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm"];

    /// <summary>Hashed once per file, not once per clip. The same file recurs all evening.</summary>
    private static readonly ConcurrentDictionary<string, (long Size, DateTime Modified, string Hash)> Hashes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A file that travels, described so the listener can ask for it if it does not have it.</summary>
    /// <remarks>Null is a file this build will not send: missing, too large, or not a kind the proxy recognises.</remarks>
    public static FileRefWire? Describe(string path)
    {
        var info = new FileInfo(path);
        // Empty files and files over 64 MiB (67,108,864 bytes) are refused.
        if (!info.Exists || info.Length is <= 0 or > 64L * 1024 * 1024) return null;
        var ext = info.Extension.ToLowerInvariant();
        if (!FileRefWire.IsExt(ext)) return null;

        // A cached hash is reused only while both size and last write time match, and a changed
        // file is hashed again and replaces the entry.
        if (!Hashes.TryGetValue(path, out var known) || known.Size != info.Length || known.Modified != info.LastWriteTimeUtc)
        {
            using var stream = info.OpenRead();
            // Lowercase hex of the 32-byte digest, so always 64 characters.
            known = (info.Length, info.LastWriteTimeUtc, Convert.ToHexStringLower(SHA256.HashData(stream)));
            Hashes[path] = known;
        }
        return new FileRefWire { Hash = known.Hash, Size = known.Size, Ext = ext };
    }

    /// <summary>Whether this build will send the file, so the editor can show one it would refuse to play.</summary>
    public static bool Sendable(string path)
    {
        var info = new FileInfo(path);
        // Applies the same size and extension checks as Describe, without hashing.
        return info.Exists && info.Length is > 0 and <= 64L * 1024 * 1024
            && FileRefWire.IsExt(info.Extension.ToLowerInvariant());
    }
}

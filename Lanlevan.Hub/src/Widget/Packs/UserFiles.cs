/*
 * Copies an imported file into Root under the lowercased first 16 hex digits of its SHA-256 plus
 * its lowercased extension, and skips the copy when a file of that name already exists. PathOf
 * turns a name back into a path only if the name matches NamePattern and the file exists.
 * Import refuses what IsAcceptable refuses, and the Suits overloads decide which extensions a
 * caller may take. Root, the patterns and the extension sets are static state that all of these
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>Image and sound files the user has imported. Each is kept under the first 16 hex digits
/// of the SHA-256 of its bytes plus its own extension, so the same file imported twice is kept once.</summary>
public static partial class UserFiles
{
    /// <summary>
    /// Computed once, when the class is first used; Import creates this folder and PathOf reads
    /// from it.
    /// </summary>
    public static string Root { get; } = Path.Combine(LanlevanPaths.DataDirectory, "files");

    /// <summary>
    /// The default cap for Import is 25 × 1024 × 1024 bytes.
    /// </summary>
    public const long MaxBytes = 26_214_400;
    /// <summary>
    /// This is 300 × 1024 × 1024 bytes, a larger cap that a caller can pass as maxBytes.
    /// </summary>
    public const long FileMaxBytes = 314_572_800;

    /// <summary>What a name from a layout is allowed to be before it's used as a path: only what the
    /// hash and an extension could have made, so no name can point outside the folder.</summary>
    [GeneratedRegex("^[0-9a-f]{16}\\.[a-z0-9]{1,9}$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// The match is case-sensitive, so an uppercase hex digit or extension fails, which is why
    /// Import lowercases both.
    /// </summary>
    public static bool IsKeptName(string name) => NamePattern().IsMatch(name);

    /// <summary>Anything an import can call an extension: a dot, then a few letters or digits, as long
    /// as it isn't one of the refused kinds.</summary>
    [GeneratedRegex("^\\.[a-z0-9]{1,9}$")]
    private static partial Regex ExtensionPattern();

    /// <summary>
    /// The pattern admits only lowercase, so ".PNG" fails here even though Refused ignores case;
    /// lowercase the extension before calling.
    /// </summary>
    public static bool IsAcceptable(string extension) => ExtensionPattern().IsMatch(extension) && !Refused.Contains(extension);

    public static readonly IReadOnlySet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg" };

    public static readonly IReadOnlySet<string> SoundExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".ogg", ".wav", ".m4a" };

    /// <summary>An "image" type takes the image extensions; any other type takes the sound ones.</summary>
    public static bool Suits(string type, string name) => (type == "image" ? ImageExtensions : SoundExtensions).Contains(Path.GetExtension(name));

    /// <summary>A "file" option takes only the extensions its Accept names; any other option is
    /// decided by its type.</summary>
    public static bool Suits(StyleOption option, string name) =>
        option.Type == "file" ? option.Accept.Contains(Path.GetExtension(name).ToLowerInvariant()) : Suits(option.Type, name);

    /// <summary>Extensions that could be run or shown as a page rather than loaded as an image or
    /// sound, HTML and SVG among them.</summary>
    private static readonly HashSet<string> Refused = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".jse", ".wsf", ".msi", ".scr", ".lnk",
      ".dll", ".html", ".htm", ".xhtml", ".svg", ".hta", ".url", ".reg", ".jar" };

    public static string Import(string path, long maxBytes = MaxBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new InvalidOperationException(Strings.Get("packs.fileGone"));
        // The message uses integer division, so the default cap shows as 25 MB and any cap below 1
        // MB shows as 0 MB.
        if (info.Length > maxBytes)
            throw new InvalidOperationException(string.Format(Strings.Get("packs.fileTooLarge"), maxBytes / 1024 / 1024));

        // The path's own extension, lowercased, goes after the hash.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (!IsAcceptable(ext)) throw new InvalidOperationException(Strings.Get("packs.fileRefused"));
        string name;
        // The hash reads the file as a stream; its 64 hex digits are cut to 16 and lowercased so
        // the name fits NamePattern.
        using (var read = File.OpenRead(path))
            name = Convert.ToHexString(SHA256.HashData(read))[..16].ToLowerInvariant() + ext;

        Directory.CreateDirectory(Root);
        string dest = Path.Combine(Root, name);
        // The same bytes always give the same name, so importing identical content again copies
        // nothing and returns the existing name.
        if (!File.Exists(dest))
        {
            // Copied under a name no layout reads and only then moved into place, so a half-written
            // file is never found under its kept name.
            string staged = dest + ".part";
            // Overwriting lets a .part file left by an interrupted import be replaced.
            File.Copy(path, staged, overwrite: true);
            File.Move(staged, dest, overwrite: true);
        }
        return name;
    }

    public static string? PathOf(string name)
    {
        // Only a name the import could have made is ever turned into a path.
        if (!IsKeptName(name)) return null;
        string path = Path.Combine(Root, name);
        // A malformed name and a missing file both give null, so callers can't tell the two apart.
        return File.Exists(path) ? path : null;
    }
}

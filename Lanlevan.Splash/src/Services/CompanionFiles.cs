/*
 * Keeps a local, hash-named cache of media files pulled from the streamer over a relay. FetchAsync
 * registers one Download per hash, sends the first request and starts WatchAsync. OnChunk appends
 * only the next expected piece to the download's part file. WatchAsync re-asks from the received
 * offset after silence and gives up after a set number of asks. Finish verifies the SHA-256, moves
 * the part file into place, trims the cache and completes the task that every caller of that hash
 * awaits.
 */
using System.IO;
using System.Security.Cryptography;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Screen;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Splash.Services;

/// <summary>
/// The companion's cache of the streamer's media files - the same ones the streamer is showing, fetched
/// piece by piece from the relay and kept on this machine so repeats are instant. Files are named by
/// their own hash, so nothing stale can ever answer in their place, and a whole one is always checked
/// against the hash it was asked for before it counts. Nothing happens here without the streamer asking.
/// </summary>
public sealed class CompanionFiles
{
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(6);

    /// <summary>
    /// 1024^3 bytes, or 1 GiB, counted over kept files only.
    /// </summary>
    private const long MaxCacheBytes = 1073741824L;
    /// <summary>
    /// Counts every request sent for a download, including the first, because Download starts Asks
    /// at 1.
    /// </summary>
    private const int MaxAsks = 6;
    private const string PartEnding = ".part";

    private readonly AppLog _log;
    private readonly Func<RelayMessage, Task<bool>> _send;

    // One download at a time per file - the second asker waits for the first.
    private readonly Dictionary<string, Download> _downloads = new(StringComparer.Ordinal);

    public CompanionFiles(AppLog log, Func<RelayMessage, Task<bool>> send)
    {
        _log = log;
        _send = send;

        // Anything half-finished is thrown away - the companion never remembers what it was doing.
        try
        {
            // A part file has no record of its offset, so it cannot be resumed. Errors are
            // swallowed so a locked or missing folder never stops startup.
            if (Directory.Exists(Folder))
                foreach (var file in Directory.EnumerateFiles(Folder, "*" + PartEnding))
                    File.Delete(file);
        }
        catch { }
    }

    private static string Folder => Path.Combine(LanlevanPaths.DataDirectory, "streamer-files");

    // Only the kinds of thing this program plays - an image, video, music, or a sound clip - so
    // arbitrary files off the streamer's machine never land here at all.
    private static bool Wanted(FileRefWire file) =>
        MediaSource.Extensions.Contains(file.Ext) || EffectFiles.SoundExtensions.Contains(file.Ext);

    /// <summary>Where a kept copy lives already, if this exact one is on this machine - used without asking anyone.</summary>
    public string? PathOf(FileRefWire file)
    {
        file = file.Cleaned()!;
        if (file is null || !Wanted(file)) return null;

        // The kept name is the hash plus the extension, so only a file whose name matches the
        // asked hash can be returned here.
        var kept = Path.Combine(Folder, file.Hash + file.Ext);
        var info = new FileInfo(kept);
        // A size mismatch is treated as absent, which sends FetchAsync on to a fresh download.
        if (!info.Exists || info.Length != file.Size) return null;

        // Trim orders files by LastWriteTimeUtc, so touching a file here keeps it among the
        // newest.
        try { info.LastWriteTimeUtc = DateTime.UtcNow; } catch { }   // keep the stuff used lately around
        return kept;
    }

    /// <summary>The whole file, verified against its hash, once it is on this machine. Null when it is
    /// not wanted, cannot be made room for, or never arrives properly. Pieces the streamer meant for
    /// someone else are the same file and are taken - two kept copies of one file are not a thought.</summary>
    public Task<string?> FetchAsync(FileRefWire file)
    {
        file = file.Cleaned()!;
        if (file is null || !Wanted(file)) return Task.FromResult<string?>(null);

        var already = PathOf(file);
        if (already is not null) return Task.FromResult<string?>(already);

        Download download;
        lock (_downloads)
        {
            // A second caller for the same hash gets the same task, so both receive the same path
            // or null.
            if (_downloads.TryGetValue(file.Hash, out var running)) return running.Done.Task;

            string part;
            FileStream stream;
            try
            {
                Directory.CreateDirectory(Folder);
                part = Path.Combine(Folder, file.Hash + PartEnding);
                // FileMode.Create truncates anything left under this name, so writing always
                // begins at offset zero, matching Received.
                stream = new FileStream(part, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception error)
            {
                _log.Warn("Could not make room for the streamer's file: " + error.Message);
                return Task.FromResult<string?>(null);
            }

            download = new Download(file, part, stream);
            _downloads[file.Hash] = download;
        }

        _log.Info($"Getting a file from the streamer ({file.Size / 1024.0 / 1024.0:0.0} MB).");
        // The result of the send is not awaited here. If the request is lost, WatchAsync re-asks
        // after the silence period.
        _send(RelayMessage.FileRequest(0, file.Hash, 0L));
        WatchAsync(download);
        return download.Done.Task;
    }

    /// <summary>Starts getting the streamer's own files in the background - meant for when the streamer
    /// offers a list, so a connect that lands mid-session is set up before the media arrives. Never opens
    /// more than one pipe per file, never asks for anything already to hand, and fails quietly.</summary>
    public void Offer(IEnumerable<FileRefWire> files)
    {
        // The cap of 64 applies before filtering and de-duplication, so fewer files may remain.
        var missing = (files ?? [])
            .Take(64)                                      // a sane list, whatever the line said
            .Select(f => f?.Cleaned())
            .OfType<FileRefWire>()
            .Where(f => Wanted(f) && PathOf(f) is null)
            .DistinctBy(f => f.Hash)
            .ToList();
        if (missing.Count == 0) return;

        _ = Task.Run(async () =>
        {
            // The files are fetched one after another, so an offer opens at most one download at a
            // time. The loop runs detached from the caller.
            foreach (var file in missing) await FetchAsync(file);
        });
    }

    /// <summary>A chunk relayed in from the streamer - written where it was asked to go, and nothing else.</summary>
    public void OnChunk(RelayMessage message)
    {
        Download? download;
        lock (_downloads) _downloads.TryGetValue(message.FileHash ?? "", out download);
        // A chunk for an unknown hash, or one stating a different total size, is dropped before it
        // is decoded.
        if (download is null || message.FileSize != download.File.Size) return;

        byte[] bytes;
        try { bytes = Convert.FromBase64String(message.FileData ?? ""); }
        catch (FormatException) { return; }

        bool complete;
        lock (download)
        {
            // Only the next piece in line is taken - anything repeated or skipped is left for the
            // timed asking to put right.
            if (message.FileOffset != download.Received || bytes.Length == 0
                || download.Received + bytes.Length > download.File.Size || download.Done.Task.IsCompleted)
                return;

            try { download.Stream.Write(bytes); }
            catch (Exception error)
            {
                _log.Warn("Could not save the streamer's file: " + error.Message);
                // Finish is called while this lock is held, which works because Monitor locks are
                // reentrant.
                Finish(download, false);
                return;
            }

            download.Received += bytes.Length;
            download.HeardAt = Environment.TickCount64;
            complete = download.Received == download.File.Size;
        }

        // Finish is called outside the lock, after Received has reached exactly the declared size.
        if (complete) Finish(download, true);
    }

    /// <summary>Asks for whatever is missing until every byte has arrived or a few tries have gone past
    /// without a single piece coming back. The timer restarts on anything that does arrive, so one slow
    /// stretch of network does not count against an otherwise healthy download.</summary>
    private async Task WatchAsync(Download download)
    {
        while (!download.Done.Task.IsCompleted)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));

            long from;
            lock (download)
            {
                // Silence is measured from the last chunk or the last re-ask, since both reset
                // HeardAt. Here `continue` releases the lock and waits another second.
                if (download.Done.Task.IsCompleted || Environment.TickCount64 - download.HeardAt < Silence.TotalMilliseconds) continue;
                // With Asks starting at 1 and silence checked every second, an unanswered download
                // sends re-asks at about 6, 12, 18, 24 and 30 seconds, then gives up at about 36
                // seconds.
                if (download.Asks >= MaxAsks)
                {
                    _log.Warn("The streamer's file stopped arriving - giving up on it for now.");
                    Finish(download, false);
                    return;
                }
                download.Asks++;
                download.HeardAt = Environment.TickCount64;
                from = download.Received;
            }

            // The re-ask resumes from the current Received, so the streamer resends only what is
            // missing.
            await _send(RelayMessage.FileRequest(0, download.File.Hash, from));
        }
    }

    private void Finish(Download download, bool ok)
    {
        string? kept = null;
        lock (download)
        {
            // Only the first call finishes a download; a later one would touch a part file that
            // may already belong to a newer download of the same hash.
            if (download.Done.Task.IsCompleted) return;
            try
            {
                if (ok)
                {
                    download.Stream.Position = 0;
                    // The hash is compared as lowercase hex, so it matches only when the requested
                    // hash is written in lowercase hex.
                    var hash = Convert.ToHexStringLower(SHA256.HashData(download.Stream));
                    download.Stream.Dispose();

                    if (hash == download.File.Hash)
                    {
                        kept = Path.Combine(Folder, download.File.Hash + download.File.Ext);
                        // Overwrite replaces any same-named file, whose content under this naming
                        // is the same hash.
                        File.Move(download.Part, kept, overwrite: true);
                    }
                    else _log.Warn("A file from the streamer did not match what was asked for - thrown away.");
                }
            }
            catch (Exception error)
            {
                _log.Warn("Could not keep the streamer's file: " + error.Message);
                kept = null;
            }
            finally
            {
                download.Stream.Dispose();
                // Any failure leaves kept null, so the part file is removed and nothing unverified
                // stays in the folder.
                if (kept is null) TryDelete(download.Part);
            }

            // Removing the download only after its part file is verified, moved or deleted means a
            // later FetchAsync for the same hash starts a new download with its own part file.
            lock (_downloads) _downloads.Remove(download.File.Hash);

            // TrySetResult tolerates a second completion. Continuations run asynchronously, so
            // awaiting code never runs on the thread that finished the download.
            download.Done.TrySetResult(kept);
        }

        if (kept is not null)
        {
            _log.Info("Got the streamer's file.");
            Trim();
        }
    }

    /// <summary>Keeps the kept folder no bigger than it needs to be - the least recently used go first,
    /// and a file in use is simply skipped, so nothing under the player's feet is ever taken away.</summary>
    private void Trim()
    {
        try
        {
            // Files are ordered newest first by last write time, which PathOf refreshes on each
            // use.
            var kept = new DirectoryInfo(Folder).EnumerateFiles()
                .Where(f => f.Extension != PartEnding)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            long total = 0;
            foreach (var file in kept)
            {
                total += file.Length;
                // The running total keeps every file, deleted or not, so once the limit is passed,
                // that file and every older one are deleted. For example, files of 600, 300 and
                // 200 MB give totals of 600, 900 and 1100 MB, so only the 200 MB file goes. A file
                // that cannot be deleted because it is in use stays, because TryDelete swallows
                // the error.
                if (total > MaxCacheBytes) TryDelete(file.FullName);
            }
        }
        catch { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Holds the per-hash transfer state. Received, HeardAt and Asks are changed only under a lock
    /// on the instance.
    /// </summary>
    private sealed class Download
    {
        public Download(FileRefWire file, string part, FileStream stream)
        {
            File = file;
            Part = part;
            Stream = stream;
            HeardAt = Environment.TickCount64;
            Asks = 1;
            Done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public FileRefWire File { get; }
        public string Part { get; }
        public FileStream Stream { get; }
        public long Received { get; set; }
        public long HeardAt { get; set; }
        public int Asks { get; set; }
        public TaskCompletionSource<string?> Done { get; }
    }
}

/*
 * Streams custom-effect files to players' companions in base64 chunks. Describe and All register
 * each effect file under its content hash. Request only accepts hashes found that way, and only
 * when the file on disk still has that hash. Accepted requests go into a shared transfer list
 * under a lock. One background loop serves them round-robin at a fixed chunk rate until the list
 * is empty. Forget drops a departed slot's transfers.
 */
using System.Collections.Concurrent;
using System.IO;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Hub.Services;

/// <summary>
/// Sends the files that custom effects play to the players' companions, chunk by chunk,
/// when a slot asks for them.
///
/// The Hub knows the files of every custom effect, so a request is denied when nothing
/// named there has that hash - a peer can't read arbitrary files off the streamer's PC.
/// </summary>
public sealed class RelayFiles
{
    // One chunk every 50 ms.
    const int ChunksPerSecond = 20;

    /// <summary>
    /// Maps a content hash to the path it was last described from. It is filled only by Describe.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _named = new(StringComparer.Ordinal);
    private readonly List<Transfer> _transfers = [];
    /// <summary>
    /// This flag is read and written only under the _transfers lock. It is true while a send loop
    /// runs, so Request starts at most one loop.
    /// </summary>
    private bool _sending;

    public RelayFiles(AppLog log, Func<IEnumerable<CustomEffect>> effects, Func<RelayMessage, Task<bool>> send)
    {
        this.log = log;
        this.effects = effects;
        this.send = send;
    }

    private readonly AppLog log;
    private readonly Func<IEnumerable<CustomEffect>> effects;
    private readonly Func<RelayMessage, Task<bool>> send;

    /// Describes a file that belongs to a custom effect, arming its download.
    public FileRefWire? Describe(string path)
    {
        try
        {
            var wire = EffectFiles.Describe(path);
            if (wire is null) return null;
            // Remembered by hash, so a slot's request can be answered without re-reading
            // the effect list.
            _named[wire.Hash] = path;
            return wire;
        }
        catch (Exception e)
        {
            log.Warn($"Could not read {Path.GetFileName(path)} to send it: {e.Message}");
            return null;
        }
    }

    /// Every file the connected players' companions may need, at most 64.
    public List<FileRefWire> All() => effects()
        .Where(e => e is { UsesFile: true, FitsCompanions: true }).SelectMany(e => e.Files).Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(Describe).OfType<FileRefWire>().DistinctBy(f => f.Hash).Take(64).ToList();

    /// A slot needs part of a file: a newer request for the same file replaces
    /// the slot's earlier one.
    public void Request(int slot, string hash, long offset)
    {
        // An unknown hash triggers a full rescan to register current effect files before refusing.
        if (!_named.ContainsKey(hash)) All();
        // The file is described again so that a file edited since registration, whose hash no
        // longer matches, is refused.
        if (!_named.TryGetValue(hash, out var path) || Describe(path) is not { } wire || wire.Hash != hash)
        {
            log.Warn($"A companion asked for a file none of your effects plays ({hash[..8]}) - not sent.");
            return;
        }
        // An offset at or past the end of the file means there is nothing left to send.
        if (offset >= wire.Size) return;

        lock (_transfers)
        {
            // Replacing the slot's earlier entry for this hash means a retry restarts from the new
            // offset, instead of two cursors competing.
            _transfers.RemoveAll(t => t.Slot == slot && t.Hash == hash);
            _transfers.Add(new Transfer(slot, hash, path, wire.Size, offset));
            // A running loop will pick up the new entry on its next turn.
            if (_sending) return;
            _sending = true;
        }
        // A request that carries on from where a retry left off isn't a transfer starting;
        // saying so only ever filled the Hub's log with the same line over and over.
        if (offset == 0) log.Info($"Sending {Path.GetFileName(path)} ({wire.Size / 1048576.0:0.0} MB) to slot {slot}.");
        // The send loop runs in the background, and Request returns immediately.
        _ = Task.Run(SendLoopAsync);
    }

    public void Forget(int slot)
    {
        lock (_transfers) _transfers.RemoveAll(t => t.Slot == slot);
    }

    private async Task SendLoopAsync()
    {
        var buffer = new byte[48 * 1024];
        int turn = 0;

        while (true)
        {
            bool sent;
            Transfer transfer;
            lock (_transfers)
            {
                if (_transfers.Count == 0) { _sending = false; break; }
                // turn rotates through whatever is in the list. With three transfers, the chunks
                // go to the 1st, 2nd, 3rd and then the 1st again.
                transfer = _transfers[turn++ % _transfers.Count];
            }

            var offset = transfer.Offset;
            int read;
            try
            {
                await using var file = new FileStream(transfer.Path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                file.Position = offset;
                // Reads up to 48 KiB, capped at the bytes remaining. For a 100 KiB file at offset
                // 96 KiB, it reads 4 KiB.
                read = await file.ReadAtLeastAsync(buffer, (int)Math.Min(buffer.Length, transfer.Size - offset), throwOnEndOfStream: false);
            }
            catch (Exception e)
            {
                log.Warn($"Could not read {Path.GetFileName(transfer.Path)} to send it: {e.Message}");
                read = 0;
            }

            // A failed read leaves read at 0, so nothing is sent and sent is false.
            sent = read > 0 && await send(RelayMessage.FileChunk(transfer.Slot, transfer.Hash, offset, transfer.Size,
                Convert.ToBase64String(buffer, 0, read)));

            lock (_transfers)
            {
                // An unsent chunk drops the transfer. The companion has to request again to
                // resume.
                if (!sent) { _transfers.Remove(transfer); /* the slot is gone */ }
                else if (transfer.Offset == offset)
                {
                    transfer.Offset = offset + read;
                    if (transfer.Offset >= transfer.Size) _transfers.Remove(transfer);
                }
            }
            // This 50 ms pause applies to all transfers together. At roughly 960 KiB/s in total,
            // two active transfers get about 10 chunks each per second.
            await Task.Delay(1000 / ChunksPerSecond);
        }
    }

    /// <summary>
    /// Offset is the only mutable field, and it is changed only inside the send loop's lock.
    /// </summary>
    private sealed class Transfer(int slot, string hash, string path, long size, long offset)
    {
        public int Slot { get; } = slot;
        public string Hash { get; } = hash;
        public string Path { get; } = path;
        public long Size { get; } = size;
        public long Offset { get; set; } = offset;
    }
}

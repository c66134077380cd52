/*
 * The Companion's relay session through SplashService as the app builds it, against a loopback
 * relay on 127.0.0.1 (named in relay-servers.json in the data folder): pairing and refusal, a
 * paired Companion's move that gets there before the Hub's room, an effect answered with an ack
 * (one that could not start, with the reason), a streamer file fetched into the cache, logs on
 * request. Then CompanionFiles' own rules: in-order chunks with a re-ask after silence, a fetch
 * that comes while a bad copy is thrown away, and the cache trim.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Splash.Services;

namespace Lanlevan.Tests;

/// <summary>
/// Same collection as the relay tests, so the single socket and the server list the fixture writes
/// are never used by two tests at once.
/// </summary>
[Collection("loopback relay")]
public class CompanionTests(CompanionTests.LoopbackRelay relay)
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Where fetched files are kept, named by hash plus extension. Tests delete what they leave
    /// there.
    /// </summary>
    private static string CacheFolder => Path.Combine(LanlevanPaths.DataDirectory, "streamer-files");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Pairing_gives_the_slot_name_or_the_refusal_in_words(bool accepted)
    {
        await using var splash = new SplashService(new AppLog());
        var paired = new TaskCompletionSource<(string Name, string? Error)>();
        splash.Paired += (name, error) => paired.TrySetResult((name, error));
        // The code is padded with spaces, and the hello must carry it trimmed.
        splash.Config.PairingCode = " K7MX2PQ9 ";
        splash.Connect();

        var hello = await relay.NextAsync(RelayMessageType.CompanionHello);
        Assert.Equal("K7MX2PQ9", hello.Code);
        // The companion announces in its hello that it can take files.
        Assert.True(hello.TakesFiles);
        await relay.SendAsync(accepted
            ? RelayMessage.Welcome(true, slot: 3, name: "Mira")
            : RelayMessage.Welcome(false, "no such code", refusal: "unknown_code"));

        var (name, error) = await paired.Task.WaitAsync(Patience);
        if (accepted)
        {
            Assert.Equal(("Mira", null), (name, error));
            Assert.Equal("Mira", splash.SlotName);
        }
        else
        {
            // The refusal comes back as the text ConnectionProblem gives for its code, not the
            // relay's free-text message.
            Assert.Equal(ConnectionProblem.Refusal("unknown_code"), error);
            // No slot name is kept after a refusal.
            Assert.Null(splash.SlotName);
        }
    }

    [Fact]
    public async Task A_paired_companion_that_moves_before_the_Hub_redials_until_its_room_is_there()
    {
        await using var splash = await PairAsync();
        var paired = new TaskCompletionSource<(string Name, string? Error)>();
        splash.Paired += (name, error) => paired.TrySetResult((name, error));

        // The move points at the default server, which is this same relay, so the companion's next
        // hello arrives here.
        await relay.SendAsync(RelayMessage.MoveServer("loopback", ServerDirectory.Shared.Default.Url));
        await relay.NextAsync(RelayMessageType.CompanionHello);
        // No room for the code there yet: refused and closed, as the relay stand-in does.
        await relay.SendAsync(RelayMessage.Welcome(false, "The Hub is offline.", refusal: "hub_offline"));
        // Closing after the hub_offline refusal makes the companion dial again. The second hello
        // shows that it redials rather than stopping.
        await relay.CloseAsync();
        await relay.NextAsync(RelayMessageType.CompanionHello);
        await relay.SendAsync(RelayMessage.Welcome(true, slot: 3, name: "Mira"));

        Assert.Equal(("Mira", (string?)null), await paired.Task.WaitAsync(Patience));
    }

    [Fact]
    public async Task A_paired_companion_answers_effects_fetches_files_and_sends_logs()
    {
        await using var splash = await PairAsync();

        // An id that matches no effect must still be acked, with the delivery id and slot echoed
        // back.
        await relay.SendAsync(RelayMessage.RunEffect(3, "no_such_effect", 5, deliveryId: "d-17"));
        var ack = await relay.NextAsync(RelayMessageType.EffectAck);
        Assert.Equal(("no_such_effect", "d-17", 3, false), (ack.EffectId, ack.DeliveryId, ack.Slot, ack.Ok));
        Assert.Contains("no_such_effect", ack.Error);

        // 100 000 bytes: two full 48 KiB chunks and a short one.
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        var file = Describe(bytes, ".png");
        var kept = Path.Combine(CacheFolder, file.Hash + file.Ext);
        // The file list alone makes the companion fetch the file, starting at offset 0.
        await relay.SendAsync(RelayMessage.FileList(3, [file]));
        var request = await relay.NextAsync(RelayMessageType.FileRequest);
        Assert.Equal((file.Hash, 0L), (request.FileHash, request.FileOffset));
        // With the 48 KiB the comment above states, chunks go out in order at offsets 0, 49152 and
        // 98304, and the last one carries 1696 bytes.
        for (var offset = 0; offset < bytes.Length; offset += RelayLimits.FileChunkBytes)
        {
            var piece = bytes.AsSpan(offset, Math.Min(RelayLimits.FileChunkBytes, bytes.Length - offset));
            await relay.SendAsync(RelayMessage.FileChunk(3, file.Hash!, offset, bytes.Length, Convert.ToBase64String(piece)));
        }
        // Polls until the file appears under its hash name. Until does not fail on timeout, so the
        // read below reports a miss.
        await Until(() => File.Exists(kept));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(kept));
        File.Delete(kept);

        await relay.SendAsync(RelayMessage.RequestLogs("logs-1", 3));
        var logs = await relay.NextAsync(RelayMessageType.Logs);
        Assert.Equal(("logs-1", 3), (logs.RequestId, logs.Slot));
        // The log text holds the session's own lines and a header for each log file.
        Assert.Contains("Paired as Mira.", logs.Text);
        Assert.Contains("--- network.log ---", logs.Text);
    }

    [Fact]
    public async Task An_effect_that_fails_to_start_is_acked_as_failed_with_the_reason()
    {
        await using var splash = await PairAsync();
        // The streamer's sound, fetched over the relay, is no WAVE file: the engine cannot start it.
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var file = Describe(bytes, ".wav");
        // The custom part carries the file reference, so running the effect first needs the file.
        var wire = new CustomEffectWire { Id = "custom_badsound", Action = "PlaySound", Seconds = 5, Volume = 1, File = file };

        await relay.SendAsync(RelayMessage.RunEffect(3, wire.Id, 5, deliveryId: "d-18", custom: wire));
        // The companion asks for the file before it tries to start the effect.
        await relay.NextAsync(RelayMessageType.FileRequest);
        await relay.SendAsync(RelayMessage.FileChunk(3, file.Hash!, 0, bytes.Length, Convert.ToBase64String(bytes)));
        var ack = await relay.NextAsync(RelayMessageType.EffectAck);
        File.Delete(Path.Combine(CacheFolder, file.Hash + file.Ext));

        Assert.Equal(("custom_badsound", "d-18", false), (ack.EffectId, ack.DeliveryId, ack.Ok));
        // The engine's own reason: the decoder's refusal of those bytes.
        var reason = Assert.ThrowsAny<Exception>(() => new NAudio.Wave.WaveFileReader(new MemoryStream(bytes))).Message;
        Assert.Equal(reason, ack.Error);
        // The failed start leaves no effect marked active.
        Assert.Empty(splash.Engine.ActiveEffectIds);
    }

    [Fact]
    public async Task Files_take_only_the_next_chunk_and_ask_again_from_there_after_silence()
    {
        var asked = Channel.CreateUnbounded<RelayMessage>();
        // Every message the files service sends lands in asked, so the test sees each request it
        // makes.
        var files = new CompanionFiles(new AppLog(), m => Task.FromResult(asked.Writer.TryWrite(m)));
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var file = Describe(bytes, ".mp3");

        var fetched = files.FetchAsync(file);
        // The first request starts at offset 0.
        Assert.Equal(0, (await asked.Reader.ReadAsync()).FileOffset);
        // Nothing has arrived yet, so a chunk at 600 is ahead of the expected offset and is
        // dropped.
        Chunk(files, file, bytes, 600, 400);   // out of order: dropped
        Chunk(files, file, bytes, 0, 600);
        // After a quiet spell, the service asks again from 600, the first byte it still lacks.
        var again = await asked.Reader.ReadAsync().AsTask().WaitAsync(Patience);
        Assert.Equal((file.Hash, 600L), (again.FileHash, again.FileOffset));
        Chunk(files, file, bytes, 600, 400);

        var path = await fetched.WaitAsync(Patience);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(path!));
        // PathOf returns the same path for a file already fetched.
        Assert.Equal(path, files.PathOf(file));
        File.Delete(path!);
    }

    [Fact]
    public async Task A_fetch_while_a_bad_copy_is_thrown_away_leaves_the_next_download_whole()
    {
        var log = new AppLog();
        // Every send succeeds and nothing answers, so chunks come only from the test.
        var files = new CompanionFiles(log, _ => Task.FromResult(true));
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var file = Describe(bytes, ".mp3");
        // The same file asked for again while the bad copy is still being dealt with.
        log.Entry += entry => { if (entry.Message.Contains("did not match")) files.FetchAsync(file); };

        // The first fetch gets random bytes whose hash does not match, so it ends with null.
        var first = files.FetchAsync(file);
        Chunk(files, file, RandomNumberGenerator.GetBytes(1000), 0, 1000);
        Assert.Null(await first.WaitAsync(Patience));
        // This fetch, together with the one the log handler started, must end with the correct
        // bytes and nothing left over from the discarded copy.
        var again = files.FetchAsync(file);
        Chunk(files, file, bytes, 0, bytes.Length);

        var path = await again.WaitAsync(Patience);
        Assert.NotNull(path);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(path));
        File.Delete(path);
    }

    [Fact]
    public async Task A_kept_file_trims_the_cache_to_one_GiB_dropping_the_least_recently_used()
    {
        Directory.CreateDirectory(CacheFolder);
        // Sparse stand-ins, newest first: 600 MB, 300 MB, 200 MB - with the new file the total
        // passes 1 GiB only at the oldest.
        var mb = 1024L * 1024;
        // Sizes of 600, 300 and 200 MiB, aged 1, 2 and 3 hours. With the new 64-byte file, 600 +
        // 300 stays under 1024 MiB, but adding 200 makes 1100, so the 3-hour file is dropped.
        var old = new[] { (Size: 600 * mb, Age: 1), (Size: 300 * mb, Age: 2), (Size: 200 * mb, Age: 3) }
            .Select(f =>
            {
                var path = Path.Combine(CacheFolder, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)) + ".mp4");
                // SetLength gives the file its size without writing any bytes.
                using (var stream = File.Create(path)) stream.SetLength(f.Size);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-f.Age));
                return path;
            }).ToList();
        var bytes = RandomNumberGenerator.GetBytes(64);
        var file = Describe(bytes, ".wav");
        // The new file's cache path joins the list, so the finally block removes it too, and its
        // existence is the last expected true.
        old.Add(Path.Combine(CacheFolder, file.Hash + file.Ext));
        try
        {
            var files = new CompanionFiles(new AppLog(), _ => Task.FromResult(true));
            var fetched = files.FetchAsync(file);
            Chunk(files, file, bytes, 0, bytes.Length);
            Assert.NotNull(await fetched.WaitAsync(Patience));
            Assert.Equal(new[] { true, true, false, true }, old.Select(File.Exists).ToArray());
        }
        finally
        {
            foreach (var path in old) File.Delete(path);
        }
    }

    /// <summary>
    /// Pairs as slot 3 before returning. The caller disposes the service.
    /// </summary>
    private async Task<SplashService> PairAsync()
    {
        var splash = new SplashService(new AppLog());
        var paired = new TaskCompletionSource();
        splash.Paired += (_, _) => paired.TrySetResult();
        splash.Config.PairingCode = "K7MX2PQ9";
        splash.Connect();
        await relay.NextAsync(RelayMessageType.CompanionHello);
        await relay.SendAsync(RelayMessage.Welcome(true, slot: 3, name: "Mira"));
        await paired.Task.WaitAsync(Patience);
        return splash;
    }

    private static FileRefWire Describe(byte[] bytes, string ext) =>
        new() { Hash = Convert.ToHexStringLower(SHA256.HashData(bytes)), Size = bytes.Length, Ext = ext };

    /// <summary>
    /// Feeds a chunk straight to OnChunk as if it came from the relay. The total is the whole
    /// buffer's length, not the piece's.
    /// </summary>
    private static void Chunk(CompanionFiles files, FileRefWire file, byte[] bytes, int offset, int length) =>
        files.OnChunk(RelayMessage.FileChunk(0, file.Hash!, offset, bytes.Length, Convert.ToBase64String(bytes, offset, length)));

    /// <summary>
    /// Polls every 50 ms until done or Patience passes, and never throws on timeout.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        var until = DateTime.UtcNow + Patience;
        while (!done() && DateTime.UtcNow < until) await Task.Delay(50);
    }

    /// <summary>
    /// A relay on 127.0.0.1 that answers /health, takes one websocket at a time (a new one replaces
    /// the last) and lets a test read what the companion sent and send it anything.
    /// </summary>
    public sealed class LoopbackRelay : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// The server list as it was before the fixture, restored on dispose. Null means there was
        /// none, so the file is deleted.
        /// </summary>
        private readonly string? _savedList;
        /// <summary>What every companion sent, in order; a test skips what is not its business.</summary>
        private readonly Channel<RelayMessage> _received = Channel.CreateUnbounded<RelayMessage>();
        /// <summary>
        /// Only the latest socket is kept, and sends and closes go to it.
        /// </summary>
        private WebSocket? _socket;

        public LoopbackRelay()
        {
            var port = Loopback.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The accept loop runs in the background for the fixture's whole life.
            _ = AcceptAsync();

            var url = $"ws://127.0.0.1:{port}/ws";
            _savedList = File.Exists(ServerDirectory.FilePath) ? File.ReadAllText(ServerDirectory.FilePath) : null;
            File.WriteAllText(ServerDirectory.FilePath, $$"""[ { "id": "loopback", "name": "Loopback", "url": "{{url}}" } ]""");
            // The directory reads the file at its next round; one may already have read another list.
            var until = DateTime.UtcNow + Patience;
            // Waits, nudging the directory every 100 ms for at most Patience, until its default is
            // this relay.
            while (ServerDirectory.Shared.Default.Url != url && DateTime.UtcNow < until)
            {
                ServerDirectory.Shared.MeasureSoon();
                Thread.Sleep(100);
            }
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Plain HTTP requests, such as health checks, get an empty 200.
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                    continue;
                }
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _socket = socket;
                // Every pump writes into the one shared channel, so messages from an old socket
                // and a new one mix in arrival order.
                _ = PumpAsync(socket, _received.Writer);
            }
        }

        private static async Task PumpAsync(WebSocket socket, ChannelWriter<RelayMessage> into)
        {
            // The 1 MiB buffer must hold a whole message, which is filled across frames until
            // EndOfMessage.
            var buffer = new byte[1 << 20];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var count = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                        count += result.Count;
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // Messages the protocol cannot parse are dropped.
                    if (RelayProtocol.Deserialize(Encoding.UTF8.GetString(buffer, 0, count)) is { } message)
                        into.TryWrite(message);
                }
            }
            catch (Exception) { }
        }

        /// <summary>The next message of this type, skipping others.</summary>
        public async Task<RelayMessage> NextAsync(RelayMessageType type)
        {
            // Each call waits at most Patience, and a missing message cancels the read and fails
            // the test.
            using var timeout = new CancellationTokenSource(Patience);
            while (true)
            {
                var message = await _received.Reader.ReadAsync(timeout.Token);
                // Messages of other types are consumed, so a later NextAsync cannot see them.
                if (message.Type == type) return message;
            }
        }

        /// <summary>Closes the current websocket from the relay's side.</summary>
        public Task CloseAsync() => _socket!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);

        public Task SendAsync(RelayMessage message) =>
            _socket!.SendAsync(Encoding.UTF8.GetBytes(RelayProtocol.Serialize(message)), WebSocketMessageType.Text, true, CancellationToken.None);

        public void Dispose()
        {
            // Closing the listener ends the accept loop through its caught exception.
            _listener.Close();
            if (_savedList is null) File.Delete(ServerDirectory.FilePath);
            else File.WriteAllText(ServerDirectory.FilePath, _savedList);
        }
    }
}

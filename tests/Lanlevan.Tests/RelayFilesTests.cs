/*
 * A custom effect's sound sent to the companions that ask for it by hash: in 48 KiB chunks from the
 * offset asked for, never a file no effect plays or one edited since it was described, and no more
 * to a slot that has left.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading.Channels;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Hub.Services;

namespace Lanlevan.Tests;

/// <summary>
/// Each test case gets its own temp folder with a fresh random sound file, deleted in Dispose.
/// </summary>
public sealed class RelayFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanlevan-files-").FullName;
    private readonly Channel<RelayMessage> _sent = Channel.CreateUnbounded<RelayMessage>();
    /// <summary>
    /// 100,000 random bytes. With 49,152-byte chunks, offset 0 sends 49,152, 49,152 and 1,696
    /// bytes, offset 49,152 sends 49,152 and 1,696, and offset 60,000 sends a single 40,000.
    /// </summary>
    private readonly byte[] _bytes = RandomNumberGenerator.GetBytes(100_000);
    private readonly string _sound;
    private readonly RelayFiles _files;

    public RelayFilesTests()
    {
        _sound = Path.Combine(_dir, "boom.mp3");
        File.WriteAllBytes(_sound, _bytes);
        var effect = new CustomEffect { Id = "custom_boom", Action = CustomAction.PlaySound, SoundFile = _sound };
        // The only effect plays this file. Each message handed to the send delegate is written to
        // the channel and reported as sent.
        _files = new RelayFiles(new AppLog(), () => [effect], message => Task.FromResult(_sent.Writer.TryWrite(message)));
    }

    /// <summary>
    /// The lowercase hex SHA-256 of the file's contents is what a companion asks for.
    /// </summary>
    private string Hash => Convert.ToHexStringLower(SHA256.HashData(_bytes));

    /// <summary>
    /// Waits for the next sent message and gives null after the timeout, so a test can check that
    /// nothing more comes.
    /// </summary>
    private async Task<RelayMessage?> NextAsync(int milliseconds = 5000)
    {
        using var wait = new CancellationTokenSource(milliseconds);
        try { return await _sent.Reader.ReadAsync(wait.Token); }
        catch (OperationCanceledException) { return null; }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(49_152)]
    [InlineData(60_000)]
    public async Task A_slot_gets_its_effects_file_in_chunks_from_the_offset_it_asks(long offset)
    {
        _files.Request(2, Hash, offset);

        var received = new MemoryStream();
        // Gathers chunks until everything from the offset to the end has arrived. Each chunk must
        // name the slot, the hash, the full size and the offset where that chunk starts.
        while (offset + received.Length < _bytes.Length)
        {
            var chunk = (await NextAsync())!;
            Assert.Equal((2, Hash, _bytes.Length, offset + received.Length), (chunk.Slot, chunk.FileHash, chunk.FileSize, chunk.FileOffset));
            received.Write(Convert.FromBase64String(chunk.FileData!));
        }

        Assert.Equal(_bytes[(int)offset..], received.ToArray());
        Assert.Null(await NextAsync(200));
    }

    [Theory]
    [InlineData("unknown")]
    [InlineData("edited")]
    [InlineData("past the end")]
    public async Task Nothing_is_sent_for_a_file_no_effect_plays_as_it_is_now(string why)
    {
        // "unknown" asks for a hash no effect has. "edited" changes the file after All, so its
        // contents no longer match the hash. "past the end" asks from an offset equal to the file
        // length.
        var hash = why == "unknown" ? Convert.ToHexStringLower(SHA256.HashData([1, 2, 3])) : Hash;
        _files.All();
        if (why == "edited") File.AppendAllText(_sound, "more");

        _files.Request(1, hash, why == "past the end" ? _bytes.Length : 0);

        Assert.Null(await NextAsync(300));
    }

    [Fact]
    public async Task A_forgotten_slot_gets_no_more_while_the_others_finish()
    {
        _files.Request(1, Hash, 0);
        _files.Request(2, Hash, 0);
        // Slot 1 asked first and its first chunk is the first sent.
        Assert.Equal(1, (await NextAsync())!.Slot);
        _files.Forget(1);

        var slots = new List<int>();
        while (slots.Count(s => s == 2) < 3) slots.Add((await NextAsync())!.Slot);

        Assert.True(slots.Count(s => s == 1) <= 1);
        Assert.Null(await NextAsync(300));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}

/*
 * Relay message cleaning (RelayLimits, the Cleaned copies) and the JSON codec (RelayProtocol).
 */
using System.Text.Json;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Tests;

public class RelayTests
{
    /// <summary>
    /// 64 lowercase hex characters, the shape IsHash accepts.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Null stays null. Tab and newline are removed rather than replaced, and so are ESC and BEL
    /// while "[31m" stays. Trimming happens before capping, so "   abcdef   " with max 6 still
    /// keeps all six letters.
    /// </summary>
    [Theory]
    [InlineData(null, 64, null)]
    [InlineData("  ab\tc\n", 64, "abc")]
    [InlineData("\u001b[31mred\u0007", 64, "[31mred")]
    [InlineData("   abcdef   ", 6, "abcdef")]
    [InlineData("abcdef", 3, "abc")]
    public void Clean_strips_control_characters_trims_then_caps(string? text, int max, string? expected) =>
        Assert.Equal(expected, RelayLimits.Clean(text, max));

    [Fact]
    public void Clean_caps_at_the_short_text_default() =>
        Assert.Equal(new string('n', RelayLimits.MaxShortText), RelayLimits.Clean(new string('n', 70)));

    /// <summary>
    /// NaN, infinity and negative values become 0, and anything above the cap becomes 900.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, 0)]
    [InlineData(double.PositiveInfinity, 0)]
    [InlineData(-5, 0)]
    [InlineData(12.5, 12.5)]
    [InlineData(1200, 900)]
    public void CleanSeconds_keeps_durations_in_zero_to_the_cap(double seconds, double expected) =>
        Assert.Equal(expected, RelayLimits.CleanSeconds(seconds));

    /// <summary>
    /// Uppercase letters, 63 or 65 characters, or a non-hex "g" are each rejected.
    /// </summary>
    [Theory]
    [InlineData(Hash, true)]
    [InlineData(null, false)]
    [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde", false)]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef0", false)]
    [InlineData("g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    public void IsHash_takes_only_64_lowercase_hex_characters(string? hash, bool expected) =>
        Assert.Equal(expected, FileRefWire.IsHash(hash));

    /// <summary>
    /// Six characters after the dot pass and seven fail. Uppercase, a hyphen, a path, a bare dot
    /// and a non-ASCII letter that looks like a Latin one are all rejected.
    /// </summary>
    [Theory]
    [InlineData(".mp4", true)]
    [InlineData(".abc123", true)]
    [InlineData(".abcdefg", false)]
    [InlineData(".MP4", false)]
    [InlineData(".", false)]
    [InlineData("../x", false)]
    [InlineData(".m-4", false)]
    [InlineData(".m\u0440\u0034", false)]
    [InlineData(null, false)]
    public void IsExt_takes_a_dot_and_one_to_six_lowercase_letters_or_digits(string? ext, bool expected) =>
        Assert.Equal(expected, FileRefWire.IsExt(ext));

    /// <summary>
    /// Size must lie from 1 to MaxFileBytes inclusive, and the hash and extension must pass IsHash
    /// and IsExt.
    /// </summary>
    [Theory]
    [InlineData(Hash, 1L, ".png", true)]
    [InlineData(Hash, RelayLimits.MaxFileBytes, ".png", true)]
    [InlineData(Hash, 0L, ".png", false)]
    [InlineData(Hash, -1L, ".png", false)]
    [InlineData(Hash, RelayLimits.MaxFileBytes + 1, ".png", false)]
    [InlineData("abc", 10L, ".png", false)]
    [InlineData(Hash, 10L, "../png", false)]
    public void FileRefWire_Cleaned_drops_a_reference_that_breaks_any_rule(string hash, long size, string ext, bool kept)
    {
        var received = new FileRefWire { Hash = hash, Size = size, Ext = ext };
        var cleaned = received.Cleaned();
        if (!kept)
        {
            Assert.Null(cleaned);
            return;
        }
        Assert.NotNull(cleaned);
        // A kept reference comes back as a new object with the same values.
        Assert.NotSame(received, cleaned);
        Assert.Equal((hash, size, ext), (cleaned.Hash, cleaned.Size, cleaned.Ext));
    }

    [Fact]
    public void CustomEffectWire_Cleaned_clamps_every_field_and_leaves_the_received_copy_alone()
    {
        var sound = new FileRefWire { Hash = Hash, Size = 10, Ext = ".ogg" };
        var received = new CustomEffectWire
        {
            Id = "custom_\u0007" + new string('i', 70),
            Action = " PlaySound\n",
            Key = 300, Key2 = -1, Seconds = 1200, TalkKey = 256,
            ExtraKeys = [1, 2, 3, 4, 5, 6, 7, 999, 9, 10],
            Name = new string('n', 70),
            File = new FileRefWire { Hash = "not-a-hash", Size = 10, Ext = ".png" },
            Sound = sound,
            Volume = 1.5, MediaOpacity = double.NaN, MediaSoftness = -0.2,
            MediaStart = -5, MediaEnd = 100_000,
            MediaFill = true, MediaMask = true,
        };

        var cleaned = received.Cleaned();

        Assert.NotSame(received, cleaned);
        // BEL is stripped and the id is then capped at 64 characters: "custom_" is 7 of them, plus
        // 57 i's.
        Assert.Equal("custom_" + new string('i', 57), cleaned.Id);
        Assert.Equal("PlaySound", cleaned.Action);
        // Key fields clamp to 0..255 (300 to 255, -1 to 0, 256 to 255), and Seconds clamps to 900
        // as in CleanSeconds.
        Assert.Equal((255, 0, 900, 255), (cleaned.Key, cleaned.Key2, cleaned.Seconds, cleaned.TalkKey));
        // Only the first eight extra keys are kept, with 999 clamped to 255. 9 and 10 are dropped.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 255], cleaned.ExtraKeys);
        Assert.Equal(64, cleaned.Name!.Length);
        Assert.Null(cleaned.NameRu);
        // A file reference with a bad hash becomes null. A valid sound is kept as a new copy.
        Assert.Null(cleaned.File);
        Assert.NotSame(sound, cleaned.Sound);
        Assert.Equal(Hash, cleaned.Sound!.Hash);
        // Volume is capped at 1, NaN opacity and negative softness become 0, MediaStart below 0
        // becomes 0, and MediaEnd is capped at 86,400 seconds.
        Assert.Equal((1.0, 0.0, 0.0), (cleaned.Volume, cleaned.MediaOpacity, cleaned.MediaSoftness));
        Assert.Equal((0.0, 86_400.0), (cleaned.MediaStart, cleaned.MediaEnd));
        Assert.Equal((true, false, true), (cleaned.MediaFill, cleaned.MediaStretch, cleaned.MediaMask));
        // The received copy is not touched.
        Assert.Equal(300, received.Key);
        Assert.Equal(10, received.ExtraKeys.Count);
        // Missing extra keys stay null instead of becoming an empty list.
        Assert.Null(new CustomEffectWire().Cleaned().ExtraKeys);
    }

    [Fact]
    public void CrashReportWire_Cleaned_caps_text_keeps_the_log_tail_and_never_takes_the_local_fields()
    {
        var received = new CrashReportWire
        {
            Id = "crash\u001b-1",
            HResult = unchecked((int)0x80004005),
            Message = "boom\r\n\tat Main()\u0000",
            Stack = new string('s', 32_001),
            Count = 0,
            FirstAt = DateTimeOffset.UnixEpoch.AddDays(1),
            Log = new string('a', 50_000) + new string('b', CrashReportWire.MaxLogChars),
            Who = "forged", Fixed = true, ReceivedAt = DateTimeOffset.UnixEpoch.AddDays(2),
        };

        var cleaned = received.Cleaned();

        Assert.Equal("crash-1", cleaned.Id);
        Assert.Equal(received.HResult, cleaned.HResult);
        Assert.Equal(received.FirstAt, cleaned.FirstAt);
        // Unlike Clean, here "\r" and NUL are removed while "\n" and "\t" are kept.
        Assert.Equal("boom\n\tat Main()", cleaned.Message);
        // A stack over 32,000 characters is cut to 32,000 and a marker line is appended.
        Assert.Equal(new string('s', 32_000) + "\n... (cut short)", cleaned.Stack);
        // The log keeps its last MaxLogChars characters, preceded by a line saying earlier lines
        // were dropped.
        Assert.Equal("(earlier lines left out)\n" + new string('b', CrashReportWire.MaxLogChars), cleaned.Log);
        // Count is kept within 1..1,000,000, so 0 becomes 1 and 2,000,000 becomes 1,000,000.
        Assert.Equal(1, cleaned.Count);
        Assert.Equal(1_000_000, new CrashReportWire { Count = 2_000_000 }.Cleaned().Count);
        // Who, Fixed and ReceivedAt are reset to their defaults instead of being taken from the
        // received report.
        Assert.Null(cleaned.Who);
        Assert.False(cleaned.Fixed);
        Assert.Equal(default, cleaned.ReceivedAt);
    }

    /// <summary>
    /// One message of each kind with nested wires, so the round trip covers credentials, file
    /// references and crash reports.
    /// </summary>
    public static TheoryData<RelayMessage> Messages => new()
    {
        RelayMessage.RunEffect(3, "custom_1", 12.5, "d-1", new CustomEffectWire
        {
            Id = "custom_1", Action = "ShowMedia", Key = 65, ExtraKeys = [66, 67], Volume = 0.5, MediaFill = true,
            File = new FileRefWire { Hash = Hash, Size = 123, Ext = ".mp4" },
        }),
        RelayMessage.HubHello("room", [new SlotCredential(2, "AB12CD34", "Anna")], "PC", "1.2.3", " token ", "training", true),
        RelayMessage.FileList(2, [new FileRefWire { Hash = Hash, Size = 5, Ext = ".png" }]),
        RelayMessage.CrashReport(new CrashReportWire { Id = "c1", Count = 3, Log = "line\nline", LastAt = DateTimeOffset.UnixEpoch }),
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Serialize_then_Deserialize_gives_the_same_message(RelayMessage message)
    {
        var json = RelayProtocol.Serialize(message);
        var read = RelayProtocol.Deserialize(json);
        Assert.NotNull(read);
        Assert.Equal(message.Type, read.Type);
        // Comparing the serialized text of the original and the copy checks that every written
        // field survives the round trip.
        Assert.Equal(json, RelayProtocol.Serialize(read));
    }

    [Fact]
    public void Serialize_writes_camel_case_names_the_type_as_text_and_leaves_defaults_out()
    {
        // StopAll carries only a slot, so default values such as ok and effectId are not written
        // at all.
        var json = RelayProtocol.Serialize(RelayMessage.StopAll(4));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Assert.Equal(JsonValueKind.String, root.GetProperty("type").ValueKind);
        Assert.Equal(4, root.GetProperty("slot").GetInt32());
        Assert.False(root.TryGetProperty("ok", out _));
        Assert.False(root.TryGetProperty("effectId", out _));
        Assert.Equal(RelayMessageType.StopAll, RelayProtocol.Deserialize(json)!.Type);
    }

    /// <summary>
    /// An empty string, broken JSON, an array root, an unknown type name and a wrongly typed value
    /// each give null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{not json")]
    [InlineData("[1,2]")]
    [InlineData("{\"type\":\"NoSuchType\"}")]
    [InlineData("{\"slot\":\"four\"}")]
    public void Deserialize_gives_null_for_a_bad_frame(string json) =>
        Assert.Null(RelayProtocol.Deserialize(json));
}

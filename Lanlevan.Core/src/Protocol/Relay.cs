/*
 * Defines the relay's messages and caps: one flat RelayMessage class carries every kind of
 * message, and a static factory per kind fills only the fields that kind uses. RelayLimits holds
 * the size, rate and duration caps, along with the text and duration cleaning. Values read from
 * the wire are cleaned by building fresh copies: FileRefWire.Cleaned drops any file reference that
 * breaks its hash, extension or size rules. CustomEffectWire and CrashReportWire rebuild
 * themselves field by field with clamped numbers and capped text. RelayServerInfo derives a host's
 * HTTP base from its websocket address.
 */
namespace Lanlevan.Core.Protocol;

/// <summary>The limits on what may cross the relay, and the cleaning every
/// value from the wire goes through.</summary>
public static class RelayLimits
{
    /// <summary>The dearest ordinary frame. Anything larger is dropped unread.</summary>
    public const int MaxFrameBytes = 16 * 1024;

    /// <summary>The dearest thing that may cross: a fetched log tail.</summary>
    public const int MaxLogFrameBytes = 1024 * 1024;

    /// <summary>The dearest crash report that may cross.</summary>
    public const int MaxCrashFrameBytes = 512 * 1024;
    /// <summary>
    /// Default cap for Clean; a 70-character name comes back as its first 64 characters.
    /// </summary>
    public const int MaxShortText = 64;
    public const int MaxErrorText = 200;

    /// <summary>A line an owner sends to a machine — short on purpose: a
    /// command is a word or two, never a program.</summary>
    public const int MaxCommandText = 200;
    /// <summary>The dearest answer a machine sends back for one line.</summary>
    public const int MaxCommandReply = 800;

    /// <summary>The dearest a file may get as one frame: one 48 KiB chunk
    /// base64-encoded with headroom. Nothing larger is ever considered.</summary>
    public const int MaxFileFrameBytes = 80 * 1024;

    /// <summary>What a file is cut into for the trip — small enough that one
    /// chunk fits inside the frame above once encoded, small enough to retry
    /// cheaply when one chunk is lost.</summary>
    public const int FileChunkBytes = 48 * 1024;

    /// <summary>The dearest file that may ride one of these: 64 MiB.</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>How many files one machine may list in its enrolment.</summary>
    public const int MaxFilesListed = 64;

    /// <summary>The file channel's limiter: the burst a connection may spend
    /// back to back, and the rate that keeps a sustained stream in check.</summary>
    public const int FileChunkBurst = 60;
    /// <summary>
    /// At 48 KiB a chunk, 30 chunks a second is 1,440 KiB a second, and a burst of 60 chunks is
    /// 2,880 KiB. The largest allowed file, 64 MiB, is 1,366 chunks.
    /// </summary>
    public const double FileChunksPerSecond = 30;

    /// <summary>An effect from the Custom page may run this long, the same as
    /// one from the catalog.</summary>
    public const double MaxEffectSeconds = 900;

    /// <summary>The effect channel's own limiter: generous enough for a spiky
    /// alert burst, far under anything abusive.</summary>
    public const int FrameBurst = 600;
    /// <summary>
    /// With a burst of 600 frames, a connection may send 600 frames back to back, while 50 a second
    /// is the sustained pace.
    /// </summary>
    public const double FramesPerSecond = 50;

    /// <summary>At most this many effects may be started in one
    /// <see cref="EffectWindow"/>.</summary>
    public const int EffectsPerWindow = 120;

    /// <summary>
    /// Together with EffectsPerWindow, this averages to 4 effects a second over a 30-second span.
    /// </summary>
    public static readonly TimeSpan EffectWindow = TimeSpan.FromSeconds(30);

    /// <summary>Other players' words must not be able to terminal-spoof or bloat:
    /// control characters removed, length capped.</summary>
    public static string? Clean(string? text, int max = MaxShortText)
    {
        // Null stays null, so a caller can tell an absent field from an empty one.
        if (text is null) return null;
        // Control characters are removed before trimming, so tabs, line feeds and escape sequences
        // cannot survive. For example, "  ab\tc\n" becomes "  abc" here and "abc" after the next
        // step.
        string clean = new(text.Where(c => !char.IsControl(c)).ToArray());
        clean = clean.Trim();
        // The cap applies after trimming, so surrounding spaces do not use up the allowed length.
        return clean.Length > max ? clean[..max] : clean;
    }

    /// <summary>
    /// Turns any incoming duration into a value in 0..MaxEffectSeconds. NaN and infinities become
    /// 0, -5 becomes 0, and 1,200 becomes 900.
    /// </summary>
    public static double CleanSeconds(double seconds)
    {
        if (!double.IsFinite(seconds)) return 0;
        return Math.Clamp(seconds, 0, MaxEffectSeconds);
    }
}

/// <summary>
/// The lock code and player name a hub declares for one slot.
/// </summary>
public sealed record SlotCredential(int Slot, string Code, string Name);

/// <summary>One file a machine offers: content address, exact size, and the
/// extension the effects are allowed to type the file as.</summary>
public sealed class FileRefWire
{
    /// <summary>
    /// Valid only when IsHash holds; Cleaned checks it.
    /// </summary>
    public string? Hash { get; set; }
    /// <summary>
    /// Must be in 1..MaxFileBytes for Cleaned to keep the reference. 0 is refused, and MaxFileBytes
    /// itself is accepted.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Must pass IsExt, so ".mp4" is accepted while ".MP4", "." and "../x" are refused.
    /// </summary>
    public string? Ext { get; set; }

    /// <summary>Lowercase hex SHA-256 — exactly 64 such characters, nothing
    /// else.</summary>
    public static bool IsHash(string? hash) =>
        hash is { Length: 64 } && hash.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>A dot and one to six lowercase letters or digits — nothing
    /// that could climb a path or name a device.</summary>
    public static bool IsExt(string? ext) =>
        ext is { Length: >= 2 and <= 7 } && ext[0] == '.' &&
        ext.Skip(1).All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c));

    /// <summary>A sane copy of this, or null when any part is not: a hash that
    /// is not one, an extension that could climb a path, a size outside what
    /// the cap could ever hold.</summary>
    public FileRefWire? Cleaned() =>
        IsHash(Hash) && IsExt(Ext) && Size is > 0 and <= RelayLimits.MaxFileBytes
            ? new FileRefWire { Hash = Hash, Size = Size, Ext = Ext }
            : null;

    /// <summary>
    /// Shows the first eight hash characters followed by the extension. When Hash is null, the null
    /// concatenates as empty and only Ext is shown.
    /// </summary>
    public override string ToString() => Hash?[..Math.Min(8, Hash.Length)] + Ext;
}

/// <summary>
/// A player's own effect as it crosses the relay — nothing but ids, keys and
/// a locked shape. A file is named by its hash and extension. The machine
/// re-checks the same facts the saving page did, so a crafted frame cannot do
/// more than a valid one could.
/// </summary>
public sealed class CustomEffectWire
{
    /// <summary>
    /// Cleaned caps this at 64 characters after removing control characters.
    /// </summary>
    public string? Id { get; set; }
    public string? Action { get; set; }
    /// <summary>
    /// Key, Key2, each extra key and TalkKey are all clamped to 0..255 by Cleaned, so 300 becomes
    /// 255 and -1 becomes 0.
    /// </summary>
    public int Key { get; set; }
    public int Key2 { get; set; }
    /// <summary>
    /// Cleaned passes this through CleanSeconds, so it ends up in 0..900.
    /// </summary>
    public int Seconds { get; set; }
    /// <summary>
    /// Cleaned keeps at most the first eight entries, each clamped; a null list stays null.
    /// </summary>
    public List<int>? ExtraKeys { get; set; }
    public string? Name { get; set; }
    public string? NameRu { get; set; }
    /// <summary>
    /// A reference that fails FileRefWire.Cleaned becomes null here instead of refusing the whole
    /// effect.
    /// </summary>
    public FileRefWire? File { get; set; }
    public FileRefWire? Sound { get; set; }
    /// <summary>
    /// Volume, MediaOpacity and MediaSoftness are all fractions; Unit clamps them to 0..1.
    /// </summary>
    public double Volume { get; set; }
    public string? MediaFade { get; set; }
    public double MediaOpacity { get; set; }
    public bool MediaFill { get; set; }
    public bool MediaStretch { get; set; }
    public bool MediaMask { get; set; }
    public double MediaSoftness { get; set; }
    /// <summary>
    /// MediaStart and MediaEnd go through Place, which clamps them to 0..86,400. The code does not
    /// make start come before end.
    /// </summary>
    public double MediaStart { get; set; }
    public double MediaEnd { get; set; }
    public int TalkKey { get; set; }

    /// <summary>
    /// Returns a new object and leaves the received one untouched. Every string is capped, every
    /// number is clamped, and the three flags are copied as they are.
    /// </summary>
    public CustomEffectWire Cleaned() => new()
    {
        Id = RelayLimits.Clean(Id, RelayLimits.MaxShortText),
        Action = RelayLimits.Clean(Action, RelayLimits.MaxShortText),
        Key = Math.Clamp(Key, 0, 255),
        Key2 = Math.Clamp(Key2, 0, 255),
        Seconds = (int)RelayLimits.CleanSeconds(Seconds),
        ExtraKeys = ExtraKeys?.Take(8).Select(k => Math.Clamp(k, 0, 255)).ToList(),
        Name = RelayLimits.Clean(Name, RelayLimits.MaxShortText),
        NameRu = RelayLimits.Clean(NameRu, RelayLimits.MaxShortText),
        File = File?.Cleaned(),
        Sound = Sound?.Cleaned(),
        Volume = Unit(Volume),
        MediaFade = RelayLimits.Clean(MediaFade, RelayLimits.MaxShortText),
        MediaOpacity = Unit(MediaOpacity),
        MediaFill = MediaFill,
        MediaStretch = MediaStretch,
        MediaMask = MediaMask,
        MediaSoftness = Unit(MediaSoftness),
        MediaStart = Place(MediaStart),
        MediaEnd = Place(MediaEnd),
        TalkKey = Math.Clamp(TalkKey, 0, 255),
    };

    /// <summary>
    /// NaN and infinities become 0, and 1.5 becomes 1.
    /// </summary>
    private static double Unit(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>
    /// NaN and infinities become 0, and a negative value becomes 0.
    /// </summary>
    private static double Place(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 86_400) : 0;
}

/// <summary>A crash report as it crosses the relay.</summary>
public sealed class CrashReportWire
{
    /// <summary>The dearest log text that ever goes into one report, in
    /// characters.</summary>
    public const int MaxLogChars = 100_000;
    /// <summary>
    /// Cleaned caps this and Kind, App and AppVersion at 64 characters, with control characters
    /// removed.
    /// </summary>
    public string? Id { get; set; }
    public string? Kind { get; set; }
    public string? App { get; set; }
    public string? AppVersion { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Copied without change by Cleaned, because any int is a valid value.
    /// </summary>
    public int HResult { get; set; }
    public string? Message { get; set; }
    public string? Stack { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// Starts at 1 so a report that leaves the field out counts once. Cleaned raises 0 or less to 1
    /// and lowers anything above a million to a million.
    /// </summary>
    public int Count { get; set; } = 1;
    /// <summary>
    /// FirstAt and LastAt are copied as received; no order between them is checked.
    /// </summary>
    public DateTimeOffset FirstAt { get; set; }
    public DateTimeOffset LastAt { get; set; }
    public string? Context { get; set; }
    public string? Machine { get; set; }
    /// <summary>
    /// Cleaned keeps only the last MaxLogChars characters of this.
    /// </summary>
    public string? Log { get; set; }

    /// <summary>Who relayed it — never taken from the message.</summary>
    public string? Who { get; set; }

    /// <summary>When it was received — never taken from the message.</summary>
    public DateTimeOffset ReceivedAt { get; set; }

    /// <summary>Whether the report counts as fixed — never taken from the
    /// message.</summary>
    public bool Fixed { get; set; }

    /// <summary>
    /// Who, ReceivedAt and Fixed are not copied, so the cleaned report always has them at their
    /// defaults whatever the message said. Multi-line fields go through Cut, which keeps tabs and
    /// line feeds, while single-line fields go through Clean.
    /// </summary>
    public CrashReportWire Cleaned() => new()
    {
        Id = RelayLimits.Clean(Id, RelayLimits.MaxShortText),
        Kind = RelayLimits.Clean(Kind, RelayLimits.MaxShortText),
        App = RelayLimits.Clean(App, RelayLimits.MaxShortText),
        AppVersion = RelayLimits.Clean(AppVersion, RelayLimits.MaxShortText),
        Type = RelayLimits.Clean(Type, RelayLimits.MaxCommandText),
        HResult = HResult,
        Message = Cut(Message, 2_000),
        Stack = Cut(Stack, 32_000),
        Signature = RelayLimits.Clean(Signature, 400),
        Count = Math.Clamp(Count, 1, 1_000_000),
        FirstAt = FirstAt,
        LastAt = LastAt,
        Context = Cut(Context, 4_000),
        Machine = Cut(Machine, 2_000),
        // The latest lines are what a report is for, so a long log keeps
        // its tail rather than being refused.
        Log = Tail(Cut(Log, int.MaxValue), MaxLogChars),
    };

    /// <summary>Holds at most <paramref name="max"/> characters of the latest
    /// text, with a note in front when anything earlier was left out.</summary>
    public static string? Tail(string? text, int max)
    {
        // The returned text can be longer than max by the length of the note; a 150,000-character
        // log comes back as the note plus its last 100,000 characters.
        if (text is null || text.Length <= max) return text;
        const string Note = "(earlier lines left out)\n";
        // Range syntax takes the last max characters, so the newest lines survive.
        return Note + text[^max..];
    }

    /// <summary>Control characters are stripped, tabs and line feeds kept,
    /// and the text is cut to <paramref name="max"/> characters.</summary>
    private static string? Cut(string? text, int max)
    {
        // Null passes through, just as with Clean.
        if (text is null) return null;
        // Tab and line feed are kept so stacks and logs keep their layout; carriage returns and
        // other control characters are dropped.
        var clean = new string(text.Where(c => c is '\t' or '\n' || !char.IsControl(c)).ToArray());
        // The marker is appended after cutting, so the result can be up to max plus the marker's
        // length. Called with int.MaxValue, this strips and never cuts.
        return clean.Length > max ? clean[..max] + "\n... (cut short)" : clean;
    }
}

/// <summary>One message on the line.</summary>
public sealed class RelayMessage
{
    /// <summary>
    /// A single class serves every message kind, so most fields are left at their defaults for any
    /// one type.
    /// </summary>
    public RelayMessageType Type { get; set; }

    /// <summary>
    /// Defaults to 1; SlotState overwrites it with the protocol version it is given.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>The hub's room key (hub.hello).</summary>
    public string? Secret { get; set; }

    public string? PremiumKey { get; set; }

    /// <summary>Presented by owners only (hub.hello).</summary>
    public string? AccountToken { get; set; }

    /// <summary>A distinct room channel, e.g. "training".</summary>
    public string? Channel { get; set; }

    /// <summary>The company's code: what a player types (companion.hello).</summary>
    public string? Code { get; set; }

    /// <summary>
    /// Set by both hello messages and by SlotState.
    /// </summary>
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }

    /// <summary>hub.hello: one credential (lock code + player name) per slot.</summary>
    public List<SlotCredential>? Slots { get; set; }

    /// <summary>hub.hello: whether this hub takes owner commands.</summary>
    public bool OwnerCommands { get; set; }

    /// <summary>companion.hello / slot.state: this app can receive a file
    /// reference and act on one.</summary>
    public bool TakesFiles { get; set; }

    /// <summary>welcome: whether the door was opened.</summary>
    public bool Ok { get; set; }

    /// <summary>hub.rest: whether this hub wants to rest.</summary>
    public bool Rests { get; set; }

    /// <summary>welcome refusal when !Ok: human-readable why.</summary>
    public string? Error { get; set; }

    /// <summary>Why a companion was refused.</summary>
    public string? Refusal { get; set; }

    /// <summary>Host maintenance notice, server → machine.</summary>
    public string? Notice { get; set; }

    /// <summary>slot.state / effect.run / effect.stop: 1..4.</summary>
    public int Slot { get; set; }

    /// <summary>
    /// Welcome sets this to a player name, while MoveServer sets it to a server id.
    /// </summary>
    public string? Name { get; set; }
    public bool Online { get; set; }
    public string? EffectId { get; set; }
    /// <summary>
    /// RunEffect copies this as given; the value is not clamped here.
    /// </summary>
    public double DurationSeconds { get; set; }

    /// <summary>A locked custom effect (effect.run only).</summary>
    public CustomEffectWire? Custom { get; set; }

    /// <summary>Per-effect delivery identity for effect.run/effect.ack.</summary>
    public string? DeliveryId { get; set; }
    /// <summary>
    /// Filled by FileList; its entries are plain FileRefWire values and are not cleaned at this
    /// point.
    /// </summary>
    public List<FileRefWire>? Files { get; set; }

    /// <summary>File transfer: the file's SHA-256 (lowercase hex), its exact
    /// size, a byte offset for file.request/file.chunk, and the chunk itself
    /// as base64.</summary>
    public string? FileHash { get; set; }

    /// <summary>
    /// The byte offset of the chunk requested or carried.
    /// </summary>
    public long FileOffset { get; set; }
    /// <summary>
    /// The whole file's size, sent with every chunk.
    /// </summary>
    public long FileSize { get; set; }
    /// <summary>
    /// At most one FileChunkBytes chunk, base64-encoded. A 48 KiB chunk encodes to 64 KiB, which
    /// leaves 16 KiB of MaxFileFrameBytes for the other fields.
    /// </summary>
    public string? FileData { get; set; }

    /// <summary>queued: 1 = running now, 2 = next, ... of length.</summary>
    public int QueuePosition { get; set; }

    /// <summary>
    /// The total number of entries that QueuePosition counts through.
    /// </summary>
    public int QueueLength { get; set; }

    /// <summary>A correlation id that ties a reply to the request that asked —
    /// never a credential.</summary>
    public string? RequestId { get; set; }

    /// <summary>owner.command / logs: the text carried.</summary>
    public string? Text { get; set; }

    /// <summary>owner.result: the outcome word for the command.</summary>
    public string? Outcome { get; set; }

    /// <summary>crash.report: the machine's report.</summary>
    public CrashReportWire? Crash { get; set; }

    /// <summary>
    /// A blank or whitespace channel or token becomes null, and a non-blank one is trimmed. The
    /// room key and the slot list go in as given.
    /// </summary>
    public static RelayMessage HubHello(
        string roomKey,
        List<SlotCredential> slots,
        string? machineName = null,
        string? appVersion = null,
        string? accountToken = null,
        string? channel = null,
        bool ownerCommands = false)
        => new()
        {
            Type = RelayMessageType.HubHello,
            OwnerCommands = ownerCommands,
            Secret = roomKey,
            Channel = string.IsNullOrWhiteSpace(channel) ? null : channel.Trim(),
            AccountToken = string.IsNullOrWhiteSpace(accountToken) ? null : accountToken.Trim(),
            Slots = slots,
            MachineName = machineName, AppVersion = appVersion
        };

    /// <summary>
    /// A companion names itself by the code a player types; it sends no room key.
    /// </summary>
    public static RelayMessage CompanionHello(
        string code,
        string machineName,
        string appVersion,
        bool takesFiles = false)
        => new()
        {
            Type = RelayMessageType.CompanionHello,
            Code = code,
            MachineName = machineName,
            AppVersion = appVersion,
            TakesFiles = takesFiles
        };

    /// <summary>
    /// A refusal leaves Slot at 0. Error and Refusal are separate fields, so both can be set.
    /// </summary>
    public static RelayMessage Welcome(
        bool ok,
        string? error = null,
        int slot = 0,
        string? name = null,
        string? refusal = null)
        => new()
        {
            Type = RelayMessageType.Welcome,
            Ok = ok,
            Error = error,
            Slot = slot,
            Name = name,
            Refusal = refusal
        };

    /// <summary>
    /// Sent with Ok defaulting to true.
    /// </summary>
    public static RelayMessage HubRest(bool ok = true) => new() { Type = RelayMessageType.HubRest, Ok = ok };

    /// <summary>
    /// Carries nothing but its type.
    /// </summary>
    public static RelayMessage HubWake() => new() { Type = RelayMessageType.HubWake };

    /// <summary>
    /// The protocol version rides in Version, which replaces the default of 1.
    /// </summary>
    public static RelayMessage SlotState(
        int slot,
        bool online,
        string? machineName = null,
        int protocolVersion = 1,
        string? appVersion = null,
        bool takesFiles = false)
        => new()
        {
            Type = RelayMessageType.SlotState,
            Slot = slot, Online = online,
            MachineName = machineName,
            Version = protocolVersion,
            AppVersion = appVersion,
            TakesFiles = takesFiles
        };

    /// <summary>effect.run: what to do, with the locked shape when it is a
    /// Custom effect.</summary>
    public static RelayMessage RunEffect(
        int slot,
        string effectId,
        double durationSeconds,
        string? deliveryId = null,
        CustomEffectWire? custom = null)
        => new()
        {
            Type = RelayMessageType.RunEffect,
            Slot = slot, EffectId = effectId, DurationSeconds = durationSeconds,
            DeliveryId = deliveryId,
            Custom = custom
        };

    /// <summary>
    /// Names only the slot; every effect on it is meant.
    /// </summary>
    public static RelayMessage StopAll(int slot) => new() { Type = RelayMessageType.StopAll, Slot = slot };

    /// <summary>effect.ack: outcome of the last run/stop — drives the app's log.</summary>
    public static RelayMessage EffectAck(int slot, string effectId, bool ok, string? error = null,
        string? deliveryId = null)
        => new()
        {
            Type = RelayMessageType.EffectAck, Slot = slot, EffectId = effectId,
            Ok = ok, Error = error, DeliveryId = deliveryId
        };

    /// <summary>
    /// Position 1 means running now, so a position equal to length means last in line.
    /// </summary>
    public static RelayMessage Queued(int position, int length)
        => new() { Type = RelayMessageType.Queued, QueuePosition = position, QueueLength = length };

    /// <summary>
    /// The logs reply carries the same request id and slot, so the two can be paired.
    /// </summary>
    public static RelayMessage RequestLogs(string requestId, int slot)
        => new() { Type = RelayMessageType.RequestLogs, RequestId = requestId, Slot = slot };

    /// <summary>
    /// The text is not capped here; MaxLogFrameBytes is the limit for this frame.
    /// </summary>
    public static RelayMessage Logs(string requestId, int slot, string text)
        => new() { Type = RelayMessageType.Logs, RequestId = requestId, Slot = slot, Text = text };

    /// <summary>
    /// Paired with OwnerCommandResult through requestId; MaxCommandText is the limit for the text.
    /// </summary>
    public static RelayMessage OwnerCommand(string requestId, string text)
        => new() { Type = RelayMessageType.OwnerCommand, RequestId = requestId, Text = text };

    /// <summary>
    /// Ok, a one-word outcome and free text travel together; MaxCommandReply is the limit for the
    /// text.
    /// </summary>
    public static RelayMessage OwnerCommandResult(string requestId, bool ok, string outcome, string text)
        => new()
        {
            Type = RelayMessageType.OwnerCommandResult, RequestId = requestId,
            Ok = ok, Outcome = outcome, Text = text
        };

    /// <summary>
    /// Asks for the chunk that starts at this byte offset, so a lost chunk can be asked for again
    /// by its offset alone.
    /// </summary>
    public static RelayMessage FileRequest(int slot, string hash, long offset)
        => new() { Type = RelayMessageType.FileRequest, Slot = slot, FileHash = hash, FileOffset = offset };

    /// <summary>
    /// Echoes the offset it was asked for and adds the whole file's size.
    /// </summary>
    public static RelayMessage FileChunk(int slot, string hash, long offset, long size, string data)
        => new()
        {
            Type = RelayMessageType.FileChunk, Slot = slot,
            FileHash = hash, FileOffset = offset, FileSize = size, FileData = data
        };

    /// <summary>
    /// MaxFilesListed is the limit for this list.
    /// </summary>
    public static RelayMessage FileList(int slot, List<FileRefWire> files)
        => new() { Type = RelayMessageType.FileList, Slot = slot, Files = files };

    /// <summary>
    /// Copies the report's id into RequestId so the reply from CrashReportKept can be matched. Both
    /// directions use the same type; the reply has no Crash and has Ok set to true.
    /// </summary>
    public static RelayMessage CrashReport(CrashReportWire report)
        => new() { Type = RelayMessageType.CrashReport, RequestId = report.Id, Crash = report };

    /// <summary>The reply to a crash.report: the report with this id was kept.</summary>
    public static RelayMessage CrashReportKept(string id)
        => new() { Type = RelayMessageType.CrashReport, RequestId = id, Ok = true };

    /// <summary>
    /// Carries nothing but its type.
    /// </summary>
    public static RelayMessage Ping() => new() { Type = RelayMessageType.Ping };

    /// <summary>Tells a machine to move to another relay: the server's id and
    /// its address.</summary>
    public static RelayMessage MoveServer(string serverId, string url)
        => new() { Type = RelayMessageType.MoveServer, Name = serverId, Text = url };
}

/// <summary>
/// One entry of the relay server list. Url is the exact full websocket
/// address a machine dials.
/// </summary>
public sealed record RelayServerInfo(string Id, string Name, string Url, bool Enabled = true)
{
    /// <summary>The HTTP base of the same host: http for ws, https otherwise.
    /// Empty when Url is not a readable absolute address.</summary>
    public string HttpBase => !Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? ""
        : (uri.Scheme == "ws" ? "http" : "https") + "://" + uri.Authority;
}

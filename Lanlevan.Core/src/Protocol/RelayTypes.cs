/*
 * The relay's message kinds, the health levels of a link and the generated JSON context that
 * RelayProtocol writes and reads messages through.
 */
using System.Text.Json.Serialization;

namespace Lanlevan.Core.Protocol;

public enum RelayMessageType
{
    HubHello,
    CompanionHello,
    Welcome,
    HubRest,
    HubWake,
    SlotState,
    RunEffect,
    StopAll,
    EffectAck,
    Queued,
    RequestLogs,
    Logs,
    OwnerCommand,
    OwnerCommandResult,
    FileRequest,
    FileChunk,
    FileList,
    CrashReport,
    Ping,
    MoveServer,
}

/// <summary>How a relay link is doing; the dock styles the lower-cased name.</summary>
public enum RelayHealthLevel
{
    Off,
    Good,
    Unstable,
    Bad,
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(RelayMessage))]
internal partial class RelayJson : JsonSerializerContext;

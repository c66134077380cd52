/*
 * What every streaming platform hands the merged chat room (PlatformHub): its name and link
 * status, linking and unlinking, starting and stopping its reader, its viewer count, and the
 * events its chat raises. ISyncedPlatform is the part ChannelSync reads and writes to keep a
 * platform's channel in step with the site account.
 */
namespace Lanlevan.Hub.Platforms;

/// <summary>One streaming platform's live chat and link, as the hub sees it.</summary>
public interface IStreamPlatform
{
    /// <summary>Lower-case platform id ("twitch", "youtube", "kick").</summary>
    string Id { get; }
    string Name { get; }
    /// <summary>Where the link stands right now.</summary>
    PlatformStatus Status { get; }

    /// <summary>Links the platform. Null when linked (or nothing blocked it), else a Strings key
    /// saying why not.</summary>
    Task<string?> LinkAsync(string? input, CancellationToken ct);
    Task UnlinkAsync();
    /// <summary>Starts reading the linked channel; does nothing when unlinked or already running.</summary>
    void Start();
    Task StopAsync();

    /// <summary>Concurrent viewers, null when there is no count.</summary>
    int? Viewers { get; }
    /// <summary>Asked before reading the count, so nothing is fetched that nobody shows.</summary>
    Func<bool>? ViewersWanted { get; set; }

    event Action<LiveChatMessage>? ChatReceived;
    /// <summary>What the chat held before the platform connected, oldest first.</summary>
    event Action<IReadOnlyList<LiveChatMessage>>? BacklogReceived;
    event Action<LiveChatRemoval>? ChatRemoved;
    /// <summary>A new pinned message, or null when the pin went away.</summary>
    event Action<LivePin?>? PinChanged;
    event Action<LiveEvent>? EventReceived;
    event Action? StatusChanged;
    event Action? ViewersChanged;
}

/// <summary>A platform whose channel ChannelSync keeps in step with the site account.</summary>
public interface ISyncedPlatform
{
    string Id { get; }
    /// <summary>The channel linked here: null while not yet confirmed, "" when none.</summary>
    string? CurrentId { get; }
    /// <summary>What this PC has, to send up; null to leave the platform out of this round.</summary>
    Task<SyncedSide?> SideAsync(CancellationToken ct);
    /// <summary>Takes the channel the site answered (null: unlinked there) with its feed token.</summary>
    Task AdoptAsync(SyncedChannel? channel, string? feed);
    /// <summary>The site refused this PC's channel for the given reason; null clears it.</summary>
    void SetRefused(string? reason);
}

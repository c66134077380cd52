namespace Lanlevan.Hub.Platforms;

/// <summary>One channel as the site hands it over: its native id and the name
/// and login to show.</summary>
public sealed record SyncedChannel(string Id, string Name, string Login);

/// <summary>One side of a sync link: the channel it names, plus the side's own
/// token and feed when it has them.</summary>
public sealed record SyncedSide(SyncedChannel Channel, string? Token = null, string? Feed = null);

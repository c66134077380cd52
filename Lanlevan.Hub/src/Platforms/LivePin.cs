namespace Lanlevan.Hub.Platforms;

/// A pinned chat message, with the time it ends when there is one.
public sealed record LivePin(LiveChatMessage Message, long? EndsAt = null);

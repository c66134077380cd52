/*
 * Where a platform link stands. The default value is "not linked": PlatformStatus.Linked is true
 * for every other state.
 */
namespace Lanlevan.Hub.Platforms;

public enum PlatformState
{
    /// <summary>No account linked (the default).</summary>
    NotLinked,
    /// <summary>A link is being made (a code is shown).</summary>
    Linking,
    /// <summary>Linked, connecting now.</summary>
    Connecting,
    /// <summary>Linked, waiting (for the stream to start, or to retry).</summary>
    Waiting,
    /// <summary>Linked and connected.</summary>
    Connected,
    /// <summary>Linked, but the connection failed.</summary>
    Error,
}

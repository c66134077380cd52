/*
 * What PremiumCheck found out about a premium key.
 */
namespace Lanlevan.Hub.Services;

public enum PremiumStatus
{
    /// <summary>No key is stored.</summary>
    NoKey,
    /// <summary>The server accepted the key (or did recently and cannot be asked now).</summary>
    Confirmed,
    /// <summary>The server refused the key.</summary>
    Rejected,
    /// <summary>The server could not be asked and there is no recent confirmation.</summary>
    Unreachable,
}

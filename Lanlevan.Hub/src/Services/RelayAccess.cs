/*
 * Whether the relay lets this Hub broadcast without a linked lanlevan.gg account.
 */
namespace Lanlevan.Hub.Services;

public enum RelayAccess
{
    /// <summary>Broadcasting is allowed.</summary>
    Open,
    /// <summary>Allowed for now; an account link will soon be needed.</summary>
    LinkSoon,
    /// <summary>Refused until an account is linked.</summary>
    NotLinked,
}

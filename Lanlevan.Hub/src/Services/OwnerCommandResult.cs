/*
 * What an owner command came to: whether it worked, a one-word code the admin panel can tell the
 * cases apart by ("fired", "stopped", "target_offline", ...), and the sentence the owner reads.
 * The relay carries it back as RelayMessage.OwnerCommandResult.
 */
namespace Lanlevan.Hub.Services;

/// <summary>The answer to one owner command.</summary>
public sealed record OwnerCommandResult(bool Ok, string Code, string Text);

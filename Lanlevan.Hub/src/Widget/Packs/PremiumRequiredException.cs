/*
 * Signals, with one fixed message, that a widget cannot be used without premium.
 */
namespace Lanlevan.Hub.Widget.Packs;

/// <summary>
/// Thrown when a widget needs premium.
/// </summary>
public sealed class PremiumRequiredException : Exception
{
    public PremiumRequiredException() : base("This widget needs premium.")
    {
    }
}

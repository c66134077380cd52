/*
 * One firing as the pipeline hands it on: the effect, the concrete slots it goes to and who asked.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Hub.Activation;

/// <summary>An effect the pipeline let through, with the slots it was resolved to.</summary>
/// <param name="Targets">Concrete slots only: the streamer or companions.</param>
/// <param name="Duration">Null means the duration set for the effect.</param>
/// <param name="Receipt">Collects whether the targets ran it, when the caller wants to know.</param>
public sealed record ActivationEvent(
    EffectDefinition Effect,
    IReadOnlyList<TargetSlot> Targets,
    ActivationSource Source,
    string Instigator,
    int Amount,
    TimeSpan? Duration,
    DeliveryReceipt? Receipt);

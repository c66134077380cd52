/*
 * Collects the delivery of one firing, target by target, for whoever has to settle it afterwards
 * (a channel-points redemption is kept or refunded on it). Deliveries are added as they start;
 * SealAsync closes the receipt, so a delivery added later no longer counts, and waits for the ones
 * it holds.
 */
namespace Lanlevan.Hub.Activation;

/// <summary>Whether a firing reached anyone: each target's delivery answers true when it ran.</summary>
public sealed class DeliveryReceipt
{
    private readonly List<Task<bool>> _deliveries = [];
    private bool _sealed;

    /// <summary>Adds one delivery; ignored once the receipt is sealed.</summary>
    public void Add(Task<bool> delivery)
    {
        lock (_deliveries)
            if (!_sealed) _deliveries.Add(delivery);
    }

    /// <summary>
    /// Closes the receipt and answers, once every delivery in it has, whether at least one ran.
    /// An empty receipt answers false; a delivery that failed counts as not run.
    /// </summary>
    public async Task<bool> SealAsync()
    {
        Task<bool>[] deliveries;
        lock (_deliveries)
        {
            _sealed = true;
            deliveries = [.. _deliveries];
        }
        try { await Task.WhenAll(deliveries); }
        catch (Exception) { /* a failed delivery reads as false below */ }
        return deliveries.Any(d => d.IsCompletedSuccessfully && d.Result);
    }
}

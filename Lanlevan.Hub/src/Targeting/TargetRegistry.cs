/*
 * Tracks which target slots are online and which accept files, and picks a slot to hit with
 * weights that favour slots hit longest ago. Online state lives on the roster's companion entries,
 * while file flags and last-hit times are kept here under one lock. MarkHit records hits, and
 * PickRandom ranks the online slots against a copy of those times. Changed fires only when a
 * companion's online flag actually flips.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;

namespace Lanlevan.Hub.Targeting;

/// <summary>Which target slots are online right now (every callback platform plus SDK companions). The streamer slot is always online.</summary>
public sealed class TargetRegistry
{
    private readonly SlotRoster _roster;

    /// <summary>
    /// Guards _lastHit and _takesFiles; the companions' online flags are read and written outside
    /// it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<TargetSlot, DateTimeOffset> _lastHit = [];
    private readonly HashSet<TargetSlot> _takesFiles = [];

    public TargetRegistry(SlotRoster roster) { _roster = roster; }

    public event Action? Changed;

    public bool IsOnline(TargetSlot slot)
    {
        if (slot == TargetSlot.Streamer) return true;

        var companion = _roster.Find(slot);
        return companion is { Enabled: true, IsOnline: true };
    }

    public IReadOnlyList<TargetSlot> OnlineSlots() =>
        TargetSlotExtensions.AllConcreteSlots.Where(IsOnline).ToList();

    /// <summary>A platform's linked state came up or went down (every platform keeps its own slot).</summary>
    public void SetOnline(TargetSlot slot, bool online)
    {
        var companion = _roster.Find(slot);
        // Going offline always drops the file flag, even for a slot with no companion or one
        // already offline, so a reconnect starts without file access until SetTakesFiles is called
        // again.
        if (!online) { using var scopeOffline = _gate.EnterScope(); _takesFiles.Remove(slot); }
        // Returning early when nothing changed keeps Changed from firing for repeated reports.
        if (companion is null || companion.IsOnline == online) return;
        companion.IsOnline = online;
        Changed?.Invoke();
    }

    /// <summary>Whether a viewer may push files right now.</summary>
    public void SetTakesFiles(TargetSlot slot, bool takes)
    {
        using var scopeSet = _gate.EnterScope();
        if (takes) _takesFiles.Add(slot); else _takesFiles.Remove(slot);
    }

    /// <summary>True while a viewer is asking Lanlevan for files.</summary>
    public bool TakesFiles(TargetSlot slot)
    {
        using var scopeRead = _gate.EnterScope();
        return _takesFiles.Contains(slot);
    }

    /// <summary>Whether the effect can run on this slot; only file-backed effects care.</summary>
    public bool CanRun(EffectDefinition effect, TargetSlot slot) =>
        slot == TargetSlot.Streamer || !effect.UsesFile || (!effect.StreamerOnly && TakesFiles(slot));

    /// <summary>Remembers that the slot just got hit so PickRandom ranks against it.</summary>
    public void MarkHit(TargetSlot slot) { using var scope = _gate.EnterScope(); _lastHit[slot] = DateTimeOffset.UtcNow; }

    /// <summary>
    /// Slots that were hit the longest ago are the most likely to be picked.
    /// Every online slot (streamer included) keeps a small chance each pick.
    /// </summary>
    public TargetSlot? PickRandom(bool includeStreamer = true, Func<TargetSlot, bool>? where = null)
    {
        var online = OnlineSlots()
            .Where(s => includeStreamer || s != TargetSlot.Streamer)
            .Where(s => where?.Invoke(s) != false)
            .ToList();
        if (online.Count == 0) return null;
        // Two or more slots remain past here, so the weight formula below never divides by zero.
        if (online.Count == 1) return online[0];

        Dictionary<TargetSlot, DateTimeOffset> hits;
        // Copied under the lock so MarkHit calls made while sorting cannot change the times being
        // compared.
        using (_gate.EnterScope()) hits = new Dictionary<TargetSlot, DateTimeOffset>(_lastHit);

        // most recently hit first; a slot never hit sorts last
        var byRecency = online
            .OrderByDescending(slot => hits.TryGetValue(slot, out var at) ? at : DateTimeOffset.MinValue)
            .ToList();
        // even the most recently hit slot keeps a small floor weight so nobody is locked out
        var weights = online.Select(slot => 0.15 + (0.85 * byRecency.IndexOf(slot) / (byRecency.Count - 1))).ToList();

        // Example with three slots ranked A (hit last), B, C (never hit): the weights are 0.15,
        // 0.575 and 1.0, summing to 1.725, so C is picked about 58% of the time and A about 9%.
        var roll = Random.Shared.NextDouble() * weights.Sum();
        for (var index = 0; index < online.Count; index++)
        {
            roll -= weights[index];
            if (roll <= 0) return online[index];
        }

        // Reached only if rounding leaves roll slightly above zero after the last subtraction.
        return online[^1];
    }
}

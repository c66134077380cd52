/*
 * The one way an effect is fired in the Hub. Fire asks the trigger switch for the source (handed
 * in by HubService as IsTriggerOn), resolves the target into concrete slots - a named slot if it is
 * online, everyone online, or one picked at random among those online, each minus the slot an
 * "except" target spares - and, unless told to bypass it, keeps only slots the effect can run on.
 * The slots it chose are marked hit, so random picks favour who was hit longest ago, and each
 * effect is raised as an ActivationEvent. Running it is the listener's job: HubService's
 * OnActivated plays it on the streamer's engine or sends it over the relay and fills the receipt.
 * FireMapping does the same for a reward's effect id, expanding the "*all" and "*random" selectors.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Targeting;

namespace Lanlevan.Hub.Activation;

/// <summary>Gates, targets and hands on every effect that fires, whatever asked for it.</summary>
public sealed class ActivationPipeline
{
    private readonly AppLog _log;
    private readonly TargetRegistry _targets;
    private readonly SlotRoster _roster;
    private readonly Func<HubConfig> _config;
    private readonly Func<ActivationSource, bool> _triggerOn;

    public ActivationPipeline(AppLog log, TargetRegistry targets, SlotRoster roster, Func<HubConfig> config,
        Func<ActivationSource, bool> triggerOn)
    {
        _log = log;
        _targets = targets;
        _roster = roster;
        _config = config;
        _triggerOn = triggerOn;
    }

    /// <summary>Raised once per effect let through, on the thread that fired it.</summary>
    public event Action<ActivationEvent>? Activated;

    /// <summary>Whether the effect can run on this slot (its files can reach it).</summary>
    public bool CanRun(EffectDefinition effect, TargetSlot slot) => _targets.CanRun(effect, slot);

    /// <summary>Fires one effect; returns the slots it went to, empty when it did not fire.</summary>
    public IReadOnlyList<TargetSlot> Fire(EffectDefinition effect, TargetSlot target, ActivationSource source,
        string instigator, int amount, DeliveryReceipt? receipt = null, TimeSpan? duration = null,
        bool bypassCompatibility = false)
        => Fire([effect], target, source, instigator, amount, receipt, duration, bypassCompatibility);

    /// <summary>Fires several effects at the same slots, in the order given; a slot is kept only
    /// where every one of them can run, unless compatibility is bypassed.</summary>
    public IReadOnlyList<TargetSlot> Fire(List<EffectDefinition> effects, TargetSlot target, ActivationSource source,
        string instigator, int amount, DeliveryReceipt? receipt = null, TimeSpan? duration = null,
        bool bypassCompatibility = false)
    {
        if (effects.Count == 0) return [];
        var names = string.Join(", ", effects.Select(e => e.DisplayName));
        if (!_triggerOn(source))
        {
            _log.Info($"   ↳ {names} not fired: {source} triggers are off.");
            return [];
        }

        var slots = Resolve(target, slot => bypassCompatibility || effects.All(e => _targets.CanRun(e, slot)));
        if (slots.Count == 0)
        {
            _log.Info($"   ↳ {names} not fired: nobody who can take it is online for {_roster.NameFor(target)}.");
            return [];
        }

        foreach (var slot in slots) _targets.MarkHit(slot);
        _log.Event($"▶ {names} → {string.Join(", ", slots.Select(_roster.NameFor))} ({source}{(instigator.Length > 0 ? ", " + instigator : "")})");
        foreach (var effect in effects)
            Activated?.Invoke(new ActivationEvent(effect, slots, source, instigator, amount, duration, receipt));
        return slots;
    }

    /// <summary>Fires what a reward or a widget names: an effect id, or a selector that expands to
    /// every enabled effect or a random roll of them.</summary>
    public IReadOnlyList<TargetSlot> FireMapping(string effectId, TargetSlot target, ActivationSource source,
        string instigator, int amount = 0, DeliveryReceipt? receipt = null)
    {
        var config = _config();
        var effects = EffectCatalog.Expand(effectId, config.DisabledEffectIds, config.AllowInputInjection);
        if (effects.Count == 0)
        {
            _log.Warn($"   ↳ \"{effectId}\" names no effect that can run.");
            return [];
        }
        return Fire(effects.ToList(), target, source, instigator, amount, receipt);
    }

    /// <summary>The concrete slots a target means right now, among those online that pass
    /// <paramref name="fits"/>.</summary>
    private IReadOnlyList<TargetSlot> Resolve(TargetSlot target, Func<TargetSlot, bool> fits)
    {
        if (target.IsConcrete())
            return _targets.IsOnline(target) && fits(target) ? [target] : [];

        var spared = target.Excluded();
        if (target.IsEveryone())
            return _targets.OnlineSlots().Where(s => s != spared && fits(s)).ToList();

        return _targets.PickRandom(where: s => s != spared && fits(s)) is { } picked ? [picked] : [];
    }
}

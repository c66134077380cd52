/*
 * Turns incoming donation events into overlay announcements and queued paid effects, and builds
 * the priced effect and player menu that is published two seconds after the last change. At
 * startup it loads the streamer's own effects into the catalog, turns retired built-in effects
 * into own effects with their settings and reward mappings, and then applies defaults for
 * built-ins it has not seen before. Adding, renaming and deleting own effects update Config, the
 * catalog and the Plan together, then save and raise change events. Older per-game match-stat
 * feeds are refreshed by a timer only while a page uses them, and a per-game in-flight flag is
 * shared under one lock with each refresh task and the account-change handler.
 */
using System.IO;
using System.Globalization;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Rewards;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService
{
    /// <summary>
    /// Raised after an own effect is added, renamed or deleted.
    /// </summary>
    public event Action? CustomEffectsChanged;

    /// <summary>Where your own sounds are copied to.</summary>
    private static string SoundsDirectory => Path.Combine(LanlevanPaths.DataDirectory, "sounds");

    /// <summary>
    /// Announcing and queueing are separate steps: a donation marked shown skips the feed, the log
    /// and remembering, but its effects are still queued unless its id is already in the run set.
    /// </summary>
    private void OnDonation(JsonElement d)
    {
        // The amount arrives in cents, and a missing, non-number or non-integer value gives 0, so
        // 1250 becomes 12.5m.
        var cents = d.TryGetProperty("amountCents", out var a) && a.ValueKind == JsonValueKind.Number
                    && a.TryGetInt64(out long c) ? c : 0L;
        // A currency that is missing or not a string becomes EUR, and any other value is
        // upper-cased.
        string currency = (d.TryGetProperty("currency", out var cur) && cur.ValueKind == JsonValueKind.String
            ? cur.GetString() : null)?.ToUpperInvariant() ?? "EUR";
        decimal amount = cents / 100m;

        string? id = Str(d, "id");
        string? name = Str(d, "name");
        // When a "tokens" object is present, the amount is shown in that unit instead of money,
        // using "tokens" if the unit has no name: 1250 cents named "gems" displays "12.5 gems".
        string? tier = d.TryGetProperty("tokens", out var t) && t.ValueKind == JsonValueKind.Object
            ? Str(t, "name") ?? "tokens" : null;
        string display = tier is not null
            ? amount.ToString("0.##", CultureInfo.InvariantCulture) + " " + tier
            : Money(amount, currency);

        // Only a literal JSON true counts as shown.
        bool shown = d.TryGetProperty("shown", out var s) && s.ValueKind == JsonValueKind.True;

        var effects = new List<(string Id, string Name, TargetSlot Slot)>();
        if (d.TryGetProperty("effects", out var e) && e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray())
            {
                if (x.ValueKind != JsonValueKind.Object) continue;
                string? eid = Str(x, "id");
                if (eid is null) continue;
                // The target must be an integer that names one of the concrete slots; anything
                // else, including a missing target or an out-of-set 99, falls back to
                // EveryoneOthers (every companion).
                var slot = x.TryGetProperty("target", out var tg) && tg.ValueKind == JsonValueKind.Number
                           && tg.TryGetInt32(out int ti) && TargetSlotExtensions.AllConcreteSlots.Contains((TargetSlot)ti)
                    ? ti : (int)TargetSlot.EveryoneOthers;
                effects.Add((eid, Str(x, "name") ?? eid, (TargetSlot)slot));
            }

        var names = new JsonArray();
        // The feed lists each effect name once, while the queue below keeps every bought entry,
        // duplicates included.
        foreach (var n in effects.Select(b => b.Name).Distinct())
            names.Add(n);
        var donation = new JsonObject
        {
            ["type"] = "donation",
            ["id"] = id,
            ["name"] = name,
            ["message"] = Str(d, "message"),
            ["amount"] = amount,
            ["currency"] = currency,
            ["display"] = display,
            ["tokens"] = tier,
            ["effects"] = names,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        if (!shown)
        {
            Widget.SendEvent(DonationsFeed, donation, allowed: null);
            Log.Info($"Donation: {display} from {name ?? "someone anonymous"}.");
            // A donation without an id cannot be remembered, and it is never queued either.
            if (id is not null)
                RememberDonation(id, name, display,
                    effects.Select(b => (b.Name, b.Slot)).ToList(), donation);
        }

        // The run-set check stops the effects of an already handled donation id from firing again.
        if (id is null || effects.Count == 0) return;
        lock (_donationEffectsRun)
            if (_donationEffectsRun.Contains(id)) return;
        QueueDonationEffects(id, name, display, amount,
            effects.Select(b => (b.Id, b.Slot)).ToList(), test: false);
    }

    /// <summary>
    /// The price of an effect on the donations page; no price or zero takes it off.
    /// </summary>
    public void SetDonationPrice(EffectDefinition effect, decimal? euros)
    {
        // A positive price is rounded to cents and then clamped to 1..10000, so 0.4 becomes 1.00
        // and 12345.678 becomes 10000. Null, zero or negative removes the price, and nothing is
        // saved if there was no price to remove.
        if (euros is > 0m)
            Config.EffectDonationPrices[effect.Id] = decimal.Clamp(decimal.Round(euros.Value, 2), 1m, 10000m);
        else if (!Config.EffectDonationPrices.Remove(effect.Id)) return;
        SaveConfig();
    }

    /// <summary>Republished two seconds after the last change - clicking through a page should not hit the site per click.</summary>
    private void ScheduleDonationMenu()
    {
        // Each call restarts the one-shot timer, so a burst of changes publishes once; before the
        // timer exists, the call does nothing.
        _menuTimer?.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Effects are ordered by ordinal id so the output is stable. An effect is listed only if it is
    /// priced above zero, not excluded or disabled, still in the catalog, and, when it injects
    /// input, only while input injection is allowed.
    /// </summary>
    private JsonObject BuildDonationMenu()
    {
        var effects = new JsonArray();
        foreach (var (id, euros) in Config.EffectDonationPrices.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (euros <= 0m || Config.ExcludedFromDonations.Contains(id)) continue;
            if (Config.DisabledEffectIds.Contains(id)) continue;
            EffectDefinition? def = EffectCatalog.Find(id);
            if (def is null) continue;
            if (def.InjectsInput && !Config.AllowInputInjection) continue;
            effects.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = new JsonObject
                {
                    ["en"] = def.NameIn(Language.English),
                    ["ru"] = def.NameIn(Language.Russian),
                },
                ["priceCents"] = (int)Math.Round(euros * 100m, MidpointRounding.AwayFromZero),
                ["conflict"] = def.Conflict,
                ["seconds"] = (int)Math.Round(DurationFor(def).TotalSeconds),
                ["icon"] = DonationIcons.For(def),
                ["squad"] = !Config.DonationStreamerOnly.Contains(id),
            });
        }

        var players = new JsonArray();
        // The enabled roster slots are listed except the all-companions group, each with its
        // current online state.
        foreach (var slot in Roster.Slots.Where(s => s.Enabled && s.Slot != TargetSlot.EveryoneOthers))
            players.Add(new JsonObject
            {
                ["slot"] = (int)slot.Slot,
                ["name"] = Roster.NameFor(slot.Slot),
                ["online"] = Targets.IsOnline(slot.Slot),
            });

        return new JsonObject
        {
            ["armed"] = TriggersArmed && Config.Triggers.Donations,
            ["effects"] = effects,
            ["players"] = players,
        };
    }

    /// <summary>
    /// Two invariant decimals are used, with a symbol prefix for three currencies and the code as a
    /// suffix for others: 12.5 USD gives "$12.50", 12.5 CHF gives "12.50 CHF".
    /// </summary>
    private static string Money(decimal amount, string currency)
    {
        string value = amount.ToString("0.00", CultureInfo.InvariantCulture);
        return currency switch
        {
            "EUR" => "€" + value,
            "USD" => "$" + value,
            "GBP" => "£" + value,
            _ => value + " " + currency,
        };
    }

    private void SetDonationsState(string state)
    {
        // A repeat of the current state is a no-op, so the feed and DonationsChanged fire only on
        // real transitions.
        if (_donationsState == state) return;
        _donationsState = state;
        Widget.SetFeed(DonationsFeed, new JsonObject { ["state"] = state });
        DonationsChanged?.Invoke();
    }
}

/// <summary>
/// The effects you make yourself, kept in the catalog under their own ids.
/// </summary>
public sealed partial class HubService
{
    private void PrepareEffects()
    {
        // Null entries and those without an own-effect id are dropped before the catalog is set,
        // so the migration sees only valid own effects.
        Config.CustomEffects.RemoveAll(c => c is null || !CustomEffect.IsCustomId(c.Id));
        EffectCatalog.SetCustom(Config.CustomEffects);
        // The non-short-circuit | runs both steps even when the migration already changed
        // something, and then Config and Plan are saved once.
        if (MigrateRemovedEffects() | ApplyEffectDefaults())
        {
            JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
            JsonStore.Save(LanlevanPaths.HubRewardPlanFile, Plan);
        }
        PreparePresets();
    }

    /// <summary>
    /// With no known list yet, a completed setup treats every current built-in except NewIn120 as
    /// known, and a new setup starts empty. Each built-in not yet known is then recorded, and it is
    /// disabled if it is not on by default. A later run meets it as known, so a built-in the user
    /// turned on is not disabled again.
    /// </summary>
    private bool ApplyEffectDefaults()
    {
        bool changed = false;
        if (Config.KnownEffectIds is null)
        {
            Config.KnownEffectIds = Config.SetupCompleted
                ? EffectCatalog.Builtin.Select(e => e.Id).Except(NewIn120).ToList()
                : [];
            changed = true;
        }
        foreach (var effect in EffectCatalog.Builtin)
        {
            if (Config.KnownEffectIds.Contains(effect.Id)) continue;
            Config.KnownEffectIds.Add(effect.Id);
            changed = true;
            if (!effect.OnByDefault && !Config.DisabledEffectIds.Contains(effect.Id))
                Config.DisabledEffectIds.Add(effect.Id);
        }
        return changed;
    }

    /// <summary>
    /// A retired built-in is kept as an own effect only when its record allows it, the user knew
    /// it, and it was not disabled. Rewards using it are remapped, and afterwards every setting
    /// under the old id is forgotten.
    /// </summary>
    private bool MigrateRemovedEffects()
    {
        bool changed = false;
        foreach (var (id, removed) in EffectCatalog.Removed)
        {
            // The duration is the user's positive override, or else the retired default.
            int seconds = Config.EffectDurations.TryGetValue(id, out int set) && set > 0 ? set : removed.Seconds;
            // With no known list, "known" is inferred the same way ApplyEffectDefaults fills it.
            bool known = Config.KnownEffectIds is { } ids
                ? ids.Contains(id)
                : Config.SetupCompleted && !NewIn120.Contains(id);
            bool keep = removed.Kept && known && !Config.DisabledEffectIds.Contains(id);
            CustomEffect? own = null;
            if (keep)
            {
                own = FindOrMake(removed.ToCustom(id, seconds));
                CarrySettings(id, own.Id, removed);
                changed = true;
                Log.Info("\"" + own.NameIn(Strings.Current)
                         + "\" is your own effect now: built-in effects for single keys moved to presets in 1.3.1.");
            }
            foreach (var entry in Plan.Entries.Where(e => e.EffectId == id))
            {
                // A reward that takes its target from input is only warned about when no own
                // effect was kept; it keeps the old id.
                if (entry.TargetFromInput && own is null)
                {
                    Log.Warn("The reward \"" + entry.Title + "\" was for an effect taken out of lanlevan. "
                             + (Config.RewardMode == RewardAutoMode.AutoManage
                                 ? "lanlevan deletes it at the next sync."
                                 : "Delete it in the Twitch dashboard; until then its redemptions are refunded."));
                }
                else
                {
                    // A reward with a fixed target gets an own effect even when the effect was not
                    // kept, so that reward still fires.
                    own ??= FindOrMake(removed.ToCustom(id, seconds));
                    entry.EffectId = own.Id;
                    changed = true;
                    if (!entry.TargetFromInput)
                        Log.Info($"The reward \"{entry.Title}\" now fires \"{own.NameIn(Strings.Current)}\", "
                                 + "your own effect - the built-in one it used was taken out of lanlevan.");
                }
            }
            changed |= Forget(id);
        }
        if (changed)
            EffectCatalog.SetCustom(Config.CustomEffects);
        return changed;
    }

    /// <summary>
    /// An equal existing effect is reused, so the same retired effect migrated again does not
    /// duplicate; otherwise the wanted effect gets a fresh id and is added.
    /// </summary>
    private CustomEffect FindOrMake(CustomEffect wanted)
    {
        var existing = Config.CustomEffects.FirstOrDefault(c => c.SameAs(wanted));
        if (existing is not null) return existing;
        wanted.Id = CustomEffect.NewId();
        Config.CustomEffects.Add(wanted);
        return wanted;
    }

    /// <summary>
    /// Settings are copied onto the new id without overwriting any it already has. The cost falls
    /// back to the retired default when the user set none and that default is positive.
    /// </summary>
    private void CarrySettings(string from, string to, RemovedEffect was)
    {
        CopySetting(Config.EffectDurations, from, to);
        CopySetting(Config.EffectCooldowns, from, to);
        CopySetting(Config.EffectDonationPrices, from, to);
        CopySetting(Config.EffectDonationCooldowns, from, to);
        if (Config.EffectCosts.TryGetValue(from, out int cost))
            Config.EffectCosts.TryAdd(to, cost);
        else if (was.Cost > 0)
            Config.EffectCosts.TryAdd(to, was.Cost);
        Copy(Config.ExcludedFromVoting, from, to);
        Copy(Config.ExcludedFromRewards, from, to);
        Copy(Config.ExcludedFromDonations, from, to);
        Copy(Config.DonationStreamerOnly, from, to);
        Copy(Config.RefundedRewards, from, to);
        Copy(Config.Voting.EnabledEffectIds, from, to);

        static void Copy(List<string> list, string from, string to)
        {
            if (list.Contains(from) && !list.Contains(to))
                list.Add(to);
        }
    }

    /// <summary>
    /// Uses | instead of || so every collection drops the id; the result is true if any of them
    /// held it.
    /// </summary>
    private bool Forget(string id) =>
        (Config.KnownEffectIds?.Remove(id) ?? false)
        | Config.DisabledEffectIds.Remove(id)
        | Config.EffectDurations.Remove(id)
        | Config.EffectCosts.Remove(id)
        | Config.EffectCooldowns.Remove(id)
        | Config.EffectDonationPrices.Remove(id)
        | Config.ExcludedFromVoting.Remove(id)
        | Config.ExcludedFromRewards.Remove(id)
        | Config.ExcludedFromDonations.Remove(id)
        | Config.EffectDonationCooldowns.Remove(id)
        | Config.DonationStreamerOnly.Remove(id)
        | Config.RefundedRewards.Remove(id)
        | Config.Voting.EnabledEffectIds.Remove(id);

    public CustomEffect AddCustomEffect(CustomEffect effect, out bool existed)
    {
        // File-based effects are always added as new. Any other effect returns an equal existing
        // one with existed set to true and saves nothing.
        if (!effect.UsesFile)
        {
            var same = Config.CustomEffects.FirstOrDefault(c => c.SameAs(effect));
            if (same is not null)
            {
                existed = true;
                return same;
            }
        }
        existed = false;
        effect.Id = CustomEffect.NewId();
        Config.CustomEffects.Add(effect);
        EffectCatalog.SetCustom(Config.CustomEffects);
        Log.Info("Added your effect \"" + effect.NameIn(Strings.Current) + "\".");
        SaveConfig();
        CustomEffectsChanged?.Invoke();
        return effect;
    }

    public void RenameCustomEffect(string id, string name)
    {
        var effect = Config.CustomEffects.FirstOrDefault(c => c.Id == id);
        // A file-based effect is not renamed here.
        if (effect is null || effect.UsesFile) return;
        // Control characters are stripped and the name is trimmed; an empty name becomes null, and
        // a name over 45 characters is cut to 45. The Russian name is also cleared.
        string clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        effect.Name = clean.Length == 0 ? null : clean.Length <= 45 ? clean : clean[..45];
        effect.NameRu = null;
        EffectCatalog.SetCustom(Config.CustomEffects);
        Log.Info("Your effect is called \"" + effect.NameIn(Strings.Current) + "\" now.");
        SaveConfig();
        CustomEffectsChanged?.Invoke();
    }

    public void DeleteCustomEffect(string id)
    {
        var effect = Config.CustomEffects.FirstOrDefault(c => c.Id == id);
        if (effect is null) return;
        // The running effect is stopped before it leaves Config and the catalog and its settings
        // are forgotten.
        Engine.Stop(id);
        Config.CustomEffects.Remove(effect);
        EffectCatalog.SetCustom(Config.CustomEffects);
        Forget(id);
        // Only fixed-target rewards are unmapped; input-target rewards keep the deleted id.
        foreach (var entry in Plan.Entries.Where(e => e.EffectId == id && !e.TargetFromInput))
        {
            entry.EffectId = "";
            Log.Warn("The reward \"" + entry.Title + "\" fired the effect you deleted, so it is not mapped to anything now.");
        }
        // The active preset is captured again after the removal.
        CaptureActivePreset();
        DeleteUnusedSounds([effect]);
        Log.Info("Deleted your effect \"" + effect.NameIn(Strings.Current) + "\".");
        SavePlan();
        SaveConfig();
        RewardsChanged?.Invoke();
        CustomEffectsChanged?.Invoke();
    }

    /// <summary>Copies a sound file into your sounds folder under a new name and returns where it went.</summary>
    public static string ImportSound(string path)
    {
        Directory.CreateDirectory(SoundsDirectory);
        // The file name is 12 hex characters from a new GUID plus the lower-cased extension, so
        // "Boom.WAV" ends in ".wav". File.Copy throws if the source is missing.
        string target = Path.Combine(SoundsDirectory, Guid.NewGuid().ToString("N")[..12]
                                                      + Path.GetExtension(path).ToLowerInvariant());
        File.Copy(path, target);
        return target;
    }
}

/*
  FACEIT stats for widgets that read the older per-game feeds, fetched through
  the site account while a page uses them.
*/
public sealed partial class HubService
{
    /// <summary>
    /// Each game's state is (time of the last refresh start, refreshing flag 0 or 1), and
    /// DateTime.MinValue makes a refresh due at once.
    /// </summary>
    private void WireLegacyFaceitFeeds()
    {
        foreach (var (game, link) in LegacyFaceitGames)
        {
            _legacyFaceit[game] = (DateTime.MinValue, 0);
            // Each feed shows a loading placeholder until the first data arrives.
            Widget.KeepFeed("faceit-" + game, new JsonObject
            {
                ["state"] = "loading", ["game"] = game, ["link"] = link,
            });
        }

        // The timer ticks every three seconds. The time and flag are set inside the lock before
        // the refresh starts outside it, so an overlapping tick sees the flag and skips that game.
        _faceitTimer = new Timer(_ =>
        {
            foreach (var (game, link) in LegacyFaceitGames)
            {
                lock (_legacyFaceit)
                {
                    var (last, refreshing) = _legacyFaceit[game];
                    // No overlay left open on it: stop polling, refresh on next open.
                    if (!Widget.AnyPageUses("faceit-" + game))
                    {
                        // Resetting the time makes the first tick after a page reopens the feed
                        // refresh it, and keeping the flag lets an in-flight refresh still clear
                        // it.
                        _legacyFaceit[game] = (DateTime.MinValue, refreshing);
                        continue;
                    }
                    // Skips a game whose refresh is still running or whose LegacyFaceitEvery
                    // interval has not passed since the last start.
                    if (refreshing == 1 || DateTime.UtcNow - last < LegacyFaceitEvery) continue;
                    _legacyFaceit[game] = (DateTime.UtcNow, 1);
                }
                _ = RefreshLegacyFaceitAsync(game, link);
            }
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));

        // An account change marks every game due and leaves in-flight flags as they are.
        Account.Changed += () =>
        {
            lock (_legacyFaceit)
                foreach (string g in _legacyFaceit.Keys.ToList())
                    _legacyFaceit[g] = (DateTime.MinValue, _legacyFaceit[g].Refreshing);
        };
    }

    private async Task RefreshLegacyFaceitAsync(string game, string link)
    {
        try
        {
            var r = await SiteDataAsync("faceit", new JsonObject
            {
                ["game"] = game,
                ["matches"] = 30,
            }, CancellationToken.None);
            // The site's state and stale values come first, then the fields of its data object are
            // copied on top and overwrite same-named keys, game and link included.
            var data = new JsonObject
            {
                ["state"] = r["state"]?.DeepClone(), ["game"] = game, ["link"] = link,
                ["stale"] = r["stale"]?.DeepClone(),
            };
            if (r["data"] is JsonObject body)
                foreach (var kv in body)
                    data[kv.Key] = kv.Value?.DeepClone();
            Widget.SetFeed("faceit-" + game, data);
        }
        catch (Exception ex)
        {
            Log.Warn("Could not read FACEIT " + game + " stats for widgets: " + ex.Message);
        }
        finally
        {
            // The flag is always cleared, even on failure. The start time stays, so a failed fetch
            // waits a full interval before it is tried again.
            lock (_legacyFaceit)
                _legacyFaceit[game] = (_legacyFaceit[game].Last, 0);
        }
    }
}

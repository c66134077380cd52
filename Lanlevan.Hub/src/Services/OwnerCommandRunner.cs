/*
 * Turns an owner's typed words into one of four outcomes: stop everything locally, refuse, fire an
 * effect through the activation pipeline, or report that it fired but can't run on some players.
 * Run logs the command and turns any exception into a "failed" answer. Execute checks, in order:
 * "stop", the main switch, the effect name, then the players and duration. Only then does it fire
 * with the compatibility check bypassed. The result's code string ("fired", "target_offline", …)
 * lets the caller tell the cases apart, and the text is what the owner sees.
 */
using System.Text.RegularExpressions;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Activation;

namespace Lanlevan.Hub.Services;

/// <summary>
/// The streamer's own commands, typed into the adminpanel by people they've signed in there:
/// "stop", or an effect by name or number followed by players and a duration. The effect is sent
/// to whoever was named even where its files can't run; the answer then says so.
/// </summary>
public sealed class OwnerCommandRunner
{
    /// <summary>
    /// Matches a whole word such as "30s", "5M" or "2h": digits, then a single unit letter, in any
    /// case.
    /// </summary>
    private static readonly Regex DurationPattern = new(@"^(\d+)(s|m|h)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly AppLog log;
    private readonly ActivationPipeline pipeline;
    /// <summary>
    /// Wired in by the caller; each delegate is invoked fresh per command, so the switch state and
    /// the player list are read at the moment the command runs.
    /// </summary>
    private readonly Action stopAll;
    private readonly Func<bool> armed;
    private readonly Func<string, TargetSlot?> findPlayer;
    private readonly Func<TargetSlot, string> nameFor;
    /// <summary>
    /// Called with a message key, the owner's name and a success flag when Execute stops everything
    /// or ends without firing; a fired effect reaches the dock's history through the pipeline.
    /// </summary>
    private readonly Action<string, string, bool> note;

    public OwnerCommandRunner(AppLog log, ActivationPipeline pipeline, Action stopAll, Func<bool> armed,
        Func<string, TargetSlot?> findPlayer, Func<TargetSlot, string> nameFor, Action<string, string, bool> note)
    {
        this.log = log;
        this.pipeline = pipeline;
        this.stopAll = stopAll;
        this.armed = armed;
        this.findPlayer = findPlayer;
        this.nameFor = nameFor;
        this.note = note;
    }

    public OwnerCommandResult Run(string owner, string[] words)
    {
        var asTyped = string.Join(' ', words);
        log.Event($"Owner command from {owner} (admin panel): {asTyped}");
        // Any exception thrown anywhere in Execute, including inside the pipeline, becomes a
        // failed result here, so the caller always gets an answer.
        try { return Execute(owner, words); }
        catch (Exception e)
        {
            log.Error($"Owner command \"{asTyped}\" failed", e);
            note("dock.owner.failed", owner, false);
            return new OwnerCommandResult(false, "failed", "It failed on the Hub: " + e.Message);
        }
    }

    private OwnerCommandResult Execute(string owner, string[] words)
    {
        if (words.Length == 0) return new OwnerCommandResult(false, "no_such_effect", "There was no command in that.");

        // This is the exact single word "stop", and it is case-sensitive. It is checked before the
        // main switch, so stopping still works while disarmed. "Stop" or "stop all" fall through
        // to the effect lookup.
        if (words is ["stop"])
        {
            stopAll();
            log.Info("   ↳ stopped everything running on this PC.");
            note("dock.owner.stopped", owner, true);
            return new OwnerCommandResult(true, "stopped", "Stopped everything running on the streamer's PC. Players' PCs were not touched.");
        }

        // An owner command only gets through once the streamer has turned the main switch on.
        if (!armed())
        {
            log.Info("   ↳ triggers are disarmed (panic) - not firing.");
            note("dock.owner.blocked", owner, false);
            return new OwnerCommandResult(false, "main_switch_off", "Not fired: the streamer's main switch is off.");
        }

        // effectWords is how many leading words named the effect. The rest are handed to Parse as
        // players and durations.
        var effect = FindEffect(words, out var effectWords);
        if (effect is null)
        {
            log.Warn("   ↳ no effect by that name or number.");
            note("dock.owner.noEffect", owner, false);
            return new OwnerCommandResult(false, "no_such_effect", "Not fired: no effect called \"" + string.Join(' ', words) + "\".");
        }

        Parse(words[effectWords..], out var duration, out var target, out var unknownWord);

        // A duration only applies to effects that have a positive default duration. For an effect
        // whose DefaultDuration is zero, "5m" is dropped and the effect fires with no length. "0s"
        // is also treated as no duration.
        if (effect.DefaultDuration <= TimeSpan.Zero || duration is null || duration <= TimeSpan.Zero) duration = null;

        if (unknownWord is not null)
        {
            log.Warn($"   ↳ \"{unknownWord}\" is not a player or a duration - not firing.");
            note("dock.owner.unknownTarget", owner, false);
            return new OwnerCommandResult(false, "unknown_target",
                effect.DisplayName + " not fired: \"" + unknownWord + "\" is not a player or a duration.");
        }

        // The owner's command goes to exactly who they named; where the effect's files can't run,
        // the answer says so afterwards instead of the Hub refusing up front.
        var slots = pipeline.Fire(effect, target, ActivationSource.Owner, owner, 0, null, duration, bypassCompatibility: true);

        if (slots.Count == 0)
        {
            note("dock.owner.offline", owner, false);
            // An empty slot list means nobody received it. If a specific target was named, the
            // answer uses its name; otherwise no one was online at all.
            var reason = target.IsConcrete() ? $"{nameFor(target)} is offline" : "nobody is online";
            return new OwnerCommandResult(false, "target_offline", effect.DisplayName + " not fired: " + reason + ".");
        }

        var who = string.Join(", ", slots.Select(nameFor));
        // Runnability is checked per slot only after firing. The effect has already been sent, so
        // this answer reports false while still naming where it couldn't play.
        var cannotRun = slots.Where(s => !pipeline.CanRun(effect, s)).ToList();
        if (cannotRun.Count > 0)
        {
            return new OwnerCommandResult(false, "cannot_run_there",
                effect.DisplayName + " plays files that can't reach " + string.Join(", ", cannotRun.Select(nameFor)) + ", so nothing happened there.");
        }

        var length = duration is TimeSpan d ? $" for {d.TotalSeconds:0}s" : "";
        // Any recipient other than the streamer's own Hub slot gets the caveat. A fire at the Hub
        // alone gets none.
        var caution = slots.Any(s => s != TargetSlot.Streamer)
            ? " Players confirm on their own, so a refusal only shows in the Hub's log."
            : "";
        return new OwnerCommandResult(true, "fired", $"Fired {effect.DisplayName}{length} at {who}.{caution}");
    }

    // Players and a duration can come in any order; the first word that is neither is left for the
    // caller to turn into a refusal - a command is not the place to guess what the owner meant.
    private void Parse(string[] words, out TimeSpan? duration, out TargetSlot target, out string? unknownWord)
    {
        // With no player word, the target defaults to the Hub.
        duration = null;
        target = TargetSlot.Streamer;
        unknownWord = null;

        // Later words overwrite earlier ones. For "10s 20s bob alice", the duration is 20s and the
        // target is alice, if both names resolve.
        foreach (var word in words)
        {
            var match = DurationPattern.Match(word);
            if (match.Success)
            {
                var n = int.Parse(match.Groups[1].Value);
                // Group 2 is a single unit letter, lowered here so that "H", "M" and "S" behave
                // like their lowercase forms.
                duration = match.Groups[2].Value[0].ToString().ToLowerInvariant() switch
                {
                    "h" => TimeSpan.FromHours(n),
                    "m" => TimeSpan.FromMinutes(n),
                    _ => TimeSpan.FromSeconds(n),
                };
                continue;
            }

            switch (word.ToLowerInvariant())
            {
                // These words select every player or a random one, and they are checked before
                // player names.
                case "all" or "everyone":
                    target = TargetSlot.Everyone;
                    continue;
                case "random":
                    target = TargetSlot.Random;
                    continue;
            }

            // Only reached for a word that is neither a duration nor a keyword.
            if (findPlayer(word) is TargetSlot slot) { target = slot; continue; }

            // ??= keeps the first unrecognised word, so the refusal names where parsing first went
            // wrong.
            unknownWord ??= word;
        }
    }

    // An effect's number in the catalog, or the longest run of leading words that names one.
    private static EffectDefinition? FindEffect(string[] words, out int used)
    {
        var effects = EffectCatalog.All;

        // A leading number is a 1-based catalog position. For "3", effects[2] is returned. "0" or
        // a number past the end gives null, with used set to 1.
        if (int.TryParse(words[0], out var number))
        {
            used = 1;
            return number >= 1 && number <= effects.Count ? effects[number - 1] : null;
        }

        // Tries the longest prefix first and shrinks it. For ["air","horn","bob"], it tries
        // "airhornbob", then "airhorn", then "air", and the first match wins. This keeps a
        // multi-word name from being cut short.
        for (used = words.Length; used >= 1; used--)
        {
            var wanted = Squash(string.Concat(words[..used]));
            // Compares against the effect's Id and its display name in every available language,
            // all squashed the same way.
            var found = effects.FirstOrDefault(e => Squash(e.Id) == wanted
                || Strings.Available.Any(l => Squash(e.NameIn(l)) == wanted));
            if (found is not null) return found;
        }
        used = 0;
        return null;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Air-Horn", "air horn" and "AirHorn" all
    /// become "airhorn".
    /// </summary>
    private static string Squash(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

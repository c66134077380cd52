/*
 * Runs a recurring two-stage chat poll on a 250 ms timer: Tick looks at the live and
 * chat-connected state and the clock, then opens a poll, ends the current round or only refreshes
 * the countdown. A poll moves through the phases Effect, optionally Target, then Result, and back
 * to Idle. Chat messages count as votes only during Effect and Target. The winning effect goes to
 * the activation pipeline once a target is known, and the result stays up briefly. All round state
 * lives in fields guarded by _gate, and every change ends in Publish, which rebuilds Current and
 * raises StateChanged.
 */
using Lanlevan.Core.Effects;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Activation;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Targeting;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Voting;

/// <summary>
/// Runs the chat votes: every interval a poll opens on what happens, optionally followed by a
/// second poll on who gets it, and the winning effect is fired through the activation pipeline.
/// </summary>
public sealed class PollService : IDisposable
{
    /// <summary>Share of the viewers that must have voted before a round can settle early.</summary>
    private const double QuorumShare = 0.1;
    /// <summary>The quorum is never below this - one voter in a test decides nothing.</summary>
    private const int MinVotes = 3;
    /// <summary>How a round's budget is split between "what happens" and "who gets it".</summary>
    private const double FirstRoundShare = 0.6;

    private readonly AppLog _log;
    private readonly SlotRoster _roster;
    private readonly TargetRegistry _targets;
    private readonly ActivationPipeline _pipeline;
    private readonly ChatClient _chat;
    private readonly Func<HubConfig> _config;
    private readonly Func<bool> _live;
    private readonly Func<int> _viewers;
    private readonly Timer _timer;
    private readonly Lock _gate = new();
    /// <summary>
    /// One entry per chat user ID, holding the option number they last chose, so a changed vote
    /// replaces the old one instead of adding to the count.
    /// </summary>
    private readonly Dictionary<string, int> _votes = new(StringComparer.Ordinal);
    /// <summary>
    /// Options are numbered from 1 in the order built, and those numbers are what chat types.
    /// </summary>
    private List<VoteOption> _options = [];

    private PollPhase _phase;
    private DateTimeOffset _pollStart;
    private DateTimeOffset _roundStart;
    private DateTimeOffset _deadline;
    private DateTimeOffset _lastVoteAt;
    /// <summary>
    /// Null means a poll may open on the next idle tick that can run; going offline clears it, so
    /// the first tick back online starts a poll at once.
    /// </summary>
    private DateTimeOffset? _nextStart;
    private EffectDefinition? _chosenEffect;
    /// <summary>
    /// Voter count of the effect round, kept so it is still available to Fire after the target
    /// round has cleared _votes.
    /// </summary>
    private int _effectVotes;
    private string? _resultLine;
    private string? _resultEffectKey;
    private string? _resultTargetName;
    private List<int> _resultSlots = [];
    private int? _winnerNumber;
    /// <summary>
    /// Starts at -1 so the first countdown value always differs and gets published; BeginRound and
    /// FireAndShowResult reset it for the same reason.
    /// </summary>
    private int _lastPublishedSecond = -1;

    /// <summary>How long the result stays up once the effect has fired.</summary>
    private TimeSpan ResultTime => TimeSpan.FromSeconds(Math.Min(4, Interval.TotalSeconds / 4));

    /// <summary>How long a new poll takes to appear on screen.</summary>
    public static readonly TimeSpan AppearTime = TimeSpan.FromSeconds(0.6);
    /// <summary>How long the card takes to fade out after the result.</summary>
    public static readonly TimeSpan FadeTime = TimeSpan.FromSeconds(0.6);

    /// <summary>
    /// A round may close this long after the LAST vote (it resets on every new vote, capped by the
    /// deadline).
    /// </summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(5);
    /// <summary>Minimum round length: even a chat whose quorum is already met gets a few seconds to vote.</summary>
    private static readonly TimeSpan MinRoundTime = TimeSpan.FromSeconds(6);

    /// <summary>The current poll, or <see cref="PollState.Idle"/>. The widget polls it.</summary>
    public PollState Current { get; private set; } = PollState.Idle;

    /// <summary>Raised whenever <see cref="Current"/> changes.</summary>
    public event Action<PollState>? StateChanged;

    public PollService(AppLog log, ChatClient chat, SlotRoster roster, TargetRegistry targets,
        ActivationPipeline pipeline, Func<HubConfig> config, Func<bool> live, Func<int> viewers)
    {
        _log = log;
        _roster = roster;
        _targets = targets;
        _pipeline = pipeline;
        _config = config;
        _live = live;
        _viewers = viewers;
        _chat = chat;

        // Votes arrive on the thread that raises MessageReceived and ticks on a thread-pool timer;
        // both paths take _gate before reading or changing round state.
        chat.MessageReceived += OnChatMessage;
        // Ticks all the time; Tick decides whether a poll opens, advances or closes.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
    }

    /// <summary>Whether a poll is open.</summary>
    public bool IsRunning => _phase != PollPhase.Idle;

    /// <summary>Settings are read fresh every time so changes to them are live straight away.</summary>
    private VotingSettings Settings => _config().Voting;

    /// <summary>How often a new poll comes.</summary>
    private TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(10, Settings.IntervalSeconds));

    /// <summary>
    /// What the voting may take in total, so the poll is done before the next one is due.
    /// </summary>
    private TimeSpan GatherBudget => Interval - AppearTime - ResultTime - FadeTime - TimeSpan.FromSeconds(1);

    /// <summary>
    /// Opens a new poll with a random pick of the eligible effects - normally called by <see cref="Tick"/>.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            // Guards direct callers; Tick only calls Start when it saw the phase as Idle.
            if (_phase != PollPhase.Idle)
            {
                _log.Warn("A vote is already running.");
                return;
            }

            var candidates = EligibleEffects();
            if (candidates.Count == 0)
            {
                _log.Warn("No effects are eligible for voting - check the voting settings.");
                return;
            }

            // Never fewer than two options and never more than there are candidates: OptionCount 5
            // with 3 eligible effects gives 3 options.
            var count = Math.Clamp(Settings.OptionCount, 2, candidates.Count);
            // Random again every round.
            var picked = candidates.OrderBy(_ => Random.Shared.Next()).Take(count).ToList();
            _options = picked
                .Select((e, i) => new VoteOption(i + 1, e.DisplayName, e.Id, null, e.NameKey))
                .ToList();

            _pollStart = DateTimeOffset.UtcNow;
            // The next poll is timed from this poll's opening, not from its end, so polls keep a
            // steady rhythm.
            _nextStart = _pollStart + Interval;
            _chosenEffect = null;

            // Only when a second vote on the target will follow is the budget split;
            // otherwise the whole budget goes to this vote.
            var willAskTarget = Settings.TargetMode == VoteTargetMode.Poll
                && _targets.OnlineSlots().Count >= 2;
            // With a 60 s interval, ResultTime is min(4, 15) = 4 s and GatherBudget is 60 - 0.6 -
            // 4 - 0.6 - 1 = 53.8 s, so a target vote leaves the effect round 32.28 s.
            BeginRound(PollPhase.Effect, willAskTarget
                ? GatherBudget * FirstRoundShare
                : GatherBudget);
        }

        Publish();
        _log.Info($"Vote open: what happens? ({_options.Count} options)");
    }

    /// <summary>Cancels the current round without applying an effect.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_phase == PollPhase.Idle) return;
            // Cancel publishes and logs only when a round really was running.
            ResetToIdle();
        }
        Publish();
        _log.Info("Vote cancelled.");
    }

    /// <summary>Everything a round changes about itself, cleared.</summary>
    private void ResetToIdle()
    {
        _phase = PollPhase.Idle;
        _votes.Clear();
        _options = [];
        _chosenEffect = null;
        _resultLine = null;
        _resultEffectKey = null;
        _resultTargetName = null;
        _resultSlots = [];
        _winnerNumber = null;
    }

    /// <summary>The effects people are allowed to vote for right now.</summary>
    private List<EffectDefinition> EligibleEffects()
    {
        var config = _config();
        var allowed = config.Voting.EnabledEffectIds;
        // An empty EnabledEffectIds list allows the whole catalog; the remaining filters can still
        // remove effects from it.
        return EffectCatalog.All
            .Where(e => allowed.Count == 0 || allowed.Contains(e.Id))
            .Where(e => !e.InjectsInput || config.AllowInputInjection)
            .Where(e => !config.DisabledEffectIds.Contains(e.Id))
            .Where(e => !config.ExcludedFromVoting.Contains(e.Id))
            .ToList();
    }

    /// <summary>
    /// Starts counting for one of the two rounds. <paramref name="length"/> is how long the
    /// counting may take starting from now.
    /// </summary>
    private void BeginRound(PollPhase phase, TimeSpan length)
    {
        _phase = phase;
        _votes.Clear();
        _roundStart = DateTimeOffset.UtcNow;
        _lastVoteAt = _roundStart;
        // The deadline is a hard cap; Settled can end the round earlier.
        _deadline = _roundStart + length;
        _lastPublishedSecond = -1;
    }

    // ---------------------------------------------------------------- voting in

    private void OnChatMessage(ChatMessage message)
    {
        if (message.FromOtherChannel) return;

        lock (_gate)
        {
            // Votes are taken for the currently open round only.
            if (_phase is not (PollPhase.Effect or PollPhase.Target)) return;
            // Accepts a bare number with optional leading '!' or '#' characters and surrounding
            // spaces, such as "!2" or " #3 ".
            if (!int.TryParse(message.Text.Trim().TrimStart('!', '#'), out var number)) return;
            // Numbers that match no current option are ignored, so a vote left over from the
            // effect round cannot count in the target round unless that number exists there too.
            if (_options.All(o => o.Number != number)) return;
            // Repeating the same choice changes nothing and does not reset the settle timer or
            // trigger a publish.
            if (_votes.TryGetValue(message.UserId, out var mine) && mine == number) return;

            _votes[message.UserId] = number;
            // Each new or changed vote restarts the SettleTime wait in Settled.
            _lastVoteAt = DateTimeOffset.UtcNow;
        }

        Publish();
    }

    // ---------------------------------------------------------------- rounds

    private void Tick()
    {
        var live = _live();
        // A vote only runs while live and connected to chat.
        var canRun = live && _chat.IsConnected;
        var now = DateTimeOffset.UtcNow;
        bool startNow = false;
        bool advance = false;
        bool give = false;

        lock (_gate)
        {
            // Going offline or losing chat cancels a running round through Cancel, without firing
            // anything.
            if (!canRun)
            {
                // Counting that has already begun is over; nothing restarts while offline.
                _nextStart = null;
                give = _phase != PollPhase.Idle;
            }
            else if (_phase == PollPhase.Idle)
            {
                // On the first idle tick that can run, _nextStart is still null, so a poll opens
                // immediately.
                _nextStart ??= now;
                startNow = now >= _nextStart.Value;
                // Set here as well, so a Start that returns early because no effects are eligible
                // is retried one interval later, not on every tick.
                if (startNow) _nextStart = now + Interval;
            }
            else
            {
                // The result stays up until its deadline; a voting round may also end early once settled.
                advance = now >= _deadline
                    || (_phase != PollPhase.Result && Settled(now));
            }
        }

        // The decisions are acted on after the lock is released, because Cancel, Start and
        // EndRound take _gate themselves.
        if (give) { Cancel(); return; }
        if (startNow) { Start(); return; }
        if (advance) { EndRound(); return; }
        PublishIfSecondChanged();
    }

    /// <summary>
    /// True once the round can end: enough people have voted, nobody has changed their mind for
    /// a few seconds, and the round has had a minimum of life.
    /// </summary>
    private bool Settled(DateTimeOffset now)
    {
        // With 250 viewers the quorum is ceil(25) = 25; with 12 viewers ceil(1.2) = 2 is raised to
        // MinVotes, giving 3.
        var quorum = Math.Max(MinVotes, (int)Math.Ceiling(_viewers() * QuorumShare));
        return _votes.Count >= quorum
            && now - _lastVoteAt >= SettleTime
            && now - _roundStart >= MinRoundTime;
    }

    private void EndRound()
    {
        string? opened = null;
        bool finished = false;

        lock (_gate)
        {
            switch (_phase)
            {
                case PollPhase.Effect:
                    var winner = TallyWinner();
                    if (winner is null)
                    {
                        ResetToIdle();
                        finished = true;
                        opened = "No votes - nothing happens.";
                        break;
                    }
                    _chosenEffect = EffectCatalog.Find(winner.EffectId);
                    _winnerNumber = winner.Number;
                    // Saved before BeginRound clears _votes for the target round.
                    _effectVotes = _votes.Count;
                    // A winning ID missing from the catalog ends the poll quietly, with no result
                    // shown.
                    if (_chosenEffect is null) { ResetToIdle(); finished = true; break; }

                    if (Settings.TargetMode == VoteTargetMode.All)
                    {
                        FireAndShowResult(TargetSlot.Everyone);
                        break;
                    }

                    var online = _targets.OnlineSlots();
                    // The target round gets whatever is left of the whole budget, measured from
                    // the poll's opening. With 53.8 s budget and an effect round that ran its full
                    // 32.28 s, about 22 s remain. With the minimum 10 s interval the budget is 5.3
                    // s, and only about 2.7 s would remain, so no target vote happens.
                    var remaining = _pollStart + AppearTime + GatherBudget - DateTimeOffset.UtcNow;
                    // No target vote when the mode is random, too few bots are online or time is short.
                    if (Settings.TargetMode == VoteTargetMode.Random || online.Count < 2 || remaining < MinRoundTime)
                    {
                        FireAndShowResult(TargetSlot.Random);
                        break;
                    }

                    // With three online slots the choices are 1 to 3 for the named slots and 4 for
                    // Random.
                    _options = online
                        .Select((slot, i) => new VoteOption(i + 1, _roster.NameFor(slot), null, Slot: slot))
                        .Append(new VoteOption(online.Count + 1, Strings.Get("widget.random"), null, Slot: TargetSlot.Random))
                        .ToList();
                    BeginRound(PollPhase.Target, remaining);
                    opened = $"\"{_chosenEffect.DisplayName}\" wins. Vote open: who gets it?";
                    break;

                case PollPhase.Target:
                    var picked = TallyWinner();
                    _winnerNumber = picked?.Number;
                    // A target round with no votes sends the effect to a random slot.
                    FireAndShowResult(picked?.Slot ?? TargetSlot.Random);
                    break;

                case PollPhase.Result:
                    // Reached only once the result's deadline has passed, because Tick never ends
                    // a Result round early.
                    ResetToIdle();
                    finished = true;
                    break;
            }
        }

        if (opened is not null) _log.Info(opened);
        Publish();
        if (finished) _log.Info("Vote closed.");
    }

    private void FireAndShowResult(TargetSlot slot)
    {
        var effect = _chosenEffect;
        if (effect is null) { ResetToIdle(); return; }

        // Fire runs while EndRound still holds _gate, and its returned slots are the ones the
        // result names.
        var fired = _pipeline.Fire(effect, slot, ActivationSource.ChatVote, "chat", _effectVotes);
        // An empty result still produces a line, "nobody", so the widget always has a target to
        // show.
        var names = fired.Count == 0 ? "nobody" : string.Join(", ", fired.Select(_roster.NameFor));
        _resultLine = effect.DisplayName + " → " + names;
        _resultEffectKey = effect.NameKey;
        _resultTargetName = names;
        _resultSlots = fired.Select(s => (int)s).ToList();
        _phase = PollPhase.Result;
        // Reusing _deadline lets Tick and the countdown treat the result display like a round: it
        // ends when this time passes.
        _deadline = DateTimeOffset.UtcNow + ResultTime;
        _lastPublishedSecond = -1;
    }

    /// <returns>The winner, breaking ties at random; null when nobody voted.</returns>
    private VoteOption? TallyWinner()
    {
        if (_votes.Count == 0) return null;

        // Votes {1, 1, 2, 2, 3} give counts 1→2, 2→2, 3→1, so top is 2 and options 1 and 2 are
        // tied; one is drawn at random.
        var counts = _votes.Values.GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
        var top = counts.Values.Max();
        var tied = counts.Where(kv => kv.Value == top).Select(kv => kv.Key).ToList();
        var winning = tied[Random.Shared.Next(tied.Count)];
        return _options.FirstOrDefault(o => o.Number == winning);
    }

    /// <summary>Pushes the countdown tick to the widget once a second.</summary>
    private void PublishIfSecondChanged()
    {
        lock (_gate)
        {
            if (_phase == PollPhase.Idle) return;
            // Rounds up, so 4.2 s left shows as 5 and the display reaches 0 only at the deadline.
            var seconds = (int)Math.Ceiling((_deadline - DateTimeOffset.UtcNow).TotalSeconds);
            if (seconds < 0) seconds = 0;
            if (seconds == _lastPublishedSecond) return;
            _lastPublishedSecond = seconds;
        }
        Publish();
    }

    private void Publish()
    {
        lock (_gate)
        {
            if (_phase == PollPhase.Idle)
            {
                Current = PollState.Idle;
            }
            else
            {
                // Options without votes get a count of 0 from GetValueOrDefault.
                var counts = _votes.Values.GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
                var options = _options
                    .Select(o => new PollOption(o.Number, o.Label, counts.GetValueOrDefault(o.Number), o.LabelKey))
                    .ToList();
                // Every phase has its own localized prompt line.
                var (line, key) = _phase switch
                {
                    PollPhase.Effect => ("widget.whatHappens", (string?)null),
                    PollPhase.Target => ("widget.goesTo", _chosenEffect?.NameKey),
                    _  => ("vote.result", null),
                };
                // Only the Target prompt gets a placeholder filled, with the winning effect's
                // localized name; when that effect has no NameKey, the plain text is used.
                var promptLine = key is null ? Strings.Get(line) : string.Format(Strings.Get(line), Strings.Get(key));
                var remaining = (int)Math.Ceiling((_deadline - DateTimeOffset.UtcNow).TotalSeconds);
                if (remaining < 0) remaining = 0;

                Current = new PollState(
                    _phase, promptLine, line, options,
                    SecondsRemaining: remaining, TotalVotes: _votes.Count,
                    ResultLine: _resultLine,
                    ResultEffectKey: _resultEffectKey,
                    ResultTargetName: _resultTargetName,
                    ResultSlots: _resultSlots,
                    QuestionArgKey: key,
                    WinnerNumber: _phase == PollPhase.Result ? _winnerNumber : null);
            }
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        StateChanged?.Invoke(Current);
    }

    private sealed record VoteOption(int Number, string Label, string? EffectId, TargetSlot? Slot,
        string? LabelKey = null);

    public void Dispose()
    {
        _chat.MessageReceived -= OnChatMessage;
        _timer.Dispose();
    }
}

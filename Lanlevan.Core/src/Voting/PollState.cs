/*
 * Holds one immutable snapshot of a poll as a positional record: phase, question text and key,
 * options, countdown, vote total and result details. Every field after ResultLine is optional and
 * defaults to null, and one shared Idle instance stands for the no-poll state.
 */
using System.Collections.Generic;

namespace Lanlevan.Core.Voting;

/// <summary>
/// The live poll, as the overlay shows it, minus the effects. PollHub
/// builds this and owns everything about it; this record just carries
/// it to whatever is rendering. Default is the empty, closed poll —
/// what a renderer shows before (or until) there is one to show.
/// </summary>
public sealed record PollState(
    PollPhase Phase,
    string Question,
    // The question's catalogue key, for a renderer holding the
    // built-in wording — empty for a custom question, whose
    // text travels in Question.
    string QuestionKey,
    IReadOnlyList<PollOption> Options,
    int SecondsRemaining,
    int TotalVotes,
    string? ResultLine,
    string? ResultEffectKey = null,
    string? ResultTargetName = null,
    IReadOnlyList<int>? ResultSlots = null,
    // A parameterised question's localized template, the Broadcast
    // ResultLineKey pattern: a clock renders the "{0} re-seats the
    // fruit orchard." line in its own language, re-rendering on a
    // switch; empty means the line in ResultLine is the whole story
    // (a fact count's bundle says it all).
    string? QuestionArgKey = null,
    // The trailing count a parameterised resolve appends — "on 122
    // voters." — so line and
    // tally are one designed sentence however a translation turns.
    int? WinnerNumber = null)
{
    /// <summary>
    /// Built once and returned on every read, so all callers share one instance. Its options list
    /// is the shared empty array, and the five optional result fields keep their null defaults, so
    /// a renderer finds no result.
    /// </summary>
    public static PollState Idle { get; } = new(
        PollPhase.Idle,
        "",
        "",
        System.Array.Empty<PollOption>(),
        SecondsRemaining: 0,
        TotalVotes: 0,
        ResultLine: null);
}

namespace Lanlevan.Core.Voting;

/// <summary>Where a chat vote stands: none, voting on an effect, on a target, or showing the result.</summary>
public enum PollPhase
{
    Idle,
    Effect,
    Target,
    Result,
}

/// <summary>One numbered choice of a vote and the votes it has.</summary>
public sealed record PollOption(int Number, string Label, int Votes, string? LabelKey);

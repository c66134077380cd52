/*
 * Where an activation came from. The per-source trigger switches and the dock's history read it.
 */
namespace Lanlevan.Hub.Activation;

/// <summary>What asked for an effect to fire.</summary>
public enum ActivationSource
{
    /// <summary>The streamer by hand in the Hub; no switch stops it.</summary>
    Manual,
    /// <summary>A viewer's channel-points redemption.</summary>
    ChannelPoints,
    /// <summary>The winner of a chat vote.</summary>
    ChatVote,
    /// <summary>An owner's command typed into the admin panel, sent over the relay.</summary>
    Owner,
    /// <summary>A widget's effects.fire call.</summary>
    Widget,
    /// <summary>A tip on lanlevan.gg that bought effects.</summary>
    Donation,
    /// <summary>A tip from a tip plugin.</summary>
    TipPlugin,
}

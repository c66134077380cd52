/*
 * Keeps the hub's room on one relay server, chosen from three inputs: the configured pick and
 * companion versions, the premium flag, and the shared server directory. Every move goes through
 * Reconsider, which computes Target and swaps Current under a lock, then raises Moved unless the
 * move is quiet. The directory's Changed event also triggers moves. ChooseAtStartAsync must run
 * first, since link-loss and back-to-pick moves wait for `_chosen`.
 */
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Hub.Configuration;

namespace Lanlevan.Hub.Services;

/// Decides which relay server the room is held on: the hand-picked one for Pro accounts,
/// the default one while a companion cannot follow, and otherwise the closest reachable one.
public sealed class ServerChoice
{
    /// The first companion version that can follow the room onto a server other than the default.
    public static readonly Version FollowsSince = new(1, 1, 0);

    private readonly AppLog _log;
    private readonly Func<HubConfig> _config;
    private readonly Func<bool> _premium;
    /// <summary>
    /// Stays false until the start-up choice is made, so the Changed handler only reacts to a
    /// removed or disabled server before then.
    /// </summary>
    private volatile bool _chosen;
    /// <summary>
    /// Makes reading Current, computing the target and writing Current one step, so two concurrent
    /// moves cannot both start from the same old server.
    /// </summary>
    private readonly Lock _gate = new();

    /// Whether the link to the room is currently lost.
    public Func<bool> LinkLost { get; set; } = () => false;

    public ServerChoice(AppLog log, Func<HubConfig> config, Func<bool> premium)
    {
        _log = log;
        _config = config;
        _premium = premium;
        Current = ServerDirectory.Shared.Default;
        // The cases are checked in order and at most one runs: a vanished or disabled server
        // first, then an unreachable one while the link is lost, then a return to a pick that
        // answers pings again.
        ServerDirectory.Shared.Changed += () =>
        {
            var all = ServerDirectory.Shared;
            var held = all.Find(Current.Id);
            if (held is null || !held.Enabled)
            {
                Reconsider(why: "its server is no longer on the list", closest: true);
            }
            else if (_chosen && LinkLost() && all.IsUnreachable(Current.Id))
            {
                Reconsider(why: "its server is unavailable", closest: true);
            }
            else if (_chosen && AwayFromPick && (Picked is { } pick) && all.PingOf(pick.Id) is not null)
            {
                // Leaving `closest` false is enough here, because Target returns a reachable pick
                // before it looks at distance.
                Reconsider(why: "the picked server works again");
            }
        };
    }

    /// <summary>
    /// Starts as the directory default and afterwards changes only inside Reconsider.
    /// </summary>
    public RelayServerInfo Current { get; private set; }

    /// Whether the room is somewhere other than the picked server.
    public bool AwayFromPick => HeldBy.Count == 0 && Picked is { } picked && picked.Id != Current.Id;

    /// Raised only for a move made *while* broadcasting. The first pick happens before
    /// anything is live and there is nothing to steer, so restarting then would be noise.
    public event Action<RelayServerInfo, RelayServerInfo>? Moved;

    /// Whether this account may pick at all — Pro only.
    public bool CanPick => _premium();

    /// The server chosen by hand, if the account may hold one and that server still
    /// exists. A pick that has since been removed falls back to automatic rather than
    /// leaving the app unable to start.
    public RelayServerInfo? Picked
    {
        get
        {
            // A stored pick counts only while the account is premium and the server is enabled, so
            // losing Pro turns the pick off without clearing it.
            if (!_premium()) return null;
            var s = ServerDirectory.Shared.Find(_config().ServerId);
            return s is { Enabled: true } ? s : null;
        }
    }

    /// Slots whose companion runs a version that cannot follow, ascending.
    public IReadOnlyList<int> HeldBy
        => _config().CompanionVersions.Where(e => !Follows(e.Value)).Select(e => e.Key).OrderBy(s => s).ToList();

    /// Called once before broadcasting begins. Waits briefly for the directory's first
    /// pings, then settles on a server.
    public async Task ChooseAtStartAsync()
    {
        await ServerDirectory.Shared.WaitForPingsAsync(TimeSpan.FromSeconds(4));
        // Quiet, so no Moved event fires for the first placement.
        Reconsider(why: "starting up", closest: true, quiet: true);
        _chosen = true;
    }

    /// Makes a pick and steers. Refused off Pro and for an unreachable server.
    public void Pick(string? serverId)
    {
        if (serverId is not null)
        {
            // Null means automatic and is allowed for any account.
            if (!_premium() || ServerDirectory.Shared.IsUnreachable(serverId)) return;
        }
        // Written before reconsidering because Target reads the pick back through Picked.
        _config().ServerId = serverId ?? "";
        Reconsider(why: serverId is null ? "set to automatic" : "picked by hand", closest: serverId is null);
    }

    /// Records a companion's version and, if it cannot follow, reconsiders the server.
    public void CompanionSeen(int slot, string? version)
    {
        // Stored first so that HeldBy already includes this slot when Target runs.
        _config().CompanionVersions[slot] = version ?? "";
        if (!Follows(version))
            Reconsider(why: $"the companion in slot {slot} runs {version ?? "an old build"} and cannot follow", closest: false);
    }

    public void CompanionGone(int slot)
    {
        var cfg = _config();
        var held = HeldBy.Contains(slot);
        // Remove is false for a slot that was never recorded, and nothing moves for a slot that
        // could follow or while another holder remains. For example, with slots 1 and 3 both old,
        // dropping 1 leaves the room on the default server.
        if (cfg.CompanionVersions.Remove(slot) && held && HeldBy.Count == 0)
            Reconsider(why: $"slot {slot} no longer holds the room on the main server", closest: true);
    }

    /// The single code path for a move. Returns quietly when already there, so every
    /// caller may ask without checking first.
    public void Reconsider(string why, bool closest = false, bool quiet = false)
    {
        RelayServerInfo then;
        RelayServerInfo target;
        lock (_gate)
        {
            then = Current;
            target = Target(closest);
            // Servers are compared by Url, so two entries sharing a Url count as no move.
            if (target.Url == then.Url) return;
            Current = target;
        }
        // Logging and the event run outside the lock, so Moved handlers cannot block other moves.
        _log.Info($"Room {(quiet ? "starts" : "moving")} on {target.Name}{(quiet ? "" : $" (was {then.Name})")}: {why}.");
        if (!quiet) Moved?.Invoke(then, target);
    }

    /// The server this hub should be on, given what it is holding.
    private RelayServerInfo Target(bool closest)
    {
        var all = ServerDirectory.Shared;
        // Any companion that cannot follow holds the room on the default server.
        if (HeldBy.Count > 0) return all.Default;
        if (Picked is { } p && !all.IsUnreachable(p.Id)) return p;
        var current = all.Find(Current.Id) is { Enabled: true } c ? c : null;
        if (!closest && current is not null) return current;
        // The lowest ping wins among enabled, reachable servers. If none qualifies, the room falls
        // back to the pick, then the current server, then the default.
        return all.Servers
            .Where(s => s.Enabled && !all.IsUnreachable(s.Id))
            .OrderBy(s => all.PingOf(s.Id))
            .FirstOrDefault() ?? Picked ?? current ?? all.Default;
    }

    /// Whether a companion at this version can follow the room off the default server —
    /// tolerant of the pre-release suffix a build carries, so a `1.2.1-beta.1` companion is
    /// not counted as an old one.
    public static bool Follows(string? version)
        => Version.TryParse(version?.Split('+', '-')[0], out var v) && v >= FollowsSince;
}

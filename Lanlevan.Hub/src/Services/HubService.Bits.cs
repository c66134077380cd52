/*
 * Listens for tips one round at a time and turns the way each round ends into a donations state
 * plus a next-retry time, written under _donationsGate. Also probes relay health, matches
 * moderator actions to removed chat, and rewrites chat parts and picture names through platform
 * image links. Smaller helpers look items up by id or key and record stream starts in the saved
 * config.
 */
using System.Net.Http;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Rewards;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>
    /// One round of listening for tips: waits for the account's tip stream until it closes, then
    /// sets the state it ended in and when the next round may start.
    /// </summary>
    private async Task ListenForDonationsAsync(CancellationToken ct)
    {
        // Every path below assigns retry, so the final lock can always compute the next start
        // time.
        TimeSpan retry;
        try
        {
            if (!Account.IsLinked)
            {
                SetDonationsState("noaccount");
                retry = TimeSpan.FromSeconds(10);
            }
            else
            {
                // An already working stream keeps showing ok while reconnecting instead of
                // flickering to connecting.
                if (_donationsState != "ok") SetDonationsState("connecting");
                // The callback runs once the stream is up: it logs only on the change into ok and
                // sends the donation menu without awaiting it. The returned status picks the state
                // and back-off: 401 gives noaccount and 30 s, 404 gives off and 60 s, and anything
                // else gives connecting and 2 s if it is 200, else 5 s.
                var status = await Account.ListenForDonationsAsync(() =>
                {
                    if (_donationsState != "ok") Log.Info("Donations: listening for tips from tips.example.");
                    SetDonationsState("ok");
                    _ = SendDonationMenuAsync(true);
                }, OnDonation, ct);
                (var state, retry) = status switch
                {
                    401 => ("noaccount", TimeSpan.FromSeconds(30)),
                    404 => ("off", TimeSpan.FromSeconds(60)),
                    _ => ("connecting", TimeSpan.FromSeconds(status == 200 ? 2 : 5)),
                };
                // After cancellation the state is left as it was.
                if (!ct.IsCancellationRequested) SetDonationsState(state);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Donations: " + ex.Message);
            SetDonationsState("connecting");
            retry = TimeSpan.FromSeconds(10);
        }
        // Cancellation stores DateTime.MinValue rather than a future time.
        lock (_donationsGate)
            _donationsRetryAt = ct.IsCancellationRequested ? DateTime.MinValue : DateTime.UtcNow + retry;
    }

    /// <summary>
    /// How one relay server answers its health check: the best of two timed requests after a
    /// first one that also connects, with the Hub's own last reading when there is one.
    /// </summary>
    private static async Task<(RelayServerInfo Server, string Result)> ProbeRelayAsync(
        HttpClient http, CancellationToken ct, RelayServerInfo server)
    {
        if (!server.Enabled) return (server, "disabled in the list");
        try
        {
            var first = Stopwatch.StartNew();
            // ResponseHeadersRead stops timing at the headers. This first request includes
            // connection setup, so it is reported apart from the best time.
            using (var response = await http.GetAsync(server.HttpBase + "/health", HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // A status at or above 500 reports DOWN with the code and skips
                // timing.
                if ((int)response.StatusCode >= 500)
                    return (server, $"DOWN - answered {(int)response.StatusCode}");
            }
            var firstMs = first.ElapsedMilliseconds;
            // Starting at long.MaxValue lets the first Min take the real reading, so readings of
            // 42 and 38 ms give 38.
            var best = long.MaxValue;
            for (var i = 0; i < 2; i++)
            {
                var timer = Stopwatch.StartNew();
                using var again = await http.GetAsync(server.HttpBase + "/health", HttpCompletionOption.ResponseHeadersRead, ct);
                best = Math.Min(best, timer.ElapsedMilliseconds);
            }
            var ping = ServerDirectory.Shared.PingOf(server.Id);
            // Adds the Hub's reading only when PingOf returns a value.
            var reading = ping is { } ms ? $", Hub's last reading {ms} ms" : "";
            return (server, $"{best} ms (first request {firstMs} ms with connecting){reading}");
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a result rather than propagating.
            return (server, "UNREACHABLE - " + ex.Message);
        }
    }

    /// <summary>Whether a moderator action is the one that removed this chat message.</summary>
    private static bool ModActionMatches(ModAction action, RemovedChat removed)
    {
        // True when the action's time is within ModMatchWindowMs either side of the removal.
        bool near(ModAction a) => Math.Abs(a.At - removed.At) <= ModMatchWindowMs;
        // A delete needs the same message id at any time. A timeout accepts a timeout or ban on
        // the same user within the window. Any other removal type matches only a clear within the
        // window.
        return removed.Removal.Type switch
        {
            "delete" => action.Action == "delete" && action.MessageId == removed.Removal.MessageId,
            "timeout" => action.Action is "timeout" or "ban" && action.TargetId == removed.Removal.UserId && near(action),
            _ => action.Action == "clear" && near(action),
        };
    }

    /// <summary>A chat part with its address passed through the platform's picture links; link parts stay as sent.</summary>
    private static LivePart LinkPart(LivePart p)
        => p.Type != "link" ? p with { Url = PlatformImages.Link(p.Url) } : p;

    /// <summary>One step of <see cref="LinkPictures"/>: goes deeper, or at the last step links the picture's name.</summary>
    private static void LinkPicture(JsonNode child, Action<JsonNode> set, string[] path, int at, bool last)
    {
        // Before the last path step, recurse with the next index.
        if (!last)
        {
            LinkPictures(child, path, at + 1);
            return;
        }
        // Non-string leaves are left unchanged; set writes the replacement into the parent.
        if (child is JsonValue value && value.TryGetValue<string>(out var name))
            set(JsonValue.Create(PlatformImages.LinkNamed(name)));
    }

    /// <summary>Their keys that are not in the list, with their sizes.</summary>
    private static (List<string> Keys, List<double> Sizes) NotListed(List<string> list, List<string> theirs, List<double> theirSizes)
    {
        // Indices are kept so keys and sizes stay paired: list [a], theirs [a,b] and sizes [1,2]
        // give ([b],[2]).
        var kept = Enumerable.Range(0, theirs.Count).Where(i => !list.Contains(theirs[i])).ToList();
        return (kept.Select(i => theirs[i]).ToList(), kept.Select(i => theirSizes[i]).ToList());
    }

    /// <summary>Completes the source once the connection reports it is up.</summary>
    private static Action<bool> CompleteWhenUp(TaskCompletionSource connected)
        => up =>
        {
            // A false report is ignored, and TrySetResult makes repeated true reports harmless.
            if (up) connected.TrySetResult();
        };

    /// <summary>
    /// Returns the first match, or null when there is none; the two lookups below work the same
    /// way.
    /// </summary>
    private static RewardPlanEntry? PlanEntryFor(IEnumerable<RewardPlanEntry> plan, string id)
        => plan.FirstOrDefault(e => e.EffectId == id);

    private static ChannelReward? RewardById(IEnumerable<ChannelReward> rewards, string rewardId)
        => rewards.FirstOrDefault(r => r.Id == rewardId);

    private static StyleOption? StyleOptionByKey(IEnumerable<StyleOption> options, string key)
        => options.FirstOrDefault(o => o.Key == key);

    /// <summary>A whole number, or 0 for anything else.</summary>
    private static int Int(JsonElement value)
        => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Remembers when this stream started; the very first one seen only sets the mark, later ones
    /// also raise <see cref="StreamStarted"/>.
    /// </summary>
    private void OnSessionStarted(StreamSession session)
    {
        // A zero mark means no stream start has been recorded yet.
        var first = Config.WidgetPacks.LastStreamStart == 0L;
        Config.WidgetPacks.LastStreamStart = session.StartedAt;
        // The mark is saved before the event fires.
        SaveConfigSoon();
        if (!first) StreamStarted?.Invoke();
    }
}

/*
 * Sends each platform's current channel, token, feed and matching stored receipt to the linked
 * site account, then adopts whatever channel the answer names for each platform. Start launches a
 * loop that waits ten seconds and runs a round. It then sleeps until Request wakes it or five
 * minutes pass, and settles three seconds before the next round. State kept on disk (account id,
 * last agreed ids, receipts and refusals) is shared with the PlatformLink.Proven handler under one
 * lock and saved by Keep. Calls into a platform that adopt or flag a refusal go through the
 * supplied UI callback.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Services;

namespace Lanlevan.Hub.Platforms;

/// <summary>
/// Keeps the channels each platform holds on this PC in step with the linked site account:
/// every platform's channel is sent up, and whatever the site answers is adopted here.
/// </summary>
public sealed class ChannelSync
{
    private readonly AppLog _log;
    private readonly SiteAccount _account;
    private readonly IReadOnlyList<ISyncedPlatform> _platforms;
    /// <summary>
    /// Runs a piece of work through the caller's UI hook and awaits it. Every SetRefused and
    /// AdoptAsync call on a platform goes through it.
    /// </summary>
    private readonly Func<Func<Task>, Task> _onUi;

    public ChannelSync(AppLog log, SiteAccount account, IReadOnlyList<ISyncedPlatform> platforms,
        Func<Func<Task>, Task> onUi)
    {
        _log = log;
        _account = account;
        _platforms = platforms;
        _onUi = onUi;
        // _state must be set before the Proven handler below is attached, because the handler
        // writes into it.
        _state = JsonStore.Load<State>(FilePath);
        // A platform proven elsewhere hands over its receipt; keep it for the next sync.
        PlatformLink.Proven += (platform, id, receipt) =>
        {
            lock (_gate)
                _state.Receipts[platform] = id + "\n" + receipt;
            Keep();
        };
    }

    private static string FilePath => Path.Combine(LanlevanPaths.DataDirectory, "channel-sync.json");
    // The longest the loop waits between rounds when nothing wakes it.
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(5);
    // Changes tend to arrive a moment apart; waiting this long after a wake lets one request
    // carry them all.
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    // What is kept on disk between runs.
    private sealed class State
    {
        public int AccountId { get; set; }
        public Dictionary<string, string> Agreed { get; set; } = [];   // platform -> last id agreed
        public Dictionary<string, string> Receipts { get; set; } = [];  // platform -> "id\nreceipt"
        public Dictionary<string, string> Refused { get; set; } = [];  // platform -> reason, remembered
    }

    private State _state;
    /// <summary>
    /// The maximum count of one makes any number of Request calls between rounds collapse into a
    /// single pending wake.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Guards _state, which the Proven handler may change from another thread while a round runs.
    /// </summary>
    private readonly Lock _gate = new();

    // The fingerprint the last request was made for; Changed() only asks again once it moves.
    private string _asked = "";
    // The channel this PC last logged for each platform, so a change is logged once.
    private readonly Dictionary<string, string> _told = [];  // platform -> identity last told, "" when none

    /// <summary>Starts the background sync loop.</summary>
    public void Start()
    {
        _ = RunAsync();
    }

    /// <summary>Asks for the channels to be re-read — something changed in them.</summary>
    public void Request()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { } // one wake already pending is enough
    }

    /// <summary>
    /// Asks for a sync only when the platforms' state differs from what was last asked about.
    /// </summary>
    public void Changed()
    {
        if (Fingerprint() != _asked)
            Request();
    }

    private string Fingerprint()
    {
        // A platform without a current channel shows as "?". For example, a with "x" and b with
        // null give "a=x\nb=?".
        return string.Join('\n', _platforms.Select(p => $"{p.Id}={p.CurrentId ?? "?"}"));
    }

    private async Task RunAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        while (true)
        {
            // No token is passed, and any exception is only logged, so the loop never ends.
            try { await SyncAsync(CancellationToken.None); }
            catch (Exception ex) { _log.Warn("Could not sync the channels with lanlevan.gg: " + ex.Message); }
            // Returns on a wake or after five minutes. A Request made during a round or the settle
            // delay leaves the wake pending, so this wait returns at once.
            await _wake.WaitAsync(Every);
            await Task.Delay(Settle);
        }
    }

    private async Task SyncAsync(CancellationToken ct)
    {
        var info = _account.Info;
        if (info is null || !_account.IsLinked)
            return; // nothing to sync without a linked account

        // A different account starts with nothing agreed.
        if (_state.AccountId != info.Id)
        {
            // Receipts and refusals survive the switch. Only the agreed ids are dropped, so every
            // platform is sent with "" as agreed.
            lock (_gate)
            {
                _state.AccountId = info.Id;
                _state.Agreed.Clear();
            }
            Keep();
        }

        var channels = new JsonObject();
        var agreed = new JsonObject();
        // Only platforms whose side was read this round are looked up in the answer.
        var sent = new Dictionary<string, ISyncedPlatform>();
        foreach (var platform in _platforms)
        {
            var side = await SideAsync(platform, ct);
            if (side is null) continue;
            sent[platform.Id] = platform;
            agreed[platform.Id] = _state.Agreed.GetValueOrDefault(platform.Id, "");
            if (side.Channel is null)
            {
                // Sent as JSON null to tell the site this PC has no channel for the platform.
                channels[platform.Id] = null;
            }
            else
            {
                // Token and feed go along only when the platform has them; a receipt only when
                // one is stored for this very channel.
                var entry = new JsonObject { ["id"] = side.Channel.Id, ["name"] = side.Channel.Name, ["login"] = side.Channel.Login };
                if (side.Token is { Length: > 0 })
                    entry["token"] = side.Token;
                if (side.Feed is { Length: > 0 })
                    entry["feed"] = side.Feed;
                // A receipt stored for a different channel id is held back.
                if (ReceiptFor(platform.Id, side.Channel.Id) is { } receipt)
                    entry["receipt"] = receipt;
                channels[platform.Id] = entry;
            }
        }
        if (sent.Count == 0) return; // no platform had anything to say this time

        // Set before the request, so Changed calls made during the request with the same state do
        // not wake another round.
        _asked = Fingerprint();

        var body = new JsonObject { ["channels"] = channels, ["agreed"] = agreed }.ToJsonString();
        var (statusCode, answer) = await _account.SyncChannelsAsync(body, ct);
        // Disposes the answer document on every exit from the method, early returns included.
        using var _ = answer;
        // A non-200 status or a missing body ends the round without adopting or saving anything.
        if (statusCode != (int)HttpStatusCode.OK || answer is null)
            return;
        if (!answer.RootElement.TryGetProperty("channels", out var answers) || answers.ValueKind != JsonValueKind.Object)
            return;

        // An absent or non-object "refused" is treated as no refusals.
        var refused = answer.RootElement.TryGetProperty("refused", out var r) && r.ValueKind == JsonValueKind.Object ? r : (JsonElement?)null;

        foreach (var (id, platform) in sent)
        {
            // A refused platform keeps what it has; the refusal is remembered and shown.
            if (refused is { } ref_ && ref_.TryGetProperty(id, out var reason) && reason.ValueKind == JsonValueKind.String)
            {
                var why = reason.GetString();
                // Logs only when the reason differs from the one remembered, so a repeated refusal
                // is logged once. "taken" means another account; any other reason is worded as
                // unproven.
                if (_state.Refused.GetValueOrDefault(id) != (why ?? ""))
                    _log.Info($"lanlevan.gg did not take this PC's {id} channel for the account ({(why == "taken" ? "another account has it" : "it could not be proven; link it again")}).");
                lock (_gate)
                    _state.Refused[id] = why ?? "";
                // The platform is not adopted, and its agreed id is left as before.
                await _onUi(() => { platform.SetRefused(why); return Task.CompletedTask; });
                continue;
            }

            // A platform the answer does not name is left as it is.
            if (!answers.TryGetProperty(id, out var chosen))
                continue;
            SyncedChannel? channel = null;
            string? feed = null;
            // A null or non-object answer, or one without a non-empty string id, leaves channel
            // null. For example, {"x": null} adopts x as unlinked with no feed.
            if (chosen.ValueKind == JsonValueKind.Object && Text(chosen, "id") is { Length: > 0 } cid)
            {
                // The name falls back to the id, and the login falls back to "".
                channel = new SyncedChannel(cid, Text(chosen, "name") ?? cid, Text(chosen, "login") ?? "");
                // Read from "feed_token", not the "feed" key that is sent up.
                feed = Text(chosen, "feed_token");
                // A receipt the site hands back is stored with the channel it names.
                if (Text(chosen, "receipt") is { Length: > 0 } dictated)
                    lock (_gate)
                        _state.Receipts[id] = cid + "\n" + dictated;
            }

            // Log a change of channel once, not on every round.
            if (platform.CurrentId != (channel?.Id ?? ""))
            {
            // _told is held only in memory, so after a restart a change may be logged once more.
            if (_told.GetValueOrDefault(id) != (channel?.Id ?? ""))
                _log.Info(channel is null
                    ? $"{id}: unlinked on lanlevan.gg, unlinked here too."
                    : $"{id}: the lanlevan.gg account has {channel.Name} ({channel.Id}).");
            }
            // Recorded even when nothing changed, so the next difference is measured against this
            // answer.
            _told[id] = channel?.Id ?? "";

            await _onUi(async () =>
            {
                platform.SetRefused(null);
                await platform.AdoptAsync(channel, feed);
            });
            lock (_gate)
            {
                _state.Refused.Remove(id); // accepted now, whatever was refused before
                // Records the platform's id after adoption rather than the answer's id, and that
                // id is sent as agreed next round.
                _state.Agreed[id] = platform.CurrentId ?? "";
            }
        }

        // Taken again after adoption, so changes made by this round itself do not make Changed
        // request another one.
        _asked = Fingerprint();
        // Saves once per answered round, including refusals and the receipts the site handed back.
        Keep();
    }

    // A platform that cannot produce its side right now is left out of this round rather than
    // ending it; cancellation still stops the round.
    private async Task<SyncedSide?> SideAsync(ISyncedPlatform platform, CancellationToken ct)
    {
        try { return await platform.SideAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Warn($"{platform.Id} left out of the channel sync this time: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The receipt stored for a platform, if it was stored for this very channel. The receipt
    /// is kept with the channel it names — `Receipts[platform] = "<channel>\n<receipt>"` — and
    /// split on the first newline only.
    /// </summary>
    private string? ReceiptFor(string platform, string channelId)
    {
        lock (_gate)
        {
            var stored = _state.Receipts.GetValueOrDefault(platform);
            if (stored is not null)
            {
                // A count of two keeps later newlines in the receipt: "c1\nr\ns" gives "c1" and
                // "r\ns".
                var parts = stored.Split('\n', 2);
                // A stored value with no newline yields one part and returns null.
                if (parts.Length == 2 && parts[0] == channelId)
                    return parts[1];
            }
            return null;
        }
    }

    private void Keep()
    {
        // Holding _gate keeps the handler and the loop from changing _state while it is written.
        lock (_gate)
            JsonStore.Save(FilePath, _state);
    }

    /// <summary>
    /// A missing or non-string property gives null, so a numeric id in the answer counts as absent.
    /// </summary>
    private static string? Text(JsonElement node, string name) =>
        node.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/*
 * Holds the two tip records, whose DonorText falls back to a localized anonymous label when Donor
 * is null, and two background refresh paths of HubService. RefreshSessionAsync reads the live
 * stream through _helix, adds follower and subscriber totals only while a page shows the session,
 * and stores the result in _session under _sessionGate. It then pushes the result to the "session"
 * widget feed and passes a new stream start to the WPF dispatcher. SendDonationMenuAsync
 * serializes the menu built by BuildDonationMenu and compares the text with the last one sent
 * before posting it through Account. A success updates the donation page settings, and a failure
 * either logs once and retries or stops. Each method guards itself with an interlocked flag so
 * only one run is in flight.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Targeting;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Services;

/// <summary>A paid tip and the effects it buys.</summary>
public sealed record PaidTip(string Id, string? Donor, string Display, int Amount,
    IReadOnlyList<(EffectDefinition Effect, TargetSlot Target)> Effects, bool Test)
{
    public string DonorText => Donor ?? Strings.Get("donations.anonymous");
}

/// <summary>A recent tip, with the effects it fired and its alert.</summary>
public sealed record RecentTip(string Id, string? Donor, string Display,
    IReadOnlyList<(string FormId, TargetSlot Target)> Effects, System.Text.Json.Nodes.JsonObject Alert)
{
    public string DonorText => Donor ?? Strings.Get("donations.anonymous");
}

public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>
    /// Reads the stream's live state (and, while a page shows it, the audience numbers) for the
    /// widgets, and notes when a new streaming session has started.
    /// </summary>
    private async Task RefreshSessionAsync()
    {
        // A refresh that overlaps a running one returns at once instead of queuing, because the
        // exchange sees 1 already set.
        if (string.IsNullOrEmpty(BroadcasterId) || Interlocked.Exchange(ref _sessionBusy, 1) == 1) return;
        try
        {
            var stream = await _helix.GetLiveStreamAsync(BroadcasterId);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var next = stream is null
                // Offline: keep what was last seen and only note when it was checked.
                ? _session with { Live = false, Viewers = 0, CheckedAt = now }
                : new StreamSession(true, stream.StartedAt.ToUnixTimeMilliseconds(),
                    stream.Title, stream.GameName, stream.ViewerCount, now);

            // The audience numbers cost two requests: ask for them only while a page shows the
            // session, keep the last seen otherwise.
            if (Widget.AnyPageUses("session"))
            {
                // A null total leaves that field at the last seen value, so one failed count does
                // not zero a widget.
                var followers = await _helix.GetFollowerTotalAsync(BroadcasterId);
                var subscribers = await _helix.GetSubscriberTotalAsync(BroadcasterId);
                next = next with
                {
                    Followers = followers ?? _session.Followers,
                    Subscribers = subscribers?.Total ?? _session.Subscribers,
                    SubPoints = subscribers?.Points ?? _session.SubPoints,
                };
            }

            // SessionPlatforms is given the merged session, and the write happens under the lock
            // that other readers of _session share.
            lock (_sessionGate)
                _session = next = next with { Platforms = SessionPlatforms(next) };
            Widget.SetFeed("session", next);
            _twitchPlatform.NotifyChanged();
            // A start time that differs from the stored LastStreamStart marks a new session, and
            // OnSessionStarted then runs on the UI thread.
            if (next.Live && next.StartedAt != Config.WidgetPacks.LastStreamStart)
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => OnSessionStarted(next));
        }
        catch (Exception ex) { Log.Warn($"Could not read the stream's state for widgets: {ex.Message}"); }
        finally { Interlocked.Exchange(ref _sessionBusy, 0); }
    }

    /// <summary>
    /// Sends the effects menu to lanlevan.gg when it has changed. A send that fails for any reason
    /// but missing donations is retried after half a minute.
    /// </summary>
    private async Task SendDonationMenuAsync(bool force = false)
    {
        // When a send is already running, a linked account gets a later send scheduled, so a
        // change made meanwhile is not lost.
        if (!Account.IsLinked || Interlocked.Exchange(ref _menuSending, 1) == 1)
        {
            if (Account.IsLinked) ScheduleDonationMenu();
            return;
        }
        try
        {
            var menu = BuildDonationMenu();
            var text = menu.ToJsonString();
            // Unless forced, nothing is sent when the menu is unchanged, or when nothing was
            // sent yet and nothing sells effects.
            if (!force && text == _menuSent
                || _menuSent is null && !force && !SellsEffects()) return;

            // A status of 200 is the only case handled as success.
            var (status, paymentUrl, tokensOnly) = await Account.SendDonationMenuAsync(menu);
            if (status == 200)
            {
                // The page settings change when a non-null URL differs from the current one or the
                // tokens-only flag differs, and DonationsChanged fires once for both.
                if (paymentUrl is not null && paymentUrl != DonationPageUrl || tokensOnly != DonationsTokensOnly)
                {
                    DonationPageUrl = paymentUrl ?? DonationPageUrl;
                    DonationsTokensOnly = tokensOnly;
                    DonationsChanged?.Invoke();
                }
                // Keeping the sent text lets the next unchanged menu be skipped, and resetting
                // _menuFailLogged lets the next failure be written out again.
                _menuSent = text;
                _menuFailLogged = -1;
                Log.Info($"Donations: lanlevan.gg has the effects menu ({menu["effects"]!.AsArray().Count} effects" +
                    $"{(menu["armed"]!.GetValue<bool>() ? "" : ", switched off")}).");
                return;
            }
            // Each failure status is written out once, until it changes.
            else if (Interlocked.Exchange(ref _menuFailLogged, status) != status)
                Log.Warn(status switch
                {
                    401 => "Donations: the effects menu was not sent - this PC is not linked to lanlevan.gg.",
                    404 => "Donations: the effects menu was not sent - donations are not set up on the lanlevan.gg account.",
                    0 => "Donations: the effects menu was not sent - lanlevan.gg could not be reached. Trying again.",
                    _ => $"Donations: the effects menu was not sent - lanlevan.gg answered {status}. Trying again.",
                });
            // Anything but missing donations is tried again after half a minute.
            if (status != 404)
            {
                // Clearing the sent text keeps the retry from being skipped as unchanged.
                _menuSent = null;
                // The infinite period makes the timer fire once, 30 seconds from now, and with no
                // timer there is no retry.
                _menuTimer?.Change(TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
            }
        }
        catch (Exception ex) { Log.Warn($"Donations: the effects menu was not sent ({ex.Message})."); }
        finally { Volatile.Write(ref _menuSending, 0); }
    }
}

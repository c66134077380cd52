/*
 * Tracks Twitch messages that AutoMod holds back, keeps the channel's blocked-term list current
 * for widgets, switches the elevated helper for admin games, and wires channel sync across Twitch,
 * Kick and YouTube. EventSub notifications enter through the handler set up in WireAutoMod.
 * OnMessageHeld and OnHeldDecided update the shared _held list under its lock, and the result goes
 * to widgets and, when shown, the chat dock. RefreshBlockedTermsAsync re-reads the terms through
 * Helix and republishes the "automod" feed; a timestamp and a busy flag throttle it.
 * DecideHeldAsync sends a moderator's choice to Twitch first and marks the local record only after
 * that succeeds.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;

using Lanlevan.Core.Logging;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Elevated;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Widget;
using System.Windows.Threading;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    /// <summary>
    /// Unix milliseconds at which the last blocked-term request started, stored once the request
    /// returns, even with no list. _blockedTermsBusy is a 0/1 flag changed only through
    /// Interlocked. _blockedTermsRead lets the feed tell "not read yet" apart from an empty list.
    /// </summary>
    private long _blockedTermsAt;
    private int _blockedTermsBusy;
    private bool _blockedTermsRead;
    private System.Threading.Timer? _blockedTermsTimer;

    private ChannelSync? _channelSync;
    private readonly EventSubClient _eventSub;
    private readonly TwitchAuthService _auth;
    private readonly HelixClient _helix;
    private readonly OwnerCommandRunner _ownerCommands;
    private static readonly TimeSpan InstantDisplayTime;
    private readonly DispatcherTimer _statusTicker;
    private bool _refundWarned;
    private volatile bool _twitchLive;
    private int _rescanning;
    private readonly TwitchPlatform _twitchPlatform;
    private readonly System.Threading.Timer _elevationTimer;

    /// <summary>
    /// Turning off clears and saves the setting, removes the helper and always returns true.
    /// Turning on installs the helper only when it is missing, and returns false with the setting
    /// left off if the install is refused. The flag is reset in finally, so a throw still clears
    /// it.
    /// </summary>
    public async Task<bool> SetAdminGamesAsync(bool on)
    {
        // Off removes the helper at once.
        if (!on)
        {
            Config.RunAsAdministrator = false;
            SaveConfig();
            await Helper.RemoveAsync();
            return true;
        }

        _adminGamesTurningOn = true;
        try
        {
            // The helper is installed only when it is not there yet.
            if (!await Task.Run(HelperTask.Exists) && !await Task.Run(HelperTask.InstallElevated))
            {
                Log.Info("\"Work with admin games\" stays off: Windows was not allowed to set up its helper.");
                Config.RunAsAdministrator = false;
                SaveConfig();
                return false;
            }

            // The setting is saved before the helper starts, so a start failure leaves it on.
            Config.RunAsAdministrator = true;
            SaveConfig();
            await Helper.StartAsync();
            return true;
        }
        finally
        {
            _adminGamesTurningOn = false;
        }
    }

    /// <summary>
    /// True while this service is turning the option on or while the helper itself is starting.
    /// </summary>
    private bool AdminGamesOnTheirWay => _adminGamesTurningOn || Helper.IsStarting;

    // How many held messages are kept.
    private const int HeldLimit = 20;

    private volatile bool _adminGamesTurningOn;

    public const int MaxRewardCost = 1_000_000_000;

    public const int MaxRewardCooldown = 604_800;

    public const int TwitchCooldownMinimum = 60;

    /// <summary>
    /// Each entry gives the EventSub type, its version, and which condition kind ("User",
    /// "Broadcaster" or "moderator") the subscription uses.
    /// </summary>
    private static readonly (string Type, string Version, string Condition)[] WidgetSubscriptions =
    {
        ("channel.chat.notification", "1", "User"),
        ("channel.channel_points_automatic_reward_redemption.add", "2", "Broadcaster"),
        ("channel.channel_points_custom_reward_redemption.add", "1", "Broadcaster"),
        ("channel.channel_points_custom_reward_redemption.update", "1", "Broadcaster"),
        ("channel.poll.begin", "1", "Broadcaster"),
        ("channel.prediction.begin", "1", "Broadcaster"),
        ("channel.prediction.progress", "1", "Broadcaster"),
        ("channel.prediction.end", "1", "Broadcaster"),
        ("stream.online", "1", "Broadcaster"),
        ("stream.offline", "1", "Broadcaster"),
        ("channel.update", "2", "Broadcaster"),
        ("automod.message.hold", "2", "moderator"),
        ("automod.message.update", "2", "moderator"),
        (ModerateSubscriptionType, "2", "moderator"),
    };

    private const int RewardLimit = 50;
    private const int PromptLimit = 200;
    private CancellationTokenSource? _syncDelay;
    private const int HeardLimit = 50;
    private const int MaxStateChars = 400_000;
    private const int ChatMessageLimit = 500;
    private System.Threading.Timer? _queueTimer;
    private int _testCount;
    private const int RecentTipsKept = 10;
    public const int MaxDonationCooldown = 3600;
    private const string DonationsFeed = "donations";
    private CancellationTokenSource? _donationsRun;
    private Task? _donationsTask;
    private System.Threading.Timer? _donationsTimer;
    private System.Threading.Timer? _menuTimer;
    private string? _menuSent;
    private int _menuSending;
    public const decimal MinDonationPrice = 1m;
    public const decimal MaxDonationPrice = 10_000m;

    /// <summary>
    /// Compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "The Last Scroll", "What Time Is It", "Contributions",
        "MIImp3",
    };

    private static readonly TimeSpan ClipKeyCooldown = TimeSpan.FromSeconds(8);

    private DispatcherTimer? _saveSoon;
    private const int HistoryLength = 50;
    private long _historyId;
    private BotWatch? _bots;
    private DockRelay? _relayHealth;

    private DockClip? _clip;
    private int _viewers;

    /// <summary>
    /// Compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> OffStreamByDefault = new(StringComparer.OrdinalIgnoreCase) { "twitch", "coffee" };

    /// <summary>
    /// Registers the "automod" feed with the current list, which reads as not ready until the first
    /// successful read. It then routes hold and update notifications; every other type maps to null
    /// and is ignored.
    /// </summary>
    private void WireAutoMod()
    {
        Widget.KeepFeed("automod", AutoModFeed());

        _eventSub.NotificationReceived += (type, raw) =>
        {
            var held = type switch
            {
                "automod.message.hold" => OnMessageHeld(raw),
                "automod.message.update" => OnHeldDecided(raw),
                _ => null,
            };
            if (held is null)
            {
                return;
            }

            object payload;
            // The payload is built under the lock because OnHeldDecided and DecideHeldAsync change
            // Status and By under the same lock.
            lock (_held)
            {
                payload = held.Payload();
            }

            Widget.SendEvent("automod-held", payload, null);

            if (DockShows("chat"))
            {
                PublishDock();
            }

            // A message held for a blocked term may mean the list has changed.
            if (type == "automod.message.hold" && held.Reason == "blocked_term")
            {
                // Fire and forget: the refresh catches its own errors, and the 30-second threshold
                // keeps a burst of holds to one read.
                _ = RefreshBlockedTermsAsync(TimeSpan.FromSeconds(30));
            }
        };

        // And every ten minutes while the app stays open.
        _blockedTermsTimer = new System.Threading.Timer(
            _ => _ = RefreshBlockedTermsAsync(TimeSpan.FromMinutes(5)), null,
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
    }

    // Reads the channel's blocked terms from Twitch and republishes the widget feed when they changed.
    private async Task RefreshBlockedTermsAsync(TimeSpan notSooner)
    {
        // Needs a broadcaster id and the read scope; without them nothing is requested and the
        // feed stays as it is.
        if (string.IsNullOrEmpty(BroadcasterId)
            || !_auth.GrantedScopes.Contains("moderator:read:blocked_terms"))
        {
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: last read at 1,000,000 ms, a 30 s threshold and a call at 1,020,000 give a gap
        // of 20,000 < 30,000, so the call returns. A thrown request never stores the time, so the
        // next call retries at once.
        if (now - Interlocked.Read(ref _blockedTermsAt) < notSooner.TotalMilliseconds)
        {
            return;
        }
        // A second caller that arrives during a read sees 1 and leaves without waiting.
        if (Interlocked.Exchange(ref _blockedTermsBusy, 1) == 1)
        {
            return;
        }

        try
        {
            // On timeout the request is cancelled, and the exception is caught below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var terms = await _helix.GetBlockedTermsAsync(BroadcasterId, timeout.Token);
            Interlocked.Exchange(ref _blockedTermsAt, now);
            if (terms is null)
            {
                return; // no 2xx, which is an outage and not an empty list
            }

            // The first read always counts as a change, so widgets get ready=true even for an
            // empty list. After that, texts are compared in order: a reorder is a change, a change
            // of id alone is not.
            var changed = !_blockedTermsRead
                || !terms.Select(t => t.Text).SequenceEqual(_blockedTerms.Select(t => t.Text));
            _blockedTerms = terms;
            _blockedTermsRead = true;

            if (changed)
            {
                Widget.SetFeed("automod", AutoModFeed());
                Log.Info($"Read {terms.Count} blocked term{(terms.Count == 1 ? "" : "s")} from Twitch for widgets.");
            }
        }
        catch (Exception e) { Log.Warn("Could not read the blocked terms: " + e.Message); }
        finally
        {
            // Reset in finally, so a failed read does not block every later one.
            Interlocked.Exchange(ref _blockedTermsBusy, 0);
        }
    }

    private object AutoModFeed() => new
    {
        ready = _blockedTermsRead,
        terms = _blockedTerms.Select(t => new { id = t.Id, text = t.Text }).ToList(),
    };

    // The hold a chat message belongs to - or null when it has none.
    private object? HeldMark(LiveChatMessage message)
    {
        if (message.Platform != "twitch")
        {
            return null;
        }

        lock (_held)
        {
            var mark = _held.LastOrDefault(h => h.Id == message.Id)
                       ?? _held.LastOrDefault(h => h.Status is "held" or "approved"
                                                    && h.UserId == message.User.Id
                                                    && h.Text == message.Text
                                                    && message.At >= h.At - 5_000
                                                    && message.At - h.At < 600_000);
            return mark is not null ? new { reason = mark.Reason, category = mark.Category, terms = mark.Terms } : null;
        }
    }

    private HeldMessage? OnMessageHeld(JsonElement e)
    {
        // A hold without a message_id is dropped, so nothing is stored or broadcast.
        var id = Field(e, "message_id");
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        var text = e.TryGetProperty("message", out var message) ? Field(message, "text") ?? "" : "";

        // "reason" says how Twitch filtered the message - "blocked_term" for the channel's own words.
        var reason = Field(e, "reason") ?? "automod";

        // The words that matched, cut from the message by code point, which is the unit the positions count.
        var terms = new List<string>();
        if (e.TryGetProperty("blocked_term", out var blockedTerm) && blockedTerm.ValueKind == JsonValueKind.Object
            && blockedTerm.TryGetProperty("terms_found", out var found) && found.ValueKind == JsonValueKind.Array)
        {
            foreach (var pair in found.EnumerateArray())
            {
                if (pair.TryGetProperty("boundary", out var boundary)
                    && boundary.TryGetProperty("start_pos", out var start)
                    && boundary.TryGetProperty("end_pos", out var end)
                    && start.TryGetInt32(out var from) && end.TryGetInt32(out var through))
                {
                    // end_pos is inclusive, hence +1. Positions beyond the text give an empty
                    // slice, which is skipped, and repeats are dropped case-insensitively.
                    var slice = CodePointSlice(text, from, through + 1);
                    if (slice.Length > 0 && !terms.Contains(slice, StringComparer.OrdinalIgnoreCase))
                    {
                        terms.Add(slice);
                    }
                }
            }
        }

        var category = e.TryGetProperty("automod", out var automod) && automod.ValueKind == JsonValueKind.Object
            ? Field(automod, "category")
            : null;

        // Name falls back to the login, then to empty. At is the local receive time, which
        // HeldMark and DockChatNow compare with chat times.
        var held = new HeldMessage
        {
            Id = id,
            UserId = Field(e, "user_id") ?? "",
            Login = Field(e, "user_login") ?? "",
            Name = Field(e, "user_name") ?? Field(e, "user_login") ?? "",
            Text = text,
            Reason = reason,
            Category = category,
            Terms = terms,
            At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        lock (_held)
        {
            // A redelivered hold replaces the old record and moves to the end.
            _held.RemoveAll(h => h.Id == id); // a hold can be redelivered
            _held.Add(held);
            // Keeps the newest twenty; with 21 records, the oldest one is removed.
            if (_held.Count > HeldLimit)
            {
                _held.RemoveRange(0, _held.Count - HeldLimit);
            }
        }

        Log.Info($"AutoMod held a message from {held.Name}.");
        return held;
    }

    /// <summary>
    /// Updates only records still in the list. Trimmed or unseen ids return null, so no event is
    /// sent for them.
    /// </summary>
    private HeldMessage? OnHeldDecided(JsonElement e)
    {
        var id = Field(e, "message_id");
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        lock (_held)
        {
            var held = _held.FirstOrDefault(h => h.Id == id);
            if (held is null)
            {
                return null;
            }

            // Known values pass through lowercased; any other non-empty status is kept as sent; a
            // missing or empty one keeps the previous status.
            held.Status = (Field(e, "status") ?? "").ToLowerInvariant() switch
            {
                "approved" => "approved",
                "denied" => "denied",
                "expired" => "expired",
                var other when other.Length > 0 => other,
                _ => held.Status,
            };
            held.By = Field(e, "moderator_user_name") ?? Field(e, "moderator_user_login") ?? held.By;
            return held;
        }
    }

    // Approves or denies a held message on Twitch; returns the failure, or null when it went through.
    private async Task<string?> DecideHeldAsync(string id, bool allow, CancellationToken ct)
    {
        var failure = await _helix.DecideAutoModAsync(BroadcasterId, id, allow, ct);
        if (failure is not null)
        {
            return failure;
        }

        lock (_held)
        {
            var held = _held.FirstOrDefault(h => h.Id == id);
            if (held is not null)
            {
                held.Status = allow ? "approved" : "denied";
                // Set only when no moderator is recorded yet, so a name from an update
                // notification is kept.
                held.By ??= BroadcasterLogin;
            }
        }

        if (DockShows("chat"))
        {
            PublishDock();
        }

        return null;
    }

    // The chat dock's last forty lines, with the held messages and moderator actions of the same span.
    private List<object> DockChatNow()
    {
        var lines = Platforms.Recent().Select(m => (At: m.At, Message: m, Removed: (RemovedChat?)null))
            .Concat(Platforms.Removed().Select(r => (At: r.Message.At, Message: r.Message, Removed: (RemovedChat?)r)))
            .OrderBy(m => m.At)
            .TakeLast(40)
            .ToList();
        // Example: 40 lines with the oldest at 5,000 bring in only holds and actions at 5,000 or
        // later.
        var since = lines.Count >= 40 ? lines[0].At : 0L;

        var items = lines
            .Select(m => (At: m.At, Item: m.Removed is not null ? (object)RemovedChatPayload(m.Removed) : LiveChatEvent(m.Message)))
            .ToList();
        lock (_held)
        {
            items.AddRange(_held.Where(h => h.At >= since).Select(h => (h.At, (object)h.Payload())));
        }
        items.AddRange(ModActionsSince(since));
        return items.OrderBy(i => i.At).Select(i => i.Item).ToList();
    }

    /// <summary>
    /// Gives a value only for a string property of an object; numbers, JSON null and missing names
    /// give null.
    /// </summary>
    private static string? Field(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    // The code points from start up to (not including) end.
    private static string CodePointSlice(string text, int start, int end)
    {
        var slice = new StringBuilder();
        var index = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (index >= start && index < end)
            {
                slice.Append(rune.ToString());
            }
            index++;
        }
        return slice.ToString();
    }

    private static readonly string[] NewIn120 = { "+120" };

    private static readonly TimeSpan LegacyFaceitEvery = TimeSpan.FromHours(6);

    private static readonly (string Legacy, string Faceit)[] LegacyFaceitGames =
    {
        ("Wuthering Waves", "Wuthering Waves"),
        ("Riot Tactical", ""),
    };

    private System.Threading.Timer? _faceitTimer;

    private const int ModerationCallsPerMinute = 20;

    // Thirty days in seconds.
    private const int MaxVipSeconds = 2_592_000;

    private bool _takingVips;

    private const string ModerateSubscriptionType = "channel.moderate";
    private const int ModActionLimit = 30;

    private const long ModMatchWindowMs = 20_000;

    private long _modActionCount;

    private int _premiumWidgetsBusy;

    /// <summary>
    /// Shared by all instances, with a ten-second timeout on every request.
    /// </summary>
    private static readonly HttpClient PresetHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly HashSet<string> LocalOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "prompt-fade", "prompt-order",
        "trick-stars", "trick-last", "trick-session",
        "active-channel",
    };

    /// <summary>
    /// Leaves null properties out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions SavedJson = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private static readonly TimeSpan UploadAfter = TimeSpan.FromMilliseconds(700);

    private System.Threading.Timer? _uploadTimer;

    public const string SiteFeed = "site";
    private const int MaxSiteArgs = 2048;
    private const int MaxSitePictures = 32;
    private const int MaxSiteEntries = 256;
    private static readonly TimeSpan SiteMinTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SiteMaxTtl = TimeSpan.FromHours(1);

    private static readonly TimeSpan SiteRetry = TimeSpan.FromSeconds(15);

    private PageNet _pageNet;

    private const int ChatSendsPerHalfMinute = 10;

    private System.Threading.Timer? _sessionTimer;

    private System.Threading.Timer? _pcTimer;

    private System.Threading.Timer? _pinTimer;
    private bool _pinProblemLogged;
    private static readonly TimeSpan TwitchPinCheck = TimeSpan.FromSeconds(60);

    private ChatExtras? _chatExtras;

    private int _sessionBusy;

    /// <summary>
    /// The token providers are lambdas, so each call reads Account.Token as it is then. ChannelSync
    /// runs its work on the UI dispatcher, and Unwrap makes the returned task finish only when the
    /// work's own task does. This needs Application.Current to exist when it is called.
    /// </summary>
    private void WireChannelSync(YouTubePlatform youTube, KickPlatform kick)
    {
        PlatformLink.AccountToken = () => Account.Token;
        _auth.AccountToken = () => Account.Token;
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        _channelSync = new ChannelSync(Log, Account,
            new ISyncedPlatform[] { new TwitchSync(this), kick, youTube },
            work => dispatcher.InvokeAsync(work).Task.Unwrap());

        // A linked account gets the channels pushed again whenever it changes.
        Account.Changed += () => { if (Account.IsLinked) _channelSync.Request(); };
        // Start comes last, after both change handlers are attached.
        Platforms.Changed += _channelSync.Changed;
        _channelSync.Start();
    }

    public string? TwitchAccount
    {
        get
        {
            // A blank or whitespace login is reported as no account.
            var login = _auth.Tokens.Login;
            return string.IsNullOrWhiteSpace(login) ? null : login;
        }
    }

    public event Action<string, string>? TwitchAuthorizationPending;
}

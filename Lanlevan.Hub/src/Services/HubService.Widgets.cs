// The widget side of HubService: the PC feeds, the games the PC is running,
// the widget packs at stream start, and the API widgets and plugins call.
// Owned and wired up by HubService.
using System.Windows;
using System.Text.Json;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Slots;
using Lanlevan.Hub.Platforms;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Watchers;
using Lanlevan.Hub.Widget;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService
{
    /// <summary>
    /// Null until WireWidgetFeeds builds it.
    /// </summary>
    public PcFeeds? PcFeeds { get; private set; }
    // Raised when a new stream starts.
    public event Action? StreamStarted;
    /// <summary>
    /// Null until WireWidgetFeeds builds it. Listeners of GamesChanged read it after it changes.
    /// </summary>
    public GameDetector? Games { get; private set; }

    public event Action? GamesChanged;

    /// <summary>Wires the widget feeds and their packs, once the platforms
    /// the packs listen to are up.</summary>
    private void WireWidgetFeeds()
    {
        // Each EventSub notification is passed to pages as a "twitch" event carrying the raw
        // payload. The three stream-state types also start a session refresh, whose task is not
        // awaited.
        _eventSub.NotificationReceived += (type, raw) =>
        {
            // The moderation subscription is not passed on to widgets or plugins.
            if (type == ModerateSubscriptionType) return;
            Widget.SendEvent("twitch", new { type, @event = raw });
            if (type is "stream.online" or "stream.offline" or "channel.update")
                RefreshSessionAsync();
        };

        Chat.MessageReceived += m =>
            Widget.SendEvent("chat", ChatEvent(m));

        // CLEARMSG removes one message by target-msg-id. Any other command is sent as a timeout
        // when it names a target user, and as a clear when it names none. Both shapes carry id and
        // userId, so pages always see the same fields.
        Chat.ModerationReceived += (command, tags) => Widget.SendEvent("chat", command == "CLEARMSG"
            ? new { type = "delete", id = tags.GetValueOrDefault("target-msg-id"), userId = (string?)null }
            : new { type = tags.ContainsKey("target-user-id") ? "timeout" : "clear", id = (string?)null, userId = tags.GetValueOrDefault("target-user-id") });

        // Seeds the livechat feed with the recent messages before the chat extras load, so a page
        // opening early still gets the backlog.
        Widget.KeepFeed("livechat", Platforms.Recent().Select(LiveChatEvent).ToList());

        _chatExtras = new ChatExtras(_helix, Log);
        LinkPreviews.Log = Log.Warn;
        // Lets a pack page read files under the folders its settings name.
        Widget.AllowedFolders = AllowedFolders;
        // Once the extras load, the recent messages are mapped again. They are kept, pushed to
        // open pages, and followed by the pins.
        _chatExtras.Loaded += () =>
        {
            var feed = Platforms.Recent().Select(LiveChatEvent).ToList();
            Widget.KeepFeed("livechat", feed);
            Widget.SendEvent("livechat", feed);
            SendPins();
        };
        _chatExtras.Refresh(BroadcasterId);
        // The pins are sent now with whatever is known, without waiting for the extras.
        SendPins();

        Platforms.PinsChanged += SendPins;
        _twitchPlatform.PinChanged += pin => Log.Info(
            pin is null ? "Twitch: no message is pinned now."
                        : $"Twitch: {pin.Message.User.Name}'s message is pinned; widgets showing pins have it.");
        // The first check runs after five seconds, then once every TwitchPinCheck. The returned
        // task is dropped, and RefreshTwitchPinAsync catches its own failures.
        _pinTimer = new Timer(_ => _ = RefreshTwitchPinAsync(),
            null, TimeSpan.FromSeconds(5), TwitchPinCheck);

        Platforms.ChatReceived += m =>
        {
            // Each message goes out on its own. The kept feed is then rebuilt from Recent, so a
            // page opening later sees the same list.
            Widget.SendEvent("livechat", LiveChatEvent(m));
            Widget.KeepFeed("livechat", Platforms.Recent().Select(LiveChatEvent).ToList());
        };

        Platforms.ChatRemoved += removal =>
        {
            Widget.SendEvent("livechat", new
            {
                type = removal.Type,
                platform = removal.Platform,
                id = removal.MessageId,
                userId = removal.UserId
            });
            // After a removal the kept feed is rebuilt as well, so pages opening later see the
            // chat without the removed messages.
            Widget.KeepFeed("livechat", Platforms.Recent().Select(LiveChatEvent).ToList());
        };

        // An event with At of 0 is stamped with the current Unix time in milliseconds.
        Platforms.EventReceived += e => Widget.SendEvent("liveevents", new
        {
            e.Type,
            e.Platform,
            user = e.User is null ? null : Viewer(e.User),
            e.Tip,
            e.Count,
            e.Tier,
            e.Message,
            at = e.At == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : e.At,
            e.Raw
        });

        // Every platform's status, for the pages.
        Widget.SetFeed("platforms", Platforms.Statuses());
        Platforms.Changed += () => Widget.SetFeed("platforms", Platforms.Statuses());

        // The dock's event panel.
        Platforms.EventReceived += e =>
        {
            lock (_dockEvents)
            {
                // The list is only changed under its own lock. It keeps the newest event first and
                // is trimmed to 40, so a 41st event drops the oldest one.
                _dockEvents.Insert(0, new
                {
                    type = e.Type,
                    platform = e.Platform,
                    user = e.User?.Name,
                    tip = e.Tip?.Display,
                    count = e.Count,
                    tier = e.Tier,
                    at = e.At == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : e.At
                });
                if (_dockEvents.Count > 40) _dockEvents.RemoveRange(40, _dockEvents.Count - 40);
            }
            // The dock is republished only while it shows the matching panel. Chat and player
            // changes follow the same rule below.
            if (DockShows("events")) PublishDock();
        };
        Platforms.ChatReceived += _ => { if (DockShows("chat")) PublishDock(); };
        Platforms.ChatRemoved += _ => { if (DockShows("chat")) PublishDock(); };
        Targets.Changed += () => { if (DockShows("players")) PublishDock(); };

        Pipeline.Activated += OnActivated;
        Polls.StateChanged += state => Widget.SendEvent("lanlevan", new { type = "vote", state });

        // PcFeeds gets callbacks instead of values, so each update reads the current microphone,
        // allowed inputs and media state.
        PcFeeds = new PcFeeds(Log, Widget,
            () => Config.MainMicrophoneId,
            id => Config.WidgetPacks.InputAllowed.Contains(id),
            InputAlways,
            WantsBackdrop,
            () => Media.State);
        // Runs every two seconds, starting after two. A failed update is logged, and the next tick
        // simply tries again.
        _pcTimer = new Timer(_ =>
        {
            try { PcFeeds.Update(); }
            catch (Exception e) { Log.Warn("A PC feed for widgets failed: " + e.Message); }
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

        // Empty until the detector's first pass.
        Widget.SetFeed("game", new { running = Array.Empty<string>(), front = (string?)null });
        // The packs' named games are read through a callback, so packs added later are covered.
        // Packs.Changed asks the detector to check again.
        Games = new GameDetector(() => Packs.NamedGames(), Application.Current.Dispatcher);
        Games.Changed += now =>
        {
            // The running games are kept case-insensitively, so pack rules match a game name
            // whatever its casing.
            Packs.RunningGames = now.Running.ToHashSet(StringComparer.OrdinalIgnoreCase);
            Widget.SetFeed("game", new { running = now.Running, front = now.Front });
            Widget.Refresh(); // a visibility setting may have changed by it
            GamesChanged?.Invoke();
        };
        Packs.Changed += Games.Refresh;

        // The API widgets and plugins call. The key is made once, when there is none.
        if (string.IsNullOrEmpty(Config.ApiKey))
        {
            // A key is made only when none exists. It is saved at once, so the same key holds
            // after a restart.
            Config.ApiKey = SlotRoster.GenerateCode(24);
            JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        }
        Widget.ApiKey = () => Config.ApiKey;
        // Every API call is run on the UI thread through the dispatcher.
        Widget.Api = (action, query) => Application.Current.Dispatcher.InvokeAsync(() => ApiCall(action, query)).Task;
        // What the packs share, kept current.
        Widget.SetFeed("shared", Packs.Shared());
        PackSettingChanged += (_, _, _) => Widget.SetFeed("shared", Packs.Shared());
        Packs.Changed += () => Widget.SetFeed("shared", Packs.Shared());

        // A new stream sets the widget settings that have a stream start rule.
        StreamStarted += () =>
        {
            // Each result names a pack, a profile, a key and the value its rule gives. Every one
            // is applied through SetPackSetting, and the log line is written only when at least
            // one was set.
            var set = Packs.AtStreamStart();
            foreach (var (pack, profile, key, v) in set)
                SetPackSetting(pack.Id, profile, key, v, true, true);
            if (set.Count > 0)
                Log.Info($"A new stream started: {set.Count} widget setting(s) set by their widgets' stream start rules.");
        };

        // Viewer counts are wanted only while a page or the dock shows them.
        Platforms.ViewersWanted = () => Widget.AnyPageUses("session")
            || Hub.Configuration.HubConfig.CleanDockSlots(Config.DockSlots).Contains("viewers");
        Platforms.ViewersChanged += RepublishPlatforms;
        Platforms.Changed += RepublishPlatforms;

        // The first pass runs after five seconds, then once a minute. With no Twitch account and
        // no pack needing the session or a stream start rule, each tick does nothing.
        _sessionTimer = new Timer(_ =>
        {
            // A pack that reads the stream, or has a stream start rule, keeps
            // this going without a Twitch account too.
            if (TwitchAccount is not null || Packs.AnyUses("session")
                    || Packs.AnyAtStreamStart())
                _ = RefreshSessionAsync();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));

    }

    // Whether a widget's page wants the audio-reactive backdrop: on unless its
    // settings opt out.
    private bool WantsBackdrop(string slot)
    {
        // A slot is either a pack id or "id/profile". "clock/evening" gives pack "clock" and
        // profile "evening", while "clock" alone gives a null profile.
        var slash = slot.IndexOf('/');
        var pack = Packs.Find(slash < 0 ? slot : slot[..slash]);
        if (pack is null) return false; // no widget shows under that id
        var settings = Packs.SettingsFor(pack, slash < 0 ? null : slot[(slash + 1)..]);
        if (!settings.TryGetValue("bgAware", out var aware)) return true; // no such setting: not opted out
        // With bgAware "more" and no bgStyle, the result is true. With bgAware "more" and any
        // bgStyle other than "message" or "widget", it is false. Any bgAware other than "more" or
        // "less" is also false.
        return SettingText(aware) is "more" or "less"
            && (!settings.TryGetValue("bgStyle", out var style)
                || SettingText(style) is "message" or "widget");
    }

    /// <summary>
    /// Each pin is sent as its mapped chat message together with EndsAt.
    /// </summary>
    private void SendPins() => Widget.SetFeed("livepins", Platforms.Pins()
        .Select(pin => new { message = LiveChatEvent(pin.Message), pin.EndsAt }).ToList());

    /// <summary>Asks Helix for the pinned chat message, so a pin that changed
    /// without a chat event saying so still reaches the widgets. Does nothing
    /// while no page shows pins.</summary>
    private async Task RefreshTwitchPinAsync()
    {
        try
        {
            // Signed out, the Twitch pin is cleared, so pages stop showing a pin from an earlier
            // session.
            if (TwitchAccount is null) { _twitchPlatform.SetPin(null); return; }
            if (!Widget.AnyPageUses("livepins")) return;
            // Without this scope the request is never made, and the reason is logged once.
            if (!_auth.GrantedScopes.Contains("moderator:read:chat_messages"))
            {
                LogPinProblem("this sign-in does not allow moderator:read:chat_messages");
                return;
            }

            var (ok, request) = await _helix.GetPinnedChatMessageAsync(BroadcasterId);
            if (ok)
                _twitchPlatform.SetPin(request is { } e ? TwitchPlatform.MapPin(e) : null);
            else LogPinProblem("Twitch refused");
        }
        catch (Exception e) { LogPinProblem(e.Message); }
    }

    // Logged once, so a check that keeps failing does not fill the log.
    private void LogPinProblem(string why)
    {
        // Once the flag is set, later pin problems are not logged.
        if (_pinProblemLogged) return;
        _pinProblemLogged = true;
        Log.Info("Widgets will not show Twitch's pinned message: " + why + ".");
    }

    /// <summary>Replaces the key — every existing page and plugin stops being
    /// allowed to ask anything.</summary>
    public string RenewApiKey()
    {
        // The new key is saved at once and returned, so the caller can show it.
        Config.ApiKey = SlotRoster.GenerateCode(24);
        JsonStore.Save(LanlevanPaths.HubConfigFile, Config);
        return Config.ApiKey;
    }
}

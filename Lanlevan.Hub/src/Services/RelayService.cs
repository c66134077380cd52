/*
 * The Hub's link to its room on the relay: one Core RelayConnection in the "hub" role, dialled to
 * ServerChoice's current server, whose hello carries the room key, the account token and one
 * credential (pairing code and name) per enabled companion slot. What the relay passes on is
 * handled in OnMessage: the Welcome (and the access verdict it may carry), the queue place while
 * the relay is full, resting and waking, each companion's slot state (online, takes files, its
 * version for ServerChoice), effect acks, owner commands and file requests. RunEffectAsync sends
 * one effect to a slot and waits, up to DeliveryWindow, for the companion's ack with the same
 * delivery id; StopAllAsync tells every companion online to stop its effects. When ServerChoice
 * moves the room, the companions are told where to follow and the link is started again there.
 * Nothing here touches WPF.
 */
using System.Collections.Concurrent;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Updates;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Targeting;

namespace Lanlevan.Hub.Services;

/// <summary>Carries effects, owner commands and files between the Hub and the companions over the relay.</summary>
public sealed class RelayService : IAsyncDisposable
{
    /// <summary>How long a sent effect may take to be confirmed before it counts as not delivered;
    /// the dock's pending bar runs for the same time.</summary>
    public static TimeSpan DeliveryWindow { get; } = TimeSpan.FromSeconds(15);

    private readonly AppLog _log;
    private readonly ServerChoice _servers;
    private readonly Func<HubConfig> _config;
    private readonly SlotRoster _roster;
    private readonly TargetRegistry _targets;
    private readonly Func<string, Task<OwnerCommandResult>> _ownerCommand;
    private readonly Func<string?> _accountToken;
    private readonly RelayConnection _connection;
    /// <summary>Effects sent and not yet acked, by delivery id.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pending = new(StringComparer.Ordinal);
    /// <summary>The start-up server choice; every start connects once it is made.</summary>
    private Task? _choosing;
    /// <summary>Set by StopAsync, so a start still waiting for the server choice does not connect.</summary>
    private volatile bool _stopped;
    private (int Position, int Length)? _queue;

    /// <param name="ownerCommand">Runs an owner's command line (HubService.RunRelayOwnerCommandAsync).</param>
    /// <param name="accountToken">The linked lanlevan.gg account's token, or null.</param>
    public RelayService(AppLog log, ServerChoice servers, Func<HubConfig> config, SlotRoster roster,
        TargetRegistry targets, Func<string, Task<OwnerCommandResult>> ownerCommand, Func<string?> accountToken)
    {
        _log = log;
        _servers = servers;
        _config = config;
        _roster = roster;
        _targets = targets;
        _ownerCommand = ownerCommand;
        _accountToken = accountToken;
        RoomKey();
        Files = new RelayFiles(log, () => config().CustomEffects, SendAsync);
        _connection = new RelayConnection(log, "hub", () => [_servers.Current.Url], Hello)
        {
            ServerName = () => _servers.Current.Name,
        };
        _connection.MessageReceived += OnMessage;
        _connection.ConnectionStateChanged += OnConnectionStateChanged;
        _servers.LinkLost = () => !_stopped && !IsConnected;
        _servers.Moved += OnMoved;
    }

    /// <summary>The custom-effect files the companions fetch from this Hub.</summary>
    public RelayFiles Files { get; }

    /// <summary>The relay welcomed this Hub.</summary>
    public bool IsConnected => _connection.IsConnected;

    /// <summary>The relay let the room rest while nothing is happening.</summary>
    public bool IsResting { get; private set; }

    /// <summary>The relay's verdict on a Hub without a linked account.</summary>
    public RelayAccess Access { get; private set; } = RelayAccess.Open;

    /// <summary>Up: welcomed. Down: the link dropped or was stopped.</summary>
    public event Action<bool>? ConnectionStateChanged;
    /// <summary>The place in the relay's queue while it is full; null once in.</summary>
    public event Action<(int Position, int Length)?>? QueueChanged;
    public event Action<bool>? RestingChanged;
    public event Action<RelayAccess>? AccessChanged;

    /// <summary>What the link is doing, for the status dot and the dock.</summary>
    public RelayHealth Health() => _connection.Health();

    /// <summary>Connects, once the start-up server choice has been made (the first start makes it).</summary>
    public void Start()
    {
        _stopped = false;
        _choosing ??= Task.Run(async () =>
        {
            try { await _servers.ChooseAtStartAsync(); }
            catch (Exception e) { _log.Warn("Could not choose a relay server: " + e.Message); }
        });
        _ = _choosing.ContinueWith(_ => { if (!_stopped) _connection.Start(); }, TaskScheduler.Default);
    }

    /// <summary>Closes the link; effects still waiting for an ack count as not delivered.</summary>
    public async Task StopAsync()
    {
        _stopped = true;
        await _connection.StopAsync();
        FailPending();
    }

    /// <summary>Closes the link and dials again, with a fresh hello.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        Start();
    }

    public async ValueTask DisposeAsync()
    {
        _servers.Moved -= OnMoved;
        await StopAsync();
    }

    /// <summary>Sends the hello again on the live link, so the relay takes the roster's current codes
    /// and names (and the account) without a reconnect.</summary>
    public Task RepublishAsync() => SendAsync(Hello());

    /// <summary>
    /// Sends one effect to a companion's slot and answers whether it ran there: true on the
    /// companion's ack, false on its refusal, on a send that failed, or with no answer within
    /// <see cref="DeliveryWindow"/>. A custom effect travels with its locked shape and its files'
    /// references, which the companion then asks for.
    /// </summary>
    public async Task<bool> RunEffectAsync(TargetSlot slot, EffectDefinition effect, TimeSpan duration)
    {
        CustomEffectWire? custom = null;
        if (effect.Custom is { } own && (custom = own.ToWire(Files.Describe)) is null)
        {
            _log.Warn($"   ↳ \"{effect.DisplayName}\" was not sent to {_roster.NameFor(slot)}: its file could not be read.");
            return false;
        }

        var deliveryId = Guid.NewGuid().ToString("N");
        var ack = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[deliveryId] = ack;
        try
        {
            if (!await SendAsync(RelayMessage.RunEffect((int)slot, effect.Id, duration.TotalSeconds, deliveryId, custom)))
            {
                _log.Warn($"   ↳ {_roster.NameFor(slot)}: the relay is not connected.");
                return false;
            }
            if (await Task.WhenAny(ack.Task, Task.Delay(DeliveryWindow)) != ack.Task)
            {
                _log.Warn($"   ↳ {_roster.NameFor(slot)} did not confirm \"{effect.DisplayName}\" within {DeliveryWindow.TotalSeconds:0}s.");
                return false;
            }
            return await ack.Task;
        }
        finally { _pending.TryRemove(deliveryId, out _); }
    }

    /// <summary>Tells every companion online to stop all its running effects (the streamer's panic).</summary>
    public async Task StopAllAsync()
    {
        foreach (var slot in TargetSlotExtensions.CompanionSlots.Where(_targets.IsOnline))
            await SendAsync(RelayMessage.StopAll((int)slot));
    }

    private Task<bool> SendAsync(RelayMessage message) => _connection.SendAsync(message);

    /// <summary>The key that holds the room, made the first time and kept in the config (saved with it).</summary>
    private string RoomKey()
    {
        var config = _config();
        if (string.IsNullOrEmpty(config.RoomKey)) config.RoomKey = SlotRoster.GenerateCode(32);
        return config.RoomKey;
    }

    /// <summary>The hello each new link opens with: the room key, the account token, and a
    /// credential for every enabled companion slot.</summary>
    private RelayMessage Hello()
    {
        var slots = _roster.Slots.Where(s => s.Enabled && s.PairingCode.Length > 0)
            .Select(s => new SlotCredential((int)s.Slot, s.PairingCode, _roster.NameFor(s.Slot))).ToList();
        return RelayMessage.HubHello(RoomKey(), slots, Environment.MachineName, UpdateService.CurrentVersion,
            _accountToken(), ownerCommands: true);
    }

    private void OnConnectionStateChanged(bool up)
    {
        if (!up)
        {
            // Nobody can be reached through a link that is down; the relay sends each slot's
            // state again after the next Welcome.
            foreach (var slot in TargetSlotExtensions.CompanionSlots) _targets.SetOnline(slot, false);
            FailPending();
        }
        ConnectionStateChanged?.Invoke(up);
    }

    /// <summary>Runs on the link's receive loop: nothing thrown here may reach it.</summary>
    private void OnMessage(RelayMessage message)
    {
        try
        {
            switch (message.Type)
            {
                case RelayMessageType.Welcome: OnWelcome(message); break;
                case RelayMessageType.Queued:
                    SetQueue(message.QueuePosition > 0 ? (message.QueuePosition, message.QueueLength) : null);
                    break;
                case RelayMessageType.HubRest: SetResting(message.Ok); break;
                case RelayMessageType.HubWake: SetResting(false); break;
                case RelayMessageType.SlotState: OnSlotState(message); break;
                case RelayMessageType.EffectAck: OnEffectAck(message); break;
                case RelayMessageType.OwnerCommand: _ = AnswerOwnerAsync(message); break;
                case RelayMessageType.FileRequest:
                    if (FileRefWire.IsHash(message.FileHash))
                        Files.Request(message.Slot, message.FileHash!, Math.Max(0, message.FileOffset));
                    break;
            }
        }
        catch (Exception e) { _log.Warn($"Could not handle {message.Type} from the relay: {e.Message}"); }
    }

    /// <summary>The relay let the Hub in, or refused it; either way it may say whether an account
    /// link is, or will soon be, needed.</summary>
    private void OnWelcome(RelayMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.Notice)) _log.Info($"Relay notice: {RelayLimits.Clean(message.Notice, RelayLimits.MaxErrorText)}");
        SetAccess(message.Refusal switch
        {
            "not_linked" => RelayAccess.NotLinked,
            "link_soon" => RelayAccess.LinkSoon,
            _ => RelayAccess.Open,
        });
        if (!message.Ok)
        {
            _log.Warn($"The relay refused the Hub: {RelayLimits.Clean(message.Error ?? message.Refusal, RelayLimits.MaxErrorText)}");
            return;
        }
        SetQueue(null);
        SetResting(false);
        _log.Info($"The room is open on {_servers.Current.Name}.");
    }

    /// <summary>A companion came online in its slot or left it.</summary>
    private void OnSlotState(RelayMessage message)
    {
        var slot = (TargetSlot)message.Slot;
        if (!TargetSlotExtensions.CompanionSlots.Contains(slot)) return;
        var name = _roster.NameFor(slot);
        var version = RelayLimits.Clean(message.AppVersion);
        _targets.SetOnline(slot, message.Online);
        _targets.SetTakesFiles(slot, message.Online && message.TakesFiles);
        if (!message.Online)
        {
            Files.Forget(message.Slot);
            _log.Info($"{name} went offline.");
            return;
        }
        _log.Info($"{name} is online ({RelayLimits.Clean(message.MachineName)}, Companion {version ?? "?"}).");
        _servers.CompanionSeen(message.Slot, version);
        // The files of the streamer's own effects are offered at once, so the companion has them
        // before the first effect that plays one.
        if (message.TakesFiles)
            _ = Task.Run(async () =>
            {
                var files = Files.All();
                if (files.Count > 0) await SendAsync(RelayMessage.FileList(message.Slot, files));
            });
    }

    private void OnEffectAck(RelayMessage message)
    {
        if (message.DeliveryId is null || !_pending.TryRemove(message.DeliveryId, out var ack)) return;
        if (!message.Ok)
            _log.Warn($"   ↳ {_roster.NameFor((TargetSlot)message.Slot)} could not run {RelayLimits.Clean(message.EffectId)}: " +
                      RelayLimits.Clean(message.Error, RelayLimits.MaxErrorText));
        ack.TrySetResult(message.Ok);
    }

    /// <summary>Runs an owner's command line and sends its outcome back under the same request id.</summary>
    private async Task AnswerOwnerAsync(RelayMessage message)
    {
        var text = RelayLimits.Clean(message.Text, RelayLimits.MaxCommandText) ?? "";
        OwnerCommandResult result;
        try { result = await _ownerCommand(text); }
        catch (Exception e) { result = new OwnerCommandResult(false, "failed", "It failed on the Hub: " + e.Message); }
        await SendAsync(RelayMessage.OwnerCommandResult(message.RequestId ?? "", result.Ok, result.Code,
            RelayLimits.Clean(result.Text, RelayLimits.MaxCommandReply) ?? ""));
    }

    /// <summary>The room moved to another server: the companions are told where to follow, then
    /// the Hub dials the new one.</summary>
    private void OnMoved(RelayServerInfo from, RelayServerInfo to) => _ = Task.Run(async () =>
    {
        await SendAsync(RelayMessage.MoveServer(to.Id, to.Url));
        if (!_stopped) await RestartAsync();
    });

    private void FailPending()
    {
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var ack)) ack.TrySetResult(false);
    }

    private void SetQueue((int Position, int Length)? queue)
    {
        if (_queue == queue) return;
        _queue = queue;
        QueueChanged?.Invoke(queue);
    }

    private void SetResting(bool resting)
    {
        if (IsResting == resting) return;
        IsResting = resting;
        RestingChanged?.Invoke(resting);
    }

    private void SetAccess(RelayAccess access)
    {
        if (Access == access) return;
        Access = access;
        AccessChanged?.Invoke(access);
    }
}

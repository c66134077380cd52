/*
 * The Companion's runtime: its settings, its account link, its effect engine, the streamer-file
 * cache and one relay link at a time. Connect replaces the link with a new one that says hello
 * with the saved pairing code; every message the relay passes on goes through OnMessage. A
 * Welcome becomes Paired (a refusal is put into words and ends the link, save a paired link's
 * redial that finds no room yet, which the link retries), RunEffect runs on the
 * engine and is answered with an EffectAck, StopAll stops the engine, FileList and FileChunk feed
 * CompanionFiles, RequestLogs is answered with the log and the network log's tail, and MoveServer
 * moves the link to the named relay. Links are swapped one at a time under _switching, and events
 * of a link that has been replaced are ignored. Nothing here touches WPF.
 */
using System.Text;
using Lanlevan.Core.Accounts;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Updates;

namespace Lanlevan.Splash.Services;

/// <summary>
/// Everything the Companion does besides drawing: the windows and the tray only read this and
/// call into it.
/// </summary>
public sealed class SplashService : IAsyncDisposable
{
    /// <summary>Failed dials and drops a link survives before it gives up and says why.</summary>
    private const int MaxAttempts = 10;

    /// <summary>Lines of network.log sent along with the app log when the Hub asks for logs.</summary>
    private const int NetworkLogLines = 300;

    /// <summary>
    /// Characters of log text one Logs frame carries, from the end: the encoder writes a non-ASCII
    /// character as six bytes, so this keeps any text under RelayLimits.MaxLogFrameBytes.
    /// </summary>
    private const int MaxLogChars = RelayLimits.MaxLogFrameBytes / 8;

    private readonly CompanionFiles _files;
    private readonly SemaphoreSlim _switching = new(1, 1);
    private RelayConnection? _relay;
    /// <summary>True from Connect until Disconnect, a refusal or a give-up.</summary>
    private volatile bool _wanted;
    /// <summary>The slot the last Welcome gave; a goodbye names it.</summary>
    private int _slot;
    /// <summary>Set by MoveServer; null means the directory's default server.</summary>
    private string? _serverId, _serverUrl;

    public SplashConfig Config { get; }
    public AccountLink Account { get; }
    public AppLog Log { get; }
    public EffectEngine Engine { get; }

    /// <summary>Up: the relay welcomed this link. Down: the link dropped.</summary>
    public event Action<bool>? ConnectionStateChanged;
    /// <summary>The pairing's outcome: the player name, or an error to show instead.</summary>
    public event Action<string, string?>? Paired;
    /// <summary>The link stopped trying; the reason in the user's words.</summary>
    public event Action<string>? GaveUp;
    /// <summary>A paired link dropped and is being brought back.</summary>
    public event Action? Reconnecting;

    public SplashService(AppLog log)
    {
        Log = log;
        Config = JsonStore.Load<SplashConfig>(SplashConfig.FilePath);
        Engine = new EffectEngine(log) { MonitorIndex = Config.MonitorIndex };
        SoundEffects.Master = Config.MasterVolume / 100.0;
        Account = new AccountLink(log, () => Server.HttpBase);
        _files = new CompanionFiles(log, Send);
    }

    /// <summary>The relay welcomed the current link.</summary>
    public bool IsConnected => _relay?.IsConnected ?? false;

    /// <summary>A paired link is down but still wanted, so it is coming back by itself.</summary>
    public bool IsReconnecting => _wanted && SlotName is not null && !IsConnected;

    /// <summary>The player name the Hub gave this PC; null until paired.</summary>
    public string? SlotName { get; private set; }

    /// <summary>The relay server the link uses; null for the default one.</summary>
    public string? ServerId => _serverId;

    public RelayHealth Health() =>
        _relay?.Health() ?? new RelayHealth(RelayHealthLevel.Off, Strings.Get("relay.health.off"));

    /// <summary>The relay in use: the one MoveServer named, else the directory's default.</summary>
    private RelayServerInfo Server =>
        ServerDirectory.Shared.Find(_serverId)
        ?? (_serverId is not null && _serverUrl is not null ? new RelayServerInfo(_serverId, _serverId, _serverUrl) : null)
        ?? ServerDirectory.Shared.Default;

    /// <summary>Writes the settings and hands the live ones to the engine and the sound.</summary>
    public void Save()
    {
        Engine.MonitorIndex = Config.MonitorIndex;
        SoundEffects.Master = Config.MasterVolume / 100.0;
        try { JsonStore.Save(SplashConfig.FilePath, Config); }
        catch (Exception e) { Log.Warn("Could not save the settings: " + e.Message); }
    }

    /// <summary>Starts a new link with the saved code, replacing any link there is.</summary>
    public void Connect()
    {
        _wanted = true;
        SlotName = null;
        _ = SwitchAsync(start: true);
    }

    /// <summary>
    /// Leaves on purpose: tells the Hub this slot is going offline, then closes the link.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _wanted = false;
        if (IsConnected)
            await Send(RelayMessage.SlotState(_slot, false, Environment.MachineName, RelayProtocol.Version, UpdateService.CurrentVersion, takesFiles: true));
        await SwitchAsync(start: false);
        if (SlotName is not null) Log.Info("Disconnected from the streamer.");
        SlotName = null;
    }

    public async ValueTask DisposeAsync()
    {
        _wanted = false;
        await SwitchAsync(start: false);
        Engine.Dispose();
    }

    private Task<bool> Send(RelayMessage message) => _relay?.SendAsync(message) ?? Task.FromResult(false);

    /// <summary>Stops the current link and, when asked, starts a fresh one in its place.</summary>
    private async Task SwitchAsync(bool start)
    {
        await _switching.WaitAsync();
        try
        {
            var old = _relay;
            _relay = null;
            if (old is not null) await old.DisposeAsync();
            if (!start || !_wanted) return;

            var relay = new RelayConnection(Log, "companion", () => [_serverUrl ?? Server.Url],
                () => RelayMessage.CompanionHello(Config.PairingCode.Trim(), Environment.MachineName, UpdateService.CurrentVersion, takesFiles: true),
                MaxAttempts)
            {
                ServerName = () => Server.Name,
            };
            // A link that has been replaced may still report on its way down; only the current
            // one speaks for the service.
            relay.MessageReceived += message => { if (relay == _relay) OnMessage(message); };
            relay.ConnectionStateChanged += up => { if (relay == _relay) OnStateChanged(up); };
            relay.GaveUp += reason => { if (relay == _relay) OnGaveUp(reason); };
            _relay = relay;
            relay.Start();
        }
        finally { _switching.Release(); }
    }

    private void OnStateChanged(bool up)
    {
        ConnectionStateChanged?.Invoke(up);
        if (!up && _wanted && SlotName is not null) Reconnecting?.Invoke();
    }

    private void OnGaveUp(string reason)
    {
        _wanted = false;
        SlotName = null;
        GaveUp?.Invoke(reason);
    }

    /// <summary>Runs on the link's receive loop: slow work is sent off it, and nothing thrown here
    /// may reach the loop, which would take it for a dropped link.</summary>
    private void OnMessage(RelayMessage message)
    {
        try
        {
            switch (message.Type)
            {
                case RelayMessageType.Welcome: OnWelcome(message); break;
                case RelayMessageType.RunEffect: _ = RunEffectAsync(message); break;
                case RelayMessageType.StopAll:
                    Engine.StopAll();
                    Log.Info("The streamer stopped every effect.");
                    break;
                case RelayMessageType.FileList: _files.Offer(message.Files ?? []); break;
                case RelayMessageType.FileChunk: _files.OnChunk(message); break;
                case RelayMessageType.RequestLogs: _ = SendLogsAsync(message); break;
                case RelayMessageType.MoveServer: Move(message); break;
            }
        }
        catch (Exception e) { Log.Warn($"Could not handle {message.Type}: {e.Message}"); }
    }

    private void OnWelcome(RelayMessage message)
    {
        if (message.Ok)
        {
            _slot = message.Slot;
            SlotName = RelayLimits.Clean(message.Name) ?? "";
            Log.Info($"Paired as {SlotName}.");
            Paired?.Invoke(SlotName, null);
            return;
        }

        // A paired link that redialled or moved may get there before the Hub's room (or find a
        // restarted relay empty): the link redials with its backoff until MaxAttempts.
        if (SlotName is not null && message.Refusal is "hub_offline" or "unknown_code")
        {
            Log.Info($"The relay has no room for this code yet ({message.Refusal}); trying again.");
            return;
        }

        // A refused first pairing is not retried: the person has to change the code and connect again.
        var why = ConnectionProblem.Refusal(message.Refusal ?? "");
        Log.Info($"The relay refused the code: {message.Refusal ?? message.Error}.");
        _wanted = false;
        SlotName = null;
        Paired?.Invoke("", why);
        var refused = _relay;
        _ = Task.Run(async () =>
        {
            // Only the refused link: a Connect made meanwhile keeps its own.
            await _switching.WaitAsync();
            try
            {
                if (refused is null || refused != _relay) return;
                _relay = null;
                await refused.DisposeAsync();
            }
            finally { _switching.Release(); }
        });
    }

    /// <summary>Runs one effect the Hub sent - a custom one once its files are here - and answers
    /// whether it ran.</summary>
    private async Task RunEffectAsync(RelayMessage message)
    {
        var id = message.EffectId ?? "";
        string? error = null;
        try
        {
            var effect = message.Custom is { } wire ? await CustomAsync(wire.Cleaned(), id) : EffectCatalog.Find(id);
            if (effect is null)
                error = message.Custom is null ? $"unknown effect \"{id}\"" : "the effect or its file could not be used";
            else
            {
                var duration = TimeSpan.FromSeconds(RelayLimits.CleanSeconds(message.DurationSeconds));
                if ((error = Engine.Run(effect, duration)) is null)
                    Log.Info(duration > TimeSpan.Zero ? $"▶ {effect.DisplayName} ({duration.TotalSeconds:0} s)" : $"▶ {effect.DisplayName}");
            }
        }
        catch (Exception e) { error = e.Message; }

        if (error is not null) Log.Warn($"Could not run {id}: {error}");
        await Send(RelayMessage.EffectAck(message.Slot, id, error is null,
            RelayLimits.Clean(error, RelayLimits.MaxErrorText), message.DeliveryId));
    }

    /// <summary>The streamer's own effect, after fetching the files it plays; null when the copy is
    /// not one the Hub could have saved or a file never arrived.</summary>
    private async Task<EffectDefinition?> CustomAsync(CustomEffectWire wire, string id)
    {
        foreach (var file in CustomEffect.FilesOf(wire))
            await _files.FetchAsync(file);
        return CustomEffect.FromWire(wire, id, file => _files.PathOf(file)!)?.ToDefinition();
    }

    /// <summary>The app log's recent lines and the network log's tail, for the streamer to read.</summary>
    private async Task SendLogsAsync(RelayMessage message)
    {
        var text = new StringBuilder()
            .AppendLine(Log.Snapshot())
            .AppendLine("--- network.log ---")
            .Append(NetworkLog.Tail(NetworkLogLines))
            .ToString();
        if (text.Length > MaxLogChars) text = text[^MaxLogChars..];
        await Send(RelayMessage.Logs(message.RequestId ?? "", message.Slot, text));
    }

    /// <summary>Moves the link to the relay the message names and reconnects there.</summary>
    private void Move(RelayMessage message)
    {
        var id = RelayLimits.Clean(message.Name);
        var url = id is null ? null : ServerDirectory.Shared.Find(id)?.Url ?? message.Text;
        if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(url)) return;
        _serverId = id;
        _serverUrl = url;
        Log.Info($"Moving to the {Server.Name} server.");
        if (SlotName is not null) Reconnecting?.Invoke();
        _ = Task.Run(() => SwitchAsync(start: true));
    }
}

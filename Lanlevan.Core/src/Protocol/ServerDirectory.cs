/*
 * The relay servers this PC may use and how far away each one is. The list is a setting: the file
 * relay-servers.json in the data folder, a JSON array of servers, for example
 *     [ { "id": "eu", "name": "Europe", "url": "wss://eu.relay.lanlevan.example/ws", "enabled": true } ]
 * ("enabled" may be left out and means true). The first enabled entry is the default server.
 * When the file is missing, unreadable or empty the built-in list below is used. The file is read
 * again at every measuring round, so an edited list takes effect without a restart.
 * Latency is measured in the background: every enabled server gets GET {HttpBase}/health twice and
 * the faster answer counts; a failed request or an error status marks the server unreachable.
 * A round runs when Shared is first used, every minute after that, and on MeasureSoon. Changed is
 * raised, on a pool thread, whenever the list or any server's reading changes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Lanlevan.Core.Configuration;

namespace Lanlevan.Core.Protocol;

public sealed class ServerDirectory
{
    private static readonly TimeSpan Period = TimeSpan.FromMinutes(1);

    /// <summary>Used when relay-servers.json gives no servers.</summary>
    private static readonly RelayServerInfo[] BuiltIn =
    [
        new("eu", "Europe", "wss://eu.relay.lanlevan.example/ws"),
        new("us", "North America", "wss://us.relay.lanlevan.example/ws"),
        new("asia", "Asia", "wss://asia.relay.lanlevan.example/ws"),
    ];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static ServerDirectory Shared { get; } = new();

    public static string FilePath => Path.Combine(LanlevanPaths.DataDirectory, "relay-servers.json");

    private readonly Lock _gate = new();
    /// <summary>Milliseconds by server id; null for a server whose last probe failed.</summary>
    private readonly Dictionary<string, int?> _readings = new();
    private readonly TaskCompletionSource _firstRound = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Held so the minute-by-minute rounds are not collected away.</summary>
    private readonly Timer _timer;
    private Task _round = Task.CompletedTask;

    private ServerDirectory()
    {
        Servers = Load();
        _timer = new Timer(_ => MeasureSoon(), null, TimeSpan.Zero, Period);
    }

    public IReadOnlyList<RelayServerInfo> Servers { get; private set; }

    /// <summary>The server the room falls back to: the first enabled one on the list.</summary>
    public RelayServerInfo Default => Servers.FirstOrDefault(s => s.Enabled) ?? Servers[0];

    /// <summary>Raised when the list or a server's ping or reachability changed.</summary>
    public event Action? Changed;

    public RelayServerInfo? Find(string? id) => id is null ? null : Servers.FirstOrDefault(s => s.Id == id);

    /// <summary>The server's last measured latency in milliseconds; null while unknown or unreachable.</summary>
    public int? PingOf(string id)
    {
        using (_gate.EnterScope())
            return _readings.GetValueOrDefault(id);
    }

    /// <summary>Whether the server's last probe failed.</summary>
    public bool IsUnreachable(string id)
    {
        using (_gate.EnterScope())
            return _readings.TryGetValue(id, out var ms) && ms is null;
    }

    /// <summary>Starts a measuring round now, unless one is already running.</summary>
    public void MeasureSoon()
    {
        using (_gate.EnterScope())
        {
            if (!_round.IsCompleted) return;
            _round = Task.Run(MeasureAsync);
        }
    }

    /// <summary>Waits until the first round is done, or <paramref name="limit"/> has passed.</summary>
    public Task WaitForPingsAsync(TimeSpan limit) => Task.WhenAny(_firstRound.Task, Task.Delay(limit));

    private static IReadOnlyList<RelayServerInfo> Load()
    {
        var listed = JsonStore.Load<List<RelayServerInfo>>(FilePath);
        return listed.Count > 0 ? listed : BuiltIn;
    }

    private async Task MeasureAsync()
    {
        try
        {
            var list = Load();
            if (!list.SequenceEqual(Servers))
            {
                Servers = list;
                Changed?.Invoke();
            }
            await Task.WhenAll(list.Where(s => s.Enabled).Select(async server =>
            {
                int? ms = await ProbeAsync(server);
                bool changed;
                using (_gate.EnterScope())
                {
                    changed = !_readings.TryGetValue(server.Id, out var before) || before != ms;
                    _readings[server.Id] = ms;
                }
                if (changed) Changed?.Invoke();
            }));
        }
        finally
        {
            _firstRound.TrySetResult();
        }
    }

    /// <summary>The faster of two timed health requests; null when either fails.</summary>
    private static async Task<int?> ProbeAsync(RelayServerInfo server)
    {
        try
        {
            long best = long.MaxValue;
            for (int i = 0; i < 2; i++)
            {
                var timer = Stopwatch.StartNew();
                using var response = await Http.GetAsync(server.HttpBase + "/health", HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode) return null;
                best = Math.Min(best, timer.ElapsedMilliseconds);
            }
            return (int)best;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

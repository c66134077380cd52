/*
 * Which relay server the Hub holds the room on: the closest reachable one at start, a hand pick
 * only with premium and only of a server that answers, and the default server while a companion
 * too old to follow is connected. The servers are loopback listeners named in relay-servers.json.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Services;

namespace Lanlevan.Tests;

/// <summary>
/// A slow default server, a fast one and one that does not answer, written to relay-servers.json for
/// one test class with the directory's pings taken; the list the file held before is put back and
/// read again, for the other tests of the "loopback relay" collection that share the directory.
/// </summary>
public sealed class RelayServers : IDisposable
{
    private readonly List<HttpListener> _listeners = [];
    private readonly string? _saved = File.Exists(ServerDirectory.FilePath) ? File.ReadAllText(ServerDirectory.FilePath) : null;
    private readonly Dictionary<string, string> _ids = [];

    /// <summary>What the default server answers a premium check; this stand-in only ever refuses or fails.</summary>
    public (int Status, string Body) Premium { get; set; } = (200, "no");
    public int PremiumAsked;

    public RelayServers()
    {
        var ports = new Dictionary<string, int> { ["slow"] = Serve(400), ["fast"] = Serve(0), ["dead"] = Loopback.FreePort() };
        foreach (var (name, port) in ports) _ids[name] = name + port;
        File.WriteAllText(ServerDirectory.FilePath, "[" + string.Join(",", ports.Select(p =>
            $$"""{"id":"{{Id(p.Key)}}","name":"{{p.Key}}","url":"ws://127.0.0.1:{{p.Value}}/ws"}""")) + "]");
        var all = ServerDirectory.Shared;
        Await(() => all.Default.Id == Id("slow") && all.PingOf(Id("slow")) is not null && all.PingOf(Id("fast")) is not null && all.IsUnreachable(Id("dead")));
    }

    /// <summary>Has the directory read its file again until the condition holds, for 15 seconds at most.</summary>
    private static void Await(Func<bool> done)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (!done() && DateTime.UtcNow < until)
        {
            ServerDirectory.Shared.MeasureSoon();
            Thread.Sleep(100);
        }
    }

    public string Id(string name) => _ids[name];


    /// <summary>A server whose /health answers after the given delay.</summary>
    private int Serve(int delay)
    {
        var port = Loopback.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (context.Request.Url!.AbsolutePath == "/premium")
                {
                    Interlocked.Increment(ref PremiumAsked);
                    context.Response.StatusCode = Premium.Status;
                    await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(Premium.Body));
                }
                else await Task.Delay(delay);
                context.Response.Close();
            }
        });
        return port;
    }

    public void Dispose()
    {
        foreach (var listener in _listeners) listener.Close();
        if (_saved is null) File.Delete(ServerDirectory.FilePath);
        else
        {
            File.WriteAllText(ServerDirectory.FilePath, _saved);
            var saved = JsonStore.Load<List<RelayServerInfo>>(ServerDirectory.FilePath);
            Await(() => ServerDirectory.Shared.Servers.SequenceEqual(saved));
        }
    }
}

[Collection("loopback relay")]
public class ServerChoiceTests(RelayServers servers) : IClassFixture<RelayServers>
{
    private readonly HubConfig _config = new();
    private readonly List<string> _moves = [];

    private ServerChoice Choice(bool premium)
    {
        var choice = new ServerChoice(new AppLog(), () => _config, () => premium);
        choice.Moved += (from, to) => _moves.Add(from.Name + ">" + to.Name);
        return choice;
    }

    [Fact]
    public async Task At_start_the_room_goes_quietly_to_the_reachable_server_with_the_lowest_ping()
    {
        var choice = Choice(premium: false);

        await choice.ChooseAtStartAsync();

        Assert.Equal(servers.Id("fast"), choice.Current.Id);
        Assert.Empty(_moves);
    }

    [Theory]
    [InlineData(false, "fast", "slow")]
    [InlineData(true, "dead", "slow")]
    [InlineData(true, "fast", "fast")]
    public void A_hand_pick_takes_premium_and_a_server_that_answers(bool premium, string pick, string held)
    {
        var choice = Choice(premium);

        choice.Pick(servers.Id(pick));

        Assert.Equal(servers.Id(held), choice.Current.Id);
        Assert.Equal(held == pick ? servers.Id(pick) : "", _config.ServerId);
    }

    [Fact]
    public void An_old_companion_holds_the_room_on_the_default_server_until_it_leaves()
    {
        var choice = Choice(premium: true);
        choice.Pick(servers.Id("fast"));

        choice.CompanionSeen(3, "1.2.0-beta.1");
        choice.CompanionSeen(2, "1.0.4");
        Assert.Equal([2], choice.HeldBy);
        choice.CompanionGone(2);

        Assert.Equal(["slow>fast", "fast>slow", "slow>fast"], _moves);
    }

    [Fact]
    public void A_companion_that_could_follow_leaves_without_moving_the_room()
    {
        var choice = Choice(premium: false);

        choice.CompanionSeen(1, "1.2.0");
        choice.CompanionGone(1);

        Assert.Equal(servers.Id("slow"), choice.Current.Id);
        Assert.Empty(_moves);
    }

    [Theory]
    [InlineData("1.1.0", true)]
    [InlineData("1.2.1-beta.1", true)]
    [InlineData("1.1.0+abc", true)]
    [InlineData("1.0.9", false)]
    [InlineData("build", false)]
    [InlineData(null, false)]
    public void A_companion_follows_the_room_from_version_1_1(string? version, bool follows) =>
        Assert.Equal(follows, ServerChoice.Follows(version));
}

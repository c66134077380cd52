/*
 * The Hub's activation pipeline (gates, targets, selectors), the delivery receipt, owner commands
 * through the real OwnerCommandRunner and pipeline, and RelayService's hub link against the
 * loopback relay: hello, slot state, an effect with its file delivered and acked, an owner command
 * answered, and the panic's StopAll to a companion online.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Security.Cryptography;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Slots;
using Lanlevan.Core.Targeting;
using Lanlevan.Core.Voting;
using Lanlevan.Hub.Activation;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Services;
using Lanlevan.Hub.Targeting;
using Lanlevan.Hub.Twitch;
using Lanlevan.Hub.Voting;

namespace Lanlevan.Tests;

/// <summary>
/// Each test builds a fresh Room, so the pipeline, registry and event list carry nothing from one
/// test to the next. Assertions check both the slots Fire returns and the Activated events the Room
/// records.
/// </summary>
public class ActivationTests
{
    /// <summary>
    /// The ! only silences the null warning. If the catalogue lacked this id, the tests that use
    /// Black would fail later on a null effect.
    /// </summary>
    private static readonly EffectDefinition Black = EffectCatalog.Find("black_screen")!;

    /// <summary>The streamer, Mira online in slot 2, Zed offline in slot 3; every event kept.</summary>
    private sealed class Room
    {
        /// <summary>
        /// Slot 3 is listed but never set online, which makes it the offline case in the target and
        /// owner-command tests.
        /// </summary>
        public readonly SlotRoster Roster = new()
        {
            Slots =
            [
                new CompanionSlot { Slot = TargetSlot.Player2, Name = "Mira", PairingCode = "K7MX2PQ9" },
                new CompanionSlot { Slot = TargetSlot.Player3, Name = "Zed", PairingCode = "Q4TR8WNM" },
            ],
        };
        /// <summary>
        /// The pipeline reads Config through a lambda, so a test that edits it after construction
        /// is seen by the next Fire, as the selector test does with DisabledEffectIds.
        /// </summary>
        public readonly HubConfig Config = new();
        public readonly TargetRegistry Targets;
        public readonly ActivationPipeline Pipeline;
        /// <summary>
        /// Every event Activated raised, in order. An empty list after a refused Fire shows that
        /// nothing was raised.
        /// </summary>
        public readonly List<ActivationEvent> Fired = [];
        /// <summary>
        /// The switch lambda reads this at each Fire, so flipping it mid-test takes effect on the
        /// very next call.
        /// </summary>
        public bool Armed = true;

        public Room()
        {
            Targets = new TargetRegistry(Roster);
            // Only slot 2 is set online. Streamer targets still resolve in the tests, so they rely
            // on the registry counting the streamer slot as present without this call.
            Targets.SetOnline(TargetSlot.Player2, true);
            // Channel points are switched off here; every other source follows the master switch.
            Pipeline = new ActivationPipeline(new AppLog(), Targets, Roster, () => Config,
                source => source == ActivationSource.Manual || Armed && source != ActivationSource.ChannelPoints);
            // Each ActivationEvent is appended to Fired as it is raised.
            Pipeline.Activated += Fired.Add;
        }
    }

    /// <summary>
    /// Each row gives a target and the slot numbers Fire should return. Slot 2 is online and slot 3
    /// is offline, so Everyone yields 1 and 2 and Player3 yields nothing. EveryoneOthers and
    /// RandomOthers both yield only 2, because slot 2 is the sole other slot online.
    /// </summary>
    [Theory]
    [InlineData(TargetSlot.Streamer, 1)]
    [InlineData(TargetSlot.Player2, 2)]
    [InlineData(TargetSlot.Player3)]
    [InlineData(TargetSlot.None)]
    [InlineData(TargetSlot.Everyone, 1, 2)]
    [InlineData(TargetSlot.EveryoneOthers, 2)]
    [InlineData((TargetSlot)202, 1)]
    [InlineData(TargetSlot.RandomOthers, 2)]
    public void Fire_resolves_the_target_to_the_online_slots_it_means(TargetSlot target, params int[] expected)
    {
        var room = new Room();
        // The Widget source passes the switch because Armed starts true. The 9-second duration
        // must come back unchanged on the event.
        var slots = room.Pipeline.Fire(Black, target, ActivationSource.Widget, "page", 0, duration: TimeSpan.FromSeconds(9));

        Assert.Equal(expected, slots.Select(s => (int)s));
        // An empty result must raise no event at all, not an event with no targets.
        if (expected.Length == 0) Assert.Empty(room.Fired);
        else
        {
            // Single shows that one Fire raises one event covering all its slots, not one event
            // per slot.
            var fired = Assert.Single(room.Fired);
            Assert.Equal((Black, ActivationSource.Widget, "page", TimeSpan.FromSeconds(9)),
                (fired.Effect, fired.Source, fired.Instigator, fired.Duration!.Value));
            // The event's targets are the same sequence the caller got back.
            Assert.Equal(slots, fired.Targets);
        }
    }

    [Fact]
    public void Fire_asks_the_switch_for_the_source()
    {
        var room = new Room();
        // ChannelPoints is refused even while Armed is true, because the switch lambda excludes it
        // outright.
        Assert.Empty(room.Pipeline.Fire(Black, TargetSlot.Streamer, ActivationSource.ChannelPoints, "viewer", 500));
        room.Armed = false;
        // With the master switch off, ChatVote is refused like every other non-Manual source.
        Assert.Empty(room.Pipeline.Fire(Black, TargetSlot.Streamer, ActivationSource.ChatVote, "chat", 3));
        Assert.Empty(room.Fired);
        // Manual passes whatever Armed says, and only this call raised an event.
        Assert.Equal([TargetSlot.Streamer], room.Pipeline.Fire(Black, TargetSlot.Streamer, ActivationSource.Manual, "you", 0));
        Assert.Single(room.Fired);
    }

    [Fact]
    public void A_file_effect_skips_slots_that_take_no_files_unless_compatibility_is_bypassed()
    {
        var room = new Room();
        // A unique temp name per run keeps runs apart. The finally block removes the file.
        var sound = Path.Combine(Path.GetTempPath(), $"lanlevan-test-{Guid.NewGuid():N}.wav");
        // The content only needs to exist, since the sound is never played here.
        File.WriteAllBytes(sound, RandomNumberGenerator.GetBytes(256));
        try
        {
            // A PlaySound custom effect refers to a file, which is what brings the take-files
            // check into play.
            var effect = new CustomEffect { Id = CustomEffect.NewId(), Action = CustomAction.PlaySound, SoundFile = sound, Seconds = 5 }.ToDefinition();

            // Slot 2 is online but has not said it takes files, so a widget fire to Everyone
            // reaches only the streamer.
            Assert.Equal([TargetSlot.Streamer], room.Pipeline.Fire(effect, TargetSlot.Everyone, ActivationSource.Widget, "page", 0));
            // With bypassCompatibility, the owner's fire reaches slot 2 anyway. CanRun still says
            // no afterwards, so the bypass lasts one call and changes no state.
            Assert.Equal([TargetSlot.Streamer, TargetSlot.Player2],
                room.Pipeline.Fire(effect, TargetSlot.Everyone, ActivationSource.Owner, "owner", 0, bypassCompatibility: true));
            Assert.False(room.Pipeline.CanRun(effect, TargetSlot.Player2));

            // Once the registry records that slot 2 takes files, the same effect passes CanRun and
            // a direct widget fire.
            room.Targets.SetTakesFiles(TargetSlot.Player2, true);
            Assert.True(room.Pipeline.CanRun(effect, TargetSlot.Player2));
            Assert.Equal([TargetSlot.Player2], room.Pipeline.Fire(effect, TargetSlot.Player2, ActivationSource.Widget, "page", 0));
        }
        finally { File.Delete(sound); }
    }

    [Fact]
    public void FireMapping_expands_a_selector_over_the_enabled_effects_and_refuses_an_unknown_id()
    {
        var room = new Room();
        // Every catalogue effect except two is disabled, so the selector can expand to exactly
        // those two.
        room.Config.DisabledEffectIds = EffectCatalog.All.Select(e => e.Id).Where(id => id is not ("black_screen" or "mute_audio")).ToList();
        // One receipt is shared by every event the mapping fires.
        var receipt = new DeliveryReceipt();

        // AllId selects each enabled effect, yet the call returns the target slot once, not once
        // per effect.
        var slots = room.Pipeline.FireMapping(EffectCatalog.AllId, TargetSlot.Player2, ActivationSource.ChatVote, "chat", 4, receipt);

        Assert.Equal([TargetSlot.Player2], slots);
        // Order() makes the check independent of the order in which the selector fires.
        Assert.Equal(["black_screen", "mute_audio"], room.Fired.Select(e => e.Effect.Id).Order());
        Assert.All(room.Fired, e => Assert.Same(receipt, e.Receipt));
        // An id that is neither an effect nor a selector yields no slots and no event.
        Assert.Empty(room.Pipeline.FireMapping("no_such_effect", TargetSlot.Streamer, ActivationSource.Widget, "page"));
    }

    [Fact]
    public async Task A_receipt_reads_true_once_any_delivery_ran_and_counts_nothing_added_after_sealing()
    {
        // A receipt with nothing added seals to false.
        Assert.False(await new DeliveryReceipt().SealAsync());

        var receipt = new DeliveryReceipt();
        var late = new TaskCompletionSource<bool>();
        receipt.Add(Task.FromResult(false));
        // A faulted delivery counts as not delivered and must not make SealAsync throw.
        receipt.Add(Task.FromException<bool>(new IOException("gone")));
        receipt.Add(late.Task);
        // Sealing covers the three tasks added so far and waits on all of them.
        var sealing = receipt.SealAsync();
        receipt.Add(Task.FromResult(true));   // after sealing: not counted
        // Still pending because late has not finished, so sealing does not return at the first
        // false.
        Assert.False(sealing.IsCompleted);
        late.SetResult(false);
        // All three counted tasks ended false or faulted, so the true added after sealing does not
        // change the result.
        Assert.False(await sealing);

        var reached = new DeliveryReceipt();
        reached.Add(Task.FromResult(false));
        reached.Add(Task.FromResult(true));
        // One true among falses is enough for the receipt to read true.
        Assert.True(await reached.SealAsync());
    }

    /// <summary>
    /// Each line is split on spaces. The rows cover stop, an effect with a slot name and a
    /// duration, a two-word name that still fires with no target, an offline slot, an unknown name
    /// and an unknown effect, each with the result code it must give.
    /// </summary>
    [Theory]
    [InlineData("stop", true, "stopped")]
    [InlineData("black_screen mira 30s", true, "fired")]
    [InlineData("black screen", true, "fired")]
    [InlineData("black_screen zed", false, "target_offline")]
    [InlineData("black_screen bob", false, "unknown_target")]
    [InlineData("no_such_thing", false, "no_such_effect")]
    public void Owner_commands_run_through_the_pipeline(string line, bool ok, string code)
    {
        var room = new Room();
        var stopped = 0;
        var notes = new List<(string Key, bool Worked)>();
        // The resolver matches a word against roster names ignoring case, so "mira" finds slot 2
        // and "bob" finds nothing.
        var runner = new OwnerCommandRunner(new AppLog(), room.Pipeline, () => stopped++, () => room.Armed,
            word => room.Roster.Slots.FirstOrDefault(s => s.Name.Equals(word, StringComparison.OrdinalIgnoreCase))?.Slot,
            room.Roster.NameFor, (key, _, worked) => notes.Add((key, worked)));

        var result = runner.Run("owner", line.Split(' '));

        Assert.Equal((ok, code), (result.Ok, result.Code));
        // The stop callback runs exactly once for stop and never for any other line.
        Assert.Equal(code == "stopped" ? 1 : 0, stopped);
        // Stop and every refusal leave the pipeline untouched.
        if (code != "fired") { Assert.Empty(room.Fired); return; }
        var fired = Assert.Single(room.Fired);
        Assert.Equal(ActivationSource.Owner, fired.Source);
        // "30s" is read as the duration and "mira" as slot 2. Without a name, the effect goes to
        // the streamer.
        if (line.Contains("mira"))
        {
            Assert.Equal([TargetSlot.Player2], fired.Targets);
            Assert.Equal(TimeSpan.FromSeconds(30), fired.Duration);
            Assert.Contains("Mira", result.Text);
        }
        else Assert.Equal([TargetSlot.Streamer], fired.Targets);
    }

    [Fact]
    public void An_owner_command_is_refused_while_the_main_switch_is_off_but_stop_still_works()
    {
        var room = new Room { Armed = false };
        var stopped = 0;
        var runner = new OwnerCommandRunner(new AppLog(), room.Pipeline, () => stopped++, () => room.Armed,
            _ => null, room.Roster.NameFor, (_, _, _) => { });

        // With the switch off, an effect command is refused as main_switch_off.
        Assert.Equal("main_switch_off", runner.Run("owner", ["black_screen"]).Code);
        // Stop is not gated by the switch, so a panic works while everything is off.
        Assert.Equal("stopped", runner.Run("owner", ["stop"]).Code);
        Assert.Equal(1, stopped);
        Assert.Empty(room.Fired);
    }
}

/// <summary>A chat vote from the first poll to the effect it fires, with chat read from a loopback IRC socket.</summary>
public class PollServiceTests
{
    /// <summary>
    /// The upper bound for each awaited step, so a broken flow fails by timeout instead of hanging.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Chat_votes_pick_the_effect_and_the_winner_fires_through_the_pipeline()
    {
        // The StateChanged handler completes this when the effect poll opens. The fake server
        // waits on it, so votes arrive only once there is a poll to count them.
        var opened = new TaskCompletionSource<PollState>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = new HttpListener();
        var port = Loopback.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Only the first connection is accepted, so the client must dial once.
            var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            string nick = "";
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, CancellationToken.None);
                // A single read may hold several CRLF-separated IRC lines, and each is handled on
                // its own.
                foreach (var line in Encoding.UTF8.GetString(buffer, 0, read.Count).Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    // Remembers the nick the client logged in with, so the JOIN echo below names
                    // the same user.
                    if (line.StartsWith("NICK ")) nick = line[5..];
                    // Until the JOIN for #chan, lines are only read.
                    if (line != "JOIN #chan") continue;
                    await Say($":{nick}!{nick}@{nick}.tmi.twitch.tv JOIN #chan");
                    // Votes start only after the poll is open. User 101 votes 1 and then 2, while
                    // 102 and 103 vote 2 with a prefix and padding, and 104 votes nothing. Option
                    // 2 therefore ends with three voters and wins.
                    await opened.Task;
                    // Ann changes her mind, Bob and Cid agree with her, Dee only talks.
                    foreach (var (user, text) in new[] { ("101", "1"), ("101", "2"), ("102", "!2"), ("103", " #2 "), ("104", "hello") })
                        await Say($"@display-name=U{user};id=m{user}{text.Trim()};room-id=42;user-id={user} :u{user}!u{user}@u{user}.tmi.twitch.tv PRIVMSG #chan :{text}");
                }
            }
            // Each line goes out as one complete text frame ending in CRLF.
            Task Say(string line) => socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, CancellationToken.None);
        });

        var log = new AppLog();
        var roster = new SlotRoster();
        var targets = new TargetRegistry(roster);
        var config = new HubConfig();
        // The first poll is still expected within Patience, well under the 60-second interval, so
        // opening it does not wait a whole interval.
        config.Voting.IntervalSeconds = 60;
        config.Voting.OptionCount = 2;
        config.Voting.TargetMode = VoteTargetMode.All;
        // Two options drawn from exactly two enabled effects, so both effects appear and only
        // their order is left to the service.
        config.Voting.EnabledEffectIds = ["black_screen", "mute_audio"];
        // The switch passes every source.
        var pipeline = new ActivationPipeline(log, targets, roster, () => config, _ => true);
        var fired = new TaskCompletionSource<ActivationEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        pipeline.Activated += e => fired.TrySetResult(e);
        // The channel is given as "#Chan" while the fake server matches "JOIN #chan", so the
        // client must lower-case it to join.
        await using var chat = new ChatClient(log, () => "#Chan", url: $"ws://127.0.0.1:{port}/irc");
        using var polls = new PollService(log, chat, roster, targets, pipeline, () => config, () => true, () => 0);
        var shown = new TaskCompletionSource<PollState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Chat starts only after this handler is attached, so the opening state cannot be missed.
        polls.StateChanged += state =>
        {
            if (state.Phase == PollPhase.Effect) opened.TrySetResult(state);
            if (state.Phase == PollPhase.Result) shown.TrySetResult(state);
        };

        chat.Start();

        var poll = await opened.Task.WaitAsync(Patience);
        Assert.Equal(2, poll.Options.Count);
        var activation = await fired.Task.WaitAsync(Patience);
        // The effect fired is the one whose label the winning option 2 showed.
        Assert.Equal(poll.Options.Single(o => o.Number == 2).LabelKey, activation.Effect.NameKey);
        // Amount 3 is the three users whose last vote was for option 2.
        Assert.Equal((ActivationSource.ChatVote, "chat", 3), (activation.Source, activation.Instigator, activation.Amount));
        Assert.Equal([TargetSlot.Streamer], activation.Targets);
        // The result is published after the pipeline fired.
        Assert.Equal(2, (await shown.Task.WaitAsync(Patience)).WinnerNumber);
    }

}

/// <summary>A reward being made or changed: what a widget's JSON lays over it, Twitch's rules, the request body.</summary>
public class RewardDraftTests
{
    /// <summary>
    /// Each row changes one field of a valid draft and expects the first rule it breaks: a blank or
    /// 48-character title, a zero cost, a 201-character prompt, or a colour not written as #RRGGBB.
    /// A 200-character prompt passes, and eight hex digits are refused.
    /// </summary>
    [Theory]
    [InlineData("Hydrate", 100, 200, "#9147FF", null)]
    [InlineData("  ", 100, 0, "#9147FF", "reward.err.title")]
    [InlineData("A title that runs past the forty-five characters", 100, 0, "#9147FF", "reward.err.title")]
    [InlineData("Hydrate", 0, 0, "#9147FF", "reward.err.cost")]
    [InlineData("Hydrate", 100, 201, "#9147FF", "reward.err.prompt")]
    [InlineData("Hydrate", 100, 0, "red", "reward.err.color")]
    [InlineData("Hydrate", 100, 0, "#9147FF80", "reward.err.color")]
    public void Problem_names_what_Twitch_would_refuse(string title, int cost, int promptLength, string color, string? problem) =>
        Assert.Equal(problem, (RewardDraft.Blank with
            { Title = title, Cost = cost, Prompt = new string('p', promptLength), Color = color }).Problem());

    [Fact]
    public void From_lays_the_named_fields_over_the_start_and_Body_switches_limits_on_only_when_set()
    {
        using var args = System.Text.Json.JsonDocument.Parse(
            """{ "title": " Hydrate ", "cost": 250.4, "color": "#00ff88", "input": true, "cooldown": 90, "maxPerUser": 2, "enabled": "yes" }""");
        // The title is trimmed, the cost 250.4 truncates to 250, and the prompt, which the JSON
        // leaves out, is kept from the starting draft.
        var draft = RewardDraft.From(args.RootElement, RewardDraft.Blank with { Prompt = "Drink water" });

        Assert.Equal(new RewardDraft("Hydrate", 250, "Drink water", "#00ff88", true, false, 90, 0, 2, true), draft);
        // The colour is upper-cased in the body. The cooldown and per-user limit are switched on
        // because they are set, and the per-stream limit stays off because it is zero.
        var body = Assert.IsType<Dictionary<string, object?>>(draft.Body());
        Assert.Equal(("#00FF88", true, 90, false, true, 2),
            (body["background_color"], body["is_global_cooldown_enabled"], body["global_cooldown_seconds"],
             body["is_max_per_stream_enabled"], body["is_max_per_user_per_stream_enabled"], body["max_per_user_per_stream"]));
    }
}

/// <summary>One loopback relay for every test that dials it, run one after another.</summary>
[CollectionDefinition("loopback relay")]
public class LoopbackRelayCollection : ICollectionFixture<CompanionTests.LoopbackRelay>;

/// <summary>
/// Shares the fixture with CompanionTests, so tests that dial the one relay socket never run side
/// by side.
/// </summary>
[Collection("loopback relay")]
public class RelayServiceTests(CompanionTests.LoopbackRelay relay)
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task The_hub_link_delivers_an_effect_with_its_file_answers_owner_commands_and_passes_on_a_panic()
    {
        var log = new AppLog();
        var roster = new SlotRoster
        {
            Slots = [new CompanionSlot { Slot = TargetSlot.Player2, Name = "Mira", PairingCode = "K7MX2PQ9" }],
        };
        var config = new HubConfig();
        var targets = new TargetRegistry(roster);
        var commands = new List<string>();
        var servers = new ServerChoice(log, () => config, () => false);
        // The handler records the text and always answers "stopped", so the reply seen on the
        // relay can be matched field by field.
        await using var service = new RelayService(log, servers, () => config, roster, targets,
            text => { commands.Add(text); return Task.FromResult(new OwnerCommandResult(true, "stopped", "Stopped.")); },
            () => "account-token");
        var up = new TaskCompletionSource();
        // Completes once the service reports its link up after the welcome.
        service.ConnectionStateChanged += yes => { if (yes) up.TrySetResult(); };
        var sound = Path.Combine(Path.GetTempPath(), $"lanlevan-test-{Guid.NewGuid():N}.wav");
        var bytes = RandomNumberGenerator.GetBytes(1000);
        File.WriteAllBytes(sound, bytes);
        try
        {
            service.Start();
            // The first message carries the room key, the account token, that owner commands are
            // accepted, and each roster slot's number, code and name.
            var hello = await relay.NextAsync(RelayMessageType.HubHello);
            Assert.Equal(config.RoomKey, hello.Secret);
            Assert.Equal(32, hello.Secret!.Length);
            Assert.Equal(("account-token", true), (hello.AccountToken, hello.OwnerCommands));
            Assert.Equal([new SlotCredential(2, "K7MX2PQ9", "Mira")], hello.Slots!);

            await relay.SendAsync(RelayMessage.Welcome(true));
            await up.Task.WaitAsync(Patience);
            await relay.SendAsync(RelayMessage.SlotState(2, true, "MIRA-PC", 1, "1.8.0", takesFiles: true));
            // The service applies slot state on its own, so the test polls until TakesFiles flips
            // or Patience runs out.
            var until = DateTime.UtcNow + Patience;
            while (!targets.TakesFiles(TargetSlot.Player2) && DateTime.UtcNow < until) await Task.Delay(20);
            Assert.True(targets.IsOnline(TargetSlot.Player2));

            // A streamer's own sound: the effect carries the file's reference, the file goes on request.
            var effect = new CustomEffect { Id = CustomEffect.NewId(), Action = CustomAction.PlaySound, SoundFile = sound, Seconds = 5 }.ToDefinition();
            // The task stays open until the companion's ack with the matching delivery id arrives.
            var delivered = service.RunEffectAsync(TargetSlot.Player2, effect, TimeSpan.FromSeconds(5));
            var run = await relay.NextAsync(RelayMessageType.RunEffect);
            Assert.Equal((2, effect.Id, 5.0), (run.Slot, run.EffectId, run.DurationSeconds));
            var file = run.Custom!.File!;
            // The file is named by the lower-case hex SHA-256 of its bytes, the same name the
            // companion caches it under.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), file.Hash);
            // Offset 0 asks for the file from the start, and 1000 bytes come back in one chunk.
            await relay.SendAsync(RelayMessage.FileRequest(2, file.Hash!, 0));
            var chunk = await relay.NextAsync(RelayMessageType.FileChunk);
            Assert.Equal(bytes, Convert.FromBase64String(chunk.FileData!));
            // Sending the file does not count as delivery; only the ack does.
            Assert.False(delivered.IsCompleted);
            // The ack echoes the run message's delivery id, which is how the service matches it to
            // the waiting task.
            await relay.SendAsync(RelayMessage.EffectAck(2, effect.Id, true, deliveryId: run.DeliveryId));
            Assert.True(await delivered.WaitAsync(Patience));

            // A companion's refusal reads as not delivered.
            var refused = service.RunEffectAsync(TargetSlot.Player2, EffectCatalog.Find("black_screen")!, TimeSpan.FromSeconds(3));
            var second = await relay.NextAsync(RelayMessageType.RunEffect);
            // A built-in effect carries no custom part.
            Assert.Null(second.Custom);
            await relay.SendAsync(RelayMessage.EffectAck(2, second.EffectId!, false, "busy", second.DeliveryId));
            // An ack with ok false completes the task with false rather than faulting it.
            Assert.False(await refused.WaitAsync(Patience));

            await relay.SendAsync(RelayMessage.OwnerCommand("req-7", "stop"));
            var answer = await relay.NextAsync(RelayMessageType.OwnerCommandResult);
            Assert.Equal(("req-7", true, "stopped", "Stopped."), (answer.RequestId, answer.Ok, answer.Outcome, answer.Text));
            // The handler got the command text exactly as the relay sent it.
            Assert.Equal(["stop"], commands);

            // The streamer's panic reaches each companion online.
            await service.StopAllAsync();
            // One StopAll goes to each online slot, and slot 2 is the only one here.
            Assert.Equal(2, (await relay.NextAsync(RelayMessageType.StopAll)).Slot);
        }
        finally { File.Delete(sound); }
    }
}

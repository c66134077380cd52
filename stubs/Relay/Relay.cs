/*
 * A stand-in for the relay service, the outside server that the Hub and its Companions meet
 * through; it is not that service, only enough of it to pair and run effects on one PC. It listens
 * on localhost at the port given (dotnet run --project stubs/Relay -- <port>) and speaks the Core's
 * relay protocol on /ws. The first frame of a link is a hello. A Hub's hello opens its room (by the
 * room key) or refreshes it: the slots' codes and names are taken, and a companion whose slot is
 * gone or whose code changed is dropped, and the Hub hears it left. A Companion's hello is welcomed into the slot whose code
 * it names when that room's Hub is online, else refused (unknown_code, hub_offline). What the Hub
 * sends for a slot goes to that slot's Companion (a server move to all of them); what a Companion
 * sends goes to its Hub with its slot, and the Hub hears a Companion come and go as slot states.
 * Pings are answered. /health answers with the number of links; /premium always says no, since a
 * licence answer is never the stand-in's to give.
 */
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Lanlevan.Core.Protocol;

namespace Lanlevan.Relay;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8790;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Console.WriteLine($"Relay stand-in on ws://localhost:{port}/ws");
        var relay = new Relay();
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => relay.HandleAsync(context));
        }
    }
}

/// <summary>One link: a Hub, or a Companion once its hello put it in a slot.</summary>
internal sealed class Peer(WebSocket socket)
{
    private readonly SemaphoreSlim _sending = new(1, 1);
    public Room? Room { get; set; }
    public bool IsHub { get; set; }
    public int Slot { get; set; }
    public string Code { get; set; } = "";
    /// <summary>A Companion's hello, told to its Hub as its slot state.</summary>
    public RelayMessage? Hello { get; set; }

    public RelayMessage SlotState(bool online) => RelayMessage.SlotState(Slot, online, Hello?.MachineName,
        Hello?.Version ?? RelayProtocol.Version, Hello?.AppVersion, Hello?.TakesFiles ?? false);

    public async Task SendAsync(RelayMessage message)
    {
        var bytes = Encoding.UTF8.GetBytes(RelayProtocol.Serialize(message));
        await _sending.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { /* the link is gone; its own loop ends it */ }
        finally { _sending.Release(); }
    }

    public async Task CloseAsync()
    {
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
        catch (Exception) { /* already closed */ }
    }

    /// <summary>The next whole text message; null once the link closes.</summary>
    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}

/// <summary>A Hub's room: its slots' codes and names, and the Companions in them.</summary>
internal sealed class Room
{
    public Peer? Hub { get; set; }
    public List<SlotCredential> Slots { get; set; } = [];
    public Dictionary<int, Peer> Companions { get; } = [];
}

internal sealed class Relay
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    private int _links;

    public async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            switch (context.Request.Url?.AbsolutePath)
            {
                case "/ws" when context.Request.IsWebSocketRequest:
                    await ServeAsync(new Peer((await context.AcceptWebSocketAsync(null)).WebSocket));
                    return;
                case "/health":
                    await AnswerAsync(context, $$"""{"clients":{{_links}}}""");
                    return;
                case "/premium":
                    await AnswerAsync(context, "no");
                    return;
                default:
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
            }
        }
        catch (Exception e) { Console.WriteLine($"{context.Request.Url?.AbsolutePath}: {e.Message}"); }
    }

    private static async Task AnswerAsync(HttpListenerContext context, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private async Task ServeAsync(Peer peer)
    {
        Interlocked.Increment(ref _links);
        try
        {
            while (await peer.ReceiveAsync() is { } json)
                if (RelayProtocol.Deserialize(json) is { } message)
                    await OnMessageAsync(peer, message);
        }
        catch (WebSocketException) { /* dropped */ }
        finally
        {
            Interlocked.Decrement(ref _links);
            if (Leave(peer) is { } hub) await hub.SendAsync(peer.SlotState(false));
        }
    }

    private async Task OnMessageAsync(Peer peer, RelayMessage message)
    {
        switch (message.Type)
        {
            case RelayMessageType.Ping: await peer.SendAsync(RelayMessage.Ping()); return;
            case RelayMessageType.HubHello: await HubHelloAsync(peer, message); return;
            case RelayMessageType.CompanionHello: await CompanionHelloAsync(peer, message); return;
        }

        List<Peer> to;
        lock (_gate)
        {
            if (peer.Room is not { } room) return;
            if (peer.IsHub)
                to = message.Type == RelayMessageType.MoveServer ? [.. room.Companions.Values]
                    : room.Companions.TryGetValue(message.Slot, out var companion) ? [companion] : [];
            else
            {
                message.Slot = peer.Slot;
                to = room.Hub is { } hub ? [hub] : [];
            }
        }
        // A Companion that says it is leaving is out of its slot now, so its close says nothing more.
        if (message.Type == RelayMessageType.SlotState && !message.Online) Leave(peer);
        foreach (var other in to) await other.SendAsync(message);
    }

    private async Task HubHelloAsync(Peer peer, RelayMessage hello)
    {
        if (string.IsNullOrEmpty(hello.Secret))
        {
            await peer.SendAsync(RelayMessage.Welcome(false, "A Hub's hello needs its room key."));
            return;
        }
        Peer? before;
        List<Peer> dropped, online;
        lock (_gate)
        {
            if (!_rooms.TryGetValue(hello.Secret, out var room)) _rooms[hello.Secret] = room = new Room();
            before = room.Hub == peer ? null : room.Hub;
            room.Hub = peer;
            room.Slots = hello.Slots ?? [];
            peer.Room = room;
            peer.IsHub = true;
            dropped = [.. room.Companions.Values.Where(c => !room.Slots.Any(s => s.Slot == c.Slot && s.Code == c.Code))];
            foreach (var companion in dropped)
            {
                room.Companions.Remove(companion.Slot);
                companion.Room = null;
            }
            online = [.. room.Companions.Values];
        }
        Console.WriteLine($"Hub {hello.MachineName} holds its room with {hello.Slots?.Count ?? 0} slot(s).");
        if (before is not null) await before.CloseAsync();
        await peer.SendAsync(RelayMessage.Welcome(true));
        foreach (var companion in dropped)
        {
            await companion.CloseAsync();
            await peer.SendAsync(companion.SlotState(false));
        }
        foreach (var companion in online) await peer.SendAsync(companion.SlotState(true));
    }

    private async Task CompanionHelloAsync(Peer peer, RelayMessage hello)
    {
        var code = hello.Code?.Trim() ?? "";
        SlotCredential? slot = null;
        Peer? hub = null, before = null;
        lock (_gate)
        {
            foreach (var room in _rooms.Values)
            {
                slot = room.Slots.FirstOrDefault(s => s.Code.Length > 0 && s.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
                if (slot is null) continue;
                if ((hub = room.Hub) is not null)
                {
                    before = room.Companions.GetValueOrDefault(slot.Slot);
                    room.Companions[slot.Slot] = peer;
                    (peer.Room, peer.Slot, peer.Code, peer.Hello) = (room, slot.Slot, slot.Code, hello);
                }
                break;
            }
        }
        if (hub is null)
        {
            Console.WriteLine($"Refused {hello.MachineName}: {(slot is null ? "unknown code" : "Hub offline")}.");
            await peer.SendAsync(slot is null
                ? RelayMessage.Welcome(false, "No Hub holds this code.", refusal: "unknown_code")
                : RelayMessage.Welcome(false, "The Hub is offline.", refusal: "hub_offline"));
            await peer.CloseAsync();
            return;
        }
        Console.WriteLine($"{hello.MachineName} joined slot {slot!.Slot} as {slot.Name}.");
        // A link that held the slot before is replaced: the same Companion dialling again.
        if (before is not null) await before.CloseAsync();
        await peer.SendAsync(RelayMessage.Welcome(true, slot: slot.Slot, name: slot.Name));
        await hub.SendAsync(peer.SlotState(true));
    }

    /// <summary>Takes the link out of its room; when it was a Companion in its slot, the Hub to tell.</summary>
    private Peer? Leave(Peer peer)
    {
        lock (_gate)
        {
            if (peer.Room is not { } room) return null;
            peer.Room = null;
            if (room.Hub == peer) room.Hub = null;
            else if (room.Companions.GetValueOrDefault(peer.Slot) == peer)
            {
                room.Companions.Remove(peer.Slot);
                return room.Hub;
            }
            return null;
        }
    }
}

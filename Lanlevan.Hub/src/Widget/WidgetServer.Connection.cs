/*
 * Handles one accepted WebSocket connection from handshake to close. It first classifies the
 * client from the Origin header and query string: a connection with no origin or a same-origin one
 * may send commands, a slot whose key matches becomes a page client with its own feed set, and any
 * other connection is a read-only styled watcher. The client is registered in the shared
 * collections under _clientGate and sent its initial state, plus every feed for a page client. A
 * loop then reassembles text messages up to 2 MiB and routes them by role. Cleanup runs on every
 * exit.
 */
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Widget;

public sealed partial class WidgetServer : IAsyncDisposable
{
    private async Task Connection(HttpListenerContext context, CancellationToken ct)
    {
        // Same-origin dock connections may send commands; any other browser tab
        // that reached the port (cross-origin) is accepted as a read-only tile client.
        var origin = context.Request.Headers["Origin"];
        var controls = string.IsNullOrEmpty(origin)
                       || Same($"http://localhost:{Port}")
                       || Same($"http://127.0.0.1:{Port}");

        bool Same(string expected) => origin.Equals(expected, StringComparison.OrdinalIgnoreCase);

        // Page style connection: ?slot=page/element with ?key=. The manifest's `uses` become its whole feed.
        PageClient? page = null;
        var q = context.Request.QueryString;
        var slot = q["slot"];

        // `style` is a valid installed-style id; when present, the connection keys on `StyleKey(slot, id)`.
        var style = q["style"];
        // An empty or invalid style id becomes null, so the key is then checked against PageKey
        // instead of StyleKey.
        var pickedStyle = style is { Length: > 0 } && StyleLibrary.IsValidId(style) ? style : null;

        // A missing slot or a mismatched key leaves page null, and the connection is treated as a
        // controller or a watcher instead.
        if (slot is not null && q["key"] == (pickedStyle is not null ? StyleKey(slot, pickedStyle) : PageKey(slot)))
        {
            var slash = slot.IndexOf('/');
            // The pack id is the slot text before the first slash: slot "clock/face" looks up pack
            // "clock", and a slot with no slash is the pack id itself.
            var pack = _packs.Find(slash < 0 ? slot : slot[..slash]);

            if (pack is not null)
            {
                // The manifest's uses are copied into a set that later selects both the initial
                // feeds and which feeds this client receives.
                page = new(pack.Id, slot, pack.Manifest.Uses.ToHashSet()) { Style = pickedStyle };

                // OBS Custom Docks send an "OBS"-branded embedded-browser UA.
                page.Agent = context.Request.Headers["User-Agent"] is { } ua && ua.Contains("OBS", StringComparison.OrdinalIgnoreCase)
                                 ? "OBS"
                                 : context.Request.Headers["User-Agent"] ?? "";
            }
        }

        // The dock's own URL (?dock=1) opened from OBS's embedded browser says OBS is showing the dock.
        if (controls && q["dock"] == "1" && context.Request.Headers["User-Agent"] is { } agent
            && agent.Contains("OBS", StringComparison.OrdinalIgnoreCase))
        {
            // Only controlling connections that ask for the dock view with a matching agent set
            // this flag; nothing here clears it.
            DockSeenInObs = true;
            DockOpenedInObs?.Invoke();
        }

        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;

        // Registration happens under the gate: a page client also goes into _pages, a read-only
        // watcher into _styled, and a controller into neither.
        using (_clientGate.EnterScope())
        {
            _clients.Add(ws);

            if (page is not null)
            {
                _pages[ws] = page;
            }
            else if (!controls)
            {
                _styled.Add(ws);
            }
        }

        // The first message depends on the role: a page payload built from a pack snapshot, the
        // style payload for watchers, or the full serialized state for controllers.
        await SendAsync(ws, page is not null ? PagePayload(page, _packs.Snapshot()) : !controls ? StylePayload() : Serialize(), ct);

        // A page client joins all of its own feeds.
        if (page is not null)
        {
            foreach (var (name, value) in FeedsFor(page.Uses, page.Slot))
            {
                await SendAsync(ws, JsonSerializer.Serialize(new
                {
                    feed = name,
                    data = value
                },
                                                    Json),
                                ct);
            }
        }

        // Frames land in a 32 KiB buffer and are appended to message until EndOfMessage, so one
        // message can span many receives.
        var buffer = new byte[32 * 1024];
        using MemoryStream message = new();
        var tooLarge = false;

        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var frame = await ws.ReceiveAsync(new(buffer), ct);

                if (frame.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                if (!tooLarge)
                {
                    // Once a message would pass 2 MiB, the rest of its frames are still received
                    // but discarded; 2 MiB already buffered plus a 1-byte frame sets the flag.
                    if (message.Length + frame.Count > 2 * 1024 * 1024)
                    {
                        tooLarge = true; // drain the message, but never buffer it
                    }
                    else
                    {
                        message.Write(buffer, 0, frame.Count);
                    }
                }

                if (!frame.EndOfMessage)
                {
                    continue;
                }

                // Binary frames are not widget commands – skip them; drop oversized ones.
                var json = frame.MessageType == WebSocketMessageType.Text && !tooLarge
                               ? Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)
                               : null;
                // Both the buffer and the flag are reset so the next message starts empty.
                message.SetLength(0);
                tooLarge = false;

                if (json is null)
                {
                    continue;
                }

                // Read-only watchers reach neither branch, so their text messages are read and
                // then ignored.
                if (page is not null)
                {
                    OnPageCommand(page, ws, json);
                }
                else if (controls)
                {
                    OnCommand(ws, json);
                }
            }
        }
        catch (Exception)
        {
            // Client went away abruptly (reload, tab closed) – treat as disconnect.
        }
        finally
        {
            // This runs on every exit path, including cancellation and the receive errors caught
            // above.
            Forget(ws);
            ws.Dispose();
        }
    }
}

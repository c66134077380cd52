/*
 * Carries out a widget's scene switch or source show-and-hide. Each call opens a new socket with
 * the stored port and password, so no credential passes through the widget. A disabled setting or
 * bad arguments throw ArgumentException for the caller to report. Each completed action is logged
 * with the widget's name and returns an object that echoes what was done.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Obs;

namespace Lanlevan.Hub.Widget;

/// <summary>
/// The widget verbs, <c>obs.scene</c> and <c>obs.source</c>. Lanlevan's only credential, OBS's WebSocket
/// password, never reaches a widget: the page names what it wants and this class holds the socket.
/// </summary>
public static class ObsControl
{
    /// <param name="name"><c>obs.scene</c> or <c>obs.source</c>.</param>
    /// <param name="args">The widget's arguments. Parsed here, not in the verb table, because they differ.</param>
    public static async Task<object> CallAsync(string name, JsonElement args, AppLog log, string widgetName)
    {
        var settings = ObsConfig.Read();
        if (settings is not { Enabled: true })
            // A short code the widget can recognise while OBS is not connected.
            throw new ArgumentException("noobs");

        // The token reaches only ConnectAsync, so the ten seconds bound the connection and not the
        // requests after it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var obs = await ObsSocket.ConnectAsync(settings.Port, settings.Password, timeout.Token);

        // Every name other than "obs.scene" is handled as the source verb below.
        if (name == "obs.scene")
        {
            var scene = Text(args, "scene") ?? throw new ArgumentException("Which scene? Pass { scene }.");
            await obs.CallAsync("SetCurrentProgramScene", new JsonObject { ["sceneName"] = scene });
            log.Info($"Widget \"{widgetName}\" switched OBS to the scene \"{scene}\".");
            return new { scene };
        }

        // obs.source: one source in one scene, shown or hidden by name; the scene on air when none is named.
        var source = Text(args, "source") ?? throw new ArgumentException("Which source? Pass { source, visible }.");
        // Only a JSON boolean is accepted; the string "true" or the number 1 is rejected.
        if (!args.TryGetProperty("visible", out var visible) ||
            (visible.ValueKind is not (JsonValueKind.True or JsonValueKind.False)))
            throw new ArgumentException("Show or hide? Pass { visible: true } or { visible: false }.");

        var sceneName = Text(args, "scene");
        if (sceneName == null)
        {
            // With no scene named, the scene on air is used, under either field name.
            var program = await obs.CallAsync("GetCurrentProgramScene");
            sceneName = program["currentProgramSceneName"]?.GetValue<string>()
                        ?? program["sceneName"]?.GetValue<string>()
                        ?? throw new ArgumentException("OBS did not say which scene is on air.");
        }

        // Source names resolve to an item id per scene. The id is read with a null-forgiving
        // access, so an answer without it throws.
        var item = await obs.CallAsync("GetSceneItemId",
            new JsonObject { ["sceneName"] = sceneName, ["sourceName"] = source });
        await obs.CallAsync("SetSceneItemEnabled", new JsonObject
        {
            ["sceneName"] = sceneName,
            ["sceneItemId"] = item["sceneItemId"]!.GetValue<int>(),
            ["sceneItemEnabled"] = visible.GetBoolean(),
        });

        log.Info($"Widget \"{widgetName}\" {(visible.GetBoolean() ? "showed" : "hid")} \"{source}\" in OBS.");
        return new { scene = sceneName, source, visible = visible.GetBoolean() };
    }

    /// <summary>
    /// Returns only string values: a missing key or a non-string such as scene: 5 gives null, which
    /// the scene verb rejects and the source verb replaces with the scene on air.
    /// </summary>
    private static string? Text(JsonElement args, string key) =>
        args.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

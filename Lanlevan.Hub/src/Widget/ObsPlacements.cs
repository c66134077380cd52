/*
 * Asks OBS for its base canvas size, maps every browser source whose URL belongs to a requested
 * widget slot, then walks the current program scene to turn each enabled, matched item into a
 * top-left box in canvas pixels. The source-to-slot map has to be built first, because scene items
 * are matched only by source name. Every requested slot comes back with an entry.
 */
using System.Text.Json.Nodes;
using Lanlevan.Hub.Obs;
using Lanlevan.Hub.Widget.Packs;

namespace Lanlevan.Hub.Widget;

/// Reads OBS's real canvas and where each widget browser source sits on it
/// in the current program scene, so the preview draws same-scene widgets
/// animating together.
internal static class ObsPlacements
{
    /// <summary>
    /// Found is false with all zeros for a slot with no visible item; otherwise X and Y give the
    /// top-left corner in canvas pixels.
    /// </summary>
    public sealed record Placement(bool Found, double X, double Y, double Width, double Height);

    public static async Task<(Dictionary<string, Placement> Found, (int W, int H) Canvas)> LocateAsync(
        ObsSocket obs, IReadOnlyList<string> slots, WidgetServer server)
    {
        // Missing base sizes fall back to a 1920 by 1080 canvas.
        JsonObject video = await obs.CallAsync("GetVideoSettings", null);
        (int W, int H) canvas = (video["baseWidth"]?.GetValue<int>() ?? 1920, video["baseHeight"]?.GetValue<int>() ?? 1080);

        var shows = new Dictionary<string, string>(StringComparer.Ordinal);   // OBS input name to slot
        JsonObject inputs = await obs.CallAsync("GetInputList", new JsonObject { ["inputKind"] = "browser_source" });
        foreach (JsonNode? input in (JsonArray?)inputs["inputs"] ?? [])
        {
            string? name = input?["inputName"]?.GetValue<string>();
            if (name == null) continue;
            JsonObject got = await obs.CallAsync("GetInputSettings", new JsonObject { ["inputName"] = name });
            string? url = got["inputSettings"]?["url"]?.GetValue<string>();
            if (url == null) continue;
            // Each source URL is compared with the pack URL the server builds for every slot; the
            // first matching slot wins, and a source matching none is left out.
            string? slot = slots.FirstOrDefault(s => ObsScenes.SameWidget(url, server.PackUrl(SlotWidget(s), SlotProfile(s))));
            if (slot != null) shows[name] = slot;
        }

        JsonObject scenes = await obs.CallAsync("GetCurrentProgramScene", null);
        // Either reply key may carry the scene name; with neither, every slot ends up not found.
        string? scene = (scenes["sceneName"] ?? scenes["currentProgramSceneName"])?.GetValue<string>();
        var found = new Dictionary<string, Placement>();
        if (scene != null)
        {
            JsonObject items = await obs.CallAsync("GetSceneItemList", new JsonObject { ["sceneName"] = scene });
            foreach (JsonNode? item in (JsonArray?)items["sceneItems"] ?? [])
            {
                string? source = item?["sourceName"]?.GetValue<string>();
                if (source == null || !shows.TryGetValue(source, out string? slot)) continue;
                // Hidden items are skipped, and so is an item whose enabled flag is missing.
                if (item!["sceneItemEnabled"]?.GetValue<bool>() != true) continue;
                // The transform is taken from the list reply when present, otherwise fetched per
                // item by its id.
                JsonObject? transform = item["sceneItemTransform"] as JsonObject
                    ?? (await obs.CallAsync("GetSceneItemTransform", new JsonObject
                    {
                        ["sceneName"] = scene,
                        ["sceneItemId"] = item["sceneItemId"]!.GetValue<int>(),
                    }))["sceneItemTransform"] as JsonObject;
                if (transform == null) continue;
                Placement? box = Box(transform);
                // If two visible items in the scene map to the same slot, the one listed later
                // wins.
                if (box != null) found[slot] = box;
            }
        }
        foreach (var s in slots.Where(s => !found.ContainsKey(s)))
            found[s] = new Placement(false, 0, 0, 0, 0);
        return (found, canvas);
    }

    /// <summary>
    /// Size comes from the bounds box when a bounds type is set, else from source size less crop
    /// times the absolute scale, so a flipped item keeps a positive size: a 1920-wide source
    /// cropped 100 on each side at scale 0.5 is 860 wide.
    /// </summary>
    private static Placement? Box(JsonObject t)
    {
        double D(string key) => t[key]?.GetValue<double>() ?? 0;
        double width, height;
        string? boundsType = t["boundsType"]?.GetValue<string>();
        if (boundsType is not null and not "OBS_BOUNDS_NONE")
        {
            width = D("boundsWidth");
            height = D("boundsHeight");
        }
        else
        {
            width = (D("sourceWidth") - D("cropLeft") - D("cropRight")) * Math.Abs(D("scaleX"));
            height = (D("sourceHeight") - D("cropTop") - D("cropBottom")) * Math.Abs(D("scaleY"));
        }
        if (width < 2 || height < 2) return null;                 // an empty canvas thing is no widget
        int alignment = (int)D("alignment");
        // `positionX/Y` is an anchor point, not the top-left; the alignment mask
        // names which part of the box it is (left = 1, right = 2, top = 4, bottom = 8).
        double x = D("positionX") - ((alignment & 1) != 0 ? 0.0 : (alignment & 2) != 0 ? width : width / 2);
        // With positionX 960, width 400 and alignment 0 (neither left nor right), x is 960 minus
        // 200, so 760; y follows the same rule, with bottom subtracting the full height.
        double y = D("positionY") - ((alignment & 4) != 0 ? 0.0 : (alignment & 8) != 0 ? height : height / 2);
        return new Placement(true, x, y, width, height);
    }

    /// The widget slot is its pack id; `pack/profile` means a picked style.
    public static string SlotWidget(string slot) => slot.IndexOf('/') is >= 0 and var i ? slot[..i] : slot;
    /// <summary>
    /// For slot "clock/dark" the widget is "clock" and the profile "dark"; only the first slash
    /// splits, and a slot without one is all widget with a null profile.
    /// </summary>
    public static string? SlotProfile(string slot) => slot.IndexOf('/') is >= 0 and var i ? slot[(i + 1)..] : null;
}

/*
 * Widget quality in OBS. A browser source renders its page at its own width and height, so a widget
 * is made sharper by giving the source a bigger size (its design size times the quality) and
 * drawing the scene item smaller by the same factor: it takes the same room on the canvas, with
 * more pixels. ApplyAsync does that for one source, rescaling every scene item that shows it so
 * nothing on the canvas moves or grows; ApplyAllAsync does it for every browser source whose
 * address is one of our widgets.
 */
using System.Text.Json.Nodes;

namespace Lanlevan.Hub.Obs;

/// <summary>Brings widget browser sources in OBS to the quality asked for, keeping their place on the canvas.</summary>
public static class ObsQuality
{
    /// <summary>OBS's own size for a browser source whose settings name none.</summary>
    private const int DefaultWidth = 800, DefaultHeight = 600;

    /// <summary>The source size for a widget of <paramref name="size"/> rendered at <paramref name="quality"/>.</summary>
    public static (int W, int H) At((int W, int H) size, double quality) =>
        ((int)Math.Round(size.W * quality), (int)Math.Round(size.H * quality));

    /// <summary>
    /// Gives <paramref name="source"/> the size of <paramref name="design"/> at <paramref name="quality"/>, and scales
    /// the items showing it by the inverse, so each stays the size it was on its canvas.
    /// </summary>
    /// <param name="settings">The source's settings as OBS reports them, for its present size.</param>
    /// <returns>True when the source had another size and was changed.</returns>
    public static async Task<bool> ApplyAsync(ObsSocket obs, string source, JsonObject settings,
        (int W, int H) design, double quality)
    {
        var target = At(design, quality);
        int width = settings["width"]?.GetValue<int>() ?? DefaultWidth;
        int height = settings["height"]?.GetValue<int>() ?? DefaultHeight;
        if ((width, height) == target || target.W < 1 || target.H < 1) return false;

        await obs.CallAsync("SetInputSettings", new JsonObject
        {
            ["inputName"] = source,
            ["inputSettings"] = new JsonObject { ["width"] = target.W, ["height"] = target.H },
            ["overlay"] = true
        });

        foreach (JsonNode? scene in (await obs.CallAsync("GetSceneList"))["scenes"] as JsonArray ?? [])
        {
            if (scene?["sceneName"]?.GetValue<string>() is not { } sceneName) continue;
            JsonArray items = (await obs.CallAsync("GetSceneItemList",
                new JsonObject { ["sceneName"] = sceneName }))["sceneItems"] as JsonArray ?? [];
            foreach (JsonNode? item in items)
            {
                if (item?["sourceName"]?.GetValue<string>() != source) continue;
                var transform = item["sceneItemTransform"] as JsonObject ?? [];
                // An item drawn into a bounds box keeps the box's size whatever the source's size.
                if (transform["boundsType"]?.GetValue<string>() is { } bounds && bounds != "OBS_BOUNDS_NONE") continue;
                double scaleX = transform["scaleX"]?.GetValue<double>() ?? 1;
                double scaleY = transform["scaleY"]?.GetValue<double>() ?? 1;
                await obs.CallAsync("SetSceneItemTransform", new JsonObject
                {
                    ["sceneName"] = sceneName,
                    ["sceneItemId"] = item["sceneItemId"]!.GetValue<int>(),
                    ["sceneItemTransform"] = new JsonObject
                    {
                        ["scaleX"] = scaleX * width / target.W,
                        ["scaleY"] = scaleY * height / target.H
                    }
                });
            }
        }
        return true;
    }

    /// <summary>
    /// Applies <paramref name="scale"/> to every browser source whose address <paramref name="designOf"/> knows
    /// as one of our widgets (it gives that widget's design size, or null for any other page).
    /// </summary>
    /// <returns>How many sources were changed.</returns>
    public static async Task<int> ApplyAllAsync(ObsSocket obs, Func<string, (int W, int H)?> designOf, double scale)
    {
        var changed = 0;
        JsonObject inputs = await obs.CallAsync("GetInputList", new JsonObject { ["inputKind"] = "browser_source" });
        foreach (JsonNode? input in inputs["inputs"] as JsonArray ?? [])
        {
            if (input?["inputName"]?.GetValue<string>() is not { } name) continue;
            if ((await obs.CallAsync("GetInputSettings", new JsonObject { ["inputName"] = name }))["inputSettings"]
                is not JsonObject settings) continue;
            if (settings["url"]?.GetValue<string>() is not { } url || designOf(url) is not { } design) continue;
            if (await ApplyAsync(obs, name, settings, design, scale)) changed++;
        }
        return changed;
    }
}

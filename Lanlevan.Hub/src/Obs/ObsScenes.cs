/*
 * Places browser widgets and window captures into whichever scene the streamer is working on, by
 * sending named requests with JSON payloads over an ObsSocket and reading the JSON replies. Each
 * public entry point first resolves that scene through CurrentSceneAsync. It then looks for a
 * source it can reuse, by URL for widgets and by window class for captures. From there it
 * re-enables that source, adds it to the scene, or creates a new one under a name FreeNameAsync
 * has cleared. Placement comes last, and FindDisplayCaptureAsync must run before
 * ReplaceDisplayCaptureAsync, which takes its result.
 */
using System.Text.Json.Nodes;

namespace Lanlevan.Hub.Obs;

/// <summary>Builds OBS scenes for a Lanlevan tool, so it is on screen without the user touching OBS.</summary>
public static class ObsScenes
{
    /// <summary>
    /// Puts a widget of ours onto the scene the streamer is on.
    /// If we have added that widget before, it is refreshed there rather than a second copy appearing.
    /// The size asked for is for a canvas 1080 pixels high. The item is scaled to the canvas in use and centred on it.
    /// </summary>
    public static async Task<Result> AddBrowserSourceAsync(
        ObsSocket obs, string name, string url, int width, int height, double quality = 1d)
    {
        // Resolved once and used for every request below, so all of them name the same scene.
        string scene = await CurrentSceneAsync(obs);
        // The source itself is made at the quality asked for; the scale below brings it back to the size asked for.
        (int sourceWidth, int sourceHeight) = ObsQuality.At((width, height), quality);
        // Null when no browser source in the studio has an address SameWidget accepts, which sends
        // the call down the create branch.
        string? existing = await FindByUrlAsync(obs, url);

        int itemId;
        Outcome outcome;
        string source;

        // Three paths follow: a reused source already in this scene is re-enabled and returns
        // early as Refreshed; one that lives only in other scenes gets a new item here as Added;
        // and a missing one is created as Created.
        if (existing is not null)
        {
            // A widget added before is brought back rather than a second copy being stacked on it.
            source = existing;
            // ObsQuality.ApplyAsync runs only when the reply carries a settings object; a reply
            // without one skips it.
            if ((await obs.CallAsync("GetInputSettings",
                    new JsonObject { ["inputName"] = source }))["inputSettings"] is JsonObject settings)
                await ObsQuality.ApplyAsync(obs, source, settings, (width, height), quality);
            // With overlay true, only width and height are merged into the source's stored
            // settings, so its URL and anything else set on it stay as they were.
            await obs.CallAsync("SetInputSettings", new JsonObject
            {
                ["inputName"] = source,
                ["inputSettings"] = new JsonObject { ["width"] = sourceWidth, ["height"] = sourceHeight },
                ["overlay"] = true
            });

            JsonArray items = (await obs.CallAsync("GetSceneItemList",
                new JsonObject { ["sceneName"] = scene }))["sceneItems"] as JsonArray ?? [];
            // Matched by source name, taking the first hit only.
            JsonNode? item = items.FirstOrDefault(i => i?["sourceName"]?.GetValue<string>() == source);

            if (item is not null)
            {
                await obs.CallAsync("SetSceneItemEnabled", new JsonObject
                {
                    ["sceneName"] = scene,
                    ["sceneItemId"] = item["sceneItemId"]!.GetValue<int>(),
                    ["sceneItemEnabled"] = true
                });
                // Returns before the transform below, so a widget already in this scene keeps the
                // place and scale it had.
                return new Result(Outcome.Refreshed, scene, source);
            }

            // The source exists but not in this scene, so only a scene item pointing at it is
            // made; the id it returns is what the transform below is applied to.
            itemId = (await obs.CallAsync("CreateSceneItem", new JsonObject
            {
                ["sceneName"] = scene,
                ["sourceName"] = source,
                ["sceneItemEnabled"] = true
            }))["sceneItemId"]!.GetValue<int>();
            outcome = Outcome.Added;
        }
        else
        {
            // A name no input or scene holds yet, so CreateInput is not given a duplicate.
            source = await FreeNameAsync(obs, name);

            // CreateInput makes the source and its item in this scene in one request and returns
            // the item id.
            itemId = (await obs.CallAsync("CreateInput", new JsonObject
            {
                ["sceneName"] = scene,
                ["inputName"] = source,
                ["inputKind"] = "browser_source",
                ["inputSettings"] = new JsonObject { ["url"] = url, ["width"] = sourceWidth, ["height"] = sourceHeight },
                ["sceneItemEnabled"] = true
            }))["sceneItemId"]!.GetValue<int>();
            outcome = Outcome.Created;
        }

        JsonObject video = await obs.CallAsync("GetVideoSettings");
        // Falls back to a 1920 by 1080 canvas when the reply has no base size.
        int canvasWidth = video["baseWidth"]?.GetValue<int>() ?? 1920;
        int canvasHeight = video["baseHeight"]?.GetValue<int>() ?? 1080;

        // The source is baked bigger by the quality, and dividing it back out here keeps the widget the same size
        // on the same canvas.
        double scale = canvasHeight / 1080.0 / quality;
        // Worked example at a 1920 by 1080 canvas, quality 1 and an 800 by 600 source: scale is 1,
        // so the item sits at (560, 240). At a 2560 by 1440 canvas, quality 2 and a 1600 by 1200
        // source: scale is 1440/1080/2 ≈ 0.667, the item shows about 1067 by 800 and sits at (747,
        // 320).
        await obs.CallAsync("SetSceneItemTransform", new JsonObject
        {
            ["sceneName"] = scene,
            ["sceneItemId"] = itemId,
            ["sceneItemTransform"] = new JsonObject
            {
                ["scaleX"] = scale,
                ["scaleY"] = scale,
                ["positionX"] = Math.Round((canvasWidth - sourceWidth * scale) / 2),
                ["positionY"] = Math.Round((canvasHeight - sourceHeight * scale) / 2)
            }
        });

        // Reports which branch ran, the scene used and the source's final name.
        return new Result(outcome, scene, source);
    }

    /// <summary>
    /// The kinds of source that can show the game, which the effects layer is put above.
    /// </summary>
    private static readonly string[] GameKinds = ["game_capture", "window_capture", "monitor_capture"];

    /// <summary>
    /// Captures the game's window and puts it above the game in the scene the streamer is on. A game capture OBS
    /// already has of that window is pointed at it again and reused, rather than becoming a second view of it.
    /// </summary>
    /// <param name="window">The window as OBS names it.</param>
    public static async Task<LayerResult> AddEffectsLayerAsync(ObsSocket obs, string name, string window)
    {
        string scene = await CurrentSceneAsync(obs);

        // The capture asks for the frame without the cursor inside it.
        var settings = new JsonObject
        {
            ["capture_mode"] = "window",
            ["window"] = window,
            ["priority"] = 0,
            ["allow_transparency"] = true,
            ["capture_cursor"] = false,
            ["capture_overlays"] = false
        };

        // Matched on the window class, the middle of the three parts OBS keeps, not the whole string.
        string className = WindowClass(window);

        string? existing = null;
        // Only inputs of the game_capture kind are searched, at one settings request each, and the
        // first whose captured window shares the class wins.
        JsonObject inputs = await obs.CallAsync("GetInputList", new JsonObject { ["inputKind"] = "game_capture" });
        foreach (JsonNode? input in inputs["inputs"] as JsonArray ?? [])
        {
            if (input?["inputName"]?.GetValue<string>() is not { } inputName)
                continue;
            string? captured = (await obs.CallAsync("GetInputSettings",
                    new JsonObject { ["inputName"] = inputName }))["inputSettings"]
                ?["window"]?.GetValue<string>();
            // A capture of "Old title:Cls:app.exe" matches "New title:Cls:app.exe", since only
            // "Cls" is compared.
            if (captured is not null && WindowClass(captured) == className) { existing = inputName; break; }
        }

        JsonArray items = (await obs.CallAsync("GetSceneItemList",
            new JsonObject { ["sceneName"] = scene }))["sceneItems"] as JsonArray ?? [];
        // The topmost game capture already in the scene, which the skin sits above.
        JsonNode? game = items.Where(i =>
                (i?["sourceName"]?.GetValue<string>() != existing)
                && i?["inputKind"]?.GetValue<string>() is { } kind
                && GameKinds.Contains(kind))
            .OrderByDescending(i => i?["sceneItemIndex"]?.GetValue<int>() ?? 0).FirstOrDefault();

        string source;
        int itemId;
        Outcome outcome;
        if (existing is not null)
        {
            source = existing;
            await obs.CallAsync("SetInputSettings", new JsonObject
            {
                ["inputName"] = source,
                ["inputSettings"] = settings,
                ["overlay"] = true
            });
            // Looked up in the list fetched before any change, under the name the source had then,
            // which is why this comes before the rename.
            JsonNode? item = items.FirstOrDefault(i => i?["sourceName"]?.GetValue<string>() == source);

            // Renamed to the name asked for only when that name is free.
            if (source != name && await FreeNameAsync(obs, name) == name)
            {
                await obs.CallAsync("SetInputName",
                    new JsonObject { ["inputName"] = source, ["newInputName"] = name });
                source = name;
            }

            if (item is not null)
            {
                itemId = item["sceneItemId"]!.GetValue<int>();
                outcome = Outcome.Refreshed;
                await obs.CallAsync("SetSceneItemEnabled", new JsonObject
                {
                    ["sceneName"] = scene,
                    ["sceneItemId"] = itemId,
                    ["sceneItemEnabled"] = true
                });
            }
            else
            {
                itemId = (await obs.CallAsync("CreateSceneItem", new JsonObject
                {
                    ["sceneName"] = scene,
                    ["sourceName"] = source,
                    ["sceneItemEnabled"] = true
                }))["sceneItemId"]!.GetValue<int>();
                outcome = Outcome.Added;
            }
        }
        else
        {
            source = await FreeNameAsync(obs, name);
            // Created with the capture settings built above; the new item's id drives the index
            // and transform steps below.
            itemId = (await obs.CallAsync("CreateInput", new JsonObject
            {
                ["sceneName"] = scene,
                ["inputName"] = source,
                ["inputKind"] = "game_capture",
                ["inputSettings"] = settings,
                ["sceneItemEnabled"] = true
            }))["sceneItemId"]!.GetValue<int>();
            outcome = Outcome.Created;
        }

        JsonObject transform;
        if (game is not null)
        {
            // Drawn above the game, in the cell it occupies.
            int top = game["sceneItemIndex"]!.GetValue<int>();
            // Null when the item was not in the list fetched earlier, which is always the case for
            // an item just created or just added, so those go to top + 1.
            int? effects = items.FirstOrDefault(i => i?["sceneItemId"]?.GetValue<int>() == itemId)
                ?["sceneItemIndex"]?.GetValue<int>();
            // Worked example with the game at index 3: effects at 1 is set to 3, the game slides
            // down to 2 and effects lands right above it; effects at 5, or a new item, is set to
            // 4.
            await obs.CallAsync("SetSceneItemIndex", new JsonObject
            {
                ["sceneName"] = scene,
                ["sceneItemId"] = itemId,
                // From below the game it takes the game's own place, which moves the game down; otherwise one above it.
                ["sceneItemIndex"] = effects is not null && effects < top ? top : top + 1
            });
            // Copies the game's position, scale, bounds and crop so the layer covers the same
            // area.
            transform = TransformOf(game);
        }
        else
        {
            // Fills the canvas. The window is fixed to the top-left of its frame, so anything else leaves the
            // game clipped against that corner.
            JsonObject video = await obs.CallAsync("GetVideoSettings");
            // The bounds are the canvas size, with the same 1920 by 1080 fallback, and the
            // scale-inner bounds type fits the capture inside them while keeping its aspect ratio.
            transform = new JsonObject
            {
                ["positionX"] = 0,
                ["positionY"] = 0,
                ["alignment"] = 5,
                ["boundsType"] = "OBS_BOUNDS_SCALE_INNER",
                ["boundsAlignment"] = 0,
                ["boundsWidth"] = video["baseWidth"]?.GetValue<int>() ?? 1920,
                ["boundsHeight"] = video["baseHeight"]?.GetValue<int>() ?? 1080
            };
        }

        await obs.CallAsync("SetSceneItemTransform", new JsonObject
        {
            ["sceneName"] = scene,
            ["sceneItemId"] = itemId,
            ["sceneItemTransform"] = transform
        });
        // Over names the game source the layer was placed above, or is null when the
        // canvas-filling placement was used.
        return new LayerResult(outcome, scene, source, game?["sourceName"]?.GetValue<string>());
    }

    /// <summary>
    /// The window class out of an OBS window string of three parts split by colons, or the whole string if it
    /// has some other shape.
    /// </summary>
    internal static string WindowClass(string window)
    {
        string[] parts = window.Split(':');
        // "Title:Class:game.exe" gives "Class"; a title that itself holds a colon makes four
        // parts, so the whole string is returned and compared as it is.
        return parts.Length != 3 ? window : parts[1];
    }

    /// <summary>
    /// The transform a scene item already has, in the shape <c>SetSceneItemTransform</c> takes it back, so a new
    /// item can be put exactly where the one it is drawn over is.
    /// </summary>
    private static JsonObject TransformOf(JsonNode item)
    {
        // An item with no transform object yields an empty one, from which nothing is copied.
        var read = item["sceneItemTransform"] as JsonObject ?? [];
        var put = new JsonObject();
        // Only these keys are copied, each deep-cloned because a JsonNode can have only one parent
        // and the original still belongs to the reply.
        foreach (string key in new[]
        {
            "positionX", "positionY", "rotation", "scaleX", "scaleY", "alignment",
            "boundsType", "boundsAlignment", "boundsWidth", "boundsHeight",
            "cropLeft", "cropRight", "cropTop", "cropBottom"
        })
            if (read[key] is { } value)
                put[key] = value.DeepClone();

        // A source that does not scale to its bounds reports width and height zero, and putting those back is
        // what OBS refuses.
        if (put["boundsType"]?.GetValue<string>() == "OBS_BOUNDS_NONE")
            { put.Remove("boundsWidth"); put.Remove("boundsHeight"); }
        return put;
    }

    /// <summary>
    /// The source OBS is showing the screen with, and the scene it is in, or <c>null</c> if this scene has none.
    /// The enabled one towards the top, so a disabled capture kept for reference does not count.
    /// </summary>
    public static async Task<DisplayCapture?> FindDisplayCaptureAsync(ObsSocket obs)
    {
        string scene = await CurrentSceneAsync(obs);
        JsonArray items = (await obs.CallAsync("GetSceneItemList",
            new JsonObject { ["sceneName"] = scene }))["sceneItems"] as JsonArray ?? [];
        // An item without an enabled flag counts as enabled; of the rest, the highest index wins,
        // which is the one drawn on top.
        string? source = items
            .Where(i => i?["inputKind"]?.GetValue<string>() == "monitor_capture"
                        && (i["sceneItemEnabled"]?.GetValue<bool>() ?? true))
            .OrderByDescending(i => i?["sceneItemIndex"]?.GetValue<int>() ?? 0)
            .FirstOrDefault()?["sourceName"]?.GetValue<string>();
        // Null when the current scene has no enabled display capture.
        return source is null ? null : new DisplayCapture(scene, source);
    }

    /// <summary>
    /// Captures the game and puts it in the place, size and crop the display capture had, drawn on top of it,
    /// then switches the display off. The display's own settings are never touched: it might be on the screen
    /// the streamer works on.
    /// </summary>
    /// <returns>The name of the new capture.</returns>
    public static async Task<string> ReplaceDisplayCaptureAsync(ObsSocket obs, DisplayCapture display, string name)
    {
        JsonArray items = (await obs.CallAsync("GetSceneItemList",
            new JsonObject { ["sceneName"] = display.Scene }))["sceneItems"] as JsonArray ?? [];
        // The display may have been removed since FindDisplayCaptureAsync ran; in that case this
        // throws before anything is created.
        JsonNode item = items.FirstOrDefault(i => i?["sourceName"]?.GetValue<string>() == display.Source)
            ?? throw new ObsException($"\"{display.Source}\" is no longer in the scene \"{display.Scene}\".",
                ObsException.Reason.Failed);

        string source = await FreeNameAsync(obs, name);
        // Captures whichever full-screen application is showing, with the cursor, rather than one
        // named window.
        JsonObject input = await obs.CallAsync("CreateInput", new JsonObject
        {
            ["sceneName"] = display.Scene,
            ["inputName"] = source,
            ["inputKind"] = "game_capture",
            ["inputSettings"] = new JsonObject { ["capture_mode"] = "any_fullscreen", ["capture_cursor"] = true },
            ["sceneItemEnabled"] = true
        });
        int itemId = input["sceneItemId"]!.GetValue<int>();

        // One above the display, so whatever else the scene has in between keeps its ordering.
        await obs.CallAsync("SetSceneItemIndex", new JsonObject
        {
            ["sceneName"] = display.Scene,
            ["sceneItemId"] = itemId,
            ["sceneItemIndex"] = item["sceneItemIndex"]!.GetValue<int>() + 1
        });

        // Uses the display item's copied transform, so the game capture takes over its position,
        // scale, bounds and crop.
        await obs.CallAsync("SetSceneItemTransform", new JsonObject
        {
            ["sceneName"] = display.Scene,
            ["sceneItemId"] = itemId,
            ["sceneItemTransform"] = TransformOf(item)
        });

        // Done last, once the new capture is placed and above it; only the display's scene item is
        // switched off.
        await obs.CallAsync("SetSceneItemEnabled", new JsonObject
        {
            ["sceneName"] = display.Scene,
            ["sceneItemId"] = item["sceneItemId"]!.GetValue<int>(),
            ["sceneItemEnabled"] = false
        });

        // The free name chosen, which carries a number suffix when the name asked for was taken.
        return source;
    }

    private static async Task<string> CurrentSceneAsync(ObsSocket obs)
    {
        JsonObject mode = await obs.CallAsync("GetStudioModeEnabled");
        // A missing flag is read as studio mode off.
        bool preview = mode["studioModeEnabled"]?.GetValue<bool>() ?? false;

        // With studio mode on, the scene the streamer is editing is the one on the preview. Without it, program
        // is all there is.
        JsonObject scene = await obs.CallAsync(preview ? "GetCurrentPreviewScene" : "GetCurrentProgramScene");
        // sceneName is read first, then the field named for the preview or program request; with
        // neither, the call fails with ObsException.
        return scene["sceneName"]?.GetValue<string>()
               ?? scene[preview ? "currentPreviewSceneName" : "currentProgramSceneName"]?.GetValue<string>()
               ?? throw new ObsException("OBS did not say which scene is current.", ObsException.Reason.Failed);
    }

    private static async Task<string?> FindByUrlAsync(ObsSocket obs, string url)
    {
        // Lists every browser source in the studio, not only those in the current scene, so a
        // widget living in another scene is found and reused.
        JsonObject inputs = await obs.CallAsync("GetInputList", new JsonObject { ["inputKind"] = "browser_source" });
        foreach (JsonNode? input in inputs["inputs"] as JsonArray ?? [])
        {
            string? name = input?["inputName"]?.GetValue<string>();
            if (name is null) continue;
            // One settings request per browser source, to read its URL.
            string? existing = (await obs.CallAsync("GetInputSettings", new JsonObject { ["inputName"] = name }))
                ["inputSettings"]?["url"]?.GetValue<string>();
            // The same widget under another name for this machine counts too.
            if (existing is not null && SameWidget(existing, url)) return name;
        }
        // Null when no source matched.
        return null;
    }

    /// <summary>
    /// Whether two browser source addresses are the same widget. The host counts, but <c>localhost</c>,
    /// <c>127.0.0.1</c> and <c>[::1]</c> are the same place here. The port, the path and the query count too.
    /// </summary>
    public static bool SameWidget(string a, string b)
    {
        static string? Host(Uri u) => u.IsLoopback ? "loopback" : u.Host.ToLowerInvariant();
        return Uri.TryCreate(a.Trim(), UriKind.Absolute, out Uri? one)
               && Uri.TryCreate(b.Trim(), UriKind.Absolute, out Uri? two)
               && Host(one) == Host(two) && one.Port == two.Port
               && string.Equals(one.AbsolutePath.TrimEnd('/'), two.AbsolutePath.TrimEnd('/'),
                   StringComparison.OrdinalIgnoreCase)
               && one.Query.TrimStart('?') == two.Query.TrimStart('?');
    }

    private static async Task<string> FreeNameAsync(ObsSocket obs, string name)
    {
        // Input and scene names share a namespace, so a collision with either is a collision.
        HashSet<string> taken = new(StringComparer.Ordinal);
        // Without an inputKind filter, this lists inputs of every kind.
        foreach (JsonNode? input in (await obs.CallAsync("GetInputList"))["inputs"] as JsonArray ?? [])
            if (input?["inputName"]?.GetValue<string>() is { } n) taken.Add(n);
        foreach (JsonNode? scene in (await obs.CallAsync("GetSceneList"))["scenes"] as JsonArray ?? [])
            if (scene?["sceneName"]?.GetValue<string>() is { } n) taken.Add(n);

        // A free name comes back untouched, with no suffix.
        if (!taken.Contains(name)) return name;
        // Suffixes start at 2, so with "Chat" and "Chat 2" taken the result is "Chat 3"; the loop
        // ends at the first free one.
        for (int i = 2; ; i++)
            if (!taken.Contains($"{name} {i}")) return $"{name} {i}";
    }

    /// <remarks>
    /// <c>record</c> rather than a three value tuple, so two of these compare by value.
    /// </remarks>
    public sealed record Result(Outcome Outcome, string Scene, string Source);

    /// <remarks>
    /// <c>record</c> like <see cref="Result"/>, and for the reason it gives.
    /// </remarks>
    public sealed record LayerResult(Outcome Outcome, string Scene, string Source, string? Over);

    /// <summary>
    /// What <see cref="FindDisplayCaptureAsync"/> found, and where.
    /// </summary>
    /// <remarks>
    /// <c>record</c> for the same reason as <see cref="Result"/>.
    /// </remarks>
    public sealed record DisplayCapture(string Scene, string Source);

    /// <summary>What came of the call.</summary>
    public enum Outcome
    {
        /// <summary>A new source, made for this.</summary>
        Created,
        /// <summary>An existing source, newly put into this scene.</summary>
        Added,
        /// <summary>An existing source already in this scene, switched back on.</summary>
        Refreshed
    }
}

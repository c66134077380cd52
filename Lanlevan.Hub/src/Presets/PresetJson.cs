/*
 * Holds the shared preset JSON options: web defaults with camelCase names, case-insensitive
 * reading and indented output. Loads the built-in presets from an embedded resource, giving an
 * empty list when it is absent.
 */
using System.Reflection;
using System.Text.Json;

namespace Lanlevan.Hub.Presets;

public static class PresetJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>The presets that ship inside the app.</summary>
    public static LanlevanPresetList Builtin()
    {
        using var stream = typeof(PresetJson).Assembly.GetManifestResourceStream("presets/builtin-presets.json");

        return stream is null
            ? new LanlevanPresetList()
            : JsonSerializer.Deserialize<LanlevanPresetList>(stream, Options) ?? new LanlevanPresetList();
    }
}

using System.Text.Json;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>What the client sends into a widget: values and which settings moved since last time.</summary>
/// <param name="Revision">The revision the settings belong to.</param>
public sealed record PackState(
    int Version,
    string Revision,
    IReadOnlyDictionary<string, JsonElement> Settings,
    IReadOnlyDictionary<string, long> Changed,
    bool Watching = false,
    IReadOnlyDictionary<string, PartPlace>? Layout = null);

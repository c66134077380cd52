using System.Text.Json;

namespace Lanlevan.Hub.Widget.Packs;

// A snapshot of a panel control a pack's script can read or change:
// its declaration plus its current value.
public sealed record PackControl(
    string Widget,
    string Profile,
    string WidgetName,
    string Key,
    string Type,
    string Label,
    JsonElement Value,
    int? Min,
    int? Max,
    IReadOnlyList<PackControlChoice> Choices,
    string Display,
    bool Alpha = false);

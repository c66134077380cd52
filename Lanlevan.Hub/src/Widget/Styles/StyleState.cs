/*
 * Records carrying the chosen style, its version and its option values for the poll and history
 * widgets.
 */
using System.Text.Json;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// The style and option values the Hub hands a widget.
/// </summary>
public sealed record StyleState(
    string Id,
    int Version,
    IReadOnlyDictionary<string, JsonElement> Options);

public sealed record StylesState(StyleState Poll, StyleState History);

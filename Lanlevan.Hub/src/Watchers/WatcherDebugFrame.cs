/*
 * Two positional records with value equality; a WatcherDebugFrame groups WatcherMark entries with
 * its regions.
 */
using System.Collections.Generic;

namespace Lanlevan.Hub.Watchers;

public sealed record WatcherMark(string Region, string Label, string Color);
/// <summary>
/// Frame may be null, so a snapshot can exist without a captured image.
/// </summary>
public sealed record WatcherDebugFrame(
    string Slot,
    string WidgetName,
    string Folder,
    GameFrame? Frame,
    IReadOnlyList<WatchRegion> Regions,
    IReadOnlyList<WatcherMark> Marks,
    string Status,
    IReadOnlyDictionary<string, bool> References);

using System.Linq;
using System.Text.Json;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Watchers;

// One watcher note: a watched Key on a Widget, under a Profile, went from Before to After at At.
// Text is what to show for it, as a LocalizedText; Id and Slot identify the note.
internal sealed record WatcherNote(
    string Id, string Slot, string Widget, string Profile, string Key,
    LocalizedText Text, JsonElement Before, JsonElement After, long At);

// A dock prompt for a widget under a profile. Kind tells what sort of prompt it is, Text is what
// it says, and Choices are the answers it offers.
public sealed record DockPrompt(
    string Kind, string Widget, string Profile, string WidgetName,
    string Id, string Text, System.Collections.Generic.IReadOnlyList<PackControlChoice> Choices);

// One readout inside a dock line. Text is the reading, Color its color, Since when the value
// began to hold, and Icon an optional glyph. Icon defaults to null.
public sealed record DockSpan(string Text, string Color, long? Since, string? Icon = null);

// An action button in the dock. Label is what the button shows, Id is what identifies it, and
// Color is the button's accent.
public sealed record DockButton(string Id, string Label, string Color);

// What a watching widget settles on: the lines of readouts and the buttons to show in the dock,
// and whether the dock closes.
public sealed record WatcherPanel(
    string Widget, string? Profile, string WidgetName,
    System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<DockSpan>> Lines,
    System.Collections.Generic.IReadOnlyList<DockButton> Buttons,
    bool Close);

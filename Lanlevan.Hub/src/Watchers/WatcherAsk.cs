/*
 * Holds a watcher's question and its answer choices as settable properties, each starting empty
 * rather than null.
 */
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Watchers;

/// <summary>
/// A prompt the creator gave a watcher: a question with a few answers to choose from.
/// </summary>
public sealed class WatcherAsk
{
    /// <summary>When the prompt was raised.</summary>
    public long At { get; set; }

    public string Id { get; set; } = "";
    public LocalizedText Text { get; set; } = new();
    /// <summary>
    /// Starts as an empty list, so choices can be added without a null check.
    /// </summary>
    public List<WatcherChoice> Choices { get; set; } = new();
}

public sealed class WatcherChoice
{
    /// <summary>What is read back when this is the one chosen.</summary>
    public string Value { get; set; } = "";

    /// <summary>
    /// Starts as an empty LocalizedText, never null.
    /// </summary>
    public LocalizedText Label { get; set; } = new();
}

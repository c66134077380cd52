/*
 * Describes one installable skin as an immutable set of required values: the built-in theme it
 * builds on, plus the background, font, control corner radius and ARGB colours by token that it
 * sets.
 */
using System.Windows;
using System.Windows.Media;
using Lanlevan.Core.Ui;

namespace Lanlevan.Hub.Themes;

/// <summary>
/// One installed appearance.
/// </summary>
internal sealed class AppSkin
{
    public required string Id { get; init; }
    public required int Version { get; init; }

    /// <summary>Which of the built-in appearances it is based on.</summary>
    public required AppTheme Base { get; init; }

    public required Brush Background { get; init; }
    public required FontFamily Font { get; init; }

    /// <summary>Corner radius of the controls.</summary>
    public required double Roundness { get; init; }

    /// <summary>
    /// Colours by token name, as ARGB.
    /// </summary>
    public required IReadOnlyDictionary<string, uint> Colours { get; init; }
}

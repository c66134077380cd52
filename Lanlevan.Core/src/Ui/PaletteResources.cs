/*
 * Exposes the palette's shared brushes, the current typeface and the encoded radii as resource
 * keys, and keeps a weak list of every such dictionary so Palette.ApplyShape can rewrite the
 * typeface and radii in all of them.
 */
namespace Lanlevan.Core.Ui;

using System.Windows;

/// <summary>
/// The palette's brushes, the typeface and the corner radii as resources.
/// </summary>
public sealed class PaletteResources : ResourceDictionary {
    public PaletteResources() {
        foreach (var (key, brush) in Palette.All()) Add(key, brush);
        Shape();
        Palette.HookRecorner();
        // Weak references let unused dictionaries be collected; Reshape prunes the dead ones.
        lock (Made) Made.Add(new WeakReference<PaletteResources>(this));
    }

    /// <summary>
    /// Writes the typeface under UiFont and the corners under Radius1 to Radius24.
    /// </summary>
    private void Shape() {
        // The indexer replaces existing keys, so this serves both the first fill and every later
        // reshape.
        this["UiFont"] = Palette.UiFont;
        foreach (var step in Palette.RadiusSteps) this[$"Radius{step}"] = Palette.Corner(step);
    }

    /// <summary>
    /// Refreshes the typeface and corners of every dictionary still alive.
    /// </summary>
    internal static void Reshape() {
        lock (Made) {
            Made.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in Made) if (w.TryGetTarget(out var dictionary)) dictionary.Shape();
        }
    }

    /// <summary>
    /// Weak references to every dictionary made so far.
    /// </summary>
    private static readonly List<WeakReference<PaletteResources>> Made = [];
}

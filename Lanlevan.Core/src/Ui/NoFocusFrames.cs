/*
 * Install overrides FocusVisualStyle metadata for ScrollViewer and ItemsControl with metadata that
 * defaults to no style, so neither draws a focus frame.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanlevan.Core.Ui;

/// <summary>Overrides the keyboard-focus visual metadata of scroll viewers and items controls,
/// once per process. Keyboard focus itself is unaffected.</summary>
public static class NoFocusFrames
{
    private static bool _installed;

    public static void Install()
    {
        // The flag makes repeat calls do nothing, since overriding metadata twice for the same
        // type throws.
        if (_installed) return;
        _installed = true;
        foreach (var type in new[] { typeof(ScrollViewer), typeof(ItemsControl) })
            FrameworkElement.FocusVisualStyleProperty.OverrideMetadata(type,
                new FrameworkPropertyMetadata((Style?)null));
    }
}

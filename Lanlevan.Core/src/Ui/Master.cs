/*
 * Setting the flag on an element makes GetOn return that value for every descendant without a
 * value of its own. Elements where nothing is set read false.
 */
using System.Windows;

namespace Lanlevan.Core.Ui;

/// <summary>An attached on/off flag that is inherited down the element tree.</summary>
public static class Master
{
    public static readonly DependencyProperty OnProperty =
        DependencyProperty.RegisterAttached("On", typeof(bool), typeof(Master),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetOn(DependencyObject o) => (bool)o.GetValue(OnProperty);
    public static void SetOn(DependencyObject o, bool value) => o.SetValue(OnProperty, value);
}

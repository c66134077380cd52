/*
 * {local:Text key} in the Hub's XAML: the localised string for a Strings key, read when the element
 * is created (the window is built after the language is chosen).
 */
using System.Windows.Markup;
using Lanlevan.Core.Localization;

namespace Lanlevan.Hub;

/// <summary>XAML markup for a localised string: <c>{local:Text slots.copyCode}</c>.</summary>
public sealed class TextExtension(string key) : MarkupExtension
{
    /// <summary>The Strings key.</summary>
    public string Key { get; } = key;

    /// <summary>The text in the current language.</summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Strings.Get(Key);
}

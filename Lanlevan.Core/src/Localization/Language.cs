namespace Lanlevan.Core.Localization;

/// <summary>An interface language; the name travels as text (hand-over arguments, widget pages).</summary>
public enum Language
{
    English,
    Russian,
}

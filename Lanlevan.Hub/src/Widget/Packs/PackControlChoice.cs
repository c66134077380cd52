namespace Lanlevan.Hub.Widget.Packs;

/// <summary>One choice of a widget setting: the value stored and the label shown.</summary>
public sealed record PackControlChoice(string Value, string Label);

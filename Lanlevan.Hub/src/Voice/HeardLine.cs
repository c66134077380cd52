using Lanlevan.Core.Localization;

namespace Lanlevan.Hub.Voice;

/// <summary>One thing the engine has heard, in a language, with whether it is final and whether it is a
/// command.</summary>
public sealed record HeardLine(Language Language, string Text, bool IsFinal, bool IsCommand, string? Note = null);

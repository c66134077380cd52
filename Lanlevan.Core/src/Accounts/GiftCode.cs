namespace Lanlevan.Core.Accounts;

/// <summary>A gift-code offer.</summary>
public sealed record GiftOffer(string Id, string Period, int Days, string From);

/// <summary>A message the site has to show.</summary>
public sealed record MessageNotice(
    string Id, string Title, string Text, string Color, string? Image,
    IReadOnlyList<MessageButton> Buttons);

/// <summary>One button off a site message.</summary>
public sealed record MessageButton(string Label, string Url);

/// <summary>How a gift-code call went.</summary>
public sealed record GiftResult(bool Ok, bool Gone, bool Accepted, long? Until = null, string? Code = null);

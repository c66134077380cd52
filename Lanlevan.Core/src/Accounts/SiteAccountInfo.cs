/*
 * Holds an account's identity plus two text blocks from the server that are parsed again on every
 * call, never cached. Integration lines split at the first '=', so "a=b=c" names service a with
 * username "b=c", and on duplicate services the first line wins. Offered rows count only with
 * exactly four tab-separated fields, so a row with a missing or extra field is ignored everywhere.
 */
using System.Text.Json;

namespace Lanlevan.Core.Accounts;

/// <summary>
/// A Lanlevan account: who it is and what it can reach.
///
/// `Integrations` is an opaque relay from the server: one "service=username" pair per line. The client
/// never switches on a service name, so a service added on the server shows up with no client release.
/// `Offered` holds one tab-separated row per service the server offers: id, title, text and caption.
/// </summary>
public sealed record SiteAccountInfo(int Id, string Login, string Nickname, bool Premium, long? PremiumUntil, string Integrations = "", string Offered = "")
{
    /// <summary>How it is shown: the nickname when the account has one, otherwise the login.</summary>
    public string Name => string.IsNullOrWhiteSpace(Nickname) ? Login : Nickname;

    /// <summary>The linked username for a service id ("steam"), or null when this account has not linked it.</summary>
    public string? IntegrationName(string service) =>
        Integrations.Split('\n').Select(l => l.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0] == service)?[1];

    /// <summary>service id → username, for the ones this account HAS linked.</summary>
    public IReadOnlyDictionary<string, string> LinkedIntegrations() =>
        Integrations.Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);

    /// <summary>Which link/unlink services the SERVER currently offers. A service the server does not mention
    /// counts as not offered, so the button never promises what the server refuses.</summary>
    public IReadOnlyList<string> OfferedServices() =>
        [.. Offered.Split('\n').Select(l => l.Split('\t'))
            .Where(p => p.Length == 4 && p[0].Length > 0).Select(p => p[0]).Distinct()];

    /// <summary>
    /// Returns title, text and caption from the first four-field row whose id matches, so
    /// "x\tT\tS\tC" for service "x" gives ("T", "S", "C"); no matching row gives null.
    /// </summary>
    public (string Title, string Says, string Caption)? OfferedIntegration(string service) =>
        Offered.Split('\n').Select(l => l.Split('\t'))
            .FirstOrDefault(p => p.Length == 4 && p[0] == service) is { } row
            ? (row[1], row[2], row[3]) : null;
}

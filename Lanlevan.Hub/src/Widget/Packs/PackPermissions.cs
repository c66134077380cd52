/*
 * Maps the permission strings a pack declares in its manifest to what they unlock: the feeds it
 * receives, the bound methods it may call, and which permissions also need the viewer's grant. A
 * feed is reached either by a permission with the same name or through the Receives table, so a
 * permission string can double as a feed name. Host entries are first normalised with
 * NormalizeHost and later matched by HostAllowed, which expects them in that lower-case form with
 * any "*." prefix kept. All state is static, read-only tables built once, so nothing needs setting
 * up before a call.
 */
using System.Net;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>
/// Lookups in every set and table here are exact and case-sensitive, since they use default string
/// comparison.
/// </summary>
public static class PackPermissions // permissions are plain strings in `manifest.json`
{
    public const string EffectsRead = "effects:read";
    public const string EffectsWrite = "effects:write";
    public const string VotesRead = "votes:read";
    public const string VotesWrite = "votes:write";
    public const string ModerationWrite = "moderation:write";
    public const string TriggersRead = "triggers:read";
    public const string TriggersWrite = "triggers:write";
    public const string NetRead = "net:read";
    public const string NetWrite = "net:write";
    public const string ChatWrite = "chat:write";
    public const string ObsWrite = "obs:write";
    public const string RewardsRead = "rewards:read";
    public const string RewardsWrite = "rewards:write";
    public const string Embed = "embed";
    public const string MediaWrite = "media:write";
    public const string Cursor = "cursor";
    public const string Speech = "speech";
    public const string Bus = "bus";
    public const string Automod = "automod";
    public const string InputAlways = "input:always";
    public const string Wasm = "wasm";

    /// <summary>
    /// May <c>input:always</c> stay in the manifest? Only next to
    /// <c>input</c>, and never alongside anything that sends things out: the
    /// grant is reading the whole screen, and a pack that also sent things
    /// out is one that could carry what it read off with it.
    /// </summary>
    public static bool MayInputAlways(IReadOnlyCollection<string> uses) =>
        uses.Contains("input") && uses.Contains(InputAlways) && !uses.Any(SendsOut.Contains);

    /// <summary>
    /// Holding any one of these makes MayInputAlways false: {"input", "input:always", "net:read"}
    /// fails, while {"input", "input:always", "effects:read"} passes.
    /// </summary>
    private static readonly IReadOnlySet<string> SendsOut = new HashSet<string>
    {
        NetRead, NetWrite, Embed, Bus, ChatWrite, RewardsWrite,
    };

    /// <summary>Everything a pack at this host version can ask for.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        EffectsRead, EffectsWrite, VotesRead, VotesWrite, TriggersRead, TriggersWrite,
        NetRead, NetWrite, ChatWrite, ObsWrite, RewardsRead, RewardsWrite, Embed, Cursor,
        ModerationWrite, MediaWrite,
    };

    /// <summary>What the author must declare <i>and</i> the viewer must grant.</summary>
    public static readonly IReadOnlySet<string> NeedsGrant = new HashSet<string>
    {
        EffectsWrite, VotesWrite, TriggersWrite, NetRead, NetWrite, ChatWrite, ObsWrite,
        RewardsWrite, Embed, Cursor, ModerationWrite, MediaWrite,
    };

    /// <summary>
    /// Which feed each permission receives from. <c>net:read</c> is out, it receives
    /// HTTP rather than specials.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Receives =
        new Dictionary<string, string[]>
        {
            [EffectsRead] = ["effects", "effects-running", "effects-log", "lanlevan"],
            [EffectsWrite] = ["effects", "effects-running", "effects-log", "lanlevan"],
            [VotesRead] = ["vote", "lanlevan"],
            [VotesWrite] = ["vote", "lanlevan"],
            [TriggersRead] = ["triggers"],
            [TriggersWrite] = ["triggers"],
            // A pack driving the scene has to read the scene or go blind.
            [ObsWrite] = ["obs"],
            [MediaWrite] = ["media"],
            [Automod] = ["automod-held"],
        };

    /// <summary>The permission a bound method needs.</summary>
    public static readonly IReadOnlyDictionary<string, string> CallNeeds =
        new Dictionary<string, string>
        {
            ["effects.fire"] = EffectsWrite,
            ["effects.stop"] = EffectsWrite,
            ["votes.start"] = VotesWrite,
            ["votes.cancel"] = VotesWrite,
            ["triggers.set"] = TriggersWrite,
            ["chat.send"] = ChatWrite,
            ["obs.scene"] = ObsWrite,
            ["obs.source"] = ObsWrite,
            ["speech.say"] = Speech,
            ["speech.voices"] = Speech,
            ["bus.emit"] = Bus,
            ["rewards.list"] = RewardsRead,
            ["rewards.create"] = RewardsWrite,
            ["rewards.update"] = RewardsWrite,
            ["rewards.delete"] = RewardsWrite,
            ["rewards.settle"] = RewardsWrite,
            ["moderation.timeout"] = ModerationWrite,
            ["moderation.vip"] = ModerationWrite,
            ["media.pause"] = MediaWrite,
            ["media.play"] = MediaWrite,
        };

    /// <summary>
    /// Does any of this pack's declared permissions reach what a panel receives
    /// as strings?
    /// </summary>
    public static bool WantsStrings(IEnumerable<string> uses) => uses.Any(u =>
        u == EffectsRead || u == EffectsWrite || u == VotesRead || u == VotesWrite || u == "lanlevan");

    /// <summary>Whether a pack with these permissions receives this feed.</summary>
    public static bool Gets(IReadOnlySet<string> uses, string feed) =>
        uses.Contains(feed) || uses.Any(u => Receives.TryGetValue(u, out var fs) && fs.Contains(feed));

    /// <summary>
    /// Returns each permission name plus everything Receives lists for it, duplicates merged, so it
    /// agrees with Gets for every feed. For example, {"votes:write", "obs:write"} gives
    /// votes:write, vote, lanlevan, obs:write and obs.
    /// </summary>
    public static IReadOnlySet<string> FeedsOf(IEnumerable<string> uses)
    {
        var received = new HashSet<string>();
        foreach (var u in uses)
        {
            received.Add(u);
            if (Receives.TryGetValue(u, out var fs)) received.UnionWith(fs);
        }

        return received;
    }

    /// <summary>Normalises a pack host for comparison: trimmed, lower-case, a leading
    /// <c>*.</c> kept so the author's intent survives. Null for anything that
    /// can't plausibly be a host.</summary>
    public static string? NormalizeHost(string? host)
    {
        // Null, empty and whitespace-only input is rejected before any trimming.
        if (string.IsNullOrWhiteSpace(host)) return null;
        var h = host.Trim().ToLowerInvariant();
        // Lower-casing first lets the wildcard test and the character filter work on a single
        // case.
        var wild = h.StartsWith("*.", StringComparison.Ordinal);
        // The wildcard is stripped so the rest is checked as a plain host: "*.Example.com" becomes
        // "example.com" here.
        if (wild) h = h[2..];

        if (h.Length is 0 or > 253 ||
            !h.Contains('.') || h.EndsWith('.') ||
            !h.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.') ||
            IPAddress.TryParse(h, out _) ||
            h is "localhost" || h.EndsWith(".localhost", StringComparison.Ordinal) ||
            h.EndsWith(".local", StringComparison.Ordinal))
            return null;

        // The prefix is put back so HostAllowed can tell a wildcard entry from an exact one.
        return wild ? "*." + h : h;
    }

    /// <summary>Whether an address is one the pack declared: the exact host, or
    /// anything under a <c>*.wild</c> entry.</summary>
    public static bool HostAllowed(string host, IEnumerable<string> allowed)
    {
        // Only the host is lower-cased. Entries in allowed are compared as given, so they should
        // already have gone through NormalizeHost.
        var h = host.ToLowerInvariant();
        // A wildcard entry drops only its asterisk and is matched as a suffix with the dot kept.
        // "*.example.com" allows "cdn.example.com" and "a.b.example.com", but not "example.com"
        // itself or "badexample.com".
        return allowed.Any(a => a.StartsWith("*.", StringComparison.Ordinal)
            ? h.EndsWith(a[1..], StringComparison.Ordinal)
            : h == a);
    }
}

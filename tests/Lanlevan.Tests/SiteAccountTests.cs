/*
 * The linked account's side of the Hub. The premium check asks the default relay server (a loopback
 * stand-in here that only ever refuses or fails): a refusal or a failure never confirms, a refusal
 * forgets any earlier confirmation, and a kept confirmation stands in only for the same key within
 * seven days. The site's own calls go to a fixed outside address and are only run here without a
 * link, when none of them may send anything.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Services;

namespace Lanlevan.Tests;

[Collection("loopback relay")]
public class SiteAccountTests(RelayServers servers) : IClassFixture<RelayServers>
{
    private static readonly string Cache = Path.Combine(LanlevanPaths.DataDirectory, "premium.json");

    /// <summary>A kept confirmation of a key, written as the check keeps one.</summary>
    private static void Kept(string key, int daysAgo) => File.WriteAllText(Cache, JsonSerializer.Serialize(new
    {
        KeyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lanlevan-premium:" + key))),
        ConfirmedAt = DateTimeOffset.UtcNow.AddDays(-daysAgo),
    }));

    [Theory]
    [InlineData(" ", 200, "no", "NoKey", 0)]
    [InlineData("key-1", 200, "no", "Rejected", 1)]
    [InlineData("key-1", 200, " YES ", "Rejected", 1)]
    [InlineData("key-1", 503, "", "Unreachable", 1)]
    public async Task A_refusing_or_failing_server_never_confirms_premium(string key, int status, string body, string expected, int asked)
    {
        servers.Premium = (status, body);
        var before = servers.PremiumAsked;

        Assert.Equal(expected, (await PremiumCheck.CheckAsync(key, new AppLog())).ToString());
        Assert.Equal(asked, servers.PremiumAsked - before);
    }

    [Theory]
    [InlineData("key-1", 8)]
    [InlineData("key-2", 1)]
    public async Task A_kept_confirmation_is_not_trusted_for_another_key_or_after_seven_days(string keptKey, int daysAgo)
    {
        Kept(keptKey, daysAgo);
        servers.Premium = (503, "");

        Assert.Equal(PremiumStatus.Unreachable, await PremiumCheck.CheckAsync("key-1", new AppLog()));
    }

    [Fact]
    public async Task A_refusal_forgets_the_kept_confirmation()
    {
        Kept("key-1", 8);
        servers.Premium = (200, "no");

        Assert.Equal(PremiumStatus.Rejected, await PremiumCheck.CheckAsync("key-1", new AppLog()));
        Assert.False(File.Exists(Cache));
    }

    [Fact]
    public async Task Without_a_link_the_site_is_never_asked()
    {
        var site = new SiteAccount(new AppLog(), () => servers.Id("fast"));
        Assert.False(site.IsLinked);

        Assert.Null(await site.LoadSettingsAsync(CancellationToken.None));
        Assert.False(await site.SaveSettingsAsync([], CancellationToken.None));
        Assert.Null(await site.DataAsync("steam", [], CancellationToken.None));
        Assert.Equal(401, (await site.SyncChannelsAsync("{}", CancellationToken.None)).Status);
        Assert.Equal(401, await site.ListenForDonationsAsync(() => { }, _ => { }, CancellationToken.None));
        Assert.Equal((401, null, false), await site.SendDonationMenuAsync([], CancellationToken.None));
    }
}

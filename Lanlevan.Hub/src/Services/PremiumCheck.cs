/*
 * Decides whether the key's account has premium by posting the key to the server's /premium
 * endpoint. A "yes" is cached on disk as a key hash plus a timestamp. Any other answer clears that
 * cache. When the request fails, it returns Confirmed if the same key was confirmed within the
 * last seven days, and Unreachable otherwise.
 */
using System.IO;
using System.Net.Http;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Protocol;
using Lanlevan.Core.Updates;

namespace Lanlevan.Hub.Services;

/// <summary>
/// Asks the server whether the account behind the key has premium. The last confirmation is
/// remembered for a while, so a failed check doesn't take premium away at once.
/// </summary>
public static class PremiumCheck
{
    // How long the last confirmation is trusted when the server can't be reached - a stream
    // shouldn't lose premium because the network hiccuped at the start of it.
    private static readonly TimeSpan TrustedFor = TimeSpan.FromDays(7);

    /// <summary>
    /// This is the on-disk shape of premium.json. KeyHash ties the saved confirmation to one key.
    /// </summary>
    private sealed class Cache
    {
        public string KeyHash { get; set; } = "";
        public DateTimeOffset ConfirmedAt { get; set; }
    }

    private static string CacheFile => Path.Combine(LanlevanPaths.DataDirectory, "premium.json");
    private static Uri Endpoint => new(ServerDirectory.Shared.Default.HttpBase + "/premium");

    public static async Task<PremiumStatus> CheckAsync(string key, AppLog log, CancellationToken ct = default)
    {
        // A null key stays null after ?. and returns NoKey, the same as an empty or whitespace
        // key.
        key = key?.Trim();
        if (string.IsNullOrEmpty(key)) return PremiumStatus.NoKey;
        var hash = Hash(key);

        try
        {
            using var http = DownloadClient.Create();
            using var request = DownloadClient.Request(HttpMethod.Post, Endpoint.ToString());
            request.Content = new StringContent(key, System.Text.Encoding.UTF8, "text/plain");
            // The request ends at 10 seconds or when the caller cancels, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await http.SendAsync(request, timeout.Token);
            // A non-success status throws into the catch below. It is handled like a network
            // failure, not a rejection.
            response.EnsureSuccessStatusCode();

            var answer = (await response.Content.ReadAsStringAsync(timeout.Token)).Trim();
            // Only the exact body "yes" (after trimming) counts. Any other text rejects the key
            // and deletes the cached confirmation.
            if (answer == "yes") { Remember(hash); return PremiumStatus.Confirmed; }

            Forget();
            log.Info("The linked account has no premium.");
            return PremiumStatus.Rejected;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            log.Warn("Could not check the account's premium with the network: " + e.Message);
            return RecentlyConfirmed(hash) ? PremiumStatus.Confirmed : PremiumStatus.Unreachable;
        }
    }

    // Only the hash is kept: it lets the cache be invalidated if the key changes, without
    // writing the key itself to disk.
    private static string Hash(string key) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("lanlevan-premium:" + key)));

    private static bool RecentlyConfirmed(string hash)
    {
        var cache = JsonStore.Load<Cache>(CacheFile);
        // A confirmation from 6 days ago still counts, and one from 8 days ago does not. A
        // different key never matches because its hash differs.
        return cache.KeyHash == hash && DateTimeOffset.UtcNow - cache.ConfirmedAt < TrustedFor;
    }

    private static void Remember(string hash)
    {
        // A failed write is ignored. The current check is still Confirmed, but the offline
        // fallback may later find no cache.
        try { JsonStore.Save(CacheFile, new Cache { KeyHash = hash, ConfirmedAt = DateTimeOffset.UtcNow }); }
        catch (Exception) { /* the cache is a convenience */ }
    }

    private static void Forget()
    {
        try { File.Delete(CacheFile); } catch (Exception) { /* nothing cached */ }
    }
}

/*
 * Nested types of HubService: a moderation action builds its own overlay payload, a site entry
 * pairs answers with timestamps behind a one-holder gate, and a session derives its viewer total
 * from its platforms.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Lanlevan.Core;
using Lanlevan.Hub;

namespace Lanlevan.Hub.Services;

public sealed partial class HubService : IAsyncDisposable
{
    private sealed partial record RunningEffect;

    private sealed class SiteEntry
    {
        public JsonObject? Answer;
        public JsonObject? Good;
        /// <summary>
        /// Initial and maximum count of one, so only one holder at a time.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// DateTime.MinValue is earlier than any real time, so this and AskedAt start out already
        /// past.
        /// </summary>
        public DateTime FreshUntil = DateTime.MinValue;
        public DateTime AskedAt = DateTime.MinValue;
        public DateTime UsedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The state of the stream right now, per platform. <see cref="Total"/>
    /// is the sum of viewers across platforms that are live, or
    /// <see cref="Viewers"/> when no platforms are given.
    /// </summary>
    public sealed record StreamSession(
        bool Live, long StartedAt, string Title, string Game,
        int Viewers, long CheckedAt,
        int? Followers = null, int? Subscribers = null, int? SubPoints = null,
        IReadOnlyList<SessionPlatform>? Platforms = null)
    {
        /// <summary>
        /// An empty list gives 0, not Viewers; platforms a (live, 10) and b (offline, 5) give 10.
        /// </summary>
        public int Total => Platforms is null
            ? Viewers
            : Platforms.Where(p => p.Live).Sum(p => p.Viewers);
    }

    public sealed record SessionPlatform(string Id, bool Live, int Viewers);
}

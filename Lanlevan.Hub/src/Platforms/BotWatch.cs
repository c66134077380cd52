/*
 * The dock's chat pulse and bot count. BotWatch listens to the merged chat room for messages and
 * follows, and once a minute asks the hub who is in the chat right now, with each account's age
 * and whether its profile is empty. Chat is worked out on every read: who chatted in the last ten
 * minutes, messages in the last minute, how many are in chat, follows since the stream started.
 * Snapshot is worked out on each refresh: accounts younger than a week, accounts made within five
 * minutes of two others, empty profiles, followers gone from chat within two minutes, and people
 * repeating one message three times in ten minutes.
 */
using System.Linq;
using Lanlevan.Core.Voting;

namespace Lanlevan.Hub.Platforms;

/// <summary>Tallies the chat's activity and the accounts in it that look like bots.</summary>
public sealed class BotWatch : IDisposable
{
    /// <summary>One account in the chat list: its id, login, when it was made, and whether its
    /// profile is empty (no description, the default picture).</summary>
    public sealed record Chatter(string Id, string Login, DateTimeOffset Created, bool Empty);

    private static readonly TimeSpan Lately = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan NewAccount = TimeSpan.FromDays(7);
    private static readonly TimeSpan BatchWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LeftAtOnce = TimeSpan.FromMinutes(2);
    private const int SpamRepeats = 3;

    private readonly Func<CancellationToken, Task<IReadOnlyList<Chatter>?>> _chatters;
    private readonly Func<long> _streamStart;
    private readonly Timer _timer;
    private readonly Lock _gate = new();
    /// <summary>Chat lines of the last ten minutes: when, who, what.</summary>
    private readonly Queue<(long At, string User, string Text)> _lines = new();
    /// <summary>Follows seen: when, and the follower's login.</summary>
    private readonly List<(long At, string Login)> _follows = [];
    /// <summary>Users flagged for leaving at once or for spam, kept for the stream.</summary>
    private readonly HashSet<string> _leftAtOnce = [], _spammers = [];
    private int _inChat;

    /// <param name="room">The merged chat room whose messages and follows are counted.</param>
    /// <param name="chatters">Who is in the Twitch chat now, null when it can't be read.</param>
    /// <param name="streamStart">When the stream started (Unix ms), for "follows this stream".</param>
    public BotWatch(PlatformHub room, Func<CancellationToken, Task<IReadOnlyList<Chatter>?>> chatters, Func<long> streamStart)
    {
        _chatters = chatters;
        _streamStart = streamStart;
        room.ChatReceived += Heard;
        room.EventReceived += e =>
        {
            if (e.Type != "follow") return;
            lock (_gate) _follows.Add((e.At == 0 ? Now : e.At, e.User.Login.ToLowerInvariant()));
        };
        _timer = new Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));
    }

    /// <summary>Raised after each refresh of the chat list.</summary>
    public event Action? Changed;

    /// <summary>The bot count from the last refresh; null until a chat list was read.</summary>
    public DockBots? Snapshot { get; private set; }

    /// <summary>The chat's pulse right now.</summary>
    public DockChat? Chat
    {
        get
        {
            lock (_gate)
            {
                Trim();
                var since = _streamStart();
                return new DockChat(_lines.Select(l => l.User).Distinct().Count(),
                    _lines.Count(l => l.At >= Now - 60_000), _inChat, _follows.Count(f => f.At >= since));
            }
        }
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private void Heard(LiveChatMessage m)
    {
        lock (_gate)
        {
            _lines.Enqueue((m.At, m.User.Key, m.Text));
            Trim();
            if (m.Text.Length > 0 && _lines.Count(l => l.User == m.User.Key && l.Text == m.Text) >= SpamRepeats)
                _spammers.Add(m.User.Platform == "twitch" ? m.User.Login.ToLowerInvariant() : m.User.Key);
        }
    }

    private void Trim()
    {
        while (_lines.Count > 0 && _lines.Peek().At < Now - (long)Lately.TotalMilliseconds) _lines.Dequeue();
    }

    private async Task RefreshAsync()
    {
        try
        {
            if (await _chatters(CancellationToken.None) is not { } list) return;
            Snapshot = Judge(list, DateTimeOffset.UtcNow);
            Changed?.Invoke();
        }
        catch (Exception) { } // the next minute tries again
    }

    /// <summary>The bot count for this chat list at this moment.</summary>
    public DockBots Judge(IReadOnlyList<Chatter> list, DateTimeOffset now)
    {
        var logins = list.Select(c => c.Login.ToLowerInvariant()).ToHashSet();
        var fresh = list.Where(c => now - c.Created < NewAccount).Select(c => c.Login.ToLowerInvariant()).ToHashSet();
        var empty = list.Where(c => c.Empty).Select(c => c.Login.ToLowerInvariant()).ToHashSet();
        var batch = list.Where(c => list.Count(o => o != c && (o.Created - c.Created).Duration() <= BatchWindow) >= 2)
            .Select(c => c.Login.ToLowerInvariant()).ToHashSet();
        lock (_gate)
        {
            _inChat = list.Count;
            // A follower who is gone from chat at the first look two minutes on followed and left.
            foreach (var (at, login) in _follows)
                if (now.ToUnixTimeMilliseconds() - at is var age && age >= LeftAtOnce.TotalMilliseconds
                    && age < LeftAtOnce.TotalMilliseconds + 90_000 && !logins.Contains(login))
                    _leftAtOnce.Add(login);
            var flagged = fresh.Union(empty).Union(batch).Union(_leftAtOnce).Union(_spammers).ToHashSet();
            return new DockBots(flagged.Count, fresh.Count, batch.Count, _leftAtOnce.Count, _spammers.Count,
                flagged.Count(logins.Contains), empty.Count);
        }
    }

    public void Dispose() => _timer.Dispose();
}

/*
 * Tracks broadcast habits over a rolling 28 days. A one-minute timer polls the live-status
 * delegate and adds the live minutes to today's UTC bucket. It checks the listed apps every third
 * tick and saves to JSON every fifth tick if anything changed. Chat messages come in through
 * ChatMessage and count only while the last poll saw the stream live. All shared state sits behind
 * one lock, and process and disk work happen outside it. Now and ReportLines prune old entries and
 * fold the days into weekly hours, category hours and chat pace.
 */
using System.IO;
using System.Text.Json;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;

namespace Lanlevan.Hub.Services;

/// <summary>
/// What the stream has been like, kept from one stream to the next. It reads the live status the
/// Hub already checks, and counts chat, so it never sees a key or a name.
///
/// <para>The picture a streamer's page is built from. How many hours a week, what
/// the game's categories are, how fast chat moves, and which apps are running while they are on.</para>
/// </summary>
public sealed class StreamProfile : IDisposable
{
    /// <summary>
    /// Length of the window. Prune drops older entries, and Now divides by the four weeks in it.
    /// </summary>
    private const int Days = 28;
    /// <summary>
    /// Longest gap between two polls that still counts as live time. A longer gap, such as after
    /// the machine slept, is not credited.
    /// </summary>
    private static readonly TimeSpan LongestStep = TimeSpan.FromMinutes(3);

    private readonly AppLog _log;
    /// <summary>
    /// Polled each tick for the live flag and current category; the category may be null or blank.
    /// </summary>
    private readonly Func<(bool Live, string? Category)> _now;
    /// <summary>
    /// Read on every app check, so edits to the list apply from the next check.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _appNames;

    private readonly Timer _timer;
    private readonly Lock _gate = new();
    private Data _data;
    /// <summary>
    /// The time and live state of the previous poll decide whether the interval since then counts.
    /// </summary>
    private DateTime? _lastLook;
    private bool _wasLive;
    private bool _dirty;
    /// <summary>
    /// Tick counter that schedules app checks and saves.
    /// </summary>
    private int _ticks;

    private static string FilePath => Path.Combine(LanlevanPaths.DataDirectory, "stream-profile.json");

    public StreamProfile(AppLog log, Func<(bool Live, string? Category)> now, Func<IReadOnlyCollection<string>> appNames)
    {
        _log = log;
        _now = now;
        _appNames = appNames;
        _data = Load();

        // First poll after 30 seconds, then every minute. Ticks run on a thread-pool thread, hence
        // the lock around shared state.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// UTC "yyyy-MM-dd" key. A whole interval goes to the date of the poll that ended it, and Prune
    /// parses these keys back.
    /// </summary>
    private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

    private Day TodayDay()
    {
        if (!_data.Days.TryGetValue(Today, out var day)) _data.Days[Today] = day = new Day();
        return day;
    }

    /// <summary>A chat message arrived. Counted, never the words.</summary>
    public void ChatMessage()
    {
        lock (_gate)
        {
            // Chat before the first live poll, or after an offline one, is ignored, so chat pace
            // matches live minutes.
            if (!_wasLive) return;
            TodayDay().ChatMessages++;
            _dirty = true;
        }
    }

    private void Tick()
    {
        try
        {
            var (live, category) = _now();
            var now = DateTime.UtcNow;

            lock (_gate)
            {
                // Counts an interval only when both ends were live and it is at most LongestStep.
                // Example: live polls at 20:00 and 20:01 add 1 minute. Polls at 20:00 and 20:05
                // add nothing, but _lastLook moves to 20:05, so the next minute counts again.
                if (live && _wasLive && _lastLook is { } last && now - last <= LongestStep)
                {
                    var minutes = (now - last).TotalMinutes;
                    var day = TodayDay();
                    day.LiveMinutes += minutes;

                    if (!string.IsNullOrWhiteSpace(category))
                    {
                        var c = category.Trim();
                        // Keys are trimmed and case-insensitive, so " Puzzle" and "puzzle" share
                        // an entry; a new key starts at 0.
                        day.Categories[c] = day.Categories.GetValueOrDefault(c) + minutes;
                    }

                    _dirty = true;
                }

                _wasLive = live;
                _lastLook = now;
            }

            // Post-increment: the counter is 0, 3, 6… on the check, so apps are checked roughly
            // every three minutes.
            if (_ticks++ % 3 == 0) LookForApps();

            // A save happens at most every five ticks, and only with unsaved changes.
            if (_dirty && _ticks % 5 == 0) Save();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, because an exception escaping a timer callback
            // would end the process.
            _log.Warn("Stream profile: " + ex.Message);
        }
    }

    /// <summary>Checks, and only checks, whether the apps the streamer named are running. Never
    /// lists processes, never reads what is on screen.</summary>
    private void LookForApps()
    {
        foreach (var app in _appNames())
        {
            // GetProcessesByName wants the name without an extension, so "recorder.exe" becomes
            // "recorder". Names that reduce to empty are skipped.
            var name = Path.GetFileNameWithoutExtension(app);
            if (name.Length == 0) continue;

            var running = System.Diagnostics.Process.GetProcessesByName(name);
            var found = running.Length > 0;
            // Only the count matters, so every returned Process, each holding an OS handle, is
            // disposed.
            foreach (var p in running) p.Dispose();

            if (!found) continue;

            lock (_gate)
            {
                // Stores the UTC date last seen; Prune drops apps not seen within the window.
                _data.Apps[app] = DateTime.UtcNow.Date;
                _dirty = true;
            }
        }
    }

    /// <summary>What has been, over the last weeks. <c>null</c> fields mean there is not enough to
    /// say anything about.</summary>
    public Summary Now()
    {
        lock (_gate)
        {
            // Pruning here keeps the summary inside the window even between saves.
            Prune();

            var live = _data.Days.Values.ToList();
            var totalMinutes = live.Sum(d => d.LiveMinutes);

            var categories = live
                .SelectMany(d => d.Categories)
                .GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.First().Key, Hours: g.Sum(c => c.Value) / 60))
                .OrderByDescending(c => c.Hours)
                .ToList();

            var messages = live.Sum(d => d.ChatMessages);
            // Left null below one live hour. Example: 3,000 messages over 1,200 minutes gives 2.5.
            double? perMinute = totalMinutes >= 60 ? messages / totalMinutes : null;

            // Always divided by four, however many days hold data: 1,200 minutes gives 1200 / 60 /
            // 4 = 5.0.
            var weeks = totalMinutes / 60 / 4;

            return new Summary(
                HoursPerWeek: weeks,
                Categories: categories,
                ChatPerMinute: perMinute,
                Apps: [.. _data.Apps.Keys.Order(StringComparer.OrdinalIgnoreCase)]);
        }
    }

    /// <summary>The summary as lines of a name and a value.</summary>
    public List<(string Name, string Value)> ReportLines()
    {
        var s = Now();
        return
        [
            (Name: "Hours a week", Value: s.HoursPerWeek.ToString("0.0")),
            (Name: "Categories", Value: s.Categories.Count == 0 ? "none seen" : string.Join(", ", s.Categories.Take(8).Select(c => $"{c.Name} ({c.Hours:0.#} h)"))),
            (Name: "Chat", Value: s.ChatPerMinute is { } m ? $"{m:0.0} messages a minute" : "not enough stream yet"),
            (Name: "Apps seen", Value: s.Apps.Count == 0 ? "none of the listed ones" : string.Join(", ", s.Apps)),
            ];
    }

    private void Prune()
    {
        // Keeps dates from 28 days before today through today. Keys that don't parse as dates are
        // dropped too.
        var oldest = DateTime.UtcNow.Date.AddDays(-Days);

        // Keys are collected first, because removing while enumerating the dictionary would throw.
        foreach (var key in _data.Days.Keys.Where(k => !DateTime.TryParse(k, out var d) || d < oldest).ToList())
            _data.Days.Remove(key);

        foreach (var key in _data.Apps.Where(a => a.Value < oldest).Select(a => a.Key).ToList())
            _data.Apps.Remove(key);
    }

    private Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var fromFile = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));

                if (fromFile is not null)
                {
                    // Deserialized dictionaries come with the default case-sensitive comparer, so
                    // they are rebuilt case-insensitively. Keys differing only in case make the
                    // copy throw, which lands in the catch and starts over.
                    fromFile.Apps = new Dictionary<string, DateTime>(fromFile.Apps, StringComparer.OrdinalIgnoreCase);
                    foreach (var day in fromFile.Days.Values)
                        day.Categories = new Dictionary<string, double>(day.Categories, StringComparer.OrdinalIgnoreCase);

                    return fromFile;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Stream profile could not be read, starting over: " + ex.Message);
        }

        // A missing file, a file holding JSON null, or an unreadable file all give empty data.
        return new Data();
    }

    private void Save()
    {
        string json;
        // The snapshot is taken under the lock; the slower disk write happens after the lock is
        // released.
        lock (_gate)
        {
            Prune();
            json = JsonSerializer.Serialize(_data);
            _dirty = false;
        }

        try
        {
            // Writing a temporary file and moving it over the old one leaves the previous file
            // intact if the write is interrupted.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.Warn("Stream profile could not be saved: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Stops the timer first so no new tick starts, then writes any unsaved changes.
        using (var done = new ManualResetEvent(false))
        {
            if (_timer.Dispose(done)) done.WaitOne();
        }
        if (_dirty) Save();
    }

    private sealed class Data
    {
        public Dictionary<string, Day> Days { get; set; } = new();
        /// <summary>
        /// Maps each listed app to the UTC date it was last seen running.
        /// </summary>
        public Dictionary<string, DateTime> Apps { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class Day
    {
        public double LiveMinutes { get; set; }
        public int ChatMessages { get; set; }
        public Dictionary<string, double> Categories { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed record Summary(
        double HoursPerWeek,
        IReadOnlyList<(string Name, double Hours)> Categories,
        double? ChatPerMinute,
        IReadOnlyList<string> Apps);
}

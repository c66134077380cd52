/*
 * Keeps a bounded, newest-first list of clip moments in memory and writes it to moments.json after
 * every change. Reads return copies or single items taken under one lock, and every mutating call
 * saves the whole list and then raises Changed. On load, moments left mid-way by an earlier run
 * are settled to a final state so none stay stuck.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanlevan.Core.Configuration;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// One moment on the card: a clip being made. Persisted in moments.json so the UI can rebuild
/// the queue after a restart.
/// </summary>
public sealed class Moment
{
    /// <summary>
    /// Twelve hex characters taken from a new GUID.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>What kind of moment this is; "clip" by default.</summary>
    public string Kind { get; init; } = "clip";

    public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;
    public double Seconds { get; set; }

    /// <summary>waiting, making, saving, ready or failed.</summary>
    public string State { get; set; } = "making";

    public string Title { get; set; } = "";

    public string? Note { get; set; }

    /// <summary>Twitch's clip id and link, once made.</summary>
    public string? Slug { get; set; }
    public string? Url { get; set; }

    public int? Position { get; set; }

    /// <summary>Until when the moment can still be edited; cleared on the next start.</summary>
    public DateTimeOffset? EditUntil { get; set; }
    public double EditSeconds { get; set; }

    /// <summary>The draft, in memory only.</summary>
    [JsonIgnore] public string? Draft { get; set; }
}

/// <summary>The persisted moment list: small, newest first, and read back on the next start.</summary>
public sealed class MomentList
{
    private const int Limit = 30;

    private readonly object _gate = new();
    private readonly object _saveGate = new();
    private readonly string _file = Path.Combine(LanlevanPaths.DataDirectory, "moments.json");
    private readonly List<Moment> _items;

    public MomentList()
    {
        // A moment loaded as making or saving cannot still be in progress, so a clip without a
        // slug becomes failed and any other becomes ready; edit windows and drafts never carry
        // over.
        _items = LoadItems();
        foreach (var moment in _items)
        {
            moment.EditUntil = null;
            moment.Draft = null;
            var state = moment.State;
            if (state is "making" or "saving")
                moment.State = moment.Slug is null && moment.Kind == "clip" ? "failed" : "ready";
        }
    }

    /// <summary>Raised whenever the list changes, for subscribers to redraw.</summary>
    public event Action? Changed;

    public IReadOnlyList<Moment> All()
    {
        lock (_gate)
        {
            return _items.ToArray();
        }
    }

    public Moment? Find(string id)
    {
        lock (_gate)
        {
            return _items.FirstOrDefault(m => m.Id == id);
        }
    }

    public Moment? Newest()
    {
        lock (_gate)
        {
            return _items.FirstOrDefault();
        }
    }

    public void Add(Moment moment)
    {
        lock (_gate)
        {
            _items.Insert(0, moment);
            // Moments past the 30th, the oldest, fall off the end.
            if (_items.Count > Limit) _items.RemoveRange(Limit, _items.Count - Limit);
        }
        Save();
    }

    public void RemoveDone()
    {
        lock (_gate)
        {
            // Anything unfinished and any moment holding a draft stay; only finished moments
            // without a draft go.
            _items.RemoveAll(m => m.State is not ("waiting" or "making" or "saving") &&
                m.Draft is null);
        }
        Save();
    }

    public void Remove(string id)
    {
        lock (_gate)
        {
            _items.RemoveAll(m => m.Id == id);
        }
        Save();
    }

    public void Update(Moment moment, Action<Moment> change)
    {
        lock (_gate)
        {
            // The change runs under the lock, so Save never serializes a half-edited moment.
            change(moment);
        }
        Save();
    }

    private void Save()
    {
        try
        {
            lock (_saveGate)
            {
                string json;
                lock (_gate)
                {
                    // Only serialization holds _gate, so file I/O does not block readers.
                    json = JsonSerializer.Serialize(_items);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // Writing a temp file and moving it over the old one leaves the previous moments.json
                // whole if the write fails.
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, _file, true);
            }
        }
        catch (Exception)
        {
            // Saving is best effort: not worth interrupting anything over.
        }
        // Changed fires even when the save failed, so subscribers still redraw from memory.
        Changed?.Invoke();
    }

    private List<Moment> LoadItems()
    {
        try
        {
            // A missing, unreadable or literal null file yields an empty list, not an error.
            return !File.Exists(_file)
                ? []
                : JsonSerializer.Deserialize<List<Moment>>(File.ReadAllText(_file)) ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }
}

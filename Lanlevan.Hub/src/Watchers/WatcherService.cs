/*
 * Keeps one WatcherHost running per wanted slot, starting and stopping hosts in Sync as the
 * library's watched packs change, and subscribes each host to a GameCapture shared per process
 * name. A thread-pool timer polls those captures every two seconds while any host runs, and drops
 * captures that no longer have sinks. Hosts call in from their own threads: input is checked
 * there, and the work is then queued onto the UI dispatcher, where the host, error, panel and note
 * tables are changed. The _gate lock guards the capture table and the saved watcher state. The
 * dock reads panels and prompts and sends presses and answers back through OnPanelPress and
 * OnPrompt.
 */
using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Lanlevan.Core.Localization;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Widget.Packs;
using Lanlevan.Hub.Widget.Styles;

namespace Lanlevan.Hub.Watchers;

/// <summary>
/// Runs the watcher of every installed pack that asks for one (<see cref="PackWatcher"/>),
/// with one capture per game shared by all of them, and carries their questions, notes and
/// panels to the dock. <see cref="Sync"/> is called whenever a pack is enabled, disabled,
/// profiled, updated or deleted; each installed revision's behaviour runs in a
/// <see cref="WatcherHost"/>.
/// </summary>
public sealed class WatcherService : IDisposable
{
    /// <summary>
    /// When a slot already has this many pending asks, the oldest is dropped before a new one is
    /// added, so a slot never holds more than 20.
    /// </summary>
    private const int MaxAsksPerSlot = 20;
    /// <summary>
    /// Width given to every capture while Debugging is on; 0 is given instead to turn previews off.
    /// </summary>
    private const int PreviewWidth = 640;
    /// <summary>
    /// How long a setting-change note stays undoable. The notes timer checks every five seconds, so
    /// a note can last up to about two minutes and five seconds.
    /// </summary>
    private static readonly TimeSpan NoteLife = TimeSpan.FromMinutes(2);

    private readonly PackLibrary _packs;
    /// <summary>
    /// Called on every use, so whichever HubConfig the delegate returns at that moment is the one
    /// read and written.
    /// </summary>
    private readonly Func<HubConfig> _config;
    private readonly Dispatcher _ui;
    /// <summary>
    /// Writes one setting as (pack id, profile, key, value); used both for a script's writes and
    /// for undoing them.
    /// </summary>
    private readonly Action<string, string, string, JsonElement> _write;
    private readonly Action _save;
    /// <summary>
    /// Debounces disk writes of watcher state: each SaveState restarts it, so a burst of saves ends
    /// in one _save three seconds after the last.
    /// </summary>
    private readonly DispatcherTimer _saveLater;
    /// <summary>
    /// Runs PollGames on a thread-pool thread; it exists only while at least one host is running
    /// (see UpdatePollTimer).
    /// </summary>
    private System.Threading.Timer? _poll;
    /// <summary>
    /// Created when the first note arrives and dropped again once no notes remain.
    /// </summary>
    private DispatcherTimer? _notesTimer;
    /// <summary>
    /// Read in CaptureFor, which runs on host threads through Started, and set from the UI.
    /// </summary>
    private volatile bool _debugging;

    public WatcherService(AppLog log, PackLibrary packs, Func<HubConfig> config,
                          Dispatcher ui, Action<string, string, string, JsonElement> write, Action save)
    {
        Log = log;
        _packs = packs;
        _config = config;
        _ui = ui;
        _write = write;
        _save = save;
        // The tick stops the timer before saving, so each burst of restarts produces exactly one
        // save.
        _saveLater = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromSeconds(3) };
        _saveLater.Tick += (_, _) => { _saveLater.Stop(); _save(); };
    }

    public AppLog Log { get; }
    /// <summary>Some running watcher's status changed — worth refreshing the dock and the manager.</summary>
    public event Action? StatusChanged;
    /// <summary>A pack's panel or a prompt appeared, changed or went — the dock should show or drop it.</summary>
    public event Action? PromptsChanged;
    /// <summary>One frame (and the poller's state) for the manager to show; only while someone's watching.</summary>
    public event Action<WatcherDebugFrame>? DebugFrame;

    /// <summary>
    /// The user is looking at the manager, right now: Lanlevan.Hub keeps a small preview of each
    /// watched window's latest frame (<see cref="GameCapture.PreviewWidth"/>) and says how it
    /// sees them. Set (to nothing) when it stops looking — nobody should hold a copy of every
    /// frame of a game just to let the user see what it's seen lately.
    /// </summary>
    public bool Debugging
    {
        get => _debugging;
        set
        {
            // The flag is set before the captures are updated, so a capture created at the same
            // moment in CaptureFor ends up with the new width, whichever side takes the lock
            // first.
            _debugging = value;
            // Under _gate because captures are added and removed from the poll thread and host
            // threads too.
            lock (_gate)
                foreach (var game in _games.Values)
                    game.PreviewWidth = value ? PreviewWidth : 0;
        }
    }

    /// <summary>A frame went by: hand it (and, if asked, the poller's state) to the manager.</summary>
    internal void PublishDebug(WatcherDebugFrame frame) => DebugFrame?.Invoke(frame);

    /// <summary>Keyed by slot (<see cref="PackLibrary.Slot"/>).</summary>
    private readonly Dictionary<string, WatcherHost> _hosts = new();
    /// <summary>Why the slot's watcher won't run, in words.</summary>
    private readonly Dictionary<string, string> _errors = new();
    /// <summary>One capture (and one screenshot-poller) per game, shared by every watcher of it.</summary>
    private readonly Dictionary<string, GameCapture> _games = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Undoable notes in arrival order; DockPrompts lists them reversed so the newest comes first.
    /// </summary>
    private readonly List<WatcherNote> _notes = [];
    /// <summary>Each running watcher's settings panel, if it drew one.</summary>
    private readonly Dictionary<string, (IReadOnlyList<IReadOnlyList<DockSpan>> Lines,
                                         IReadOnlyList<DockButton> Buttons,
                                         bool Close)> _panels = new();
    /// <summary>
    /// Guards _games and the config's WatcherState map, which are reached from the UI, the poll
    /// timer and host threads.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>Where each watcher has been dragged to look again, by slot then region name.</summary>
    private readonly ConcurrentDictionary<(string Slot, string Region), WatchRegion> _overrides = new();

    /// <summary>Drag a region to how the window actually scales, for the rest of this session.</summary>
    public void SetRegionOverride(string slot, WatchRegion region) =>
        _overrides[(slot, region.Name)] = region;
    /// <summary>Forget what was dragged for a slot — its regions go back to the manifest.</summary>
    public void ClearRegionOverrides(string slot)
    {
        foreach (var key in _overrides.Keys.Where(k => k.Slot == slot).ToArray())
            _overrides.TryRemove(key, out _);
    }
    /// <summary>Whether a slot has been seen against something other than what its manifest guesses.</summary>
    public bool HasRegionOverrides(string slot) => _overrides.Keys.Any(k => k.Slot == slot);

    /// <summary>Where a watcher's region should actually look: the dragged one of that name, if any.</summary>
    internal WatchRegion Effective(string slot, WatchRegion region) =>
        _overrides.TryGetValue((slot, region.Name), out var seen) ? seen : region;
    /// <summary>
    /// Goes through the config delegate each time, so it follows whichever HubConfig is current.
    /// </summary>
    private WidgetPackSettings Saved => _config().WidgetPacks;

    /// <summary>Start what should be running, stop what shouldn't. Called whenever a pack is enabled, disabled, profiled, updated or deleted.</summary>
    public void Sync()
    {
        // Maps each wanted slot to its (pack, profile). ToDictionary throws if two entries share a
        // slot key.
        var wanted = _packs.Watched().ToDictionary(w => PackLibrary.Slot(w.Pack.Id, w.Profile));
        // Iterates a copy because StopHost removes entries from _hosts. When the wanted pack has a
        // different revision, the host is stopped here and the start loop below starts a fresh one
        // for the same slot.
        foreach (var (slot, host) in _hosts.ToList())
            if (!wanted.TryGetValue(slot, out var next) || next.Pack.Revision != host.Pack.Revision)
                StopHost(slot);                      // disabled, gone, moved profile, or a new revision
        // Only errors of slots that are no longer wanted are forgotten. A wanted slot that failed
        // stays failed until Retry, so Sync doesn't restart a crashing watcher on every call.
        foreach (string slot in _errors.Keys.Where(s => !wanted.ContainsKey(s)).ToArray())
            _errors.Remove(slot);                    // a watcher that's no longer asked for gets another go

        // A host starts only for a slot that has neither a running host nor a recorded error.
        // Where capture isn't supported, the slot gets an error instead, which StatusOf then
        // reports.
        foreach (var (slot, (pack, profile)) in wanted)
            if (!_hosts.ContainsKey(slot) && !_errors.ContainsKey(slot))
            {
                if (!GameCapture.IsSupported)
                    _errors[slot] = Strings.Get("watch.unsupported");
                else
                {
                    // Registered before Start, so the host's queued callbacks, which check _hosts
                    // for its slot, find it.
                    var host = new WatcherHost(this, pack, profile);
                    _hosts[slot] = host;
                    host.Start();
                }
            }

        // Creates or disposes the poll timer to match whether any host now runs.
        UpdatePollTimer();
        StatusChanged?.Invoke();
    }

    /// <summary>A watcher that failed gets one more go — from the Hub, after whatever it asked for is in place.</summary>
    public void Retry(InstalledPack pack, string? profile)
    {
        // Clearing the error is what lets Sync's start loop take the slot up again.
        _errors.Remove(PackLibrary.Slot(pack.Id, profile));
        Sync();
    }

    private void StopHost(string slot)
    {
        // A slot without a host returns at once, so repeated calls do nothing.
        if (!_hosts.Remove(slot, out var host)) return;
        // Only unsubscribes from the shared capture; PollGames disposes the capture later, once it
        // has no sinks left.
        Capture(host.Watcher.Process)?.Unsubscribe(host);
        host.Dispose();
        if (_panels.Remove(slot)) PromptsChanged?.Invoke();  // its panel goes with it
    }

    /// <summary>How a pack's watcher is doing, in words — or null if it isn't the Hub's to say.</summary>
    public string? StatusOf(InstalledPack pack, string? profile)
    {
        string slot = PackLibrary.Slot(pack.Id, profile);
        // A recorded error is reported ahead of any live state.
        if (_errors.TryGetValue(slot, out string? error)) return error;
        // Null when no host runs for the slot or the manifest declares no watcher.
        if (!_hosts.ContainsKey(slot) || pack.Manifest.Watcher is not { } watcher) return null;
        // A process with no capture yet counts as closed. For example, a capture reporting
        // Minimized gives the "watch.minimized" text, formatted with the process name.
        string key = (Capture(watcher.Process)?.State ?? GameState.Closed) switch
        {
            GameState.Minimized => "watch.minimized",
            GameState.Open => "watch.open",
            _ => "watch.closed"
        };
        return string.Format(Strings.Get(key), watcher.Process);
    }

    private GameCapture? Capture(string process)
    {
        // Only looks the capture up; unlike CaptureFor, it never creates one.
        lock (_gate) return _games.GetValueOrDefault(process);
    }

    private GameCapture CaptureFor(string process)
    {
        lock (_gate)
        {
            // Process names compare ignoring case, so "Game.exe" and "game.exe" share one capture.
            if (!_games.TryGetValue(process, out var game))
            {
                // A new capture takes the current preview width and the saved OBS choice, with an
                // unset choice counting as off. Its Blind handler is attached once, here.
                _games[process] = game = new GameCapture(Log, process)
                {
                    PreviewWidth = Debugging ? PreviewWidth : 0,
                    UseObs = _config().WatchersUseObs ?? false
                };
                game.Blind += OnBlind;
            }
            return game;
        }
    }

    /// <summary>Nobody had an answer, and OBS hasn't been put to use before: ask the user, once.</summary>
    public event Action<string>? ObsWanted;

    private void OnBlind(GameCapture capture)
    {
        // Blind may be raised off the UI thread, so reading the config and raising ObsWanted
        // happen on the dispatcher.
        _ui.BeginInvoke(() =>
        {
            // The saved choice decides the outcome: true polls the window again, null asks the
            // user, and false only logs.
            switch (_config().WatchersUseObs)
            {
                case true:
                    // Chosen earlier: read the window again.
                    capture.Poll();
                    break;
                case null:
                    ObsWanted?.Invoke(capture.ProcessName);
                    break;
                case false:
                    // Said no once — so not again, unless Settings' "Widget packs" page asks.
                    Log.Info($"Not asking OBS for frames of {capture.ProcessName}: turned down earlier.");
                    break;
            }
        });
    }

    /// <summary>The user's (also Settings') answer about using OBS for the games the Hub still can't see. Remembered until they change it.</summary>
    public void AllowObs(bool allowed)
    {
        // Saved at once rather than through the debounce. Every existing capture then takes the
        // choice and is polled straight away, without waiting for the timer.
        _config().WatchersUseObs = allowed;
        _save();
        List<GameCapture> games;
        // Takes a snapshot under the lock; Poll runs outside it, so slow polling never holds
        // _gate.
        lock (_gate) games = [.. _games.Values];
        foreach (var game in games) { game.UseObs = allowed; game.Poll(); }
    }

    private void UpdatePollTimer()
    {
        // The timer first fires two seconds after it is created and then every two seconds. It is
        // created or dropped only from Sync and from Stopped's queued work.
        if (_hosts.Count > 0 && _poll == null)
            _poll = new System.Threading.Timer(_ => PollGames(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        else if (_hosts.Count == 0 && _poll != null)
        {
            _poll.Dispose();
            _poll = null;
        }
    }

    /// <summary>
    /// Each capture is polled outside the lock, and a failing poll is logged without stopping the
    /// others. Apart from Dispose, this is the only place captures are retired.
    /// </summary>
    private void PollGames()
    {
        List<GameCapture> games;
        lock (_gate) games = [.. _games.Values];
        bool changed = false;
        foreach (var game in games)
        {
            var before = game.State;
            try { game.Poll(); }
            catch (Exception ex) { Log.Warn($"Checking on {game.ProcessName} failed: {ex.Message}"); }
            // Any change between open, minimized and closed, in any game, leads to a single
            // StatusChanged on the UI thread.
            changed |= game.State != before;
            // Checked after the poll, so a capture that has been unsubscribed still gets one last
            // poll before it is removed.
            bool retire;
            lock (_gate) retire = !game.HasSinks && _games.Remove(game.ProcessName);
            if (retire) game.Dispose();
        }
        if (changed) _ui.BeginInvoke(() => StatusChanged?.Invoke());
    }

    // --- From a WatcherHost's thread -------------------------------------------------------

    internal void Started(WatcherHost host)
    {
        // Runs on the host's thread. CaptureFor takes _gate, so hosts of the same process starting
        // at once on their own threads end up sharing one capture.
        lock (_gate) CaptureFor(host.Watcher.Process).Subscribe(host);
        _ui.BeginInvoke(() => StatusChanged?.Invoke());
    }

    internal void Stopped(WatcherHost host)
    {
        // Queued to the UI thread, where _hosts and _errors are changed.
        _ui.BeginInvoke(() =>
        {
            // Only the host still registered for the slot is torn down. A host that Sync has
            // already replaced (say, for a new revision) and that stops late leaves its successor
            // alone and records no error.
            if (_hosts.TryGetValue(host.Slot, out var current) && ReferenceEquals(current, host))
            {
                StopHost(host.Slot);
                // The error keeps Sync from restarting the slot until Retry is called or the slot
                // is no longer wanted.
                _errors[host.Slot] = string.Format(Strings.Get("watch.failed"), host.Error);
                UpdatePollTimer();
            }
            StatusChanged?.Invoke();
        });
    }

    /// <summary>A settings change asked the watcher to look again (say, its OCR model appearing).</summary>
    internal void Retune(WatcherHost host) => Capture(host.Watcher.Process)?.Poll();

    /// <summary>
    /// Reads this host's pack and profile settings from the library on every call.
    /// </summary>
    internal IReadOnlyDictionary<string, JsonElement> SettingsOf(WatcherHost host) =>
        _packs.SettingsFor(host.Pack, host.Profile);

    /// <summary>The packs' shared settings as JSON, for a pack that uses them; null otherwise.</summary>
    internal string? SharedOf(WatcherHost host) =>
        host.Pack.Manifest.Uses.Contains("shared")
            ? JsonSerializer.Serialize(_packs.Shared(), StyleLibrary.Json) : null;

    /// <summary>The state the slot's watcher last saved, if any.</summary>
    internal string? StateOf(string slot)
    {
        // Under _gate because SaveState writes this map from host threads.
        lock (_gate) return Saved.WatcherState.GetValueOrDefault(slot);
    }

    /// <summary>Kept in the config (under the service's lock) and written to disk a few seconds later at most.</summary>
    internal void SaveState(string slot, string json)
    {
        // The map changes at once; only the disk write waits, debounced on the UI thread by
        // restarting _saveLater.
        lock (_gate) Saved.WatcherState[slot] = json;
        _ui.BeginInvoke(() => { _saveLater.Stop(); _saveLater.Start(); });
    }

    /// <summary>A script writing one of its settings; with a note, the dock offers to undo it for a while.</summary>
    internal void Write(WatcherHost host, string key, JsonElement value, LocalizedText? note)
    {
        _ui.BeginInvoke(() =>
        {
            if (!_hosts.ContainsKey(host.Slot)) return;           // stopped while the write was queued
            // The value before the write is kept, so the note can put it back.
            var current = _packs.SettingsFor(host.Pack, host.Profile)[key];
            _write(host.Pack.Id, host.Profile, key, value);
            if (note == null) return;
            // The id is the first 12 hex characters of a new GUID; At is the time NoteLife expiry
            // is measured from.
            _notes.Add(new WatcherNote(Guid.NewGuid().ToString("N")[..12], host.Slot,
                host.Pack.Id, host.Profile, key, note, current, value,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            StartNotesTimer();
            PromptsChanged?.Invoke();
        });
    }

    /// <summary>A question from the script: one per id (a second copy replaces the first), and at most <see cref="MaxAsksPerSlot"/> per slot.</summary>
    internal void Ask(WatcherHost host, string json)
    {
        // Checked on the host's thread, so a bad ask throws back to the script. For example,
        // choices with values "yes" and "no" pass, while seven choices, or one choice with an
        // empty value, throw.
        var ask = JsonSerializer.Deserialize<WatcherAsk>(json, StyleLibrary.Json);
        if (ask == null || string.IsNullOrWhiteSpace(ask.Id) || ask.Choices.Count is > 6 or 0 ||
            ask.Choices.Any(c => string.IsNullOrEmpty(c.Value)))
            throw new ArgumentException("LANLEVAN.ask needs an id, a text and one to six choices, each with a value.");
        // Stamped before queuing; DockPrompts orders asks by this value.
        ask.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _ui.BeginInvoke(() =>
        {
            if (!_hosts.ContainsKey(host.Slot)) return;           // stopped while the ask was queued
            // Pending asks live in the saved config, so they are saved on every change.
            if (!Saved.WatcherAsks.TryGetValue(host.Slot, out var pending))
                Saved.WatcherAsks[host.Slot] = pending = [];
            pending.RemoveAll(a => a.Id == ask.Id);               // a second copy replaces, never stacks
            // With 20 already pending, the ask at index 0 (the earliest added) goes before the new
            // one is appended, so the count stays at 20.
            if (pending.Count >= MaxAsksPerSlot)
            {
                Log.Warn($"Widget \"{host.Pack.Manifest.Name.Current}\" asked more than " +
                         $"{MaxAsksPerSlot} questions; the oldest was dropped.");
                pending.RemoveAt(0);                              // nobody leaves this many unanswered
            }
            pending.Add(ask);
            _save();
            PromptsChanged?.Invoke();
        });
    }

    /// <summary>The script taking back a question of its own ("*" for all of them).</summary>
    internal void Dismiss(WatcherHost host, string id)
    {
        // Doesn't check _hosts, so a dismissal queued just before a stop still applies. It saves
        // and notifies only when something was removed; "*" clears every ask of the slot.
        _ui.BeginInvoke(() =>
        {
            if (Saved.WatcherAsks.TryGetValue(host.Slot, out var pending) &&
                pending.RemoveAll(a => id == "*" || a.Id == id) > 0)
            {
                _save();
                PromptsChanged?.Invoke();
            }
        });
    }

    /// <summary>The script's own settings panel (null to clear it): at most four lines of six spans and four buttons, each string cut to what the dock can lay out.</summary>
    internal void SetPanel(WatcherHost host, string? json)
    {
        (IReadOnlyList<IReadOnlyList<DockSpan>> Lines, IReadOnlyList<DockButton> Buttons, bool Close)? panel = null;
        // Parsed on the host's thread, so malformed JSON throws back to the caller here.
        if (json != null)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var lines = new List<IReadOnlyList<DockSpan>>();
            // Keeps at most 4 lines and looks at only the first 6 entries of each line, skipping
            // entries that aren't objects. For example, a line of 8 entries whose first 2 are
            // strings gives 4 spans. A color is kept only if ImageMath.TryParseColor accepts it,
            // "since" only if it is a number, and the icon only if IconPath accepts it.
            if (root.TryGetProperty("lines", out var lineArray) && lineArray.ValueKind == JsonValueKind.Array)
                foreach (var line in lineArray.EnumerateArray().Take(4))
                    if (line.ValueKind == JsonValueKind.Array)
                        lines.Add([.. line.EnumerateArray()
                            .Take(6)
                            .Where(e => e.ValueKind == JsonValueKind.Object)
                            .Select(e => new DockSpan(
                                Cap(e, "text", 80) ?? "",
                                Cap(e, "color", 9)
                                    is { } color && ImageMath.TryParseColor(color, out _, out _, out _) ? color : null,
                                e.TryGetProperty("since", out var latest) && latest.ValueKind == JsonValueKind.Number
                                    ? latest.GetInt64() : null,
                                IconPath(Cap(e, "icon", 120))))]);
            var buttons = new List<DockButton>();
            // Looks at only the first 4 entries, then drops those that aren't objects. A button
            // with a missing or empty id is skipped, and a button's label falls back to its id.
            if (root.TryGetProperty("buttons", out var buttonArray) && buttonArray.ValueKind == JsonValueKind.Array)
                foreach (var button in buttonArray.EnumerateArray().Take(4)
                                          .Where(e => e.ValueKind == JsonValueKind.Object))
                {
                    string? id = Cap(button, "id", 40);
                    if (id is { Length: > 0 })
                        buttons.Add(new DockButton(id, Cap(button, "label", 24) ?? id,
                            Cap(button, "color", 9)
                                is { } color && ImageMath.TryParseColor(color, out _, out _, out _) ? color : null));
                }
            // Only a JSON true shows the close control; "yes" or 1 leave it off.
            bool close = root.TryGetProperty("close", out var close_) && close_.ValueKind == JsonValueKind.True;
            panel = (lines, buttons, close);
        }
        _ui.BeginInvoke(() =>
        {
            if (!_hosts.ContainsKey(host.Slot)) return;           // stopped while the panel was on its way
            if (panel != null) _panels[host.Slot] = panel.Value;
            else if (!_panels.Remove(host.Slot)) return;          // nothing visible changed
            PromptsChanged?.Invoke();
        });
    }

    /// <summary>The scripts' panels for the dock, for packs (and profiles) that are still there.</summary>
    public IReadOnlyList<WatcherPanel> DockPanels()
    {
        // Panels whose pack or profile NameOf no longer finds are skipped, not removed.
        var panels = new List<WatcherPanel>();
        foreach (var (slot, (lines, buttons, close)) in _panels)
            if (NameOf(slot) is { } found)
                panels.Add(new WatcherPanel(found.Widget, found.Profile, found.Name, lines, buttons, close));
        return panels;
    }

    /// <summary>A button pressed on a script's panel; only a button the panel still shows (or its close) reaches the script.</summary>
    public void OnPanelPress(string widget, string? profile, string id)
    {
        string slot = PackLibrary.Slot(widget, profile);
        // A press is dropped when the current panel doesn't offer its id, when it is "close" and
        // the panel has no close, or when the slot has no running host.
        if (_panels.TryGetValue(slot, out var panel) && (panel.Buttons.Any(b => b.Id == id) || (panel.Close && id == "close")) &&
            _hosts.TryGetValue(slot, out var host))
            host.OnPanelPress(id);
    }

    /// <summary>What the user did on a prompt: an answer reaches the behaviour exactly once; an undo is a write only where nothing else has changed it since.</summary>
    public void OnPrompt(string widget, string? profile, string id, string value)
    {
        // Notes are checked first, so an id that matches a note never reaches the asks.
        string slot = PackLibrary.Slot(widget, profile);
        var note = _notes.FirstOrDefault(n => n.Id == id && n.Slot == slot);
        if (note != null)
        {
            _notes.Remove(note);
            // Any action on a note removes it, but only "undo" writes. For example, if the script
            // set a value to 5 and the user then set it to 7, undo finds 7 rather than 5 and
            // leaves it.
            if (value == "undo" && _packs.Find(widget) is { } pack &&
                _packs.SettingsFor(pack, profile).TryGetValue(note.Key, out var now) &&
                now.GetRawText() == note.After.GetRawText())       // put back only what nobody has changed since
                _write(widget, profile, note.Key, note.Before);
            PromptsChanged?.Invoke();
            return;
        }
        // The answer must be one of the ask's own choice values; a repeated tap finds the ask gone
        // and returns.
        if (!Saved.WatcherAsks.TryGetValue(slot, out var asks) ||
            asks.FirstOrDefault(a => a.Id == id) is not { } ask ||
            ask.Choices.All(c => c.Value != value))            // one tap per exchange, and only on an answer it gave
            return;                                            // answered already, or not what this one answers
        asks.Remove(ask);                                      // before the script hears it: a reload in there then finds it gone
        _save();
        PromptsChanged?.Invoke();
        // The ask is removed either way, but the host hears the answer only if it is still
        // running.
        if (_hosts.TryGetValue(slot, out var host)) host.OnAnswer(id, value);
    }

    /// <summary>What's waiting on the dock: questions first (they're waiting on an answer), then what the watchers changed, newest on top.</summary>
    public IReadOnlyList<DockPrompt> DockPrompts()
    {
        var prompts = new List<DockPrompt>();
        // Asks come first, ordered oldest first within each slot.
        foreach (var (slot, asks) in Saved.WatcherAsks)
            if (NameOf(slot) is { } found)
                foreach (var ask in asks.OrderBy(a => a.At))
                    prompts.Add(new DockPrompt("ask", found.Widget, found.Profile, found.Name, ask.Id, ask.Text.Current,
                        [.. ask.Choices.Select(c => new PackControlChoice(c.Value, c.Label.Current))]));
        // Notes follow, newest first.
        foreach (var note in _notes.AsEnumerable().Reverse())
            if (NameOf(note.Slot) is { } found)
                prompts.Add(new DockPrompt("note", found.Widget, found.Profile, found.Name, note.Id, note.Text.Current,
                    [new PackControlChoice("undo", Strings.Get("watch.undo"))]));
        return prompts;
    }

    /// <summary>Who a slot key belongs to now (the pack may be gone since), with the name the dock shows; null if it isn't anybody's to show.</summary>
    private (string Widget, string? Profile, string Name)? NameOf(string slot)
    {
        // The slot key is split at the first '/': "pack/night" gives widget "pack" and profile
        // "night", and "pack" alone gives a null profile. If the library lacks either one, the
        // slot isn't shown.
        int sep = slot.IndexOf('/');
        string widget = sep < 0 ? slot : slot[..sep];
        string? profile = sep < 0 ? null : slot[(sep + 1)..];
        if (_packs.Find(widget) is not { } pack || !_packs.HasProfile(pack, profile)) return null;
        // Shows the pack name, followed by " · " and the profile when there is one.
        return (widget, profile, profile == null ? pack.Manifest.Name.Current : pack.Manifest.Name.Current + " · " + profile);
    }

    private void StartNotesTimer()
    {
        // Only one timer runs at a time. The tick stops and forgets it when the last note goes,
        // and the next note starts a new one.
        if (_notesTimer != null) return;
        _notesTimer = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(5) };
        _notesTimer.Tick += (_, _) =>
        {
            // For example, a note written two minutes and three seconds ago falls below the cutoff
            // and is removed.
            long cutoff = DateTimeOffset.UtcNow.Add(-NoteLife).ToUnixTimeMilliseconds();
            if (_notes.RemoveAll(n => n.At < cutoff) > 0) PromptsChanged?.Invoke();
            if (_notes.Count == 0) { _notesTimer.Stop(); _notesTimer = null; }
        };
        _notesTimer.Start();
    }

    /// <summary>A relative image path a script drew with; null if it isn't a safe one.</summary>
    private static string? IconPath(string? path)
    {
        // Rejects empty, rooted, colon-bearing or ".." paths, and any character other than ASCII
        // letters, digits, '-', '.', '/' and '_'. For example, "img/icon.png" passes, while
        // "../x.png", "C:/x.png" and "a b.png" give null.
        if (path is not { Length: > 0 } ||
            path.StartsWith('/') || path.Contains("..") || path.Contains(':') ||
            !path.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_'))
            return null;                                     // no absolute paths, no stepping out of a folder
        // Then only these image extensions pass, compared ignoring case, so "Logo.PNG" is kept as
        // written.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".svg" or ".png" or ".webp" or ".gif" or ".jpg" or ".jpeg" ? path : null;
    }

    /// <summary>A string from a behaviour's panel, cut to what the dock can lay out; null for a value that isn't one.</summary>
    internal static string? Cap(JsonElement e, string name, int most)
    {
        // A missing property or a non-string value, such as a number or null, gives null, and
        // callers fall back to their defaults.
        if (!e.TryGetProperty(name, out var field) || field.ValueKind != JsonValueKind.String) return null;
        string? value = field.GetString();
        // A string longer than the limit keeps only its first `most` characters. With most 9,
        // "#112233445" becomes "#11223344".
        return value is null || value.Length <= most ? field.GetString() : value[..most];
    }

    /// <summary>
    /// Passes the change to the slot's running host, if there is one; changes for slots without a
    /// host are ignored.
    /// </summary>
    public void OnSettingChanged(string widget, string? profile)
    {
        if (_hosts.TryGetValue(PackLibrary.Slot(widget, profile), out var host))
            host.OnSettingsChanged();
    }

    /// <summary>
    /// Disposes the poll timer first, so no new PollGames runs begin. It then stops every host,
    /// disposes all captures, and flushes a debounced save that is still waiting.
    /// </summary>
    public void Dispose()
    {
        _poll?.Dispose();
        _poll = null;
        _notesTimer?.Stop();
        foreach (string slot in _hosts.Keys.ToList())
            StopHost(slot);
        lock (_gate)
        {
            foreach (var game in _games.Values) game.Dispose();
            _games.Clear();
        }
        // Saves only when a save is still waiting, since that tick won't fire once the service is
        // gone.
        if (_saveLater.IsEnabled) { _saveLater.Stop(); _save(); }
    }
}

/*
 * Keeps the session's moments in a MomentList and moves each one through the states "waiting",
 * "making", "saving", "ready" and "failed". A clip trigger adds a waiting clip with a naming
 * countdown. A marker trigger goes straight to the Helix API. Claim lets only one of two paths
 * move a clip to "making": the immediate request or the end of the countdown. MakeAsync then asks
 * ClipService for it. Renames and deletes go through TwitchWeb on the UI dispatcher. _onTwitch
 * records the title Twitch already has, so a name that arrives late is sent again. Fast edit
 * borrows the keyboard through KeyboardGrab and pauses the countdown until OnTyped resumes it.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Input;
using Lanlevan.Hub.Twitch;

namespace Lanlevan.Hub.Voice;

/// <summary>
/// The list of moments a session is keeping, and the things done with them.
/// <para>
/// When clips are not exact, a clip is asked for from Twitch as soon as its trigger
/// word is heard. Otherwise it is asked for once the naming countdown is over, so a
/// title given in the meantime travels with the clip.
/// </para>
/// </summary>
public sealed class MomentService
{
    private readonly AppLog _log;
    private readonly ClipService _clips;
    private readonly HelixClient _helix;
    private readonly Func<HubConfig> _config;
    private readonly Func<string?> _broadcasterId;
    private readonly Dispatcher _ui;
    private readonly KeyboardGrab _grab;
    /// <summary>
    /// MakeAsync passes the trigger on as the clip request's reason and falls back to "clip" when
    /// no entry is found.
    /// </summary>
    private readonly Dictionary<string, string> _triggers = new();   // moment id → the word that made it
    /// <summary>
    /// MakeAsync compares this entry with the moment's Title to decide whether the title still has
    /// to be sent. A missing entry means no title has been recorded as reaching Twitch.
    /// </summary>
    private readonly Dictionary<string, string> _onTwitch = new();   // moment id → the title Twitch was given
    /// <summary>
    /// This is the clip whose name is being typed. It is null whenever the keyboard is not held.
    /// </summary>
    private Moment? _editing;
    /// <summary>
    /// This is how much of the countdown was left when the keyboard was taken. OnTyped restores it.
    /// </summary>
    private TimeSpan _editLeft;

    public MomentService(AppLog log, ClipService clips, HelixClient helix,
        Func<HubConfig> config, Func<string?> broadcasterId, Dispatcher ui)
    {
        _log = log;
        _clips = clips;
        _helix = helix;
        _config = config;
        _broadcasterId = broadcasterId;
        _ui = ui;
        Web = new TwitchWeb(log);
        // List changes can come from any thread, so Changed is raised asynchronously on the UI
        // dispatcher.
        List.Changed += () => _ui.BeginInvoke(() => Changed?.Invoke());

        _grab = new KeyboardGrab(ui);
        // Each keystroke is mirrored into Draft so the dock can show the name as it is typed.
        _grab.Changed += text => { if (_editing is { } m) List.Update(m, x => x.Draft = text); };
        _grab.Finished += OnTyped;
    }

    public MomentList List { get; } = new();
    public event Action? Changed;

    /// <summary>The Twitch.tv sign-in the app works on clips with (see <see cref="TwitchWeb"/>).</summary>
    public TwitchWeb Web { get; }

    /// <summary>
    /// A configured 2 becomes 3, and 45 becomes 30.
    /// </summary>
    private double EditSeconds => Math.Clamp(_config().Voice.EditSeconds, 3, 30);

    /// <summary>
    /// The title is trimmed and cut to 100 characters, so a 120-character name keeps its first 100.
    /// </summary>
    private static string Clamp(string title)
    {
        var clean = title.Trim();
        return clean.Length <= 100 ? title.Trim() : clean[..100];
    }

    // ---- the things that make a moment ----

    /// <summary>A clip trigger word was spoken: keep the moment and ask Twitch for the clip.</summary>
    public void Clip(DateTimeOffset at, string trigger)
    {
        var voice = _config().Voice;
        var moment = new Moment
        {
            Kind = "clip",
            At = at,
            State = "waiting",
            Seconds = Math.Clamp(voice.ClipSeconds, 5, 60),
            EditSeconds = EditSeconds,
            // The naming countdown, in both cases.
            EditUntil = DateTimeOffset.UtcNow.AddSeconds(EditSeconds),
        };
        // The trigger is recorded before the moment is listed, so MakeAsync can always find it.
        lock (_triggers) _triggers[moment.Id] = trigger;
        List.Add(moment);

        // Not exact: the last seconds exist already, so the clip is asked for straight away.
        if (!voice.ExactClips && Claim(moment))
            _ = MakeAsync(moment);

        // The countdown loop always runs. For exact clips it is what makes the clip. For other
        // clips its Claim finds "making" and does nothing.
        _ = RunBarAsync(moment);
    }

    /// <summary>Turn a moment into an API <c>StreamMarker</c> right now.</summary>
    public async void Marker(string trigger)
    {
        // Markers have no countdown and no title, so they are made at once.
        var moment = new Moment { Kind = "marker", State = "making" };
        List.Add(moment);

        var userId = _broadcasterId();
        if (string.IsNullOrEmpty(userId))
        {
            List.Update(moment, m => { m.State = "failed"; m.Note = Strings.Get("clip.notSignedIn"); });
            return;
        }
        try
        {
            var (position, error, status) = await _helix.CreateStreamMarkerAsync(userId, "");
            _log.Info(position is null
                ? $"Twitch would not put a marker ({trigger}): {error}"
                : $"Marker at {position}s ({trigger}).");
            List.Update(moment, m =>
            {
                m.Position = position;
                m.State = position is null ? "failed" : "ready";
                // A 404 shows the offline text, 401 or 403 shows the scope text, and anything else
                // shows Twitch's own error.
                m.Note = position is not null
                    ? null
                    : status == 404 ? Strings.Get("clip.offline")
                    : status is 401 or 403 ? Strings.Get("moments.markerScope")
                    : error;
            });
        }
        catch (Exception ex)
        {
            _log.Warn("Could not put a marker: " + ex.Message);
            List.Update(moment, m => { m.State = "failed"; m.Note = ex.Message; });
        }
    }

    /// <summary>
    /// Wait out the bar's countdown. A name being typed into it holds the clip off until the
    /// name is typed (or abandoned), so the title travels with the clip to Twitch.
    /// </summary>
    private async Task RunBarAsync(Moment moment)
    {
        while (true)
        {
            var until = moment.EditUntil;
            // During fast edit EditUntil is null but Draft is set, so the loop keeps waiting until
            // OnTyped hands the keyboard back.
            if (until is null && moment.Draft is null) break;
            var left = (until ?? DateTimeOffset.UtcNow.AddSeconds(1)) - DateTimeOffset.UtcNow;
            if (until is not null && left <= TimeSpan.Zero)
            {
                // Clearing EditUntil removes the countdown from the dock and stops FastEdit from
                // picking this clip.
                List.Update(moment, m => m.EditUntil = null);
                break;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(left.TotalMilliseconds, 50, 250)));
        }

        // If the non-exact path has already claimed the clip, Claim returns false, so the clip is
        // never asked for twice.
        if (moment.Kind == "clip" && Claim(moment))
            await MakeAsync(moment);
    }

    /// <summary>Take the clip out of its waiting state, exactly once.</summary>
    private bool Claim(Moment moment)
    {
        var claimed = false;
        // claimed is set only by the callback that still found "waiting". A second call sees
        // "making" and returns false.
        List.Update(moment, m =>
        {
            if (m.State != "waiting") return;
            m.State = "making";
            claimed = true;
        });
        return claimed;
    }

    /// <summary>Ask Twitch for the clip, with the title the moment has by now.</summary>
    private async Task MakeAsync(Moment moment)
    {
        string trigger;
        lock (_triggers) trigger = _triggers.GetValueOrDefault(moment.Id) ?? "clip";

        // The title only travels with the clip when there is one by the time it is being made.
        var title = moment.Title;
        var (slug, url, error) = await _clips.MakeClipAsync(
            moment.At, trigger, title.Length > 0 ? title : null,
            moment.Seconds, announce: true);

        List.Update(moment, m =>
        {
            m.Slug = slug;
            m.Url = url;
            m.State = url is null ? "failed" : "ready";
            m.Note = url is null ? error : null;
        });
        if (url is null) return;
        // Only for exact clips is the title sent with the request counted as Twitch's. Otherwise
        // any title triggers the rename below.
        if (_config().Voice.ExactClips && title.Length > 0)
            lock (_onTwitch) _onTwitch[moment.Id] = title;

        // The name arrived while this very clip was still being made: it goes
        // out a second time, for Twitch is where the title lives.
        if (moment.Title.Length > 0 && OnTwitch(moment) != moment.Title)
            await RenameOnTwitchAsync(moment);
    }

    /// <summary>The title Twitch has got for this clip.</summary>
    private string? OnTwitch(Moment moment)
    {
        // This returns null when no title was ever recorded as reaching Twitch.
        lock (_onTwitch) return _onTwitch.GetValueOrDefault(moment.Id);
    }

    public void Open(string id)
    {
        // Only moments with a non-empty Url can be opened, so markers and unmade clips are
        // ignored.
        if (List.Find(id)?.Url is not { Length: > 0 } url) return;
        // The shell opens the URL in the default handler. A failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { _log.Warn($"Could not open {url}: {ex.Message}"); }
    }

    /// <summary>
    /// Delete a moment. A clip is removed from Twitch too; if Twitch refuses, the
    /// moment stays with the reason as its note.
    /// </summary>
    public async void Delete(string id)
    {
        var moment = List.Find(id);
        // Moments with a request in flight cannot be deleted.
        if (moment is null || moment.State is "waiting" or "making" or "saving") return;

        // Markers and clips without a slug are only removed from the list.
        if (moment.Kind == "clip" && moment.Slug is { Length: > 0 } slug)
        {
            List.Update(moment, m => { m.State = "saving"; m.Note = null; });
            // TwitchWeb is called on the UI thread. Unwrap turns the dispatcher operation's
            // task-of-task into the delete's own result, where null means success.
            var error = await _ui.InvokeAsync(() => Web.DeleteClipAsync(slug)).Task.Unwrap();
            if (error is not null)
            {
                // On refusal the moment stays, back to "ready", with Twitch's reason shown.
                List.Update(moment, m => { m.State = "ready"; m.Note = error; });
                return;
            }
        }

        List.Remove(id);
    }

    /// <summary>Drop a moment that is not being worked on.</summary>
    public void Dismiss(string id)
    {
        var moment = List.Find(id);
        // Dismiss never contacts Twitch, unlike Delete.
        if (moment is not null && moment.State is not ("waiting" or "making" or "saving"))
            List.Remove(id);
    }

    /// <summary>Take away everything that will not be renamed any more.</summary>
    public void ClearDone() => List.RemoveDone();

    /// <summary>
    /// Give a clip its title. If the clip is already on Twitch it is renamed there:
    /// Twitch is where a title lives.
    /// </summary>
    public void Rename(string id, string title)
    {
        var moment = List.Find(id);
        if (moment is not { Kind: "clip" }) return;
        title = Clamp(title);
        // An empty title, or one equal to the current title, changes nothing.
        if (title.Length == 0 || title == moment.Title) return;

        List.Update(moment, m =>
        {
            m.Title = title;
            m.Note = m.Kind == "marker" ? null : m.Note;
        });
        // A clip still waiting or being made just keeps the title. MakeAsync either sends it with
        // the request or sends it afterwards.
        if (moment.Kind == "clip" && moment.State == "ready")
            _ = RenameOnTwitchAsync(moment);
    }

    /// <summary>
    /// Put a ready clip's title onto the clip on Twitch, once the Twitch.tv sign-in is there.
    /// </summary>
    private async Task RenameOnTwitchAsync(Moment moment)
    {
        if (moment.Slug is not { } slug) return;
        // Without the Twitch.tv sign-in, the state is left alone and a note asks for sign-in.
        if (!await _ui.InvokeAsync(() => Web.CheckAsync()).Task.Unwrap())
        {
            List.Update(moment, m => m.Note = Strings.Get("moments.signIn"));
            return;
        }

        // The title is captured before the await, so the recorded title is exactly the one sent,
        // even if it changes meanwhile.
        var title = moment.Title;
        List.Update(moment, m => { m.State = "saving"; m.Note = null; });
        var error = await _ui.InvokeAsync(() => Web.RenameClipAsync(slug, title, moment.Seconds)).Task.Unwrap();
        // Only a successful rename is recorded, so after a failure MakeAsync's comparison still
        // sees a difference.
        if (error is null) lock (_onTwitch) _onTwitch[moment.Id] = title;
        List.Update(moment, m =>
        {
            m.State = "ready";
            m.Note = error;
        });
        // A title given while this one was saving goes out next.
        if (error is null && moment.Title != title)
            await RenameOnTwitchAsync(moment);
    }

    /// <summary>
    /// Put a different length on a clip the session made: a clip still waiting just takes
    /// the new length, a ready exact clip is asked for again and the old one deleted.
    /// </summary>
    public async void SetLength(string id, double seconds)
    {
        var moment = List.Find(id);
        if (moment is not { Kind: "clip" }) return;
        // For example, 12.4 becomes 12, 3 becomes 5, and 90 becomes 60.
        seconds = Math.Clamp(Math.Round(seconds), 5, 60);
        // A change under half a second counts as the same length.
        if (Math.Abs(seconds - moment.Seconds) < 0.5) return;

        if (moment.State == "waiting")
        {
            List.Update(moment, m => m.Seconds = seconds);      // still to be asked for
            return;
        }
        // Clips that are making, saving or failed are left alone.
        if (moment.State != "ready") return;
        // A clip made straight away cannot be re-lengthened, so it gets an explanatory note and
        // keeps its length.
        if (!_config().Voice.ExactClips)
        {
            List.Update(moment, m => m.Note = Strings.Get("moments.liveLength"));
            return;
        }

        // The old slug is kept so the replaced clip can be deleted once the new one exists.
        var old = moment.Slug;
        List.Update(moment, m => { m.State = "making"; m.Seconds = seconds; m.Note = null; });
        var (slug, url, error) = await _clips.MakeClipAsync(
            moment.At, $"new length {seconds:0}s", moment.Title.Length > 0 ? moment.Title : null,
            seconds, announce: false);

        _log.Info(url is null
            ? $"Could not clip again at {seconds:0}s: {error}"
            : $"Clipped again at {seconds:0}s: {url} (was {old}).");

        // The replaced clip has to go too.
        if (url is not null && old is { Length: > 0 } && old != slug)
            _ = _ui.InvokeAsync(() => Web.DeleteClipAsync(old));

        // On failure the old slug and url remain, the state returns to "ready", and the error
        // becomes the note.
        List.Update(moment, m =>
        {
            if (url is not null) { m.Slug = slug; m.Url = url; }
            m.State = "ready";
            m.Note = url is null ? error : null;
        });
    }

    // --- naming a moment while it is still being heard ---

    /// <summary>
    /// Turn the keyboard in on the first clip still in its naming countdown; the countdown
    /// waits until <see cref="OnTyped"/> hands the keyboard back.
    /// </summary>
    public void FastEdit()
    {
        // The search and the keyboard grab happen on the UI thread.
        _ui.BeginInvoke(() =>
        {
            // A second press while a name is being typed is ignored.
            if (_grab.Active) return;
            var now = DateTimeOffset.UtcNow;
            // The first clip, in List.All() order, whose countdown is still running is chosen.
            if (List.All()
                    .FirstOrDefault(m => m.Kind == "clip" && m.EditUntil > now) is not { } moment)
            {
                _log.Info("Fast edit key pressed with no clip or marker to name.");
                return;
            }

            _editing = moment;
            // The remaining countdown is saved so OnTyped can resume it. With no countdown it is
            // zero.
            _editLeft = moment.EditUntil is { } until ? until - now : TimeSpan.Zero;
            List.Update(moment, m =>
            {
                m.Draft = m.Title;
                m.EditUntil = null;     // the countdown waits for the keyboard
            });
            _grab.Start(moment.Title);
            // If Start could not take the keyboard, the edit is undone. EditUntil stays null, so
            // the loop ends and the clip is made.
            if (!_grab.Active)
            {
                _log.Warn("Fast edit could not take the keyboard.");
                _editing = null;
                List.Update(moment, m => m.Draft = null);
            }
        });
    }

    /// <summary>
    /// The moments for the dock, at most twenty. <c>left</c> is how much of the naming
    /// window is left in milliseconds, for the badge to start its countdown from.
    /// <c>total</c> is that window's whole length, for a progress bar.
    /// </summary>
    public IReadOnlyList<object> ForDock()
    {
        // For example, EditUntil 2.5 s ahead with EditSeconds 10 gives left 2500 and total 10000.
        // Without a countdown, left is null.
        var now = DateTimeOffset.UtcNow;
        return List.All()
            .Take(20)
            .Select(m => (object)new
            {
                id = m.Id, kind = m.Kind,
                at = m.At.ToUnixTimeMilliseconds(),
                title = m.Title, draft = m.Draft, seconds = m.Seconds, state = m.State,
                note = m.Note, url = m.Url, position = m.Position,
                left = m.EditUntil is { } until ? Math.Max(0, (until - now).TotalMilliseconds) : (double?)null,
                total = m.EditSeconds * 1000d,
            })
            .ToList();
    }

    private void OnTyped(bool keep, string text)
    {
        // A finish with no clip being named is ignored.
        if (_editing is not { } moment) return;
        _editing = null;
        // Rename clamps the text and ignores an empty or unchanged name.
        if (keep) Rename(moment.Id, text);
        // The countdown goes on with what was left of it when the keyboard was taken,
        // unless that was too little to show.
        var left = _editLeft;
        List.Update(moment, m =>
        {
            m.Draft = null;
            // For example, 4.2 s left resumes as 4.2 s from now. 0.2 s left gives null, which ends
            // the loop so the clip is made.
            m.EditUntil = left > TimeSpan.FromMilliseconds(300) ? DateTimeOffset.UtcNow + left : null;
        });
    }

    /// <summary>
    /// This releases the keyboard grab.
    /// </summary>
    public void Dispose() => _grab.Dispose();
}

/*
 * Global hotkeys for keyboard and mouse alike, whichever program is in front. While there are
 * chords to watch, or a capture is waiting, a filter sits in Core's low-level hooks (InputHooks,
 * on their own thread): it keeps track of the modifiers held, and when a key or button goes down
 * (not a repeat) with exactly the modifiers of a chord it raises Pressed on the dispatcher. The
 * key still reaches the program in front. Capture takes the next chord pressed anywhere for a
 * binding instead: Escape cancels it, Backspace or Delete clears the binding, and left and right
 * clicks are not taken; while the capture owner's window is in front its own key handling does
 * the capturing, so the hook leaves those keys alone. Only what the user presses counts: what
 * effects send is not seen by the hooks' filters.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;

namespace Lanlevan.Hub.Input;

/// <summary>Watches for the bound chords everywhere and reads new ones for binding.</summary>
public sealed class HotkeyListener : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly InputHooks _hooks = new();
    private readonly Lock _gate = new();
    private HashSet<Chord> _chords = [];
    private Action<Chord?, bool>? _capture;
    private nint _captureOwner;
    private InputFilter? _filter;

    /// <param name="dispatcher">Where <see cref="Pressed"/> and capture results are delivered.</param>
    public HotkeyListener(Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>A watched chord was pressed.</summary>
    public event Action<Chord>? Pressed;

    /// <summary>Reads a stored chord (see <see cref="Chord"/> for the form).</summary>
    public static bool TryParse(string? text, out Chord chord) => Chord.TryParse(text, out chord);

    /// <summary>Watches these chords from now on, in place of the ones before.</summary>
    public void SetChords(IEnumerable<Chord> chords)
    {
        lock (_gate)
        {
            _chords = [.. chords];
            Update();
        }
    }

    /// <summary>
    /// Hands the next chord pressed anywhere to <paramref name="done"/> (on the dispatcher), instead of
    /// raising <see cref="Pressed"/>: the chord, or null with true for "clear the binding" (Backspace,
    /// Delete), or null with false when Escape cancelled it. A capture still waiting is replaced.
    /// </summary>
    public void Capture(Action<Chord?, bool> done)
    {
        lock (_gate)
        {
            _capture = done;
            _captureOwner = 0;
            Update();
        }
    }

    /// <summary>Drops a waiting capture without calling it back.</summary>
    public void CancelCapture()
    {
        lock (_gate)
        {
            _capture = null;
            _captureOwner = 0;
            Update();
        }
    }

    /// <summary>
    /// The window doing the waiting capture itself: while it is in front, its own key handling reads
    /// the chord and the hook leaves the keys to it.
    /// </summary>
    public void SetCaptureOwner(IntPtr window)
    {
        lock (_gate) _captureOwner = window;
    }

    /// <summary>The filter is in the hooks only while there is something to listen for.</summary>
    private void Update()
    {
        var needed = _chords.Count > 0 || _capture is not null;
        if (needed && _filter is null) _filter = _hooks.Add(new Filter(this));
        else if (!needed && _filter is not null)
        {
            _filter.Dispose();
            _filter = null;
        }
    }

    /// <summary>A key or button went down with these modifiers (on the hook thread).</summary>
    private void OnDown(Chord chord)
    {
        Action<Chord?, bool>? capture;
        lock (_gate)
        {
            capture = _capture;
            if (capture is not null)
            {
                if (_captureOwner != 0 && GetForegroundWindow() == _captureOwner) return;
                if (chord.Key is KeyNames.MouseLeft or KeyNames.MouseRight) return;
                _capture = null;
                _captureOwner = 0;
            }
            else if (!_chords.Contains(chord)) return;
        }
        if (capture is null)
        {
            _dispatcher.BeginInvoke(() => Pressed?.Invoke(chord));
            return;
        }
        // Escape cancels, Backspace and Delete clear, anything else is the chord.
        var cleared = chord.Key is 8 or 46 && !(chord.Ctrl || chord.Shift || chord.Alt || chord.Win);
        _dispatcher.BeginInvoke(() =>
        {
            lock (_gate) Update();
            if (chord.Key == 27) capture(null, false);
            else if (cleared) capture(null, true);
            else capture(chord, false);
        });
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _chords = [];
            _capture = null;
            _filter = null;
        }
        _hooks.Dispose();
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>Follows the modifiers and reports each fresh press; never swallows anything.</summary>
    private sealed class Filter(HotkeyListener owner) : InputFilter
    {
        private bool _ctrl, _shift, _alt, _win;
        /// <summary>Keys and buttons down now, so a held key's repeats are not new presses.</summary>
        private readonly HashSet<int> _held = [];

        public override bool Swallow(InputEvent e)
        {
            if (e.Move) return false;
            switch (KeyNames.Normalise(e.Key))
            {
                case KeyNames.Ctrl: _ctrl = e.Down; return false;
                case KeyNames.Shift: _shift = e.Down; return false;
                case KeyNames.Alt: _alt = e.Down; return false;
                case 91 or 92: _win = e.Down; return false;
            }
            if (!e.Down)
            {
                _held.Remove(e.Key);
                return false;
            }
            if (_held.Add(e.Key)) owner.OnDown(new Chord(e.Key, _ctrl, _shift, _alt, _win));
            return false;
        }
    }
}

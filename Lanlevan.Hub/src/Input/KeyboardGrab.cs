/*
 * Borrows the keyboard for typing a short text (a clip's title) while another program, a game
 * most likely, stays in front. Start puts a filter into Core's low-level hooks that swallows the
 * keys pressed from then on and turns them into characters with the keyboard layout of the window
 * in front: Backspace takes the last character off, Enter ends with the text kept, Escape ends
 * with it dropped. A key's release is swallowed only when its press was, so nothing held when the
 * grab starts or ends sticks. Changed and Finished are raised on the dispatcher.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Effects.Runtime;
using Lanlevan.Core.Interop;

namespace Lanlevan.Hub.Input;

/// <summary>Takes the keyboard, everywhere, until a text is typed and Enter or Escape ends it.</summary>
public sealed class KeyboardGrab(Dispatcher dispatcher) : IDisposable
{
    private readonly Dispatcher _dispatcher = dispatcher;
    private readonly InputHooks _hooks = new();
    private InputFilter? _filter;
    private volatile bool _active;

    /// <summary>The text so far, after every key that changed it.</summary>
    public event Action<string>? Changed;

    /// <summary>Typing ended: true with the text for Enter, false for Escape.</summary>
    public event Action<bool, string>? Finished;

    /// <summary>Whether the keyboard is held now.</summary>
    public bool Active => _active;

    /// <summary>Takes the keyboard, with <paramref name="initialText"/> as the text to go on from.</summary>
    public void Start(string initialText)
    {
        if (_active) return;
        _active = true;
        _filter = _hooks.Add(new Typing(this, initialText));
    }

    /// <summary>Hands the keyboard back (on the hook thread) and reports the end.</summary>
    private void End(InputFilter typing, bool keep, string text)
    {
        _active = false;
        // The filter itself is taken out, even if Start has not stored it yet.
        typing.Dispose();
        Interlocked.CompareExchange(ref _filter, null, typing);
        _dispatcher.BeginInvoke(() => Finished?.Invoke(keep, text));
    }

    public void Dispose()
    {
        _active = false;
        _filter = null;
        _hooks.Dispose();
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll")] private static extern short GetKeyState(int key);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint key, uint scan, byte[] state, StringBuilder text, int size, uint flags, nint layout);

    /// <summary>The filter that types: it swallows every key it sees go down, and that key's release.</summary>
    private sealed class Typing(KeyboardGrab owner, string text) : InputFilter
    {
        private readonly StringBuilder _text = new(text);
        private readonly HashSet<int> _swallowed = [];
        private bool _ctrl, _shift, _alt;

        public override bool Swallow(InputEvent e)
        {
            if (e.Move || KeyNames.IsMouse(e.Key)) return false;
            if (!e.Down)
            {
                Up(e.Key);
                return _swallowed.Remove(e.Key);
            }
            _swallowed.Add(e.Key);
            switch (KeyNames.Normalise(e.Key))
            {
                case KeyNames.Ctrl: _ctrl = true; return true;
                case KeyNames.Shift: _shift = true; return true;
                case KeyNames.Alt: _alt = true; return true;
                case 13: owner.End(this, true, _text.ToString()); return true;
                case 27: owner.End(this, false, _text.ToString()); return true;
                case 8:
                    if (_text.Length > 0) _text.Length--;
                    break;
                default:
                    // Ctrl with a key is a shortcut, not a character (Ctrl with Alt is AltGr).
                    if (_ctrl && !_alt) return true;
                    var typed = Character(e.Key);
                    if (typed.Length == 0) return true;
                    _text.Append(typed);
                    break;
            }
            var now = _text.ToString();
            owner._dispatcher.BeginInvoke(() => owner.Changed?.Invoke(now));
            return true;
        }

        /// <summary>A modifier is let go of as it comes up, whether or not its press was swallowed.</summary>
        private void Up(int key)
        {
            switch (KeyNames.Normalise(key))
            {
                case KeyNames.Ctrl: _ctrl = false; break;
                case KeyNames.Shift: _shift = false; break;
                case KeyNames.Alt: _alt = false; break;
            }
        }

        /// <summary>What the key types with the modifiers held, in the layout of the window in front.</summary>
        private string Character(int key)
        {
            var state = new byte[256];
            if (_shift) state[KeyNames.Shift] = 0x80;
            if (_ctrl) state[KeyNames.Ctrl] = 0x80;
            if (_alt) state[KeyNames.Alt] = 0x80;
            if ((GetKeyState(20) & 1) != 0) state[20] = 1;
            var layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));
            var text = new StringBuilder(8);
            // Flag 4: leave the keyboard state (and a dead key waiting) as it is.
            var n = ToUnicodeEx((uint)key, Win32.MapVirtualKey((uint)key, 0), state, text, text.Capacity, 4, layout);
            return n > 0 ? new string(text.ToString(0, n).Where(c => !char.IsControl(c)).ToArray()) : "";
        }
    }
}

/*
 * Holds a fixed JavaScript runtime and inserts it into each style page's HTML, with that page's
 * configuration serialized as JSON. The script builds window.LANLEVAN from the configuration and
 * runs in one of three modes. A thumbnail page gets only made-up data: a burst of busy showcase
 * frames, or the timed demo when the URL carries a demo parameter. A preview page keeps the socket
 * for reloads and option changes but feeds the style demo data in place of live payloads.
 * Otherwise, each socket message goes straight to the style's payload handler.
 */
using System.Text.Json;

namespace Lanlevan.Hub.Widget.Styles;

/// <summary>
/// Everything every style needs from the page, so styles can stay small. Injected at the top
/// of each style page's head.
/// </summary>
/// <remarks>
/// A style is HTML + CSS and draws what the Widget sends on the socket. window.LANLEVAN is the
/// contract:
///
///   LANLEVAN.t(key)              translated string, falling back to English and then to the key
///   LANLEVAN.options             the style's own options
///   LANLEVAN.language            the current language
///   LANLEVAN.rgba(hex, a)        a colour with opacity
///   LANLEVAN.mix(a, b, amount)   one colour blended toward another, returned as hex
///   LANLEVAN.fontStack(name)     a font family and its fallbacks, quoting-safe
///   LANLEVAN.connect(handlers)   opens the widget's socket and reconnects when it closes, reloads
///                            the page if another style is picked or this one updates, passes
///                            changed options to handlers.options(newValue), and calls
///                            handlers.payload(message) for every message - or, in preview mode,
///                            with demo messages on a timer
/// </remarks>
internal static class StyleRuntime
{
    private const string Source = """
        (function () {
          const cfg = /*__LANLEVAN__*/{};
          let lang = cfg.language || 'English';
          let options = cfg.options || {};

          function t(key) {
            const all = cfg.strings || {};
            const table = all[lang] || all.English || {};
            return table[key] ?? (all.English || {})[key] ?? key;
          }

          function channels(hex) {
            const m = /^#?([0-9a-f]{6})$/i.exec(hex || '');
            const n = m ? parseInt(m[1], 16) : 0xffffff;
            return [(n >> 16) & 255, (n >> 8) & 255, n & 255];
          }

          function rgba(hex, alpha) {
            const [r, g, b] = channels(hex);
            return `rgba(${r}, ${g}, ${b}, ${alpha})`;
          }

          function mix(hex, other, amount) {
            const a = channels(hex), b = channels(other);
            return '#' + a.map((v, i) => Math.round(v + (b[i] - v) * amount).toString(16).padStart(2, '0')).join('');
          }

          function fontStack(name) {
            const family = String(name || 'Huninn').replace(/["\\]/g, '');
            return `"${family}", "Huninn", "Segoe UI", sans-serif`;
          }

          // ---- A tile's first picture ----
          //
          // A tile shows a still of its style, taken once the page has something on it. The demos below
          // start from nothing and build up over many seconds, so a still taken early is an empty vote or
          // one lonely effect. These put a busy moment on screen straight away instead - a vote well under
          // way, every player hit by something - repeated a few times so a style's entrance animations
          // have settled by the time the Hub takes the picture.

          // A poll state with every field PollState carries, blank - so the made-up ones below have the
          // same shape as the real ones PollService sends, and a style that works here works in OBS and
          // the other way round. questionKey especially: the Hub always sends it ("vote.result" once
          // resolved, "" when idle), and a style is right to rely on that.
          const blankPoll = () => ({
            phase: 'Idle', question: '', questionKey: '', questionArgKey: null, options: [],
            secondsRemaining: 0, totalVotes: 0, resultLine: null, resultEffectKey: null,
            resultTargetName: null, resultSlots: null, winnerNumber: null
          });

          const showcases = {
            poll(emit) {
              const keys = ['effect.hold_w.name', 'effect.swap_mouse_buttons.name', 'effect.hold_s.name', 'effect.block_keyboard.name'];
              const votes = [9, 5, 3, 2];
              const options = keys.map((key, i) => ({ number: i + 1, label: '', labelKey: key, votes: votes[i] }));
              const state = Object.assign(blankPoll(), {
                phase: 'Punishment', question: t('widget.whatHappens'), questionKey: 'widget.whatHappens', options,
                totalVotes: votes.reduce((a, b) => a + b, 0), secondsRemaining: 9
              });
              return () => emit({ state });
            },

            history(emit) {
              const people = [
                { slot: 0, name: 'Streamer', colour: '#FF7A7A' },
                { slot: 1, name: 'Alex', colour: '#7AC4FF' },
                { slot: 2, name: 'Sam', colour: '#9BE37A' }
              ];
              // Who, what, how long in all, how long left.
              const hits = [
                [0, 'hold_w', 8, 6], [1, 'swap_mouse_buttons', 12, 9], [2, 'flip_screen', 10, 4],
                [0, 'block_keyboard', 5, 3], [1, 'hold_s', 6, 5], [2, 'hold_w', 8, 2]
              ];
              const targets = people.map(p => ({
                slot: p.slot, name: p.name, colour: p.colour, iconVersion: 0,
                effects: hits.filter(h => h[0] === p.slot).map(([, id, total, left], i) => ({
                  effectId: id, labelKey: `effect.${id}.name`, instance: p.slot * 10 + i + 1,
                  totalSeconds: total, secondsRemaining: left, fraction: left / total
                }))
              }));
              return () => emit({ targets });
            }
          };

          // ---- Made-up payloads for the Hub's preview ----

          const demos = {
            poll(emit) {
              const keys = ['effect.hold_w.name', 'effect.swap_mouse_buttons.name', 'effect.hold_s.name', 'effect.block_keyboard.name'];
              let votes, seconds, phase, hold;

              function start() {
                votes = keys.map(() => 0);
                seconds = 12;
                phase = 'Punishment';
                hold = 0;
              }

              function state() {
                const total = votes.reduce((a, b) => a + b, 0);
                const options = keys.map((key, i) => ({ number: i + 1, label: '', labelKey: key, votes: votes[i] }));

                if (phase === 'Idle') return blankPoll();

                if (phase === 'Resolved') {
                  const top = votes.indexOf(Math.max(...votes));
                  return Object.assign(blankPoll(), {
                    phase, question: t('vote.result'), questionKey: 'vote.result', options, totalVotes: total,
                    resultLine: t('widget.resultFor').replace('{0}', t(keys[top])).replace('{1}', 'Alex'),
                    winnerNumber: top + 1, resultEffectKey: keys[top], resultTargetName: 'Alex', resultSlots: [1]
                  });
                }

                return Object.assign(blankPoll(), {
                  phase, question: t('widget.whatHappens'), questionKey: 'widget.whatHappens', options,
                  totalVotes: total, secondsRemaining: seconds
                });
              }

              function tick() {
                if (phase === 'Punishment') {
                  const voters = Math.floor(Math.random() * 3);
                  for (let i = 0; i < voters; i++) votes[Math.floor(Math.random() * Math.random() * keys.length)]++;
                  if (--seconds <= 0) phase = 'Resolved';
                } else if (phase === 'Resolved') {
                  if (++hold >= 5) { phase = 'Idle'; hold = 0; }
                } else if (++hold >= 2) {
                  start();
                }

                emit({ state: state() });
              }

              start();
              emit({ state: state() });
              setInterval(tick, 1000);
            },

            history(emit) {
              const people = [
                { slot: 0, name: 'Streamer', colour: '#FF7A7A' },
                { slot: 1, name: 'Alex', colour: '#7AC4FF' },
                { slot: 2, name: 'Sam', colour: '#9BE37A' }
              ];
              const pool = [
                ['hold_w', 8], ['swap_mouse_buttons', 12], ['hold_s', 6], ['block_keyboard', 5],
                ['flip_screen', 10], ['fling_mouse', 0], ['press_q', 0]
              ];
              const running = [];
              let instance = 0;

              function fire() {
                const [id, total] = pool[Math.floor(Math.random() * pool.length)];
                const who = people[Math.floor(Math.random() * people.length)];
                running.push({ who, id, total, at: Date.now(), instance: ++instance, sent: false });
              }

              function targets() {
                const now = Date.now();
                for (let i = running.length - 1; i >= 0; i--) {
                  const e = running[i];
                  const gone = e.total > 0 ? (now - e.at) / 1000 >= e.total : e.sent;
                  if (gone) running.splice(i, 1);
                }

                return people.map(p => ({
                  slot: p.slot, name: p.name, colour: p.colour, iconVersion: 0,
                  effects: running.filter(e => e.who === p).map(e => {
                    e.sent = true;
                    const left = e.total > 0 ? Math.max(0, e.total - (now - e.at) / 1000) : 0;
                    return {
                      effectId: e.id, labelKey: `effect.${e.id}.name`, instance: e.instance, totalSeconds: e.total,
                      secondsRemaining: Math.ceil(left), fraction: e.total > 0 ? left / e.total : 0
                    };
                  })
                }));
              }

              let beat = 0;
              fire();
              emit({ targets: targets() });
              setInterval(() => {
                if (++beat % 2 === 0) fire();
                emit({ targets: targets() });
              }, 1000);
            }
          };

          // The Hub's preview is a picture of the overlay, not something to click into: no selecting
          // text, no dragging, no text cursor, whatever the style's own CSS says.
          if (cfg.preview) {
            const lock = document.createElement('style');
            lock.textContent = '*, *::before, *::after { user-select: none !important; -webkit-user-drag: none !important; cursor: default !important; }';
            document.head.appendChild(lock);

            for (const type of ['selectstart', 'dragstart', 'mousedown', 'dblclick'])
              document.addEventListener(type, e => e.preventDefault(), true);
          }

          function connect(handlers) {
            const demo = cfg.preview ? demos[cfg.widget] : null;
            let styles = null;

            // A style tile's thumbnail: the made-up data and nothing else. No socket, so it never
            // reloads into the active style and never picks up another style's settings.
            if (cfg.thumbnail) {
              if (!demo || !handlers.payload) return;

              const send = fake => handlers.payload(Object.assign({ language: lang, styles: null }, fake));

              // ?demo: the tile is being hovered, and wants the demo proper, played at its normal pace.
              if (new URLSearchParams(location.search).has('demo')) {
                demo(send);
                return;
              }

              const show = showcases[cfg.widget](send);

              // The busy moment at once and a few times more, for styles that animate entries in, until
              // the Hub has taken its picture.
              show();
              const again = setInterval(show, 300);
              setTimeout(() => clearInterval(again), 3000);
              return;
            }

            function open() {
              const socket = new WebSocket(`ws://${location.host}/ws`);

              socket.onmessage = event => {
                let payload;
                try { payload = JSON.parse(event.data); } catch (e) { return; }
                if (!payload) return;

                if (payload.language) lang = payload.language;

                const mine = payload.styles && payload.styles[cfg.widget];
                if (mine) {
                  // Another style was picked, or this one was updated: start over as that.
                  if (mine.id !== cfg.styleId || mine.version !== cfg.styleVersion) {
                    location.reload();
                    return;
                  }

                  if (JSON.stringify(mine.options) !== JSON.stringify(options)) {
                    options = mine.options || {};
                    if (handlers.options) handlers.options(options);
                  }
                }

                styles = payload.styles;
                if (!demo && handlers.payload) handlers.payload(payload);
              };

              socket.onclose = () => {
                if (!demo && handlers.disconnected) handlers.disconnected();
                setTimeout(open, 2000);
              };

              socket.onerror = () => socket.close();
            }

            open();

            if (demo && handlers.payload)
              demo(fake => handlers.payload(Object.assign({ language: lang, styles }, fake)));
          }

          window.LANLEVAN = {
            widget: cfg.widget,
            styleId: cfg.styleId,
            preview: !!cfg.preview,
            get options() { return options; },
            get language() { return lang; },
            t, rgba, mix, fontStack, connect
          };
        })();
        """;

    /// <summary>The script tag for one page: the widget, the style's id and options, the strings.</summary>
    public static string Script(object config)
        => "<script>\n" + Source.Replace("/*__LANLEVAN__*/{}", JsonSerializer.Serialize(config, StyleLibrary.Json)) + "\n</script>\n";

    /// <summary>Put the runtime at the top of a style's head element.</summary>
    public static string Inject(string html, object config)
    {
        // Script swaps the runtime's placeholder for the configuration serialized with
        // StyleLibrary.Json, and wraps the result in a script element.
        string script = Script(config);
        // Only the literal tag with no attributes is matched, in any letter case. A head written
        // with attributes is not found and goes to the prepend branch.
        int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        // Inserting right after the tag makes the runtime the first script in the head, so style
        // scripts later in the page can already use window.LANLEVAN. For "<html><HEAD><title>" the
        // tag is found at 6 and the script goes in at 12. With no match, the script is placed
        // before all of the HTML.
        return head < 0 ? script + html : html.Insert(head + "<head>".Length, "\n" + script);
    }
}

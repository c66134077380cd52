/*
 * Wraps one JavaScript runtime in a raw string literal. It serializes the given configuration
 * object into that script at its single marker, then places the script straight after the page's
 * opening head tag, or before all the markup when there is none. Everything the script knows at
 * startup comes through that one object: slot, key, settings, feeds, permissions, saved layout and
 * design size. Inject is the only entry point and keeps no state between calls, so each returned
 * page carries its own copy of the script and its config.
 */
using System;

namespace Lanlevan.Hub.Widget.Packs;

/// <summary>
/// What a Widget runs on: code the Hub puts in its page before the Widget's own code, so one script
/// serves every Widget and every kind that uses the API (WIDGETS.md).
/// </summary>
internal static class PackRuntime
{
    /// <summary>
    /// Being a raw literal, the script's quotes, backslashes and braces pass through untouched. The
    /// marker Inject replaces sits after const cfg, and left alone it still reads as an empty
    /// object, so the script runs on its defaults. Nothing reaches the Hub until the page calls
    /// connect(handlers): files, site and call requests made before that wait in queues that are
    /// flushed on open, and a closed socket reopens after two seconds. Example: design [400, 300]
    /// in an 800×600 source gives quality 2. A sound at volume 0.8 with master 2 plays at 0.8 × 2 ×
    /// 0.5 = 0.8.
    /// </summary>
    private const string Source = """
        (function () {
          const cfg = /*__LANLEVAN__*/{};
          let lang = cfg.language || 'English';
          // The app's volume, 0-2 (settings): a sound plays at its own volume times half of it.
          let master = typeof cfg.volume === 'number' ? cfg.volume : 1;
          // The widget quality step the OBS source is at: its size is the designed size times 0.5, 1, 2 or
          // 3 (rounded as the Hub sets it). One the streamer sized themself is at none and draws as designed,
          // as do the preview and the overlay.
          let design = Array.isArray(cfg.design) ? cfg.design : null;
          function ownQuality() {
            if (cfg.preview || cfg.overlay || !design) return 1;
            for (const q of [0.5, 1, 2, 3])
              if (Math.max(1, Math.round(design[0] * q)) === innerWidth && Math.max(1, Math.round(design[1] * q)) === innerHeight) return q;
            return 1;
          }
          let quality = ownQuality();
          // The Hub resizes the source when the streamer picks another step: the page hears it as a resize.
          addEventListener('resize', () => {
            const q = ownQuality();
            if (q === quality) return;
            quality = q;
            if (handlers && handlers.settings) handlers.settings(settings, changed);
          });
          const sounds = new Set();
          // The blocked terms as one pattern: whole words, any case, "*" any letters. Remade when they change.
          let blockedKey = null, blockedRe = null;
          function blockedPattern() {
            const terms = ((feeds.automod && feeds.automod.terms) || []).map(t => String(t.text || '').trim()).filter(Boolean);
            const key = terms.join('\n');
            if (key === blockedKey) return blockedRe;
            blockedKey = key;
            const escape = s => s.replace(/[.+?^${}()|[\]\\]/g, '\\$&');
            const parts = terms.map(t => t.split('*').map(escape).join('[^\\s]*')).sort((a, b) => b.length - a.length);
            try {
              blockedRe = parts.length ? new RegExp('(?<![\\p{L}\\p{N}_])(?:' + parts.join('|') + ')(?![\\p{L}\\p{N}_])', 'giu') : null;
            } catch (e) {
              blockedRe = null;
            }
            return blockedRe;
          }
          const gain = v => Math.max(0, Math.min(1, (v == null ? 1 : v) * master * 0.5));
          let settings = cfg.settings || {};
          let changed = cfg.changed || {};
          let watching = !!cfg.watching;
          // The feeds the widget asked for, as they were when the page was served; kept up to date below.
          const feeds = cfg.feeds || {};
          const listeners = {};
          let socket = null;
          let pendingStore;
          const previews = {};  // link -> who is waiting for its preview
          const fileAsks = {};  // "files" request id -> who is waiting for it
          const fileQueue = []; // asked before the socket was open
          let fileId = 0;
          const siteAsks = {};  // "site" request id -> who is waiting for it
          const siteQueue = []; // asked before the socket was open
          let siteId = 0;
          const callAsks = {};  // "call" request id -> who is waiting for it
          const callQueue = []; // asked before the socket was open
          let callId = 0;
          const granted = new Set(cfg.granted || []);

          // The Hub's text for effects and the vote, for widgets with those permissions.
          function t(key) {
            const all = cfg.strings || {};
            const table = all[lang] || all.English || {};
            return table[key] ?? (all.English || {})[key] ?? key;
          }

          // Something done for the page by the Hub, by permission. Rejects with the reason: "not-used"
          // (not in "uses"), "not-allowed" (the streamer has not allowed it), "unknown", or the Hub's message.
          function call(name, args) {
            return new Promise((resolve, reject) => {
              const id = ++callId;
              callAsks[id] = { resolve, reject };
              const text = JSON.stringify({ cmd: 'call', id, name: String(name || ''), args: args || {} });
              if (socket && socket.readyState === WebSocket.OPEN) socket.send(text);
              else callQueue.push(text);
              setTimeout(() => {
                if (!callAsks[id]) return;
                delete callAsks[id];
                reject(new Error('timeout'));
              }, 60000);
            });
          }

          // A web host the widget lists in "hosts": like the browser's fetch, answered as a small Response.
          function fetchVia(url, init) {
            init = init || {};
            const args = { url: String(url), method: init.method || 'GET', headers: init.headers || {} };
            if (init.body instanceof Uint8Array) {
              let s = '';
              for (let i = 0; i < init.body.length; i++) s += String.fromCharCode(init.body[i]);
              args.bodyBase64 = btoa(s);
            } else if (init.body !== undefined && init.body !== null) {
              args.body = typeof init.body === 'string' ? init.body : JSON.stringify(init.body);
            }
            return call('net.fetch', args).then(r => ({
              status: r.status, ok: r.ok, url: r.url, headers: r.headers || {},
              text: () => Promise.resolve(r.text != null ? r.text : atob(r.base64 || '')),
              json: () => Promise.resolve(JSON.parse(r.text != null ? r.text : atob(r.base64 || ''))),
              bytes: () => {
                const s = r.base64 != null ? atob(r.base64) : unescape(encodeURIComponent(r.text || ''));
                const out = new Uint8Array(s.length);
                for (let i = 0; i < s.length; i++) out[i] = s.charCodeAt(i);
                return Promise.resolve(out);
              }
            }));
          }

          function deliver(name, data) {
            if (handlers && handlers[name]) handlers[name](data);
            for (const fn of listeners[name] || []) fn(data);
          }

          let handlers = null;

          function channels(hex) {
            const m = /^#?([0-9a-f]{6})([0-9a-f]{2})?$/i.exec(hex || '');
            const n = m ? parseInt(m[1], 16) : 0xffffff;
            return [(n >> 16) & 255, (n >> 8) & 255, n & 255];
          }

          /** A "#RRGGBBAA" colour's own opacity, 0 to 1; 1 for "#RRGGBB" (1.7.2). */
          function opacity(hex) {
            const m = /^#?[0-9a-f]{6}([0-9a-f]{2})$/i.exec(hex || '');
            return m ? parseInt(m[1], 16) / 255 : 1;
          }

          function rgba(hex, alpha) {
            const [r, g, b] = channels(hex);
            const a = (alpha ?? 1) * opacity(hex);
            return `rgba(${r}, ${g}, ${b}, ${+a.toFixed(3)})`;
          }

          function mix(hex, other, amount) {
            const a = channels(hex), b = channels(other);
            return '#' + a.map((v, i) => Math.round(v + (b[i] - v) * amount).toString(16).padStart(2, '0')).join('');
          }

          // A "gradient" setting as a CSS background, each end at that opacity (0-1, default 1).
          function gradient(g, alpha) {
            const a = alpha === undefined ? 1 : alpha;
            const angle = g && Number.isFinite(g.angle) ? g.angle : 180;
            return `linear-gradient(${angle}deg, ${rgba(g && g.from, a)}, ${rgba(g && g.to, a)})`;
          }

          function fontStack(name) {
            const family = String(name || 'Huninn').replace(/["\\]/g, '');
            return `"${family}", "Huninn", "Segoe UI", sans-serif`;
          }

          // ---- Layout: the parts the streamer moves and resizes on the preview (widget.json "parts") ----
          // The saved places come with the settings. While the preview's Edit layout is open its frame
          // sends a draft, which only that page draws: OBS keeps the saved places until Done.
          let layout = cfg.layout || {};
          let draft = null;          // the preview's unsaved places while Edit layout is open
          let held = null;           // just saved by Done, until the Hub sends it back
          let heldTimer = 0;
          let editing = false;
          const boxes = {};          // where each part was last drawn, for the preview's outlines
          let reportQueued = false, lastReport = '';
          const within = (v, lo, hi) => Math.max(lo, Math.min(hi, v));
          const framed = cfg.preview && window.parent !== window;

          // Where to draw a part: w, h its size as the widget draws it, x, y where the widget would put
          // it. Gives { x, y, w, h, scale }: the streamer's place and size if they moved it, otherwise
          // the widget's own at scale 1. Kept inside the page.
          function place(id, w, h, x, y) {
            id = String(id);
            w = +w || 0; h = +h || 0; x = +x || 0; y = +y || 0;
            const W = innerWidth || 1, H = innerHeight || 1;
            const from = draft || held || layout;
            const p = from && from[id];
            let s = 1;
            if (p && typeof p === 'object') {
              s = within(+p.s || 1, 0.6, 2);
              const sw = w * s, sh = h * s, px = +p.x || 0, py = +p.y || 0;
              x = p.h === 'r' ? W - px * W - sw : p.h === 'c' ? W / 2 + px * W - sw / 2 : px * W;
              y = p.v === 'b' ? H - py * H - sh : p.v === 'c' ? H / 2 + py * H - sh / 2 : py * H;
              x = within(x, 0, Math.max(0, W - sw));
              y = within(y, 0, Math.max(0, H - sh));
            }
            const box = { x, y, w: w * s, h: h * s, scale: s };
            if (framed) { boxes[id] = box; queueReport(); }
            return box;
          }

          // A part not on the page now: its outline goes, until it is placed again.
          function hide(id) {
            if (!framed || !(String(id) in boxes)) return;
            delete boxes[String(id)];
            queueReport();
          }

          // Tells the preview around the page where each part is, at most once a frame and only on a change.
          function queueReport() {
            if (!framed || reportQueued) return;
            reportQueued = true;
            setTimeout(() => {
              reportQueued = false;
              const out = {};
              for (const id in boxes) {
                const b = boxes[id];
                out[id] = { x: +b.x.toFixed(1), y: +b.y.toFixed(1), w: +b.w.toFixed(1), h: +b.h.toFixed(1), s: +b.scale.toFixed(3) };
              }
              const text = JSON.stringify([out, layout, innerWidth, innerHeight]);
              if (text === lastReport) return;
              lastReport = text;
              window.parent.postMessage({ lanlevan: 'layout-boxes', boxes: out, layout, width: innerWidth, height: innerHeight }, '*');
            }, 16);
          }

          function layoutChanged() {
            deliver('layout', { editing, layout: draft || held || layout });
          }

          // The preview's frame: Edit layout opened or closed, and the places it is trying.
          if (framed) {
            addEventListener('message', e => {
              if (e.source !== window.parent || !e.data || e.data.lanlevan !== 'layout') return;
              const d = e.data;
              editing = !!d.editing;
              draft = d.draft && typeof d.draft === 'object' ? d.draft : null;
              if (d.hold && typeof d.hold === 'object') {
                held = d.hold;
                clearTimeout(heldTimer);
                heldTimer = setTimeout(() => { held = null; layoutChanged(); }, 4000);
              }
              lastReport = '';
              queueReport();
              layoutChanged();
            });
            addEventListener('resize', () => queueReport());
          }

          // ---- The preview's mouse, for widgets with "previewPointer" (1.8.0) ---------------------------
          // The viewer around the frame says where the mouse is over the source, in the source's pixels:
          // { type: 'move' | 'down' | 'up' | 'leave' | 'cancel', x, y, down }. The page claims a spot by
          // giving it a cursor (LANLEVAN.pointer.cursor); a press there comes here instead of moving the view.
          const POINTER_TYPES = ['move', 'down', 'up', 'leave', 'cancel'];
          const CURSORS = ['grab', 'grabbing', 'pointer'];
          let shownCursor = '';

          if (framed) {
            addEventListener('message', e => {
              if (e.source !== window.parent || !e.data || e.data.lanlevan !== 'pointer' || !POINTER_TYPES.includes(e.data.type)) return;
              const d = e.data;
              // Off the source the viewer forgets the cursor, so the next spot is asked for afresh.
              if (d.type === 'leave' || d.type === 'cancel') shownCursor = '';
              deliver('pointer', {
                type: d.type,
                x: Number.isFinite(d.x) ? d.x : null,
                y: Number.isFinite(d.y) ? d.y : null,
                down: !!d.down
              });
            });
          }

          function pointerCursor(cursor) {
            const next = CURSORS.includes(cursor) ? cursor : '';
            if (!framed || next === shownCursor) return;
            shownCursor = next;
            window.parent.postMessage({ lanlevan: 'pointer-cursor', cursor: next }, '*');
          }

          // The Hub's preview is a picture of the widget, not something to click into.
          if (cfg.preview) {
            const lock = document.createElement('style');
            lock.textContent = '*, *::before, *::after { user-select: none !important; -webkit-user-drag: none !important; cursor: default !important; }';
            document.head.appendChild(lock);

            for (const type of ['selectstart', 'dragstart', 'mousedown', 'dblclick'])
              document.addEventListener(type, e => e.preventDefault(), true);
          }

          function connect(given) {
            handlers = given || {};
            function open() {
              socket = new WebSocket(`ws://${location.host}/ws?slot=${encodeURIComponent(cfg.slot)}&key=${cfg.key}${cfg.style ? '&style=' + encodeURIComponent(cfg.style) : ''}`);
              socket.onopen = () => {
                while (fileQueue.length) socket.send(fileQueue.shift());
                while (siteQueue.length) socket.send(siteQueue.shift());
                while (callQueue.length) socket.send(callQueue.shift());
                if (pendingStore !== undefined) {
                  socket.send(JSON.stringify({ cmd: 'store', value: pendingStore }));
                  pendingStore = undefined;
                }
              };

              socket.onmessage = event => {
                let payload;
                try { payload = JSON.parse(event.data); } catch (e) { return; }
                if (!payload) return;

                // A feed's new state, or an event: only ever the ones this widget uses.
                if (payload.feed) {
                  feeds[payload.feed] = payload.data;
                  deliver(payload.feed, payload.data);
                  return;
                }
                if (payload.event) {
                  deliver(payload.event, payload.data);
                  return;
                }
                if (payload.files) {
                  const waiting = fileAsks[payload.files.id];
                  delete fileAsks[payload.files.id];
                  if (!waiting) return;
                  if (payload.files.ok) waiting.resolve(payload.files.result);
                  else waiting.reject(new Error(payload.files.error || 'failed'));
                  return;
                }
                if (payload.site) {
                  const waiting = siteAsks[payload.site.id];
                  delete siteAsks[payload.site.id];
                  if (waiting) waiting(payload.site);
                  return;
                }
                if (payload.call) {
                  const waiting = callAsks[payload.call.id];
                  delete callAsks[payload.call.id];
                  if (!waiting) return;
                  if (payload.call.ok) waiting.resolve(payload.call.result);
                  else waiting.reject(new Error(payload.call.error || 'failed'));
                  return;
                }
                if (payload.linkpreview) {
                  const waiting = previews[payload.linkpreview.url] || [];
                  delete previews[payload.linkpreview.url];
                  for (const resolve of waiting) resolve(payload.linkpreview);
                  return;
                }

                // Served by an earlier run of the Hub: OBS keeps the page open across a restart, and it would
                // go on running that Hub's copy of this script. Start over with the new one.
                if (payload.build && cfg.build && payload.build !== cfg.build) {
                  location.reload();
                  return;
                }

                // This page's own profile: "timer" for the default one, "timer/brb" for another.
                const mine = payload.packs && payload.packs[cfg.slot];

                // Updated, or removed and put back: start over as what is installed now. A profile that
                // was deleted is simply left as it last was.
                // The revision is the widget's files: replaced with the same version number, an open
                // page still starts over rather than running its old code.
                if (!mine || mine.version !== cfg.version || mine.revision !== cfg.revision) {
                  // The whole widget gone (removed, or a premium one locked): the page goes blank, as a
                  // reload finds nothing to serve.
                  const gone = payload.packs && !Object.keys(payload.packs).some(k => k === cfg.widget || k.startsWith(cfg.widget + '/'));
                  if (mine || gone) location.reload();
                  return;
                }

                // The volume moved: sounds playing now follow it.
                if (typeof payload.volume === 'number' && payload.volume !== master) {
                  master = payload.volume;
                  for (const s of sounds) s.audio.volume = gain(s.volume);
                }

                if (payload.language && payload.language !== lang) {
                  lang = payload.language;
                  if (handlers.language) handlers.language(lang);
                }

                if (Array.isArray(payload.design)) design = payload.design;
                const nextQuality = ownQuality();
                const requalified = nextQuality !== quality;
                quality = nextQuality;

                if (requalified
                    || JSON.stringify(mine.settings) !== JSON.stringify(settings)
                    || JSON.stringify(mine.changed) !== JSON.stringify(changed)
                    || !!mine.watching !== watching) {
                  settings = mine.settings || {};
                  changed = mine.changed || {};
                  watching = !!mine.watching;
                  if (handlers.settings) handlers.settings(settings, changed);
                }

                // The streamer moved parts (Edit layout's Done here, or on another preview).
                const nextLayout = mine.layout || {};
                if (JSON.stringify(nextLayout) !== JSON.stringify(layout)) {
                  layout = nextLayout;
                  held = null;
                  clearTimeout(heldTimer);
                  queueReport();
                  layoutChanged();
                }
              };

              socket.onclose = () => {
                if (handlers.disconnected) handlers.disconnected();
                setTimeout(open, 2000);
              };

              socket.onerror = () => socket.close();
            }

            open();
          }

          const mediaControl = {
            pause(id) { return call('media.pause', { id: String(id || '') }); },
            play(id) { return call('media.play', { id: String(id || '') }); }
          };

          window.LANLEVAN = {
            widget: cfg.widget,
            profile: cfg.profile || null,
            style: cfg.style || null,
            preview: !!cfg.preview,
            overlay: !!cfg.overlay,
            get settings() { return settings; },
            get changed() { return changed; },
            get watching() { return watching; },
            get language() { return lang; },
            get quality() { return quality; },
            // The feed as it is, with .pause(id) and .play(id) for a session, with "media:write" (1.7.1).
            get media() { return feeds.media ? Object.assign(Object.create(mediaControl), feeds.media) : null; },
            feed(name) { return feeds[name] === undefined ? null : feeds[name]; },
            on(name, fn) { (listeners[name] = listeners[name] || []).push(fn); },
            get stored() { return feeds.storage === undefined ? null : feeds.storage; },
            store(value) {
              feeds.storage = value;
              // The overlay's copy of a widget never saves: two copies would overwrite each other's data.
              if (cfg.overlay) return;
              if (socket && socket.readyState === WebSocket.OPEN) socket.send(JSON.stringify({ cmd: 'store', value }));
              else pendingStore = value;
            },
            play(url, volume) {
              if (!url) return null;
              const audio = new Audio(url);
              // Its own volume, 0-1, times the app's (settings); kept while it plays so a change reaches it.
              const sound = { audio, volume: Math.max(0, Math.min(1, volume == null ? 1 : volume)) };
              audio.volume = gain(sound.volume);
              sounds.add(sound);
              const done = () => sounds.delete(sound);
              audio.addEventListener('ended', done);
              audio.addEventListener('error', done);
              audio.play().catch(done);
              return audio;
            },
            // One of the widget's own settings it lists in "writes": saved, and sent to every page and the
            // dock as if the streamer had changed it. A promise of { key, value } (the value as kept).
            set(key, value) { return call('settings.set', { key, value }); },
            // The buttons of one of the widget's "choice" settings with "live": true, after its own: the apps
            // open now, say. choices: [{ value, label }] or plain values; drawn in the Widgets tab and on the
            // dock until the page gives others. A promise of { changed } (1.7.2).
            choices(key, choices) {
              const list = (choices || []).map(c => (c && typeof c === 'object')
                ? { value: String(c.value == null ? '' : c.value), label: c.label == null ? '' : String(c.label) }
                : { value: String(c), label: '' });
              return call('settings.choices', { key, choices: list });
            },
            // Speech made by a Windows voice, played here so it goes out through OBS, with "speech": a
            // promise of the playing Audio (its "ended" event says when it is done). opts: { voice, rate,
            // pitch, volume } - voice an id, a name or a language ("ru"); with none, the text's alphabet picks.
            speak(text, opts) {
              opts = opts || {};
              return call('speech.say', { text: String(text || ''), voice: opts.voice, rate: opts.rate, pitch: opts.pitch })
                .then(r => LANLEVAN.play(r.url, opts.volume));
            },
            voices() { return call('speech.voices', {}); },
            // The channel's Twitch blocked terms, with "automod": terms as the streamer wrote them ("*" for
            // any letters), find(text) the ones a text has, clean(text, instead) the text without them.
            // ready is false until Twitch has answered (or with a sign-in from before this was asked for).
            // A chat message AutoMod held and a moderator allowed comes with automod: { reason, category, terms }.
            automod: {
              get ready() { return !!(feeds.automod && feeds.automod.ready); },
              get terms() { return ((feeds.automod && feeds.automod.terms) || []).map(t => t.text); },
              find(text) {
                const re = blockedPattern();
                return re ? (String(text || '').match(re) || []) : [];
              },
              clean(text, instead) {
                const re = blockedPattern();
                text = String(text || '');
                return re ? text.replace(re, instead == null ? '' : String(instead)).replace(/\s{2,}/g, ' ').trim() : text;
              }
            },
            // Twitch channel points rewards: list() with "rewards:read" - every reward on the channel as
            // { id, title, cost, prompt, color, enabled, paused, input, skipQueue, cooldown, maxPerStream,
            // maxPerUser, image, manageable, widget }; the rest with "rewards:write", once the streamer allows
            // it, and only on rewards made for widgets. A "reward" setting needs none of this.
            rewards: {
              list() { return call('rewards.list', {}); },
              create(reward) { return call('rewards.create', reward || {}); },
              update(id, changes) { return call('rewards.update', Object.assign({}, changes || {}, { id: String(id || '') })); },
              remove(id) { return call('rewards.delete', { id: String(id || '') }); },
              settle(reward, redemption, refund) { return call('rewards.settle', { reward: String(reward || ''), redemption: String(redemption || ''), refund: !!refund }); }
            },
            // The streamer's chat, with "chat:write" once the streamer allows it: { sent }.
            chat: {
              send(text) { return call('chat.send', { text: String(text || '') }); }
            },
            // Twitch timeouts and VIP for a while, with "moderation:write" once the streamer allows it.
            moderation: {
              timeout(user, seconds, reason) { return call('moderation.timeout', { user: String(user || ''), seconds: Math.round(Number(seconds) || 0), reason: reason == null ? null : String(reason) }); },
              vip(user, seconds, name) { return call('moderation.vip', { user: String(user || ''), seconds: Math.round(Number(seconds) || 0), name: name == null ? null : String(name) }); }
            },
            // OBS, with "obs" (see it) or "obs:write" (also switch scenes, show and hide sources).
            obs: {
              get state() { return feeds.obs || null; },
              scene(name) { return call('obs.scene', { scene: String(name || '') }); },
              source(source, visible, scene) { return call('obs.source', { source: String(source || ''), visible: !!visible, scene }); }
            },
            // A message to every widget that uses "bus", this one included: { widget, profile, name, data, at }.
            emit(name, data) { return call('bus.emit', { name: String(name || ''), data: data === undefined ? null : data }); },
            // An "image" or "sound" setting's value as a link: a file the streamer picked, or one of the widget's own.
            // A chat link's preview, for widgets that use "livechat": { url, title, description, site, image },
            // title null when the page had none. Not named "preview", which is the flag above - an object's
            // later key replaces an earlier one, and the flag would always read as a (truthy) function. Only links said in chat - a "link" part's url - get one,
            // and only on well-known sites or the domains in `trust` (the streamer's own list).
            linkPreview(url, trust) {
              return new Promise(resolve => {
                if (!socket || socket.readyState !== WebSocket.OPEN) { resolve(null); return; }
                const first = !previews[url];
                (previews[url] = previews[url] || []).push(resolve);
                if (first) socket.send(JSON.stringify({ cmd: 'preview', url, trust: trust || [] }));
                // A link the Hub will not preview is never answered.
                setTimeout(() => {
                  const waiting = previews[url];
                  if (!waiting || !waiting.includes(resolve)) return;
                  waiting.splice(waiting.indexOf(resolve), 1);
                  if (!waiting.length) delete previews[url];
                  resolve(null);
                }, 12000);
              });
            },
            // Reading files, for widgets that use "files" (WIDGETS.md): ones picked in "file" settings, and
            // anything in the folders the widget lists once the streamer allowed them (LANLEVAN.files.folders).
            files: (function () {
              function ask(op, path, names) {
                return new Promise((resolve, reject) => {
                  const id = ++fileId;
                  fileAsks[id] = { resolve, reject };
                  const text = JSON.stringify({ cmd: 'files', id, op, path: path || '', names: names || [] });
                  if (socket && socket.readyState === WebSocket.OPEN) socket.send(text);
                  else fileQueue.push(text);
                  setTimeout(() => {
                    if (!fileAsks[id]) return;
                    delete fileAsks[id];
                    reject(new Error('timeout'));
                  }, 60000);
                });
              }
              function bytes(b64) {
                if (b64 == null) return null;
                const s = atob(b64), out = new Uint8Array(s.length);
                for (let i = 0; i < s.length; i++) out[i] = s.charCodeAt(i);
                return out;
              }
              return {
                get folders() { return (cfg.folders || []).slice(); },
                list: path => ask('list', path).then(r => r.items),
                // A file over 32 MB comes in parts (1.8.0 Hub), each one answer on the socket; older Hubs
                // answer the first ask with the whole file and no size, which ends it there.
                read: async path => {
                  const PART = 32 * 1024 * 1024;
                  const first = await ask('read', path, ['0', String(PART)]);
                  if (first.missing) return null;
                  const head = bytes(first.data);
                  if (!(first.size > head.length)) return head;
                  const out = new Uint8Array(first.size);
                  out.set(head, 0);
                  for (let at = head.length; at < first.size; ) {
                    const part = bytes((await ask('read', path, [String(at), String(PART)])).data);
                    if (!part.length) throw new Error('read-failed');
                    out.set(part, at);
                    at += part.length;
                  }
                  return out;
                },
                entries: path => ask('entries', path).then(r => r.missing ? null : r.entries),
                unzip: (path, names) => ask('unzip', path, names).then(r => {
                  if (r.missing) return null;
                  const out = {};
                  for (const name in r.entries) out[name] = bytes(r.entries[name]);
                  return out;
                })
              };
            })(),
            // Data from the site for the linked account, for widgets that use "site" (WIDGETS.md): a source
            // the site offers and its arguments. Never rejects: { state, data, stale, at }, state "ok" or
            // why not. Answers are shared and kept a while by the Hub, so asking once a minute is fine.
            site(source, args) {
              return new Promise(resolve => {
                const id = ++siteId;
                siteAsks[id] = answer => { delete answer.id; resolve(answer); };
                const text = JSON.stringify({ cmd: 'site', id, source: String(source || ''), args: args || {} });
                if (socket && socket.readyState === WebSocket.OPEN) socket.send(text);
                else siteQueue.push(text);
                // Not answered (the socket closed meanwhile): the widget's next ask will be.
                setTimeout(() => {
                  if (!siteAsks[id]) return;
                  delete siteAsks[id];
                  resolve({ state: 'failed', data: null, stale: false, at: Date.now() });
                }, 45000);
              });
            },
            call,
            fetch: fetchVia,
            t,
            allowed(permission) { return granted.has(permission); },
            // Lanlevan's effects, with "effects:read" (see, as feeds) or "effects:write" (also fire and stop).
            effects: {
              get list() { return (feeds.effects && feeds.effects.effects) || []; },
              get targets() { return (feeds.effects && feeds.effects.targets) || []; },
              get running() { return feeds['effects-running'] || []; },
              get log() { return feeds['effects-log'] || []; },
              fire(effect, target, opts) { return call('effects.fire', Object.assign({ effect, target }, opts || {})); },
              stop() { return call('effects.stop', {}); }
            },
            // The chat vote, with "votes:read" (see it) or "votes:write" (also start and cancel).
            votes: {
              get state() { return feeds.vote || null; },
              start() { return call('votes.start', {}); },
              cancel() { return call('votes.cancel', {}); }
            },
            // The trigger switches, with "triggers:read" or "triggers:write".
            triggers: {
              get state() { return feeds.triggers || null; },
              set(which, on) { return call('triggers.set', { which, on: !!on }); }
            },
            // The parts the streamer may move and resize, for widgets that list "parts" (1.8.0):
            // place(id, w, h, x, y) gives { x, y, w, h, scale }; hide(id) when a part is not drawn;
            // editing is true while the preview's Edit layout is open, to draw empty parts with sample content.
            // LANLEVAN.on('layout', fn) hears any change (a canvas drawn every frame needs none).
            layout: {
              place,
              hide,
              get editing() { return editing; }
            },
            // The preview's mouse, for widgets with "previewPointer" (1.8.0): LANLEVAN.on('pointer', fn) hears
            // where it is; cursor('grab' | 'grabbing' | 'pointer') claims the spot under it, '' gives it back.
            // Only the Hub's preview has a mouse to give: anywhere else nothing comes and this does nothing.
            pointer: {
              cursor: pointerCursor
            },
            file(name) { return !name ? '' : /^[0-9a-f]{16}\.[a-z0-9]{2,9}$/.test(name) ? '/files/' + name : name; },
            // A donation's alert has been played, for widgets that use "donations": it is not sent again
            // when the Hub reconnects. A test alert (id null) needs none.
            donationShown(id) {
              if (!id || !socket || socket.readyState !== WebSocket.OPEN) return;
              socket.send(JSON.stringify({ cmd: 'donationShown', id: String(id) }));
            },
            rgba, mix, fontStack, gradient, connect
          };
        })();
        """;

    /// <summary>
    /// Returns the page text with the script in place. The script embeds this config, slot and key
    /// included, so the result belongs to that one page and profile. Serialization uses the options
    /// StyleLibrary.Json supplies, so the property names the script reads, such as slot, key,
    /// settings, feeds, layout, design and granted, come out in whatever form those options give
    /// them.
    /// </summary>
    public static string Inject(string html, object config)
    {
        // Replace swaps the marker, together with its trailing empty object, for the serialized
        // config, so cfg becomes that object as a JavaScript literal. Only that exact text is
        // matched: if the spacing or the marker inside Source changes, nothing is replaced and the
        // page runs with an empty cfg. It then has no slot or key for its socket and no settings.
        // The newlines put the script on lines of its own in the served markup.
        var script = "<script>\n" + Source.Replace("/*__LANLEVAN__*/{}", System.Text.Json.JsonSerializer.Serialize(config, Lanlevan.Hub.Widget.Styles.StyleLibrary.Json)) + "\n</script>\n";

        // The search ignores case, so <HEAD> and <Head> match as well. Only the bare tag is
        // searched for, so a head tag written with attributes is not found and the script goes in
        // front of the whole page instead. The first match in the text is the one used.
        int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);

        // Inserting right after the opening tag puts the script ahead of everything else in the
        // head, so window.LANLEVAN and its helpers exist before any of the widget's own scripts
        // run. Example: for "<html><head><title>" head is 6, and the script goes in at 6 + 6 = 12,
        // just before <title>. With no head tag found, the script is prepended to the entire text,
        // which still makes it the first script on the page.
        return head < 0 ? script + html : html.Insert(head + "<head>".Length, "\n" + script);
    }
}

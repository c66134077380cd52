/*
 * Holds the whole preview page as one HTML string with inline CSS and script. The page is set up
 * only by its query string (src, w, h, hint, light, hl, parts, pointer) and by the host-callable
 * setLight, setAccent and setSize. The script keeps one view state, x, y and scale, which apply()
 * writes to the frame's transform before it redraws the edit marks. The framed page and this
 * script talk by postMessage: the page reports its part boxes and layout, and it receives drafts,
 * pointer events and a held layout. Done also posts the kept layout to WebView2 as
 * 'lanlevan:layout:' plus JSON.
 */
namespace Lanlevan.Hub.Widget;

/// <summary>The page a desktop widget's preview is shown in. The widget's own source is loaded in
/// a frame, so its CSS animations run and its own layout is used, as they are on the desktop.
///
/// The frame has the source's exact size. You zoom the Hub's view of it with the scroll wheel,
/// about the point under the mouse, and drag to pan. A double-click fits the whole source to the
/// box again.
///
/// When the page lists parts, Edit layout lets you move them (with snapping to the margins and
/// the centre), resize them by their corner grip and nudge them with the arrow keys. Done hands
/// the layout to the Hub; Esc or Cancel drops it.
///
/// A widget.json "previewPointer" hands the box's own mouse to the page: where the mouse is goes
/// into the frame as a Hub message, and the page may answer with a cursor (grab / grabbing /
/// pointer) for the spot it is over. A press on such a spot is the page's, until it is let go.</summary>
internal static class PreviewViewer
{
    /// <summary>
    /// Source pixels map to the screen as x + px * scale. A wheel step of deltaY 100 multiplies
    /// scale by exp(-0.15), about 0.86, clamped to 0.05–8. With the pointer at 200, x at 100 and
    /// scale going from 1 to 2, x becomes 0, so source pixel 100 stays under the pointer. A place
    /// is kept from the nearer edge as a fraction. In a 400-wide source, a box at x 300 with width
    /// 50 has its centre at 325, so it gets 'r' and (400 - 300 - 50) / 400 = 0.125.
    /// </summary>
    public const string Html =
"<!doctype html>\n" +
"<html>\n" +
"<head>\n" +
"<meta charset=\"utf-8\">\n" +
"<style>\n" +
"  html, body { margin: 0; width: 100%; height: 100%; overflow: hidden; background: #101010; }\n" +
"  #frame {\n" +
"    position: absolute; left: 0; top: 0; border: 0; transform-origin: 0 0;\n" +
"    background: transparent;\n" +
"    /* The source's edge, faintly, so its size reads against the dark box. */\n" +
"    outline: 1px dashed rgba(255, 255, 255, 0.12);\n" +
"  }\n" +
"  #catch { position: absolute; inset: 0; cursor: grab; }\n" +
"  #catch.moving { cursor: grabbing; }\n" +
"  #catch.part { cursor: move; }\n" +
"  #catch.size { cursor: nwse-resize; }\n" +
"  #hint {\n" +
"    position: absolute; right: 8px; bottom: 6px; pointer-events: none;\n" +
"    font: 11px \"Segoe UI\", sans-serif; color: rgba(255, 255, 255, 0.35);\n" +
"    transition: opacity 400ms ease;\n" +
"  }\n" +
"  body.editing #hint { opacity: 1 !important; color: rgba(255, 255, 255, 0.6); }\n" +
"\n" +
"  /* Edit layout, in the theme's highlight colour (setAccent). */\n" +
"  :root { --hl: #63e3d6; --hl-ink: #0b1716; }\n" +
"  #marks { position: absolute; inset: 0; pointer-events: none; overflow: hidden; }\n" +
"  .part { position: absolute; box-sizing: border-box; border: 1.5px dashed var(--hl); border-radius: 3px; }\n" +
"  .part.on { border-style: solid; background: color-mix(in srgb, var(--hl) 10%, transparent); }\n" +
"  .part .name {\n" +
"    position: absolute; left: -1.5px; bottom: 100%; margin-bottom: 3px; white-space: nowrap;\n" +
"    font: 600 11px \"Segoe UI\", sans-serif; color: var(--hl-ink); background: var(--hl);\n" +
"    padding: 1px 6px 2px; border-radius: 4px;\n" +
"  }\n" +
"  .part.low .name { bottom: auto; top: 100%; margin: 3px 0 0; }\n" +
"  .part .grip {\n" +
"    position: absolute; right: -6px; bottom: -6px; width: 10px; height: 10px; box-sizing: border-box;\n" +
"    background: #fff; border: 1.5px solid var(--hl); border-radius: 2px;\n" +
"  }\n" +
"  .guide { position: absolute; background: #ff5fb0; }\n" +
"  #bar {\n" +
"    position: absolute; left: 8px; top: 8px; display: none; gap: 6px;\n" +
"    font: 600 12px \"Segoe UI\", sans-serif;\n" +
"  }\n" +
"  #bar.shown { display: flex; }\n" +
"  #bar button {\n" +
"    font: inherit; color: #fff; background: rgba(30, 30, 30, 0.85); border: 1px solid rgba(255, 255, 255, 0.18);\n" +
"    border-radius: 6px; padding: 4px 10px; cursor: pointer;\n" +
"  }\n" +
"  #bar button:hover { background: rgba(60, 60, 60, 0.9); }\n" +
"  #bar button.main { color: var(--hl-ink); background: var(--hl); border-color: var(--hl); }\n" +
"  #bar button.main:hover { background: color-mix(in srgb, var(--hl) 80%, #fff); }\n" +
"  #bar .edit { display: none; }\n" +
"  body.editing #bar .edit { display: inline-block; }\n" +
"  body.editing #bar .open { display: none; }\n" +
"\n" +
"  /* The Hub's white theme: the box around the source goes light with the window, but the\n" +
"     source itself stays on dark - it is drawn over a stream, and most widgets write in\n" +
"     white, which a white box would swallow. */\n" +
"  body.light { background: #e4e4e4; }\n" +
"  body.light #frame { background: #101010; outline-color: rgba(0, 0, 0, 0.18); }\n" +
"  body.light #hint { color: rgba(0, 0, 0, 0.45); }\n" +
"  body.light.editing #hint { color: rgba(0, 0, 0, 0.7); }\n" +
"  body.light #bar button:not(.main) { color: #222; background: rgba(255, 255, 255, 0.92); border-color: rgba(0, 0, 0, 0.2); }\n" +
"  body.light #bar button:not(.main):hover { background: #fff; }\n" +
"</style>\n" +
"</head>\n" +
"<body>\n" +
"<iframe id=\"frame\" allow=\"autoplay *; encrypted-media *; fullscreen *\"></iframe>\n" +
"<div id=\"catch\"></div>\n" +
"<div id=\"marks\"></div>\n" +
"<div id=\"hint\"></div>\n" +
"<div id=\"bar\">\n" +
"  <button class=\"open\" id=\"open\"></button>\n" +
"  <button class=\"edit main\" id=\"done\"></button>\n" +
"  <button class=\"edit\" id=\"cancel\"></button>\n" +
"  <button class=\"edit\" id=\"reset\"></button>\n" +
"</div>\n" +
"<script>\n" +
"const q = new URLSearchParams(location.search);\n" +
"const frame = document.getElementById('frame');\n" +
"const catcher = document.getElementById('catch');\n" +
"const hint = document.getElementById('hint');\n" +
"const marks = document.getElementById('marks');\n" +
"const bar = document.getElementById('bar');\n" +
"\n" +
"let w = +q.get('w') || 420, h = +q.get('h') || 560;\n" +
"let scale = 1, x = 0, y = 0;\n" +
"let fitted = true;   // follows the box until the streamer zooms or moves it\n" +
"\n" +
"const zoomHint = q.get('hint') || '';\n" +
"hint.textContent = zoomHint;\n" +
"document.body.classList.toggle('light', q.get('light') === '1');\n" +
"\n" +
"// Called by the Hub when its theme changes, without reloading the preview.\n" +
"window.setLight = on => document.body.classList.toggle('light', !!on);\n" +
"\n" +
"// The highlight as six hex digits; the text on it is dark or white, whichever reads.\n" +
"window.setAccent = hex => {\n" +
"  if (!/^[0-9a-f]{6}$/i.test(hex || '')) return;\n" +
"  const n = parseInt(hex, 16);\n" +
"  const bright = 0.299 * (n >> 16) + 0.587 * (n >> 8 & 255) + 0.114 * (n & 255) > 140;\n" +
"  document.documentElement.style.setProperty('--hl', '#' + hex);\n" +
"  document.documentElement.style.setProperty('--hl-ink', bright ? '#0b1716' : '#ffffff');\n" +
"};\n" +
"window.setAccent(q.get('hl'));\n" +
"frame.src = q.get('src');\n" +
"\n" +
"function apply() {\n" +
"  frame.style.width = w + 'px';\n" +
"  frame.style.height = h + 'px';\n" +
"  frame.style.transform = `translate(${x}px, ${y}px) scale(${scale})`;\n" +
"  drawMarks();\n" +
"}\n" +
"\n" +
"// The whole source, centred, with a little room around it.\n" +
"function fit() {\n" +
"  const pad = 8;\n" +
"  scale = Math.min((innerWidth - pad * 2) / w, (innerHeight - pad * 2) / h);\n" +
"  x = (innerWidth - w * scale) / 2;\n" +
"  y = (innerHeight - h * scale) / 2;\n" +
"  fitted = true;\n" +
"  apply();\n" +
"}\n" +
"\n" +
"// Called by the Hub when a setting changes the source size.\n" +
"window.setSize = (width, height) => {\n" +
"  w = width; h = height;\n" +
"  if (fitted) fit(); else apply();\n" +
"};\n" +
"\n" +
"addEventListener('resize', () => { if (fitted) fit(); else drawMarks(); });\n" +
"\n" +
"catcher.addEventListener('wheel', e => {\n" +
"  e.preventDefault();\n" +
"  const next = Math.max(0.05, Math.min(8, scale * Math.exp(-e.deltaY * 0.0015)));\n" +
"  // About the pointer: the spot under it stays under it.\n" +
"  x = e.clientX - (e.clientX - x) * next / scale;\n" +
"  y = e.clientY - (e.clientY - y) * next / scale;\n" +
"  scale = next;\n" +
"  fitted = false;\n" +
"  if (!editing) hint.style.opacity = 0;\n" +
"  apply();\n" +
"  // The source moved under the mouse: the page hears where it now is.\n" +
"  if (!editing) pointerMoved(e);\n" +
"}, { passive: false });\n" +
"\n" +
"// ---- Edit layout ---------------------------------------------------------------------\n" +
"// Everything here is in the source's own pixels; the screen is x + px * scale.\n" +
"\n" +
"let setup = null;\n" +
"try { setup = JSON.parse(q.get('parts') || 'null'); } catch (e) { setup = null; }\n" +
"const parts = (setup && Array.isArray(setup.parts) ? setup.parts : []).filter(p => p && p.id);\n" +
"const text = (setup && setup.t) || {};\n" +
"const MIN = 0.6, MAX = 2;\n" +
"\n" +
"let editing = false;\n" +
"let boxes = {};      // where the page last drew each part\n" +
"let saved = {};      // the layout the page has from the Hub\n" +
"let draft = {};      // the places tried while editing\n" +
"let selected = null;\n" +
"let guides = [];     // snap lines to show: { v: true for vertical, at }\n" +
"let act = null;      // a part being moved or resized\n" +
"\n" +
"const within = (v, lo, hi) => Math.max(lo, Math.min(hi, v));\n" +
"const copy = o => JSON.parse(JSON.stringify(o || {}));\n" +
"const toFrame = msg => { try { frame.contentWindow.postMessage(msg, '*'); } catch (e) { } };\n" +
"const margin = () => Math.round(Math.min(w, h) * 0.015);\n" +
"\n" +
"if (parts.length) {\n" +
"  bar.classList.add('shown');\n" +
"  document.getElementById('open').textContent = text.edit || 'Edit layout';\n" +
"  document.getElementById('done').textContent = text.done || 'Done';\n" +
"  document.getElementById('cancel').textContent = text.cancel || 'Cancel';\n" +
"  document.getElementById('reset').textContent = text.reset || 'Reset';\n" +
"}\n" +
"\n" +
"// The page reports where its parts are, and the layout it has.\n" +
"addEventListener('message', e => {\n" +
"  if (e.source !== frame.contentWindow || !e.data || e.data.lanlevan !== 'layout-boxes') return;\n" +
"  boxes = e.data.boxes && typeof e.data.boxes === 'object' ? e.data.boxes : {};\n" +
"  saved = e.data.layout && typeof e.data.layout === 'object' ? e.data.layout : {};\n" +
"  if (!act) drawMarks();\n" +
"});\n" +
"\n" +
"// A page that reloads (an update, a reload by hand) starts again from what it is sent.\n" +
"frame.addEventListener('load', () => { if (editing) send(); });\n" +
"\n" +
"let sendQueued = false;\n" +
"function send() {\n" +
"  if (sendQueued) return;\n" +
"  sendQueued = true;\n" +
"  requestAnimationFrame(() => {\n" +
"    sendQueued = false;\n" +
"    toFrame({ lanlevan: 'layout', editing, draft: editing ? draft : null });\n" +
"  });\n" +
"}\n" +
"\n" +
"function open() {\n" +
"  if (editing || !parts.length) return;\n" +
"  if (pointer) { pointerCancel(); pointerLeft(); }\n" +
"  editing = true;\n" +
"  setPageCursor('');\n" +
"  draft = copy(saved);\n" +
"  selected = parts.find(p => boxes[p.id]) ? parts.find(p => boxes[p.id]).id : parts[0].id;\n" +
"  document.body.classList.add('editing');\n" +
"  hint.textContent = text.hint || '';\n" +
"  hint.style.opacity = 1;\n" +
"  window.focus();\n" +
"  send();\n" +
"  drawMarks();\n" +
"}\n" +
"\n" +
"function close(keep) {\n" +
"  if (!editing) return;\n" +
"  editing = false;\n" +
"  act = null;\n" +
"  guides = [];\n" +
"  document.body.classList.remove('editing');\n" +
"  hint.textContent = zoomHint;\n" +
"  if (keep) {\n" +
"    const layout = copy(draft);\n" +
"    // The page keeps drawing these until the Hub sends them back saved.\n" +
"    toFrame({ lanlevan: 'layout', editing: false, draft: null, hold: layout });\n" +
"    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('lanlevan:layout:' + JSON.stringify(layout));\n" +
"  } else {\n" +
"    toFrame({ lanlevan: 'layout', editing: false, draft: null });\n" +
"  }\n" +
"  catcher.className = '';\n" +
"  drawMarks();\n" +
"}\n" +
"\n" +
"document.getElementById('open').addEventListener('click', open);\n" +
"document.getElementById('done').addEventListener('click', () => close(true));\n" +
"document.getElementById('cancel').addEventListener('click', () => close(false));\n" +
"document.getElementById('reset').addEventListener('click', () => { draft = {}; send(); });\n" +
"for (const b of bar.querySelectorAll('button')) b.addEventListener('mousedown', e => e.stopPropagation());\n" +
"\n" +
"// A part's box as it is drawn now: the one being moved as moved.\n" +
"const boxOf = id => act && act.id === id && act.box ? act.box : boxes[id];\n" +
"\n" +
"// A box in the source as a place to keep: from the nearest corner, or the centre when it\n" +
"// was snapped there (or already kept from it, for a nudge).\n" +
"function toPlace(b, hx, vy) {\n" +
"  const cx = b.x + b.w / 2, cy = b.y + b.h / 2;\n" +
"  const hh = hx || (cx < w / 2 ? 'l' : 'r'), vv = vy || (cy < h / 2 ? 't' : 'b');\n" +
"  const px = hh === 'c' ? (cx - w / 2) / w : hh === 'l' ? b.x / w : (w - b.x - b.w) / w;\n" +
"  const py = vv === 'c' ? (cy - h / 2) / h : vv === 't' ? b.y / h : (h - b.y - b.h) / h;\n" +
"  return { h: hh, v: vv, x: +px.toFixed(5), y: +py.toFixed(5), s: +within(b.s || 1, MIN, MAX).toFixed(3) };\n" +
"}\n" +
"\n" +
"// The part under a point on screen, last listed on top; \"size\" on its corner grip.\n" +
"function hit(cx, cy) {\n" +
"  for (const p of parts.slice().reverse()) {\n" +
"    const b = boxOf(p.id);\n" +
"    if (!b) continue;\n" +
"    const l = x + b.x * scale, t = y + b.y * scale, r = l + b.w * scale, bo = t + b.h * scale;\n" +
"    if (Math.abs(cx - r) <= 9 && Math.abs(cy - bo) <= 9) return { id: p.id, mode: 'size' };\n" +
"  }\n" +
"  for (const p of parts.slice().reverse()) {\n" +
"    const b = boxOf(p.id);\n" +
"    if (!b) continue;\n" +
"    const l = x + b.x * scale, t = y + b.y * scale;\n" +
"    if (cx >= l && cx <= l + b.w * scale && cy >= t && cy <= t + b.h * scale) return { id: p.id, mode: 'move' };\n" +
"  }\n" +
"  return null;\n" +
"}\n" +
"\n" +
"// Snaps one axis: the near edge to the margin, the far edge to the margin, or the centre to\n" +
"// the centre, whichever is within a few screen pixels. Gives [position, 'l'|'c'|'r' or null, guide].\n" +
"function snap(pos, size, total) {\n" +
"  const m = margin(), near = 8 / scale;\n" +
"  const options = [[m, 'l', m], [total - m - size, 'r', total - m], [total / 2 - size / 2, 'c', total / 2]];\n" +
"  let best = null;\n" +
"  for (const o of options) if (Math.abs(pos - o[0]) <= near && (!best || Math.abs(pos - o[0]) < Math.abs(pos - best[0]))) best = o;\n" +
"  return best ? [best[0], best[1], best[2]] : [pos, null, null];\n" +
"}\n" +
"\n" +
"function drawMarks() {\n" +
"  marks.textContent = '';\n" +
"  if (!editing) return;\n" +
"  for (const p of parts) {\n" +
"    const b = boxOf(p.id);\n" +
"    if (!b) continue;\n" +
"    const el = document.createElement('div');\n" +
"    el.className = 'part' + (p.id === selected ? ' on' : '') + (y + b.y * scale < 22 ? ' low' : '');\n" +
"    el.style.left = (x + b.x * scale) + 'px';\n" +
"    el.style.top = (y + b.y * scale) + 'px';\n" +
"    el.style.width = Math.max(4, b.w * scale) + 'px';\n" +
"    el.style.height = Math.max(4, b.h * scale) + 'px';\n" +
"    const name = document.createElement('div');\n" +
"    name.className = 'name';\n" +
"    const size = act && act.id === p.id && act.mode === 'size' ? ' - ' + Math.round((b.s || 1) * 100) + '%' : '';\n" +
"    name.textContent = (p.name || p.id) + size;\n" +
"    el.appendChild(name);\n" +
"    const grip = document.createElement('div');\n" +
"    grip.className = 'grip';\n" +
"    el.appendChild(grip);\n" +
"    marks.appendChild(el);\n" +
"  }\n" +
"  for (const g of guides) {\n" +
"    const el = document.createElement('div');\n" +
"    el.className = 'guide';\n" +
"    if (g.v) { el.style.left = (x + g.at * scale - 0.5) + 'px'; el.style.top = y + 'px'; el.style.width = '1px'; el.style.height = h * scale + 'px'; }\n" +
"    else { el.style.top = (y + g.at * scale - 0.5) + 'px'; el.style.left = x + 'px'; el.style.height = '1px'; el.style.width = w * scale + 'px'; }\n" +
"    marks.appendChild(el);\n" +
"  }\n" +
"}\n" +
"\n" +
"// ---- The page's own mouse (widget.json \"previewPointer\") -----------------------------\n" +
"// Where the mouse is goes into the frame in the source's pixels. The page answers with a\n" +
"// cursor for the spot under it; a press on such a spot is the page's (down, move, up).\n" +
"\n" +
"const pointer = q.get('pointer') === '1';\n" +
"const CURSORS = ['grab', 'grabbing', 'pointer'];\n" +
"let pageCursor = '';      // the cursor the page asked for, for the spot under the mouse\n" +
"let pagePress = false;    // a press that went to the page, until it is let go\n" +
"let pointerOut = true;    // the mouse is off the source (or the preview)\n" +
"let pendingMove = null;   // the latest move, sent at most once a frame\n" +
"\n" +
"const toSource = e => ({ x: +((e.clientX - x) / scale).toFixed(1), y: +((e.clientY - y) / scale).toFixed(1) });\n" +
"\n" +
"function tell(type, at) {\n" +
"  toFrame({ lanlevan: 'pointer', type, x: at ? at.x : null, y: at ? at.y : null, down: pagePress });\n" +
"}\n" +
"\n" +
"function setPageCursor(c) {\n" +
"  pageCursor = CURSORS.includes(c) ? c : '';\n" +
"  catcher.style.cursor = !editing && pageCursor ? pageCursor : '';\n" +
"}\n" +
"\n" +
"function pointerMoved(e) {\n" +
"  if (!pointer || editing || drag) return;\n" +
"  const at = toSource(e);\n" +
"  if (!pagePress && (at.x < 0 || at.y < 0 || at.x > w || at.y > h)) { pointerLeft(); return; }\n" +
"  pointerOut = false;\n" +
"  const queued = pendingMove;\n" +
"  pendingMove = at;\n" +
"  if (queued) return;\n" +
"  requestAnimationFrame(() => {\n" +
"    const move = pendingMove;\n" +
"    pendingMove = null;\n" +
"    if (move && !pointerOut) tell('move', move);\n" +
"  });\n" +
"}\n" +
"\n" +
"function pointerLeft() {\n" +
"  if (!pointer || pointerOut || pagePress) return;\n" +
"  pointerOut = true;\n" +
"  pendingMove = null;\n" +
"  setPageCursor('');\n" +
"  tell('leave');\n" +
"}\n" +
"\n" +
"// A press the page had, ended without a let-go here (Edit layout opened, the window left).\n" +
"function pointerCancel() {\n" +
"  if (!pagePress) return;\n" +
"  pagePress = false;\n" +
"  pendingMove = null;\n" +
"  tell('cancel');\n" +
"  pointerLeft();\n" +
"}\n" +
"\n" +
"if (pointer) {\n" +
"  addEventListener('message', e => {\n" +
"    if (e.source !== frame.contentWindow || !e.data || e.data.lanlevan !== 'pointer-cursor') return;\n" +
"    if (pointerOut && !pagePress) return;\n" +
"    setPageCursor(String(e.data.cursor || ''));\n" +
"  });\n" +
"  frame.addEventListener('load', () => { pagePress = false; pointerOut = true; setPageCursor(''); });\n" +
"  catcher.addEventListener('mouseleave', pointerLeft);\n" +
"  addEventListener('blur', pointerCancel);\n" +
"}\n" +
"\n" +
"// ---- The mouse -----------------------------------------------------------------------\n" +
"\n" +
"let drag = null;\n" +
"\n" +
"catcher.addEventListener('mousedown', e => {\n" +
"  if (e.button !== 0 && e.button !== 1) return;\n" +
"  e.preventDefault();   // the middle button would otherwise start autoscroll\n" +
"  window.focus();\n" +
"  if (pointer && !editing && e.button === 0 && pageCursor) {\n" +
"    pagePress = true;\n" +
"    pendingMove = null;\n" +
"    tell('down', toSource(e));\n" +
"    return;\n" +
"  }\n" +
"  const on = editing && e.button === 0 ? hit(e.clientX, e.clientY) : null;\n" +
"  if (on) {\n" +
"    selected = on.id;\n" +
"    const b = Object.assign({ s: 1 }, boxes[on.id]);\n" +
"    act = { id: on.id, mode: on.mode, mx: e.clientX, my: e.clientY, start: b, box: Object.assign({}, b) };\n" +
"    drawMarks();\n" +
"    return;\n" +
"  }\n" +
"  drag = { mx: e.clientX, my: e.clientY, x, y };\n" +
"  catcher.classList.add('moving');\n" +
"});\n" +
"\n" +
"addEventListener('mousemove', e => {\n" +
"  if (pagePress) { pointerMoved(e); return; }\n" +
"  if (act) { moveAct(e); return; }\n" +
"  if (!drag && !editing) pointerMoved(e);\n" +
"  if (editing && !drag) {\n" +
"    const on = hit(e.clientX, e.clientY);\n" +
"    catcher.className = on ? (on.mode === 'size' ? 'size' : 'part') : '';\n" +
"  }\n" +
"  if (!drag) return;\n" +
"  x = drag.x + e.clientX - drag.mx;\n" +
"  y = drag.y + e.clientY - drag.my;\n" +
"  fitted = false;\n" +
"  if (!editing) hint.style.opacity = 0;\n" +
"  apply();\n" +
"});\n" +
"\n" +
"function moveAct(e) {\n" +
"  const s0 = act.start, dx = (e.clientX - act.mx) / scale, dy = (e.clientY - act.my) / scale;\n" +
"  guides = [];\n" +
"  if (act.mode === 'move') {\n" +
"    let nx = s0.x + dx, ny = s0.y + dy;\n" +
"    const sx = snap(nx, s0.w, w), sy = snap(ny, s0.h, h);\n" +
"    nx = within(sx[0], 0, Math.max(0, w - s0.w));\n" +
"    ny = within(sy[0], 0, Math.max(0, h - s0.h));\n" +
"    if (sx[2] !== null) guides.push({ v: true, at: sx[2] });\n" +
"    if (sy[2] !== null) guides.push({ v: false, at: sy[2] });\n" +
"    act.box = { x: nx, y: ny, w: s0.w, h: s0.h, s: s0.s };\n" +
"    // Snapped to the centre: kept from the centre. Otherwise from the nearest corner.\n" +
"    draft[act.id] = toPlace(act.box, sx[1] === 'c' ? 'c' : null, sy[1] === 'c' ? 'c' : null);\n" +
"  } else {\n" +
"    // The corner grip: the top left stays, the size follows the pointer along the diagonal.\n" +
"    const bw = s0.w / (s0.s || 1), bh = s0.h / (s0.s || 1);\n" +
"    const px = s0.w + dx, py = s0.h + dy;\n" +
"    let s = (px * bw + py * bh) / (bw * bw + bh * bh);\n" +
"    s = Math.min(s, (w - s0.x) / bw, (h - s0.y) / bh);\n" +
"    s = within(s, MIN, MAX);\n" +
"    act.box = { x: s0.x, y: s0.y, w: bw * s, h: bh * s, s };\n" +
"    draft[act.id] = toPlace(act.box);\n" +
"  }\n" +
"  send();\n" +
"  drawMarks();\n" +
"}\n" +
"\n" +
"addEventListener('mouseup', e => {\n" +
"  if (pagePress) {\n" +
"    pagePress = false;\n" +
"    pendingMove = null;\n" +
"    tell('up', toSource(e));\n" +
"    return;\n" +
"  }\n" +
"  drag = null;\n" +
"  catcher.classList.remove('moving');\n" +
"  if (act) { act = null; guides = []; drawMarks(); }\n" +
"});\n" +
"catcher.addEventListener('dblclick', e => {\n" +
"  if (pointer && !editing && pageCursor) return;   // the page's spot: not a \"fit\"\n" +
"  if (!editing || !hit(e.clientX, e.clientY)) fit();\n" +
"});\n" +
"catcher.addEventListener('auxclick', e => e.preventDefault());\n" +
"\n" +
"// ---- The keys: arrows nudge the chosen part (Shift further), Esc cancels ------------------\n" +
"\n" +
"addEventListener('keydown', e => {\n" +
"  if (!editing) return;\n" +
"  if (e.key === 'Escape') { e.preventDefault(); close(false); return; }\n" +
"  const step = { ArrowLeft: [-1, 0], ArrowRight: [1, 0], ArrowUp: [0, -1], ArrowDown: [0, 1] }[e.key];\n" +
"  if (!step || !selected || !boxes[selected]) return;\n" +
"  e.preventDefault();\n" +
"  const by = e.shiftKey ? 10 : 1, b = Object.assign({ s: 1 }, boxes[selected]);\n" +
"  b.x = within(b.x + step[0] * by, 0, Math.max(0, w - b.w));\n" +
"  b.y = within(b.y + step[1] * by, 0, Math.max(0, h - b.h));\n" +
"  const was = draft[selected];\n" +
"  // A nudge keeps the part kept from where it was.\n" +
"  draft[selected] = toPlace(b, was && was.h, was && was.v);\n" +
"  boxes[selected] = b;\n" +
"  send();\n" +
"  drawMarks();\n" +
"});\n" +
"\n" +
"fit();\n" +
"</script>\n" +
"</body>\n" +
"</html>";
}

/*
 * Holds the whole browser dock page (styles, markup and script) as one string for the hub to
 * serve. Once loaded, the script opens a WebSocket to /ws?dock=1 on the host that served it. It
 * treats each message carrying a dock object as the full state: it sets the zoom and theme, then
 * redraws the top bar, stream row, sections, widget controls and effect history, skipping any part
 * whose signature has not changed. Clicks send small JSON commands back over the same socket and
 * redraw at once, relying on the next push to confirm or correct them. A closed socket dims the
 * page and retries every two seconds.
 */
namespace Lanlevan.Hub.Widget;

/// <summary>
/// Only a holder for the page text: nothing here runs on the C# side, and all behaviour lives in
/// the script inside Html.
/// </summary>
internal static class DockPage
{
    /// <summary>
    /// A raw string literal, so the page's quotes, braces and backslashes need no escaping. Inside,
    /// each section's content lives in #parked and is moved rather than recreated, so typed text
    /// and listeners survive a layout change. Dragged section sizes are rescaled to average 1
    /// before being sent: sizes 3 and 1 have a mean of 2 and go out as 1.5 and 0.5. A duration box
    /// reads a bare number as minutes, so "5" is 300 seconds, "1:30" is 90 and "1:00:00" is 3600. A
    /// ban needs two clicks within four seconds, and a clip deletion two within three.
    /// </summary>
    internal const string Html = """
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<title>lanlevan</title>
<style>
  @font-face { font-family: "Huninn"; src: url("/font/huninn.ttf") format("truetype"); }

  * { margin: 0; padding: 0; box-sizing: border-box; }
  html, body { height: 100%; overflow: hidden; }
  body {
    background: #181818; color: #fff;
    font-family: var(--k-font, "Huninn"), "Huninn", "Segoe UI", sans-serif;
    user-select: none;
  }
  svg { display: block; fill: currentColor; }

  /* ---- Top bar, as drawn: logo, "lanlevan.gg", the master switch, the version on the right. ---- */
  /* One row that gives way on a narrow dock: the version goes first, then ".gg", then the logo and
     name shrink, then the name goes - see fitBar. The switch and the globe always stay. */
  .top { position: relative; height: 40px; display: flex; align-items: center; padding: 0 6px 0 5px; }
  .top > * { flex: none; }
  .logo { width: 30px; height: 30px; }
  .brand { margin-left: 5px; font-size: 20px; line-height: 1; white-space: nowrap; }
  .brand .gg { color: rgba(255, 255, 255, 0.05); }
  .version {
    font: 10px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: rgba(255, 255, 255, 0.1);
    line-height: 1; white-space: nowrap;
  }
  .version-row { margin-left: auto; padding-left: 8px; height: 28px; display: flex; align-items: center; }
  .top.f1 .version { display: none; }
  .top.f2 .brand .gg { display: none; }
  .top.f3 .logo { width: 24px; height: 24px; }
  .top.f3 .brand { font-size: 16px; margin-left: 4px; }
  .top.f4 .brand { display: none; }

  /* The relay link's health (the globe), as in the apps' title bars: grey, green, yellow or red. */
  .relay {
    position: relative; width: 28px; height: 28px; margin-right: 6px; border-radius: calc(8px * var(--round, 1));
    color: #6e6e6e; cursor: default;
  }
  .relay svg { position: absolute; left: 6px; top: 6px; width: 16px; height: 16px; }
  .relay.good { color: #3fb950; }
  .relay.unstable { color: #e3b341; }
  .relay.bad { color: #e05252; }
  .relay:hover { background: #242424; }
  .relay .tip {
    display: none; position: absolute; right: 0; top: 32px; z-index: 10; width: max-content; max-width: 240px;
    padding: 6px 8px; border-radius: calc(6px * var(--round, 1)); background: #242424; color: #fff;
    font-size: 12px; line-height: 1.3; white-space: normal;
  }
  .relay:hover .tip { display: block; }

  /* 40 x 20: a #242424 body, a red or green track, a #d9d9d9 knob. */
  .master {
    position: relative; margin-left: 18px; width: 40px; height: 20px;
    background: #242424; border-radius: calc(10px * var(--round, 1)); cursor: pointer;
  }
  .top.f2 .master { margin-left: 10px; }
  .master .track {
    position: absolute; left: 2px; top: 2px; width: 35px; height: 16px; border-radius: calc(10px * var(--round, 1));
    background: #d22828; transition: background 140ms;
  }
  .master .knob {
    position: absolute; left: 2px; top: 2px; width: 16px; height: 16px; border-radius: calc(8px * var(--round, 1));
    background: #d9d9d9; transition: transform 140ms;
  }
  body.armed .master .track { background: #28d228; }
  body.armed .master .knob { transform: translateX(20px); }

  /* ---- One button per kind of trigger, out of the way until the master switch is hovered: then
     they fade in over the stream row, and stay while the pointer is on them. ----
     Off: grey. On: white text and icon. On while the master switch is on: white outline too. */
  .triggers {
    position: absolute; top: 36px; left: 6px; right: 6px; z-index: 15;
    display: flex; justify-content: center; gap: 6px; padding: 5px;
    background: #1c1c1c; border: 1.5px solid #2f2f2f; border-radius: calc(12px * var(--round, 1));
    box-shadow: 0 6px 18px rgba(0, 0, 0, 0.55);
    opacity: 0; transform: translateY(-4px); pointer-events: none;
    transition: opacity 140ms ease-out, transform 140ms ease-out;
  }
  .triggers.show { opacity: 1; transform: none; pointer-events: auto; }
  .trig {
    flex: 1 1 0; min-width: 0; max-width: 90px; height: 30px; padding: 0 6px;
    display: flex; align-items: center; justify-content: center; gap: 6px;
    background: #202020; border: 1.5px solid #2f2f2f; border-radius: calc(10px * var(--round, 1));
    color: #2f2f2f; font-size: 10px; cursor: pointer;
  }
  .trig span { min-width: 0; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .trig svg { flex: none; width: 16px; height: 16px; }
  .triggers.icons .trig span { display: none; }
  .trig.on { color: #fff; }
  body.armed .trig.on { border-color: #fff; }
  .trig:not(.disabled):hover { background: #252525; }
  .trig.disabled { cursor: default; }

  /* ---- The stream at a glance: live or not and for how long, viewers on every platform, and a warning sign
     with the list on hover. On a narrow dock the clock goes first, then the word. ---- */
  .status {
    position: absolute; top: 40px; left: 6px; right: 6px; height: 34px;
    display: grid; grid-template-columns: repeat(4, minmax(0, 1fr)); align-items: center; gap: 2px; padding: 0 4px;
    background: #202020; border-radius: calc(10px * var(--round, 1)); font-size: 12px; color: #9f9f9f; white-space: nowrap;
  }
  .status > * { display: flex; align-items: center; justify-content: center; gap: 6px; min-width: 0; }
  .status .dot { flex: none; width: 9px; height: 9px; border-radius: 50%; background: #5a5a5a; }
  body.live .status .dot { background: #e91916; box-shadow: 0 0 0 3px rgba(233, 25, 22, 0.18); }
  body.live .status .onair { color: #fff; }
  .status .uptime { font: 11px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: #9f9f9f; }
  .status svg { flex: none; width: 14px; height: 14px; }
  .status .viewers { color: #fff; }
  .status .viewers svg { color: #9f9f9f; }
  /* Four spots, a quarter of the row each, in the order the streamer chose in the Hub; an empty or
     hidden one keeps its quarter. A spot's list hangs from the row rather than from the spot, so it
     stays inside the dock: from the left edge for the left two, the right edge for the right two. */
  .status .slot { height: 26px; padding: 0 4px; border-radius: calc(6px * var(--round, 1)); cursor: default; overflow: hidden; }
  .status .slot.unused { display: none !important; }
  .status .has-tip:hover { background: #2a2a2a; }
  .status .count { color: #fff; }
  .status .count svg { color: #9f9f9f; }
  .status .warn.warn-yellow { color: #e3b341; }
  .status .warn.warn-red { color: #e05252; }
  .status .tip {
    display: none; position: absolute; left: 0; top: 36px; z-index: 10; width: max-content; max-width: 240px;
    padding: 6px 8px; border-radius: calc(6px * var(--round, 1)); background: #242424; color: #fff; box-shadow: 0 6px 18px rgba(0, 0, 0, 0.5);
    font-size: 12px; line-height: 1.3; white-space: normal;
  }
  .status .has-tip:hover .tip { display: block; }
  /* Its list hangs from the row's left edge rather than its own, so it stays inside the dock. */
  .status .end .tip { left: auto; right: 0; }
  .status .bots { color: #6e6e6e; }
  .status .bots.some { color: #fff; }
  .status .bots svg { color: #9f9f9f; }
  .status .tip .head { color: #9f9f9f; font-size: 11px; margin-bottom: 4px; }
  .status .tip .plain::before { display: none; }
  .status .tip .item { display: flex; gap: 6px; align-items: baseline; }
  .status .tip .item + .item { margin-top: 4px; }
  .status .tip .item::before { content: ""; flex: none; width: 7px; height: 7px; border-radius: 50%; background: #e3b341; transform: translateY(-1px); }
  .status .tip .item.red::before { background: #e05252; }
  .status.f1 .uptime { display: none; }
  .status.f2 .onair .word { display: none; }
  .gone { display: none !important; }

  /* ---- The sections under the stream row, top to bottom, each showing what the streamer picked
     for it in the Hub: effects history, widget controls, stream events, chat or lanlevan players. The
     gap between two is a handle: dragged, it moves the edge, and the Hub keeps the sizes. With the
     clip strip showing, they all move up to make room for it. ---- */
  #sections {
    position: absolute; top: 80px; left: 6px; right: 6px; bottom: 6px;
    display: flex; flex-direction: column;
  }
  body.hasclip #sections { bottom: 48px; }
  /* An extra dock (/dock?d=1 or 2, 1.8.0): its sections only, no top bar or stream row. */
  body.bare .top, body.bare .status { display: none; }
  body.bare #sections { top: 6px; }
  .gone-dock { padding: 24px 12px; text-align: center; font-size: 12px; color: #8a8a8a; }
  .section {
    position: relative; flex: 1 1 0; min-height: 40px;
    background: #252525; border-radius: calc(10px * var(--round, 1)); overflow-y: auto; overflow-x: hidden;
    scrollbar-width: thin; scrollbar-color: #2f2f2f transparent;
  }
  .split { flex: none; height: 6px; position: relative; cursor: row-resize; touch-action: none; }
  .split::after {
    content: ""; position: absolute; left: 50%; top: 2px; width: 28px; height: 2px; margin-left: -14px;
    border-radius: calc(1px * var(--round, 1)); background: #2f2f2f; opacity: 0; transition: opacity 120ms;
  }
  .split:hover::after, .split.dragging::after { opacity: 1; background: #6e6e6e; }
  body.resizing, body.resizing * { cursor: row-resize !important; }
  #parked { display: none; }

  /* ---- History ---- */
  .panel { position: relative; }
  .stats { text-align: center; font-size: 10px; color: #9f9f9f; height: 21px; padding-top: 3px; }

  .entry { position: relative; height: 40px; }
  .entry::before {
    content: ""; position: absolute; left: 0; right: 0; top: 2px; height: 38px;
    background: #232323; border-radius: calc(5px * var(--round, 1));
  }
  .entry .title, .entry .sub, .entry .amount { position: absolute; white-space: nowrap; }
  .entry .title {
    left: 5px; top: 6px; right: 70px; font-size: 13px; overflow: hidden; text-overflow: ellipsis;
  }
  .entry .sub {
    left: 5px; top: 23px; right: 70px; font-size: 10px; color: #bebebe;
    overflow: hidden; text-overflow: ellipsis;
  }
  .entry .amount {
    right: 5px; top: 12px; display: flex; align-items: center; gap: 3px; font-size: 13px;
  }
  .entry .amount svg { width: 14px; height: 14px; }
  .entry.fresh { animation: fresh 360ms cubic-bezier(.2, .8, .2, 1); }

  /* Time left before the hub gives up on getting it to a companion: grows left to right, fades
     away once everyone confirmed. A line nobody confirmed stays, in red. */
  .entry .bar {
    position: absolute; left: 0; top: 2px; height: 38px; width: 0; border-radius: calc(5px * var(--round, 1));
    background: rgba(255, 255, 255, 0.07);
  }
  .entry.pending .bar { animation: giveup var(--window) linear forwards; animation-delay: var(--elapsed); }
  .entry.settled .bar { width: var(--reached); animation: settle 700ms ease-out forwards; }
  .entry.failed .bar { width: 100%; background: rgba(224, 82, 82, 0.10); }
  .entry.failed .title, .entry.failed .sub, .entry.failed .amount { color: #e05252; }
  @keyframes giveup { from { width: 0; } to { width: 100%; } }
  @keyframes settle { to { opacity: 0; } }
  @keyframes fresh { from { opacity: 0; transform: translateY(-8px); } }

  .empty { text-align: center; font-size: 12px; color: #626262; margin-top: 18px; }

  /* ---- The latest clip, along the bottom. The history shortens to make room while it shows. ---- */
  .clip {
    position: absolute; left: 6px; right: 6px; bottom: 6px; height: 36px;
    background: #202020; border-radius: calc(10px * var(--round, 1)); padding: 0 10px;
    display: none; align-items: center; gap: 8px; font-size: 11px;
  }
  body.hasclip .clip { display: flex; }
  .clip .dot { flex: none; width: 8px; height: 8px; border-radius: 50%; background: #e0a33e; }
  .clip.working .dot { animation: pulse 900ms ease-in-out infinite alternate; }
  .clip.ready .dot { background: #3fb950; }
  .clip.failed .dot { background: #e05252; }
  .clip.failed .text { color: #e05252; }
  @keyframes pulse { from { opacity: 0.25; } }
  /* One line, clipped at the strip's edge. Too long to fit, it slides left until its end shows,
     rests, and slides back - so the end of a long error is readable instead of cut off. */
  .clip .line { flex: 1; min-width: 0; overflow: hidden; }
  .clip .run { display: inline-flex; align-items: baseline; gap: 6px; white-space: nowrap; }
  .clip .run.sliding { animation: slide var(--time) ease-in-out infinite alternate; }
  @keyframes slide {
    0%, 20% { transform: translateX(0); }
    80%, 100% { transform: translateX(var(--shift)); }
  }
  .clip .url { font: 10px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: #9f9f9f; }

  /* ---- Widget settings the streamer put on the dock. They take the lower half, and the history
     the upper; with the clip strip showing, both move up to make room for it. ---- */
  .controls { position: relative; padding-bottom: 4px; }

  /* ---- Stream events: who followed, subscribed, gifted, tipped or raided, newest first. ---- */
  .ev { display: flex; align-items: flex-start; gap: 8px; margin: 4px 4px 0; padding: 6px 8px; background: #232323; border-radius: calc(5px * var(--round, 1)); }
  .ev .kind { flex: none; width: 8px; height: 8px; margin-top: 4px; border-radius: 50%; background: #9f9f9f; }
  .ev.follow .kind { background: #e05252; }
  .ev.subscribe .kind, .ev.gift .kind { background: #a970ff; }
  .ev.tip .kind { background: #e3b341; }
  .ev.raid .kind { background: #3fb950; }
  /* Wraps instead of cutting a long name or a tip off: as many lines as it takes. */
  .ev .what { flex: 1; min-width: 0; font-size: 12px; line-height: 16px; overflow-wrap: anywhere; }
  .ev .what b { font-weight: normal; color: #fff; }
  .ev .what span { color: #bebebe; }
  .ev .when { flex: none; line-height: 16px; font: 10px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: #6e6e6e; }

  /* ---- Clips and markers: each new one with the bar fast edit has, its name renamed by a click,
     a clip's length by its clock. ---- */
  .mo { position: relative; overflow: hidden; margin: 4px 4px 0; padding: 6px 8px 8px; background: #232323; border-radius: calc(5px * var(--round, 1)); }
  .mo .mtop { display: flex; align-items: center; gap: 8px; }
  .mo .kind { flex: none; width: 8px; height: 8px; border-radius: 50%; background: #63e3d6; }
  .mo.k-marker .kind { border-radius: 2px; transform: rotate(45deg); width: 7px; height: 7px; background: #e3b341; }
  .mo .name { flex: 1; min-width: 0; font-size: 12px; line-height: 18px; color: #fff; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; cursor: text; border-radius: 3px; padding: 0 3px; margin: 0 -3px; }
  .mo .name:hover { background: rgba(255, 255, 255, 0.06); }
  .mo .name.plain { color: #9a9a9a; }
  .mo .name.typing { color: #fff; background: rgba(99, 227, 214, 0.12); }
  .mo .name.typing::after { content: ''; display: inline-block; width: 1px; height: 12px; margin-left: 1px; vertical-align: -2px; background: currentColor; animation: caret 1s steps(1) infinite; }
  @keyframes caret { 50% { opacity: 0; } }
  .mo input.name { flex: 1; min-width: 0; font: inherit; font-size: 12px; color: #fff; background: #161616; border: 1px solid #63e3d6; border-radius: 3px; padding: 0 3px; margin: 0 -4px; outline: none; height: 18px; }
  .mo .when { flex: none; font: 10px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: #6e6e6e; }
  .mo .acts { margin-left: auto; display: flex; gap: 2px; }
  .mo .act { height: 18px; min-width: 18px; padding: 0 3px; border-radius: 4px; display: inline-flex; align-items: center; justify-content: center; color: #8a8a8a; cursor: pointer; font-size: 11px; }
  .mo .act:hover { background: rgba(255, 255, 255, 0.10); color: #fff; }
  .mo .act svg { width: 12px; height: 12px; fill: none; stroke: currentColor; stroke-width: 2.2; stroke-linecap: round; stroke-linejoin: round; }
  .mo .act.sure { color: #fff; background: #e05252; padding: 0 6px; }
  .mo .act.hide { display: none; }
  .moclear { margin: 6px 4px 0; text-align: center; font-size: 11px; color: #8a8a8a; cursor: pointer; padding: 4px; border-radius: 4px; }
  .moclear:hover { background: rgba(255, 255, 255, 0.06); color: #fff; }
  .mo .meta { display: flex; align-items: center; gap: 8px; margin: 3px 0 0 16px; font-size: 11px; color: #8a8a8a; min-height: 16px; }
  .mo .len { display: inline-flex; align-items: center; gap: 3px; padding: 0 5px; height: 18px; border-radius: 9px; background: rgba(255, 255, 255, 0.06); color: #cfcfcf; cursor: pointer; font-size: 11px; }
  .mo .len:hover, .mo .len.open { background: rgba(255, 255, 255, 0.12); color: #fff; }
  .mo .len svg { width: 11px; height: 11px; fill: none; stroke: currentColor; stroke-width: 2.4; }
  .mo .len.off { cursor: default; background: none; padding: 0; }
  .mo .state { white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .mo .state.bad { color: #e05252; }
  .mo .state.warn { color: #e3b341; }
  .mo .slide { display: none; align-items: center; gap: 8px; margin: 6px 0 0 16px; }
  .mo .slide.open { display: flex; }
  .mo .slide input { flex: 1; accent-color: #63e3d6; }
  .mo .slide span { width: 28px; text-align: right; font-size: 11px; color: #fff; }
  .mo .bar { position: absolute; left: 0; bottom: 0; height: 3px; width: 0; background: #63e3d6; }
  .mo .bar.typing { width: 100%; animation: typingBar 1.2s ease-in-out infinite; }
  @keyframes typingBar { 50% { opacity: 0.4; } }

  /* ---- Chat from every linked platform, newest at the bottom. ---- */
  .msg { padding: 3px 8px; font-size: 12px; line-height: 1.45; word-wrap: break-word; overflow-wrap: anywhere; }
  .msg .name { font-weight: 600; }
  /* Drawn as Chat+ draws them: the platform's mark, badges, emotes in the line, and a GIF from
     Twitch's picker on its own line under the name, big, as Twitch shows it. */
  .msg .platform { display: inline-block; width: 1em; height: 1em; vertical-align: -0.15em; margin-right: 0.3em; }
  .msg .badge { display: inline-block; height: 1.1em; width: auto; vertical-align: -0.2em; margin-right: 0.25em; border-radius: 0.15em; }
  .msg svg.badge { width: 1.1em; }
  .msg .emote { height: 1.8em; width: auto; vertical-align: -0.55em; margin: 0 0.05em; }
  .msg .gif { display: block; max-width: 100%; max-height: 9em; margin-top: 0.3em; border-radius: calc(4px * var(--round, 1)); }
  .msg .amount { font-weight: 700; color: #e3b341; margin-left: 0.35em; }
  .msg .link { color: #9db8ff; text-decoration: none; }
  .msg.tip { background: rgba(227, 179, 65, 0.1); border-left: 3px solid #e3b341; }
  .msg.highlight { background: rgba(169, 112, 255, 0.14); border-left: 3px solid #a970ff; }
  /* What Twitch announces in chat - a sub, a raid, a watch streak, a reward redeemed - over what the
     viewer added, if anything. Twitch's purple, so it stands out whatever the background setting. */
  .msg.notice {
    background: rgba(145, 70, 255, 0.16); border-left: 0.25em solid #a970ff;
  }
  /* A reward redeemed and a new chatter are quieter in Twitch's chat: an edge, no fill. */
  .msg.notice-redemption, .msg.notice-ritual { background: transparent; border-left-color: #8a8a96; }
  /* Announcements in the colour the moderator picked. */
  .msg.ann-blue { border-left-color: #00b5ad; background: linear-gradient(90deg, rgba(0, 120, 255, 0.4), rgba(0, 214, 214, 0.28)); }
  .msg.ann-green { border-left-color: #00c853; background: linear-gradient(90deg, rgba(0, 200, 83, 0.4), rgba(0, 214, 214, 0.28)); }
  .msg.ann-orange { border-left-color: #ff9800; background: linear-gradient(90deg, rgba(255, 152, 0, 0.42), rgba(255, 214, 0, 0.28)); }
  .msg.ann-purple { border-left-color: #9146ff; background: linear-gradient(90deg, rgba(145, 70, 255, 0.42), rgba(0, 120, 255, 0.28)); }
  .msg .notice-head { font-weight: 700; display: flex; align-items: center; gap: 0.35em; }
  .msg .notice-head svg, .msg .notice-reward svg { width: 1em; height: 1em; fill: #bf94ff; flex: none; }
  .msg .notice-head img.points { width: 1.1em; height: 1.1em; object-fit: contain; flex: none; }
  .msg .notice-reward { margin-left: auto; color: #bf94ff; display: inline-flex; align-items: center; gap: 0.2em; }
  .msg .notice-text { opacity: 0.85; font-size: 0.9em; }
  .msg .notice-box:not(:last-child) { margin-bottom: 0.2em; }

  /* A reply: what it answers, one short line above. */
  .msg .reply { font-size: 0.75em; opacity: 0.7; display: flex; align-items: center; gap: 0.3em; white-space: nowrap; overflow: hidden; }
  .msg .reply span { overflow: hidden; text-overflow: ellipsis; }
  .msg .reply svg { width: 1em; height: 1em; fill: currentColor; flex: none; }

  /* "/me": the words in the name's colour. */
  .msg.action .body { color: var(--action); }

  /* ---- Using the chat, not only reading it: Twitch's moderator buttons over a message under the
     pointer (reply, delete, time out, ban), and a box at the bottom to write in as the streamer. ---- */
  #part-chat { min-height: 100%; display: flex; flex-direction: column; }
  #chatList { flex: 1 0 auto; padding-bottom: 4px; }
  .msg { position: relative; }
  .msg.removing { opacity: 0.35; }
  .msg .acts {
    position: absolute; right: 4px; top: -6px; display: none; gap: 2px; padding: 2px;
    background: #1c1c1c; border: 1px solid #2f2f2f; border-radius: calc(6px * var(--round, 1)); z-index: 2;
  }
  .msg:hover .acts, .msg .acts.open { display: flex; }
  .msg .acts button {
    all: unset; box-sizing: border-box; height: 22px; min-width: 22px; padding: 0 4px; border-radius: calc(4px * var(--round, 1));
    display: inline-flex; align-items: center; justify-content: center; gap: 3px;
    color: #bebebe; font-size: 11px; cursor: pointer;
  }
  .msg .acts button:hover { background: #2f2f2f; color: #fff; }
  .msg .acts button svg { width: 14px; height: 14px; fill: currentColor; }
  .msg .acts button.danger:hover, .msg .acts button.armed { color: #fff; background: #b83a3a; }
  /* What AutoMod held back, as Twitch's chat shows it: why, the message with what tripped it
     marked, and Allow / Deny - then who decided. */
  .msg.held { background: rgba(145, 70, 255, 0.08); border-left: 3px solid #a970ff; }
  .msg .held-head { display: flex; align-items: flex-start; gap: 0.35em; }
  .msg .held-head svg { width: 1.05em; height: 1.05em; fill: #00c853; flex: none; margin-top: 0.15em; }
  .msg .held-head b { color: #bf94ff; }
  .msg .held-line { margin: 0.3em 0 0.2em; padding-left: 0.5em; border-left: 2px solid #b83a3a; }
  .msg .held-line mark { background: #b83a3a; color: #fff; border-radius: calc(2px * var(--round, 1)); padding: 0 2px; }
  .msg .held-foot { display: flex; gap: 0.6em; justify-content: flex-end; align-items: center; }
  .msg .held-foot button {
    all: unset; cursor: pointer; color: #fff; padding: 0.1em 0.7em; background: #202020; border: 1.5px solid #9f9f9f;
    border-radius: calc(6px * var(--round, 1));
  }
  .msg .held-foot button:first-of-type { border-color: #fff; }
  .msg .held-foot button:hover { background: #2a2a2a; }
  .msg .held-foot button[disabled] { opacity: 0.5; cursor: default; }
  .msg .held-foot span { opacity: 0.7; font-size: 0.92em; }
  .msg.held-denied .held-line, .msg.held-expired .held-line { opacity: 0.55; text-decoration: line-through; }
  body.light .msg .held-head b { color: #7c4dd6; }
  body.light .msg .held-foot button { background: #fff; color: #161616; border-color: #6b6b6b; }
  body.light .msg .held-foot button:first-of-type { border-color: #161616; }
  body.light .msg .held-foot button:hover { background: #ebebeb; }
  .composer {
    position: sticky; bottom: 0; flex: none; padding: 6px; background: #252525; z-index: 3;
  }
  .composer .replying {
    display: none; align-items: center; gap: 6px; font-size: 11px; color: #9f9f9f; padding: 0 2px 4px;
    white-space: nowrap; overflow: hidden;
  }
  .composer .replying.on { display: flex; }
  .composer .replying span { overflow: hidden; text-overflow: ellipsis; flex: 1; }
  .composer .replying button { all: unset; cursor: pointer; color: #9f9f9f; padding: 0 4px; }
  .composer .replying button:hover { color: #fff; }
  .composer .row { display: flex; gap: 4px; }
  .composer input {
    flex: 1; min-width: 0; height: 30px; box-sizing: border-box; padding: 0 9px;
    background: #1c1c1c; color: #fff; border: 1.5px solid #2f2f2f; border-radius: calc(7px * var(--round, 1));
    font: inherit; font-size: 12px; outline: none;
  }
  .composer input:focus { border-color: #6e6e6e; }
  .composer input:disabled { opacity: 0.6; }
  .composer .send {
    all: unset; box-sizing: border-box; width: 30px; height: 30px; border-radius: calc(7px * var(--round, 1)); cursor: pointer;
    display: inline-flex; align-items: center; justify-content: center; background: #202020; color: #fff; border: 1.5px solid #fff;
  }
  .composer .send:not(:disabled):hover { background: #2a2a2a; }
  .composer .send svg { width: 15px; height: 15px; fill: currentColor; }
  .composer .send:disabled { opacity: 0.4; cursor: default; }
  .composer .note { font-size: 11px; color: #e05252; padding: 4px 2px 0; display: none; }
  .composer .note.on { display: block; }

  /* A cheermote's bits, after its picture. */
  .msg .cheer { font-weight: 700; margin-right: 0.15em; }

  /* Twitch's "Gigantify an Emote". */
  .msg .emote.giant { display: block; height: 5em; margin: 0.2em 0; }

  /* Twitch's animated messages, each style its own moving colours. */
  .msg.animated {
    background: linear-gradient(100deg, #6a2cff, #c23cff, #ff4fa3, #6a2cff); background-size: 300% 100%;
    animation: anim-flow 6s linear infinite; border-left: 0.25em solid #fff;
  }
  .msg.anim-simmer { background-image: linear-gradient(100deg, #b31217, #ff6a00, #ffb300, #b31217); }
  .msg.anim-rainbow-eclipse { background-image: linear-gradient(100deg, #ff3b3b, #ffb400, #3bd16f, #2f8bff, #a24bff, #ff3b3b); }
  .msg.anim-cosmic-abyss { background-image: linear-gradient(100deg, #0b0b3b, #3a1c71, #1f6fff, #0b0b3b); }
  @keyframes anim-flow { from { background-position: 0% 50%; } to { background-position: 300% 50%; } }
  /* What moderators did, for the streamer alone: a message taken away stays, struck through, with
     how and by whom after it; each action is a grey line of its own, as Twitch shows moderators. */
  .msg.struck { opacity: 0.55; }
  .msg.struck:hover { opacity: 1; }
  .msg.struck .body { text-decoration: line-through; }
  .msg.struck .how { color: #8a8a8a; margin-left: 0.35em; }
  .msg.modaction { color: #8a8a8a; font-style: italic; }
  .msg.modaction .said { font-style: normal; opacity: 0.8; }
  body.light .msg.struck .how, body.light .msg.modaction { color: #6b6b6b; }

  /* ---- lanlevan players: a dot and a name each. ---- */
  .pl { display: flex; align-items: center; gap: 8px; margin: 4px 4px 0; padding: 7px 8px; background: #232323; border-radius: calc(5px * var(--round, 1)); }
  .pl .pdot { flex: none; width: 9px; height: 9px; border-radius: 50%; background: #5a5a5a; }
  .pl .pname { flex: 1; min-width: 0; font-size: 13px; color: #9f9f9f; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .pl .pstate { flex: none; font-size: 11px; color: #6e6e6e; }
  .pl.online .pdot { background: #3fb950; } .pl.online .pname { color: #fff; } .pl.online .pstate { color: #3fb950; }
  .pl.weak .pdot { background: #e3b341; } .pl.weak .pname { color: #fff; } .pl.weak .pstate { color: #e3b341; }

  #rows { padding-top: 2px; }
  /* One line while the label and its control fit; on a narrower dock the control takes a line of
     its own, so nothing is ever cut off at the edge. */
  .ctl {
    display: flex; flex-wrap: wrap; align-items: center; justify-content: flex-end; gap: 4px 8px;
    min-height: 36px; margin: 2px 0 0; padding: 6px 8px 6px 7px;
    background: #232323; border-radius: calc(5px * var(--round, 1));
  }
  .ctl > * { max-width: 100%; }
  .ctl .label { flex: 1 1 64px; min-width: 0; font-size: 12px; }
  .ctl .label > div { white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .ctl .label .owner { font-size: 9px; line-height: 1.2; color: #9f9f9f; }
  .ctl .label .name { line-height: 1.25; }

  /* The master switch's shape, in the Hub's plain grey-and-white. */
  .switch { position: relative; flex: none; width: 40px; height: 20px; background: #2f2f2f; border-radius: calc(10px * var(--round, 1)); cursor: pointer; }
  .switch .knob {
    position: absolute; left: 2px; top: 2px; width: 16px; height: 16px; border-radius: calc(8px * var(--round, 1));
    background: #8a8a8a; transition: transform 140ms, background 140ms;
  }
  .switch.on { background: #fff; }
  .switch.on .knob { background: #191919; transform: translateX(20px); }

  .ctl input {
    flex: none; width: 76px; height: 24px; padding: 0 6px; border-radius: calc(6px * var(--round, 1)); outline: none;
    background: #1b1b1b; border: 1.5px solid #2f2f2f; color: #fff; text-align: center;
    font: 12px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace;
  }
  .ctl input:focus { border-color: #9f9f9f; }
  .ctl input.bad { border-color: #e05252; }

  /* Buttons that do not fit on one line wrap onto the next: every choice stays on screen. */
  .ctl .choices { flex: 0 1 auto; min-width: 0; display: flex; flex-wrap: wrap; justify-content: flex-end; gap: 4px; }
  .ctl .choice {
    height: 24px; padding: 0 8px; display: flex; align-items: center; border-radius: calc(6px * var(--round, 1)); cursor: pointer;
    background: #202020; border: 1.5px solid #2f2f2f; color: #9f9f9f; font-size: 11px; white-space: nowrap;
    max-width: 100%; overflow: hidden;
  }
  .ctl .choice.on { color: #fff; border-color: #fff; }

  /* Press, cycle: one button. Text, date: a wider box. Colour: a swatch. Slider: a track. */
  .ctl .press {
    flex: none; height: 24px; padding: 0 12px; display: flex; align-items: center; border-radius: calc(6px * var(--round, 1)); cursor: pointer;
    background: #202020; color: #fff; border: 1.5px solid #fff; font-size: 11px; white-space: nowrap; user-select: none;
  }
  /* As the Hub's: its surface, outlined in the highlight colour. */
  .ctl .press:hover, .prompt .press:hover { background: #2a2a2a; }
  .ctl .press:active { transform: scale(0.96); }
  .ctl .cycle { border-color: #9f9f9f; }
  .ctl input.wide { width: 130px; text-align: left; }
  /* A readout: the widget's own text, to read only. */
  .ctl .readout { flex: 0 1 auto; min-width: 0; color: #fff; font-size: 12px; font-weight: 600; text-align: right; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; user-select: text; }
  .ctl .readout .pill { display: inline-block; margin-left: 4px; padding: 0 6px; border-radius: calc(5px * var(--round, 1)); background: rgba(255, 255, 255, 0.12); }
  .ctl .readout .pill.good { color: #3fb950; background: rgba(63, 185, 80, 0.2); }
  .ctl .readout .pill.bad { color: #e5534b; background: rgba(229, 83, 75, 0.2); }
  .ctl input[type=date] { width: 130px; color-scheme: dark; }
  .ctl input[type=color] { width: 34px; padding: 0 2px; cursor: pointer; }
  .ctl .gradient { flex: none; display: flex; gap: 4px; }
  /* A colour with an opacity: the colour box, then a slider fading into it over a checkerboard. */
  .ctl .alpha { flex: none; display: flex; align-items: center; gap: 6px; }
  .ctl .alpha input[type=range] {
    -webkit-appearance: none; appearance: none; width: 70px; height: 10px; margin: 0; border-radius: calc(5px * var(--round, 1)); cursor: pointer;
    background: linear-gradient(90deg, transparent, var(--c, #fff)), repeating-conic-gradient(#bbb 0 25%, #eee 0 50%) 0 0 / 8px 8px;
  }
  .ctl .alpha input[type=range]::-webkit-slider-thumb {
    -webkit-appearance: none; width: 12px; height: 12px; border-radius: 50%; background: #fff; border: 1.5px solid #555;
  }
  .ctl .alpha .pct { width: 30px; text-align: right; font: 10px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: #9f9f9f; }
  /* A dropdown drawn by this page, not the browser: the box here, its list in #menu. */
  .ctl .dd {
    flex: 0 1 120px; min-width: 72px; height: 24px; padding: 0 6px 0 8px; display: flex; align-items: center; gap: 4px;
    border-radius: calc(6px * var(--round, 1)); outline: none; cursor: pointer; text-align: left;
    background: #1b1b1b; border: 1.5px solid #2f2f2f; color: #fff; font: 11px var(--k-font, "Huninn"), "Huninn", "Segoe UI", sans-serif;
  }
  .ctl .dd:hover, .ctl .dd:focus-visible, .ctl .dd.open { border-color: #9f9f9f; }
  .ctl .dd span { flex: 1; min-width: 0; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .ctl .dd svg { flex: none; width: 10px; height: 6px; color: #9f9f9f; }
  .ctl .dd.open svg { transform: rotate(180deg); }

  /* On the page itself rather than in its row, so the settings panel's edge cannot clip it. */
  .menu {
    display: none; position: fixed; z-index: 20; padding: 3px; overflow-y: auto; overflow-x: hidden;
    background: #202020; border: 1.5px solid #9f9f9f; border-radius: calc(8px * var(--round, 1)); box-shadow: 0 6px 18px rgba(0, 0, 0, 0.5);
    scrollbar-width: thin; scrollbar-color: #2f2f2f transparent;
  }
  .menu.open { display: block; }
  .menu .item { padding: 5px 8px; border-radius: calc(5px * var(--round, 1)); color: #9f9f9f; font-size: 12px; line-height: 1.25; cursor: pointer; overflow-wrap: anywhere; }
  .menu .item.on { color: #fff; }
  .menu .item.active { background: #2f2f2f; color: #fff; }

  .ctl .stepper { flex: 0 1 auto; min-width: 0; display: flex; align-items: center; gap: 4px; }
  .ctl .stepper input { flex: 0 1 52px; width: 52px; min-width: 28px; }
  .ctl .step {
    flex: none; width: 26px; height: 24px; display: flex; align-items: center; justify-content: center; border-radius: calc(6px * var(--round, 1));
    background: #202020; border: 1.5px solid #2f2f2f; color: #fff; font-size: 15px; line-height: 1;
    cursor: pointer; user-select: none;
  }
  .ctl .step:hover { border-color: #9f9f9f; }
  .ctl .step:active { transform: scale(0.94); }
  .ctl .slider { flex: 0 1 auto; min-width: 0; display: flex; align-items: center; gap: 6px; }
  .ctl input[type=range] { flex: 0 1 96px; width: 96px; min-width: 40px; height: 16px; padding: 0; border: none; background: none; accent-color: #fff; }
  .ctl .slider span { flex: none; width: 30px; text-align: right; font: 11px "IBM Plex Mono", Consolas, monospace; color: #9f9f9f; }

  /* ---- What widgets watching a game put above their settings: a question to answer, or a note
     of what they changed with an Undo. ---- */
  .prompt { margin: 4px 0 0; padding: 6px 8px 7px; background: #232323; border-radius: calc(5px * var(--round, 1)); border: 1.5px solid #9f9f9f; }
  .prompt.note { border-color: #2f2f2f; display: flex; align-items: center; gap: 6px; }
  .prompt .who { font-size: 10px; color: #9f9f9f; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .prompt .text { font-size: 12px; margin-top: 1px; }
  .prompt.note .body { flex: 1; min-width: 0; }
  .prompt.note .text { white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .prompt .answers { display: flex; flex-wrap: wrap; gap: 4px; margin-top: 6px; }
  .prompt .press {
    height: 24px; padding: 0 10px; display: flex; align-items: center; border-radius: calc(6px * var(--round, 1)); cursor: pointer;
    background: #202020; color: #fff; border: 1.5px solid #fff; font-size: 11px; white-space: nowrap;
  }
  .prompt .press:active { transform: scale(0.96); }
  .prompt.note .press { flex: none; border-color: #9f9f9f; }
  .prompt .close { flex: none; width: 20px; height: 24px; display: flex; align-items: center; justify-content: center;
                   color: #9f9f9f; cursor: pointer; font-size: 14px; }
  .prompt .close:hover { color: #fff; }

  /* ---- A watcher's own card (LANLEVAN.panel): its lines, a running clock where it asked for one,
     and its buttons. ---- */
  .wpanel { position: relative; margin: 4px 0 0; padding: 6px 8px 7px; background: #232323; border-radius: calc(5px * var(--round, 1)); border: 1.5px solid #2f2f2f; }
  .wpanel.closable { padding-right: 34px; }
  .wpanel .wclose {
    position: absolute; right: 6px; top: 50%; transform: translateY(-50%); width: 22px; height: 22px;
    display: flex; align-items: center; justify-content: center; border-radius: calc(6px * var(--round, 1)); cursor: pointer;
    color: #9f9f9f; font-size: 15px; line-height: 1;
  }
  .wpanel .wclose:hover { color: #fff; background: #2f2f2f; }
  .wpanel .who { font-size: 10px; color: #9f9f9f; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .wpanel .wline { font-size: 13px; margin-top: 2px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
  .wpanel .wicon { height: 1.15em; width: auto; vertical-align: -0.22em; margin-right: 4px; }
  .wpanel .clock { font: 12px "IBM Plex Mono", "Cascadia Mono", Consolas, monospace; color: #9f9f9f; }
  .wpanel .wbuttons { display: flex; gap: 4px; margin-top: 6px; }
  .wpanel .wbutton {
    flex: 1; height: 26px; display: flex; align-items: center; justify-content: center; border-radius: calc(6px * var(--round, 1)); cursor: pointer;
    background: #202020; border: 1.5px solid var(--c, #9f9f9f); color: var(--c, #fff); font-size: 12px;
    white-space: nowrap; user-select: none;
  }
  .wpanel .wbutton:hover { background: #2a2a2a; }
  .wpanel .wbutton:active { transform: scale(0.97); }

  body.offline .top, body.offline .status, body.offline #sections { opacity: 0.35; pointer-events: none; }
  body.offline .triggers { display: none; }

  /* ---- The Hub's white theme (the Hub's Settings, Appearance): body.light, set from the state
     it pushes. Everything above is the dark look; this only swaps its greys and white, and leaves
     the status colours - red, green, yellow, the platforms' own - as they are. ---- */
  body.light { background: #f3f3f3; color: #161616; }
  body.light .brand .gg { color: rgba(0, 0, 0, 0.12); }
  body.light .version { color: rgba(0, 0, 0, 0.25); }
  body.light .relay { color: #9a9a9a; }
  body.light .relay:hover, body.light .status .has-tip:hover, body.light .wpanel .wbutton:hover { background: #ebebeb; }
  body.light .relay .tip, body.light .status .tip {
    background: #fff; color: #161616; border: 1.5px solid #dadada; box-shadow: 0 6px 18px rgba(0, 0, 0, 0.12);
  }
  body.light .master { background: #d9d9d9; }
  body.light .master .knob { background: #fff; }
  body.light .triggers { background: #fff; border-color: #dadada; box-shadow: 0 6px 18px rgba(0, 0, 0, 0.12); }
  body.light .trig { background: #fff; border-color: #dadada; color: #c4c4c4; }
  body.light .trig.on { color: #161616; }
  body.light.armed .trig.on { border-color: #161616; }
  body.light .trig:not(.disabled):hover { background: #f0f0f0; }
  body.light .status, body.light .clip { background: #fff; color: #6b6b6b; }
  body.light .status .dot, body.light .pl .pdot { background: #b5b5b5; }
  body.light.live .status .dot { background: #e91916; }
  body.light.live .status .onair, body.light .status .viewers, body.light .status .count, body.light .status .bots.some { color: #161616; }
  body.light .status .uptime, body.light .status .viewers svg, body.light .status .count svg, body.light .status .bots svg,
  body.light .status .tip .head, body.light .stats, body.light .clip .url, body.light .ctl .label .owner,
  body.light .ctl .dd svg, body.light .ctl .slider span, body.light .prompt .who, body.light .prompt .close,
  body.light .wpanel .who, body.light .wpanel .wclose, body.light .wpanel .clock, body.light .pl .pname { color: #6b6b6b; }
  body.light .status .bots, body.light .ev .when, body.light .pl .pstate { color: #9a9a9a; }
  body.light .section { background: #fff; scrollbar-color: #cdcdcd transparent; }
  body.light .split::after { background: #dadada; }
  body.light .split:hover::after, body.light .split.dragging::after { background: #9a9a9a; }
  body.light .entry::before, body.light .ev, body.light .pl, body.light .ctl, body.light .prompt, body.light .wpanel { background: #f2f2f2; }
  body.light .entry .sub, body.light .ev .what span { color: #555; }
  body.light .entry .bar { background: rgba(0, 0, 0, 0.06); }
  body.light .entry.failed .bar { background: rgba(224, 82, 82, 0.12); }
  body.light .empty { color: #9b9b9b; }
  body.light .ev .kind { background: #6b6b6b; }
  body.light .mo { background: #f2f2f2; }
  body.light .mo .name, body.light .mo .slide span, body.light .mo input.name { color: #161616; }
  body.light .mo input.name { background: #fff; }
  body.light .mo .len { background: rgba(0, 0, 0, 0.06); color: #444; }
  body.light .ev .what b, body.light .pl.online .pname, body.light .pl.weak .pname { color: #161616; }
  body.light .pl.online .pdot { background: #3fb950; }
  body.light .pl.weak .pdot { background: #e3b341; }
  body.light .msg .link { color: #2f5fd0; }
  body.light .msg .notice-head svg, body.light .msg .notice-reward svg { fill: #7c4dd6; }
  body.light .msg .notice-reward { color: #7c4dd6; }
  body.light .msg.animated { color: #fff; }
  body.light .switch { background: #d9d9d9; }
  body.light .switch .knob { background: #fff; }
  body.light .switch.on { background: #161616; }
  body.light .switch.on .knob { background: #fff; }
  body.light .ctl input, body.light .ctl .dd { background: #f7f7f7; border-color: #dadada; color: #161616; }
  body.light .ctl input:focus, body.light .ctl .dd:hover, body.light .ctl .dd:focus-visible, body.light .ctl .dd.open,
  body.light .ctl .step:hover { border-color: #6b6b6b; }
  body.light .ctl input.bad { border-color: #e05252; }
  body.light .ctl input[type=date] { color-scheme: light; }
  body.light .ctl input[type=range] { accent-color: #161616; }
  body.light .ctl .choice { background: #fff; border-color: #dadada; color: #6b6b6b; }
  body.light .ctl .choice.on { color: #161616; border-color: #161616; }
  body.light .ctl .press, body.light .prompt .press { background: #fff; color: #161616; border-color: #161616; }
  body.light .ctl .press:hover, body.light .prompt .press:hover { background: #ebebeb; }
  body.light .ctl .cycle, body.light .prompt.note .press { background: #fff; color: #161616; border-color: #6b6b6b; }
  body.light .ctl .step { background: #fff; border-color: #dadada; color: #161616; }
  body.light .menu { background: #fff; border-color: #6b6b6b; box-shadow: 0 6px 18px rgba(0, 0, 0, 0.12); scrollbar-color: #cdcdcd transparent; }
  body.light .menu .item { color: #6b6b6b; }
  body.light .menu .item.on { color: #161616; }
  body.light .menu .item.active { background: #ebebeb; color: #161616; }
  body.light .prompt { border-color: #6b6b6b; }
  body.light .prompt.note, body.light .wpanel { border-color: #dadada; }
  body.light .prompt .close:hover, body.light .wpanel .wclose:hover { color: #161616; }
  body.light .wpanel .wclose:hover { background: #dadada; }
  body.light .wpanel .wbutton { background: #fff; border-color: var(--c, #6b6b6b); color: var(--c, #161616); }
  body.light .msg .acts { background: #fff; border-color: #dadada; box-shadow: 0 2px 8px rgba(0, 0, 0, 0.08); }
  body.light .msg .acts button { color: #555; }
  body.light .msg .acts button:hover { background: #ebebeb; color: #161616; }
  body.light .msg .acts button.danger:hover, body.light .msg .acts button.armed { color: #fff; background: #d03b3b; }
  body.light .composer { background: #fff; }
  body.light .composer input { background: #f7f7f7; border-color: #dadada; color: #161616; }
  body.light .composer input:focus { border-color: #6b6b6b; }
  body.light .composer .send { background: #fff; color: #161616; border-color: #161616; }
  body.light .composer .send:not(:disabled):hover { background: #ebebeb; }
  body.light .composer .replying, body.light .composer .replying button { color: #6b6b6b; }
  body.light .composer .replying button:hover { color: #161616; }

  /* ---- A premium theme (the Hub's Settings, Appearance): body.themed, its colours as --k-*
     variables set from the state the Hub pushes (applyLook). After the white look, so it wins
     whichever look the theme stands on; the status colours stay as they are here too. ---- */
  body.themed { background: var(--k-page); color: var(--k-text); }
  body.themed .relay:hover, body.themed .status .has-tip:hover, body.themed .wpanel .wbutton:hover,
  body.themed .trig:not(.disabled):hover { background: var(--k-hover); }
  body.themed .relay .tip, body.themed .status .tip, body.themed .triggers, body.themed .menu, body.themed .msg .acts {
    background: var(--k-row); color: var(--k-text); border-color: var(--k-line);
  }
  body.themed .master { background: var(--k-line); }
  body.themed .trig { background: var(--k-row); border-color: var(--k-line); color: var(--k-dim); }
  body.themed .trig.on { color: var(--k-text); }
  body.themed.armed .trig.on { border-color: var(--k-accent); }
  body.themed .status, body.themed .clip { background: var(--k-row); color: var(--k-grey); }
  body.themed.live .status .onair, body.themed .status .viewers, body.themed .status .count, body.themed .status .bots.some { color: var(--k-text); }
  body.themed .status .uptime, body.themed .status .viewers svg, body.themed .status .count svg, body.themed .status .bots svg,
  body.themed .status .tip .head, body.themed .stats, body.themed .clip .url, body.themed .ctl .label .owner,
  body.themed .ctl .dd svg, body.themed .ctl .slider span, body.themed .ctl .alpha .pct, body.themed .prompt .who, body.themed .prompt .close,
  body.themed .wpanel .who, body.themed .wpanel .wclose, body.themed .wpanel .clock, body.themed .pl .pname,
  body.themed .composer .replying, body.themed .composer .replying button { color: var(--k-grey); }
  body.themed .status .bots, body.themed .ev .when, body.themed .pl .pstate, body.themed .empty { color: var(--k-dim); }
  body.themed .section { background: var(--k-section); scrollbar-color: var(--k-line) transparent; }
  body.themed .composer { background: var(--k-section); }
  body.themed .split::after { background: var(--k-line); }
  body.themed .split:hover::after, body.themed .split.dragging::after { background: var(--k-grey); }
  body.themed .entry::before, body.themed .ev, body.themed .pl, body.themed .ctl, body.themed .prompt, body.themed .wpanel { background: var(--k-card); }
  body.themed .mo { background: var(--k-card); }
  body.themed .mo .name, body.themed .mo .slide span, body.themed .mo .len:hover { color: var(--k-text); }
  body.themed .mo .meta, body.themed .mo .when { color: var(--k-dim); }
  body.themed .mo .len { color: var(--k-sub); }
  body.themed .mo input.name { background: var(--k-page-solid); color: var(--k-text); border-color: var(--k-accent); }
  body.themed .mo .bar, body.themed .mo .kind { background: var(--k-accent); }
  body.themed .mo .slide input { accent-color: var(--k-accent); }
  body.themed .entry .sub, body.themed .ev .what span, body.themed .msg .acts button { color: var(--k-sub); }
  body.themed .ev .what b, body.themed .pl.online .pname, body.themed .pl.weak .pname, body.themed .readout { color: var(--k-text); }
  body.themed .msg .acts button:hover, body.themed .menu .item.active { background: var(--k-hover); color: var(--k-text); }
  body.themed .switch { background: var(--k-line); }
  body.themed .switch .knob { background: var(--k-dim); }
  body.themed .switch.on { background: var(--k-accent); }
  body.themed .switch.on .knob { background: var(--k-ink); }
  body.themed .ctl input, body.themed .ctl .dd, body.themed .composer input {
    background: var(--k-page-solid); border-color: var(--k-line); color: var(--k-text);
  }
  body.themed .ctl input:focus, body.themed .ctl .dd:hover, body.themed .ctl .dd:focus-visible, body.themed .ctl .dd.open,
  body.themed .ctl .step:hover, body.themed .composer input:focus { border-color: var(--k-accent); }
  body.themed .ctl input.bad { border-color: #e05252; }
  body.themed .ctl input[type=range] { accent-color: var(--k-accent); }
  body.themed .ctl .choice { background: var(--k-row); border-color: var(--k-line); color: var(--k-grey); }
  body.themed .ctl .choice.on { color: var(--k-text); border-color: var(--k-accent); }
  body.themed .msg .held-foot button { background: var(--k-row); color: var(--k-text); border-color: var(--k-grey); }
  body.themed .msg .held-foot button:first-of-type { border-color: var(--k-accent); }
  body.themed .msg .held-foot button:hover { background: var(--k-hover); }
  body.themed .composer .send { background: var(--k-row); color: var(--k-text); border-color: var(--k-accent); }
  body.themed .composer .send:not(:disabled):hover { background: var(--k-hover); }
  body.themed .ctl .press, body.themed .prompt .press { background: var(--k-row); color: var(--k-text); border-color: var(--k-accent); }
  body.themed .ctl .press:hover, body.themed .prompt .press:hover { background: var(--k-hover); }
  body.themed .ctl .cycle, body.themed .prompt.note .press { border-color: var(--k-grey); }
  body.themed .ctl .step { background: var(--k-row); border-color: var(--k-line); color: var(--k-text); }
  body.themed .menu { border-color: var(--k-grey); scrollbar-color: var(--k-line) transparent; }
  body.themed .menu .item { color: var(--k-grey); }
  body.themed .menu .item.on { color: var(--k-text); }
  body.themed .prompt { border-color: var(--k-grey); }
  body.themed .prompt.note, body.themed .wpanel { border-color: var(--k-line); }
  body.themed .prompt .close:hover, body.themed .wpanel .wclose:hover, body.themed .composer .replying button:hover { color: var(--k-text); }
  body.themed .wpanel .wclose:hover { background: var(--k-line); }
  body.themed .wpanel .wbutton { background: var(--k-row); border-color: var(--c, var(--k-grey)); color: var(--c, var(--k-text)); }
</style>
</head>
<body>

<div class="top">
  <img class="logo" id="logo" src="/title-logo.png" alt="">
  <div class="brand">lanlevan<span class="gg">.gg</span></div>
  <div class="master" id="master"><div class="track"></div><div class="knob"></div></div>
  <div class="version-row">
    <div class="relay" id="relay"><svg viewBox="0 0 24 24"><path d="M 12,2.5 A 9.5,9.5 0 1 1 11.99,2.5 Z M 12,2.5 C 8.2,5.5 8.2,18.5 12,21.5 M 12,2.5 C 15.8,5.5 15.8,18.5 12,21.5 M 2.5,12 L 21.5,12 M 4.2,7.2 L 19.8,7.2 M 4.2,16.8 L 19.8,16.8" fill="none" stroke="currentColor" stroke-width="2.1" stroke-linecap="round" stroke-linejoin="round"/></svg><div class="tip" id="relayTip"></div></div>
    <div class="version" id="version"></div>
  </div>
</div>

<div class="triggers" id="triggers">
  <div class="trig" id="voting"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 19.125,1.5 C 20.161,1.5 21,2.404 21,3.519 L 21,20.481 C 21,21.596 20.161,22.5 19.125,22.5 L 18.375,22.5 C 17.339,22.5 16.5,21.596 16.5,20.481 L 16.5,3.519 C 16.5,2.404 17.339,1.5 18.375,1.5 L 19.125,1.5 L 19.125,1.5 Z"/><path fill-rule="evenodd" d="M 9,20.438 C 9,21.577 9.839,22.5 10.875,22.5 L 11.625,22.5 C 12.661,22.5 13.5,21.577 13.5,20.438 L 13.5,8.062 C 13.5,6.923 12.661,6 11.625,6 L 10.875,6 C 9.839,6 9,6.923 9,8.062 L 9,20.438 L 9,20.438 Z"/><path fill-rule="evenodd" d="M 1.5,20.357 C 1.5,21.541 2.339,22.5 3.375,22.5 L 4.125,22.5 C 5.161,22.5 6,21.541 6,20.357 L 6,12.643 C 6,11.459 5.161,10.5 4.125,10.5 L 3.375,10.5 C 2.339,10.5 1.5,11.459 1.5,12.643 L 1.5,20.357 L 1.5,20.357 Z"/></svg><span id="votingLabel"></span></div>
  <div class="trig" id="rewards"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 12.75,6.75 L 11.25,6.75 L 9.375,6.75 C 8.339,6.75 7.5,5.911 7.5,4.875 C 7.5,3.839 8.339,3 9.375,3 C 10.411,3 11.25,3.839 11.25,4.875 L 11.25,6.75"/><path fill-rule="evenodd" d="M 11.25,6.75 L 11.25,11.25 L 3.375,11.25 C 2.339,11.25 1.5,10.411 1.5,9.375 L 1.5,8.625 C 1.5,7.589 2.339,6.75 3.375,6.75 L 6.568,6.75 C 6.209,6.214 6,5.569 6,4.875 C 6,3.011 7.511,1.5 9.375,1.5 C 10.435,1.5 11.381,1.989 12,2.753 C 12.619,1.989 13.565,1.5 14.625,1.5 C 16.489,1.5 18,3.011 18,4.875 C 18,5.569 17.791,6.214 17.432,6.75 L 21.375,6.75 C 22.411,6.75 23.25,7.589 23.25,8.625 L 23.25,9.375 C 23.25,10.411 22.411,11.25 21.375,11.25 L 12.75,11.25 L 12.75,6.75 L 12.75,4.875 C 12.75,3.839 13.589,3 14.625,3 C 15.661,3 16.5,3.839 16.5,4.875 C 16.5,5.911 15.661,6.75 14.625,6.75 L 12.75,6.75"/><path fill-rule="evenodd" d="M 11.25,21.75 L 5.25,21.75 C 4.007,21.75 3,20.743 3,19.5 L 3,12.75 L 11.25,12.75 L 11.25,21.75 L 11.25,21.75 Z"/><path fill-rule="evenodd" d="M 19.5,21.75 C 20.743,21.75 21.75,20.743 21.75,19.5 L 21.75,12.75 L 12.75,12.75 L 12.75,21.75 L 19.5,21.75 L 19.5,21.75 Z"/></svg><span id="rewardsLabel"></span></div>
  <div class="trig disabled" id="donate"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 21.75,12 C 21.75,17.385 17.385,21.75 12,21.75 C 6.615,21.75 2.25,17.385 2.25,12 C 2.25,6.615 6.615,2.25 12,2.25 C 17.385,2.25 21.75,6.615 21.75,12 L 21.75,12 Z M 12.75,6.816 C 13.377,6.927 13.975,7.179 14.469,7.572 L 14.884,7.901 C 15.208,8.159 15.262,8.631 15.005,8.955 C 14.747,9.279 14.275,9.334 13.951,9.076 L 13.536,8.746 C 13.309,8.566 13.039,8.435 12.75,8.353 L 12.75,11.31 C 13.402,11.414 14.038,11.659 14.571,12.059 C 15.316,12.618 15.75,13.403 15.75,14.25 C 15.75,15.096 15.316,15.882 14.571,16.441 C 14.038,16.841 13.402,17.086 12.75,17.19 L 12.75,18 C 12.75,18.414 12.414,18.75 12,18.75 C 11.586,18.75 11.25,18.414 11.25,18 L 11.25,17.19 C 10.598,17.086 9.962,16.841 9.429,16.441 L 8.55,15.782 C 8.219,15.533 8.152,15.063 8.4,14.732 C 8.649,14.4 9.119,14.333 9.45,14.582 L 10.329,15.241 C 10.586,15.434 10.903,15.577 11.25,15.662 L 11.25,12.684 C 10.633,12.575 10.033,12.327 9.531,11.928 C 8.818,11.362 8.418,10.579 8.418,9.75 C 8.418,8.921 8.818,8.138 9.531,7.572 C 10.025,7.179 10.623,6.927 11.25,6.816 L 11.25,6 C 11.25,5.586 11.586,5.25 12,5.25 C 12.414,5.25 12.75,5.586 12.75,6 L 12.75,6.816 L 12.75,6.816 Z"/><path fill-rule="evenodd" d="M 9.918,9.75 C 9.918,10.073 10.07,10.441 10.464,10.754 C 10.686,10.93 10.956,11.064 11.25,11.147 L 11.25,8.353 C 10.961,8.435 10.691,8.566 10.464,8.746 C 10.07,9.059 9.918,9.427 9.918,9.75 L 9.918,9.75 Z"/><path fill-rule="evenodd" d="M 13.671,15.241 C 14.098,14.921 14.25,14.555 14.25,14.25 C 14.25,13.944 14.098,13.578 13.671,13.259 C 13.414,13.065 13.097,12.922 12.75,12.838 L 12.75,15.661 C 13.097,15.577 13.414,15.434 13.671,15.241 L 13.671,15.241 Z"/></svg><span id="donateLabel"></span></div>
</div>

<div class="status" id="status">
  <div class="slot onair" id="onair" data-kind="live"><span class="dot"></span><span class="word" id="liveText"></span><span class="uptime" id="uptime"></span></div>
  <div class="slot viewers gone" id="viewers" data-kind="viewers"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 12,4.5 C 6.6,4.5 2.6,8.4 1.2,11.5 a 1.2,1.2 0 0 0 0,1 C 2.6,15.6 6.6,19.5 12,19.5 S 21.4,15.6 22.8,12.5 a 1.2,1.2 0 0 0 0,-1 C 21.4,8.4 17.4,4.5 12,4.5 Z M 12,16.5 a 4.5,4.5 0 1 1 0,-9 a 4.5,4.5 0 1 1 0,9 Z M 12,14.25 a 2.25,2.25 0 1 0 0,-4.5 a 2.25,2.25 0 1 0 0,4.5 Z"/></svg><span id="viewerCount"></span></div>
  <div class="slot bots gone has-tip" id="bots" data-kind="bots"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 12,1.5 a 1.5,1.5 0 0 1 0.75,2.8 L 12.75,6 L 17,6 C 18.66,6 20,7.34 20,9 L 20,10 L 21,10 a 1,1 0 0 1 1,1 L 22,15 a 1,1 0 0 1 -1,1 L 20,16 L 20,17 C 20,18.66 18.66,20 17,20 L 7,20 C 5.34,20 4,18.66 4,17 L 4,16 L 3,16 a 1,1 0 0 1 -1,-1 L 2,11 a 1,1 0 0 1 1,-1 L 4,10 L 4,9 C 4,7.34 5.34,6 7,6 L 11.25,6 L 11.25,4.3 A 1.5,1.5 0 0 1 12,1.5 Z M 9,10.5 a 1.5,1.5 0 1 0 0,3 a 1.5,1.5 0 1 0 0,-3 Z M 15,10.5 a 1.5,1.5 0 1 0 0,3 a 1.5,1.5 0 1 0 0,-3 Z M 9,16 L 15,16 L 15,17.2 L 9,17.2 Z"/></svg><span id="botCount"></span><div class="tip" id="botTip"></div></div>
  <div class="slot chatters count has-tip" data-kind="chatters"><svg viewBox="0 0 24 24"><path d="M 4,3 L 20,3 C 21.1,3 22,3.9 22,5 L 22,15 C 22,16.1 21.1,17 20,17 L 9,17 L 5,21 L 5,17 L 4,17 C 2.9,17 2,16.1 2,15 L 2,5 C 2,3.9 2.9,3 4,3 Z"/></svg><span id="chatterCount"></span><div class="tip" id="chatterTip"></div></div>
  <div class="slot inchat count has-tip" data-kind="inchat"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 9,4 a 3.5,3.5 0 1 1 0,7 a 3.5,3.5 0 1 1 0,-7 Z M 2,20 C 2,15.6 5.1,13 9,13 C 12.9,13 16,15.6 16,20 Z M 16.5,5 a 3,3 0 1 1 0,6 a 3,3 0 1 1 0,-6 Z M 17.5,13.2 C 20.3,13.7 22,16.3 22,20 L 17.8,20 C 17.8,17.2 17,15 15.6,13.6 C 16.2,13.3 16.9,13.2 17.5,13.2 Z"/></svg><span id="inchatCount"></span><div class="tip" id="inchatTip"></div></div>
  <div class="slot rate count has-tip" data-kind="rate"><svg viewBox="0 0 24 24"><path d="M 13,2 L 4,14 L 11,14 L 10,22 L 20,9 L 13,9 Z"/></svg><span id="rateCount"></span><div class="tip" id="rateTip"></div></div>
  <div class="slot follows count has-tip" data-kind="follows"><svg viewBox="0 0 24 24"><path d="M 12,21 C 12,21 2.5,15.2 2.5,8.6 C 2.5,5.5 4.9,3.2 7.8,3.2 C 9.6,3.2 11.1,4.1 12,5.5 C 12.9,4.1 14.4,3.2 16.2,3.2 C 19.1,3.2 21.5,5.5 21.5,8.6 C 21.5,15.2 12,21 12,21 Z"/></svg><span id="followCount"></span><div class="tip" id="followTip"></div></div>
  <div class="slot warn gone has-tip" id="warn" data-kind="warnings"><svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 10.27,3.5 C 11.04,2.17 12.96,2.17 13.73,3.5 L 22.2,18.2 C 22.97,19.53 22.01,21.2 20.47,21.2 L 3.53,21.2 C 1.99,21.2 1.03,19.53 1.8,18.2 Z M 12,8 a 1.1,1.1 0 0 0 -1.1,1.1 L 10.9,13.4 a 1.1,1.1 0 0 0 2.2,0 L 13.1,9.1 A 1.1,1.1 0 0 0 12,8 Z M 12,18 a 1.3,1.3 0 1 0 0,-2.6 a 1.3,1.3 0 1 0 0,2.6 Z"/></svg><span id="warnCount"></span><div class="tip" id="warnTip"></div></div>
</div>

<div id="sections"></div>

<div id="parked">
  <div class="panel" id="part-history">
    <div class="stats" id="stats"></div>
    <div id="history"></div>
  </div>
  <div class="controls" id="part-controls"><div id="panels"></div><div id="prompts"></div><div id="rows"></div><div class="empty" id="controlsEmpty"></div></div>
  <div id="part-events"></div>
  <div id="part-chat">
    <div id="chatList"></div>
    <form class="composer" id="composer" autocomplete="off">
      <div class="replying" id="replying"><span id="replyingText"></span><button type="button" id="replyCancel">&times;</button></div>
      <div class="row">
        <input id="chatInput" maxlength="500" spellcheck="true">
        <button class="send" id="chatSend" type="submit"><svg viewBox="0 0 24 24"><path d="M3.4 20.4 21 12 3.4 3.6 3.3 10l12.6 2-12.6 2z"/></svg></button>
      </div>
      <div class="note" id="chatNote"></div>
    </form>
  </div>
  <div id="part-players"></div>
  <div id="part-moments"></div>
</div>

<div class="clip" id="clip"><div class="dot"></div><div class="line" id="clipLine"><div class="run" id="clipRun"><span class="text" id="clipText"></span><span class="url" id="clipUrl"></span></div></div></div>

<div class="menu" id="menu"></div>

<script>
const STRINGS = /*__STRINGS__*/{};
let lang = /*__LANG__*/'English';
const VERSION = /*__VERSION__*/'';
// Which Hub run served this page: a dock left open across a Hub update reloads into the new one.
const BUILD = /*__BUILD__*/'';

const ICONS = {
  ChannelPoints: '<svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 12,7.2 A 4.8,4.8 0 0 1 16.8,12 L 14.4,12 A 2.4,2.4 0 0 0 12,9.6 Z M 2.4,12 A 9.6,9.6 0 1 1 21.6,12 A 9.6,9.6 0 1 1 2.4,12 Z M 12,19.2 A 7.2,7.2 0 1 0 12,4.8 A 7.2,7.2 0 1 0 12,19.2 Z"/></svg>',
  ChatVote: '<svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 7.5,6 M 7.5,6 M 7.5,6 L 8.625,6 C 8.625,4.136 10.136,2.625 12,2.625 L 12,1.5 L 12,0.375 C 8.893,0.375 6.375,2.893 6.375,6 L 7.5,6 Z M 12,1.5 L 12,2.625 C 13.864,2.625 15.375,4.136 15.375,6 L 16.5,6 L 17.625,6 C 17.625,2.893 15.107,0.375 12,0.375 L 12,1.5 Z M 16.5,6 L 15.375,6 C 15.375,7.864 13.864,9.375 12,9.375 L 12,10.5 L 12,11.625 C 15.107,11.625 17.625,9.107 17.625,6 L 16.5,6 Z M 12,10.5 L 12,9.375 C 10.136,9.375 8.625,7.864 8.625,6 L 7.5,6 L 6.375,6 C 6.375,9.107 8.893,11.625 12,11.625 L 12,10.5 Z M 7.5,6"/><path fill-rule="evenodd" d="M 19.5,19.64 M 4.5,19.64 L 3.375,19.617 C 3.365,20.092 3.655,20.521 4.098,20.691 L 4.5,19.64 Z M 19.5,19.64 M 19.5,19.64 L 19.098,18.59 C 16.945,19.413 14.541,19.875 12,19.875 L 12,21 L 12,22.125 C 14.813,22.125 17.489,21.614 19.902,20.691 L 19.5,19.64 Z M 12,21 L 12,19.875 C 9.46,19.875 7.056,19.413 4.902,18.589 L 4.5,19.64 L 4.098,20.691 C 6.511,21.614 9.187,22.125 12,22.125 L 12,21 Z M 4.5,19.64 L 5.625,19.663 C 5.679,17.051 8.32,14.625 12,14.625 L 12,13.5 L 12,12.375 C 7.483,12.375 3.462,15.427 3.375,19.617 L 4.5,19.64 Z M 12,13.5 L 12,14.625 C 15.68,14.625 18.322,17.051 18.375,19.664 L 19.5,19.64 L 20.625,19.617 C 20.538,15.427 16.518,12.375 12,12.375 L 12,13.5 Z M 19.5,19.64"/><path fill-rule="evenodd" d="M 4.5,19.64 M 19.5,19.64 L 20.625,19.617 C 20.635,20.092 20.345,20.521 19.902,20.691 L 19.5,19.64 Z M 4.5,19.64 M 4.5,19.64 L 4.902,18.59 C 7.055,19.413 9.459,19.875 12,19.875 L 12,21 L 12,22.125 C 9.187,22.125 6.511,21.614 4.098,20.691 L 4.5,19.64 Z M 12,21 L 12,19.875 C 14.54,19.875 16.944,19.413 19.098,18.589 L 19.5,19.64 L 19.902,20.691 C 17.489,21.614 14.813,22.125 12,22.125 L 12,21 Z M 19.5,19.64 L 18.375,19.663 C 18.321,17.051 15.68,14.625 12,14.625 L 12,13.5 L 12,12.375 C 16.517,12.375 20.538,15.427 20.625,19.617 L 19.5,19.64 Z M 12,13.5 L 12,14.625 C 8.32,14.625 5.678,17.051 5.625,19.664 L 4.5,19.64 L 3.375,19.617 C 3.462,15.427 7.482,12.375 12,12.375 L 12,13.5 Z M 4.5,19.64"/></svg>',
  Donation: '<svg viewBox="0 0 24 24"><path fill-rule="evenodd" d="M 14.857,17.658 C 15.303,17.501 15.537,17.011 15.38,16.565 C 15.222,16.118 14.733,15.884 14.286,16.042 L 14.571,16.85 L 14.857,17.658 Z M 14.286,7.958 C 14.733,8.116 15.222,7.882 15.38,7.435 C 15.537,6.989 15.303,6.499 14.857,6.342 L 14.571,7.15 L 14.286,7.958 Z M 14.571,16.85 L 14.286,16.042 C 12.777,16.574 11.032,16.235 9.827,15.03 L 9.221,15.637 L 8.615,16.243 C 10.304,17.932 12.748,18.402 14.857,17.658 L 14.571,16.85 Z M 9.221,15.637 L 9.827,15.03 C 8.153,13.357 8.153,10.643 9.827,8.97 L 9.221,8.363 L 8.615,7.757 C 6.271,10.101 6.271,13.899 8.615,16.243 L 9.221,15.637 Z M 9.221,8.363 L 9.827,8.97 C 11.032,7.765 12.777,7.426 14.286,7.958 L 14.571,7.15 L 14.857,6.342 C 12.748,5.598 10.304,6.068 8.615,7.757 L 9.221,8.363 Z"/><path fill-rule="evenodd" d="M 6.857,9.429 C 6.384,9.429 6,9.812 6,10.286 C 6,10.759 6.384,11.143 6.857,11.143 L 6.857,10.286 L 6.857,9.429 Z M 12,11.143 C 12.473,11.143 12.857,10.759 12.857,10.286 C 12.857,9.812 12.473,9.429 12,9.429 L 12,10.286 L 12,11.143 Z M 6.857,10.286 L 6.857,11.143 L 12,11.143 L 12,10.286 L 12,9.429 L 6.857,9.429 L 6.857,10.286 Z"/><path fill-rule="evenodd" d="M 6.857,12.857 C 6.384,12.857 6,13.241 6,13.714 C 6,14.188 6.384,14.571 6.857,14.571 L 6.857,13.714 L 6.857,12.857 Z M 12,14.571 C 12.473,14.571 12.857,14.188 12.857,13.714 C 12.857,13.241 12.473,12.857 12,12.857 L 12,13.714 L 12,14.571 Z M 6.857,13.714 L 6.857,14.571 L 12,14.571 L 12,13.714 L 12,12.857 L 6.857,12.857 L 6.857,13.714 Z"/><path fill-rule="evenodd" d="M 3.429,12 M 3.429,12 M 3.429,12 L 4.286,12 C 4.286,7.74 7.74,4.286 12,4.286 L 12,3.429 L 12,2.571 C 6.793,2.571 2.571,6.793 2.571,12 L 3.429,12 Z M 12,3.429 L 12,4.286 C 16.26,4.286 19.714,7.74 19.714,12 L 20.571,12 L 21.429,12 C 21.429,6.793 17.207,2.571 12,2.571 L 12,3.429 Z M 20.571,12 L 19.714,12 C 19.714,16.26 16.26,19.714 12,19.714 L 12,20.571 L 12,21.429 C 17.207,21.429 21.429,17.207 21.429,12 L 20.571,12 Z M 12,20.571 L 12,19.714 C 7.74,19.714 4.286,16.26 4.286,12 L 3.429,12 L 2.571,12 C 2.571,17.207 6.793,21.429 12,21.429 L 12,20.571 Z M 3.429,12"/></svg>'
};

const el = id => document.getElementById(id);

function T(key) {
  const table = STRINGS[lang] || STRINGS['English'] || {};
  return table[key] ?? (STRINGS['English'] || {})[key] ?? key;
}

function fill(template, ...values) {
  return template.replace(/\{(\d+)\}/g, (match, i) => +i < values.length ? values[+i] : match);
}

el('version').textContent = VERSION;

let state = null;
let socket = null;
let lastId = 0;

function send(cmd, on) {
  if (socket && socket.readyState === WebSocket.OPEN)
    socket.send(JSON.stringify({ cmd, on }));
}

// Switches answer at once; the hub's next push confirms or corrects them.
el('master').onclick = () => {
  if (!state) return;
  state.armed = !state.armed;
  render();
  send('armed', state.armed);
};
// The trigger buttons fade in while the master switch is hovered, and stay while the pointer is on
// them; leaving both lets them go after a moment, so crossing the gap between does not close them.
let triggersTimer = 0;
function showTriggers(on) {
  clearTimeout(triggersTimer);
  if (on) el('triggers').classList.add('show');
  else triggersTimer = setTimeout(() => el('triggers').classList.remove('show'), 250);
}
for (const id of ['master', 'triggers']) {
  el(id).addEventListener('mouseenter', () => showTriggers(true));
  el(id).addEventListener('mouseleave', () => showTriggers(false));
}

el('voting').onclick = () => {
  if (!state) return;
  state.voting = !state.voting;
  render();
  send('voting', state.voting);
};
el('rewards').onclick = () => {
  if (!state) return;
  state.rewards = !state.rewards;
  render();
  send('rewards', state.rewards);
};

// Lines seen waiting for a companion, so the one that then gets confirmed can fade its bar out.
const seenPending = new Set();

function entryHtml(entry) {
  // An owner command that fired nothing has no one it was for: its key is the whole line.
  const title = entry.targets ? fill(T('dock.for'), T(entry.effectKey), entry.targets) : T(entry.effectKey);
  const sub = fill(T('dock.by.' + entry.source), entry.by);
  const icon = ICONS[entry.source];
  const amount = entry.amount > 0 && icon ? `<div class="amount">${entry.amount}${icon}</div>` : '';

  const div = document.createElement('div');
  div.className = 'entry';
  div.innerHTML = `<div class="bar"></div><div class="title"></div><div class="sub"></div>${amount}`;

  const limit = entry.window || 15;
  const elapsed = Math.max(0, (Date.now() - (entry.since || 0)) / 1000);

  if (entry.delivery === 'pending') {
    div.classList.add('pending');
    div.style.setProperty('--window', limit + 's');
    div.style.setProperty('--elapsed', -Math.min(elapsed, limit) + 's');
  } else if (entry.delivery === 'failed') {
    div.classList.add('failed');
  } else if (seenPending.has(entry.id)) {
    // Confirmed while this page was watching: the bar stops where it got to, then fades.
    div.classList.add('settled');
    div.style.setProperty('--reached', Math.min(100, elapsed / limit * 100) + '%');
    seenPending.delete(entry.id);
  }

  if (entry.delivery === 'pending')
    seenPending.add(entry.id);
  div.querySelector('.title').textContent = title;
  div.querySelector('.sub').textContent = sub;
  return div;
}

// A premium theme: its colours as --k-* on the page, its corners as --round, its font (a file
// loaded once per version, or a font Windows has by name) as --k-font. Null takes them all away.
let lookFont = null;
function applyLook(look) {
  const body = document.body, root = document.documentElement.style;
  body.classList.toggle('themed', !!look);
  for (const name of [...body.style]) if (name.startsWith('--k-')) body.style.removeProperty(name);
  root.setProperty('--round', look ? String(look.round) : '1');
  if (!look) return;
  for (const [key, value] of Object.entries(look.colors || {})) body.style.setProperty('--k-' + key, value);
  body.style.setProperty('--k-page-solid', (look.colors || {}).page || '#181818');
  body.style.setProperty('--k-page', look.background || (look.colors || {}).page || '#181818');
  if (look.fontUrl) {
    if (lookFont !== look.fontUrl) {
      lookFont = look.fontUrl;
      const face = new FontFace('LanlevanTheme', `url("${look.fontUrl}")`);
      face.load().then(f => document.fonts.add(f)).catch(() => {});
    }
    body.style.setProperty('--k-font', '"LanlevanTheme"');
  } else if (look.font) {
    body.style.setProperty('--k-font', '"' + String(look.font).replace(/["\\]/g, '') + '"');
  }
}

let logoLook = null;

function render() {
  // Asked for again only when premium comes or goes, or the theme changes (black logo on white).
  const look = (state.premium ? 'p' : '') + (state.light ? 'l' : '');
  if (logoLook !== look) {
    if (logoLook !== null) el('logo').src = '/title-logo.png?' + Date.now();
    logoLook = look;
  }

  document.body.classList.toggle('armed', !!state.armed);
  el('voting').classList.toggle('on', !!state.voting);
  el('rewards').classList.toggle('on', !!state.rewards);

  el('votingLabel').textContent = T('trigger.voting');
  el('rewardsLabel').textContent = T('trigger.rewards');
  el('donateLabel').textContent = T('trigger.donate');
  el('chatInput').placeholder = T('dock.chat.placeholder');

  const relay = state.relay || { level: 'off', text: '' };
  el('relay').className = 'relay ' + relay.level;
  el('relayTip').textContent = relay.text;

  el('stats').textContent =
    fill(T('dock.total'), state.pointsTotal) + ' / ' + fill(T('dock.current'), state.pointsSession);

  renderStream(state.stream);
  fitBars();
  if (DOCK > 0) {
    const mine = (state.docks || [])[DOCK - 1];
    if (!mine || !mine.sections || !mine.sections.length) showGoneDock(!!mine);
    else placeSections(mine.sections, mine.sizes || []);
  } else placeSections(state.sections || ['history', 'controls'], state.sectionSizes || []);
  renderEvents(state.events || []);
  renderChatSection(state.chat || []);
  renderPlayers(state.players || []);
  renderMoments(state.moments || []);

  // The clip strip at the bottom is gone (1.8.0): clips and markers live in their own section.
  const clip = null;
  document.body.classList.remove('hasclip');

  if (clip) {
    el('clip').className = 'clip ' + clip.state;
    el('clipText').textContent = clip.text;
    // Without the scheme: the dock is narrow, and "twitch.tv/..." says enough.
    el('clipUrl').textContent = (clip.url || '').replace(/^https?:\/\/(www\.)?/, '');
    fitClip();
  }
}

// Slides the clip line only as far as it overflows, at a readable pace. Measured at once - reading
// the widths lays the page out there and then - and again whenever the dock is resized.
function fitClip() {
  const run = el('clipRun');
  const over = run.scrollWidth - el('clipLine').clientWidth;

  run.classList.toggle('sliding', over > 0);

  if (over > 0) {
    run.style.setProperty('--shift', -over + 'px');
    run.style.setProperty('--time', Math.max(3, over / 25) + 's');
  }
}

window.addEventListener('resize', () => { if (state && state.clip) fitClip(); fitBars(); });

let liveSince = 0;

// Live or offline, how long, viewers on every platform, and the warnings - worded here, in the dock's language.
function renderStream(stream) {
  const live = !!(stream && stream.live);
  document.body.classList.toggle('live', live);
  el('liveText').textContent = T(live ? 'dock.live' : 'dock.offline');

  liveSince = live ? stream.since || 0 : 0;
  el('uptime').textContent = liveSince ? elapsed(liveSince) : '';
  el('uptime').classList.toggle('gone', !liveSince);

  // Every linked platform's viewers added up; offline it stays, at 0.
  const viewers = live ? stream.viewers || 0 : 0;
  el('viewers').classList.remove('gone');
  el('viewerCount').textContent = viewers.toLocaleString();
  el('viewers').title = fill(T('dock.viewers'), viewers.toLocaleString());

  renderBots(stream && stream.bots);
  renderChat(stream && stream.chat);
  applySlots(state.slots || ['live', 'viewers', 'bots', 'warnings']);

  const warnings = (stream && stream.warnings) || [];
  const bad = warnings.some(w => w.level === 'bad');
  el('warn').classList.toggle('gone', !warnings.length);
  el('warn').classList.toggle('warn-red', bad);
  el('warn').classList.toggle('warn-yellow', !bad);
  el('warnCount').textContent = warnings.length || '';

  const tip = el('warnTip');
  tip.textContent = '';
  for (const w of warnings) {
    const item = document.createElement('div');
    item.className = 'item' + (w.level === 'bad' ? ' red' : '');
    const text = document.createElement('span');
    text.textContent = fill(T(w.key), w.name || '') + (w.detail ? ': ' + w.detail : '');
    item.appendChild(text);
    tip.appendChild(item);
  }
}

// Each spot shows what the streamer picked for it in the Hub: unpicked ones go, the rest take their
// place in order, and the fourth sits at the right edge.
function applySlots(slots) {
  for (const node of el('status').querySelectorAll('.slot')) {
    const at = slots.indexOf(node.dataset.kind);
    node.classList.toggle('unused', at < 0);
    node.classList.toggle('end', at >= 2);
    node.style.gridColumn = at < 0 ? '' : String(at + 1);
    node.style.gridRow = '1';
  }
}

// The chat's pulse: who chatted lately, how fast, how many are in, who followed.
function renderChat(chat) {
  const show = (key, count, tip, text, n) => {
    el(count).textContent = chat ? text : '—';
    el(tip).textContent = chat ? fill(T(key), n) : T('dock.noChat');
  };
  show('dock.chatters', 'chatterCount', 'chatterTip', chat && chat.chatters, chat && chat.chatters);
  show('dock.inchat', 'inchatCount', 'inchatTip', chat && chat.inChat, chat && chat.inChat);
  show('dock.rate', 'rateCount', 'rateTip', chat && fill(T('dock.perMinute'), chat.perMinute), chat && chat.perMinute);
  show('dock.follows', 'followCount', 'followTip', chat && chat.follows, chat && chat.follows);
}

// How many accounts in chat look like bots, and why, as the Hub's own bot watch judged them.
function renderBots(bots) {
  el('bots').classList.toggle('gone', !bots);
  if (!bots) return;

  el('bots').classList.toggle('some', bots.count > 0);
  el('botCount').textContent = bots.count;

  const tip = el('botTip');
  tip.textContent = '';
  const line = (text, cls) => {
    const item = document.createElement('div');
    item.className = cls;
    item.textContent = text;
    tip.appendChild(item);
  };

  line(fill(T('dock.bots'), bots.inChat), 'head');
  const reasons = [['shared', bots.shared], ['empty', bots.empty], ['new', bots.new], ['batch', bots.batch], ['follow', bots.follow], ['spam', bots.spam]].filter(r => r[1] > 0);
  for (const [key, n] of reasons) line(fill(T('dock.bots.' + key), n), 'item');
  if (!reasons.length) line(T('dock.bots.none'), 'item plain');
}

// Steps a bar down through its compact levels (f1, f2, ...) until nothing spills past its edge.
// Measured, not media queries: the dock scale zooms the page, so its width in CSS pixels varies.
// The stream row's spots each have a quarter: there it is a spot spilling out of its own that counts.
function fitBar(bar, levels, parts) {
  const spills = () => parts
    ? [...bar.querySelectorAll(parts)].some(p => p.scrollWidth > p.clientWidth + 1)
    : bar.scrollWidth > bar.clientWidth + 1;
  for (let level = 0; level <= levels; level++) {
    for (let k = 1; k <= levels; k++) bar.classList.toggle('f' + k, k <= level);
    if (!spills()) return;
  }
}

function fitBars() {
  fitBar(document.querySelector('.top'), 4);
  fitBar(el('status'), 2, '.slot:not(.unused):not(.gone)');

  // Icons alone once the words would be cut short.
  const triggers = el('triggers');
  triggers.classList.remove('icons');
  if ([...triggers.querySelectorAll('.trig span')].some(s => s.scrollWidth > s.clientWidth + 1))
    triggers.classList.add('icons');
}

// The name is measured in its own font, which may arrive after the first push.
if (document.fonts) document.fonts.ready.then(fitBars);

function renderHistory(history) {
  const list = el('history');
  list.textContent = '';

  if (!history.length) {
    const empty = document.createElement('div');
    empty.className = 'empty';
    empty.textContent = T('dock.empty');
    list.appendChild(empty);
    return;
  }

  for (const entry of history) {
    const node = entryHtml(entry);
    if (lastId && entry.id > lastId) node.classList.add('fresh');
    list.appendChild(node);
  }

  lastId = history[0].id;
}

// ---- The sections ----

// Held from the start: a part moved between sections is never looked up by id again, so one taken
// out of the page for a moment is never lost.
const KINDS = ['history', 'controls', 'events', 'chat', 'players', 'moments'];
const PARTS = Object.fromEntries(KINDS.map(kind => [kind, el('part-' + kind)]));
const ASKS = [el('panels'), el('prompts')];
let shownSections = '';
let sectionNodes = [];
let sectionSizes = [];

// Which dock this page is: 0 the main one, 1 or 2 an extra one with sections only.
const DOCK = Math.max(0, Math.min(2, Number(new URLSearchParams(location.search).get('d')) || 0));
if (DOCK > 0) document.body.classList.add('bare');

// An extra dock taken away in lanlevan, or one with no sections left.
function showGoneDock(empty) {
  if (shownSections === '-') return;
  shownSections = '-';
  for (const kind of KINDS) el('parked').appendChild(PARTS[kind]);
  const controls = PARTS.controls;
  for (const node of ASKS.slice().reverse()) controls.insertBefore(node, controls.firstChild);
  sectionNodes = [];
  const box = el('sections');
  box.textContent = '';
  const note = document.createElement('div');
  note.className = 'gone-dock';
  note.textContent = T(empty ? 'dock.extra.empty' : 'dock.extra.gone');
  box.appendChild(note);
}
let resizing = null;

// Each section holds the part the streamer picked for it; parts nobody picked wait out of sight.
// The sections are rebuilt only when what they show changes; a size change just moves the edges.
// A widget's question (and its own card) still needs an answer when no section shows widget
// controls, so then it sits at the top of the first section.
function placeSections(sections, sizes) {
  const shown = sections.filter((kind, i) => KINDS.includes(kind) && sections.indexOf(kind) === i);
  if (!shown.length) shown.push('history', 'controls');

  const signature = shown.join(',');
  if (signature !== shownSections) {
    shownSections = signature;
    closeMenu();
    // An edge being dragged goes with the sections it sat between.
    resizing = null;
    document.body.classList.remove('resizing');
    // Everything back to the side first, so clearing the sections takes nothing with it.
    for (const kind of KINDS) el('parked').appendChild(PARTS[kind]);
    const controls = PARTS.controls;
    for (const node of ASKS.slice().reverse()) controls.insertBefore(node, controls.firstChild);

    const box = el('sections');
    box.textContent = '';
    sectionNodes = shown.map((kind, i) => {
      if (i > 0) box.appendChild(splitter(i - 1));
      const section = document.createElement('div');
      section.className = 'section';
      section.dataset.kind = kind;
      section.addEventListener('scroll', closeMenu);
      section.appendChild(PARTS[kind]);
      box.appendChild(section);
      return section;
    });

    if (!shown.includes('controls'))
      for (const node of ASKS.slice().reverse()) sectionNodes[0].insertBefore(node, sectionNodes[0].firstChild);
  }

  if (!resizing) {
    sectionSizes = shown.map((_, i) => {
      const size = Number(sizes && sizes[i]);
      return size > 0 && isFinite(size) ? size : 1;
    });
    applySizes();
  }
}

function applySizes() {
  sectionNodes.forEach((node, i) => { node.style.flexGrow = String(sectionSizes[i] || 1); });
}

// The gap under section i: dragged, it moves the edge between i and i + 1, the two sharing what
// they had between them; let go, the sizes go to the Hub to keep.
function splitter(i) {
  const split = document.createElement('div');
  split.className = 'split';

  split.addEventListener('pointerdown', e => {
    if (e.button !== 0) return;
    e.preventDefault();
    closeMenu();
    split.setPointerCapture(e.pointerId);
    split.classList.add('dragging');
    document.body.classList.add('resizing');
    // The dock scale zooms the page, and browsers disagree on whether pointer positions and boxes
    // count it alike: the pointer is on this gap now, so whichever reading puts it there is the one.
    const box = split.getBoundingClientRect();
    const middle = (box.top + box.bottom) / 2;
    const zoom = (state && state.scale) || 1;
    const k = [1, 1 / zoom, zoom].reduce((best, f) => Math.abs(e.clientY * f - middle) < Math.abs(e.clientY * best - middle) ? f : best, 1);
    resizing = { i, split, k };
  });

  split.addEventListener('pointermove', e => {
    if (!resizing || resizing.split !== split) return;
    const above = sectionNodes[i].getBoundingClientRect();
    const below = sectionNodes[i + 1].getBoundingClientRect();
    const room = above.height + below.height;
    if (room <= 0) return;
    // Where the pointer is in the pair, kept clear of either end by a section's least height.
    const least = Math.min(40 * (above.height / Math.max(1, sectionNodes[i].offsetHeight)), room / 2);
    const top = Math.min(room - least, Math.max(least, e.clientY * resizing.k - above.top - split.getBoundingClientRect().height / 2));
    const share = sectionSizes[i] + sectionSizes[i + 1];
    sectionSizes[i] = share * top / room;
    sectionSizes[i + 1] = share - sectionSizes[i];
    applySizes();
  });

  const done = e => {
    if (!resizing || resizing.split !== split) return;
    resizing = null;
    split.classList.remove('dragging');
    document.body.classList.remove('resizing');
    if (split.hasPointerCapture(e.pointerId)) split.releasePointerCapture(e.pointerId);
    // Kept around 1 each, so sizes never drift towards the edges of what the Hub accepts.
    const mean = sectionSizes.reduce((a, b) => a + b, 0) / sectionSizes.length || 1;
    sectionSizes = sectionSizes.map(s => Math.round(s / mean * 1000) / 1000);
    applySizes();
    if (socket && socket.readyState === WebSocket.OPEN)
      socket.send(JSON.stringify({ cmd: 'sections', sizes: sectionSizes, dock: DOCK }));
  };
  split.addEventListener('pointerup', done);
  split.addEventListener('pointercancel', done);

  return split;
}

function ago(at) {
  const s = Math.max(0, Math.round((Date.now() - at) / 1000));
  return s < 60 ? s + 's' : s < 3600 ? Math.floor(s / 60) + 'm' : Math.floor(s / 3600) + 'h';
}

let lastEvents = '';
function renderEvents(events) {
  const signature = lang + JSON.stringify(events) + Math.floor(Date.now() / 30000);
  if (signature === lastEvents) return;
  lastEvents = signature;

  const list = el('part-events');
  list.textContent = '';
  if (!events.length) {
    const empty = document.createElement('div');
    empty.className = 'empty';
    empty.textContent = T('dock.noEvents');
    list.appendChild(empty);
    return;
  }
  for (const e of events) {
    const row = document.createElement('div');
    row.className = 'ev ' + e.type;
    const kind = document.createElement('div');
    kind.className = 'kind';
    const what = document.createElement('div');
    what.className = 'what';
    const who = document.createElement('b');
    who.textContent = e.user || T('dock.ev.someone');
    const key = 'dock.ev.' + e.type;
    const text = fill(T(T(key) === key ? 'dock.ev.other' : key), e.count || '', e.tip || '', e.type);
    // {3} is where the name goes, for a language that puts it later ("рейд ... от {3}"); without
    // it, the name leads.
    const at = text.indexOf('{3}');
    const before = at < 0 ? '' : text.slice(0, at);
    const after = at < 0 ? ' ' + text : text.slice(at + 3);
    what.append(document.createTextNode(before), who, document.createTextNode(after));
    const when = document.createElement('div');
    when.className = 'when';
    when.textContent = ago(e.at);
    row.append(kind, what, when);
    list.appendChild(row);
  }
}

// ---- Using the chat: writing in it, and Twitch's moderator buttons on each message. ----
// Everything goes to the Hub, which does it on Twitch as the streamer; what it answers comes back
// as {chatAnswer: {ask, error}}, matched to what asked by its number.
const CHAT_ACT_ICONS = {
  reply: '<path d="M10 9V5l-7 7 7 7v-4.1c5 0 8.5 1.6 11 5.1-1-5-4-10-11-11z"/>',
  delete: '<path d="M9 3h6l1 2h4v2H4V5h4zM6 9h12l-1 12H7z"/>',
  timeout: '<path d="M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm1 5v5.4l4 2.4-1 1.7-5-3V7z"/>',
  ban: '<path d="M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM4 12a8 8 0 0 1 12.9-6.3L5.7 16.9A8 8 0 0 1 4 12zm8 8a8 8 0 0 1-4.9-1.7L18.3 7.1A8 8 0 0 1 12 20z"/>'
};
const TIMEOUTS = [['1m', 60], ['10m', 600], ['1h', 3600], ['1d', 86400]];
let chatAsk = 0;
const chatAsks = new Map();
let replyTo = null;
// A ban asks twice: the first click arms it for a few seconds. Kept across redraws of the list.
let armedBan = null, armedTimer = 0;
let openTimeout = null;

function askChat(command, done) {
  if (!socket || socket.readyState !== WebSocket.OPEN) {
    done && done('offline');
    return;
  }
  const ask = ++chatAsk;
  if (done) chatAsks.set(ask, done);
  socket.send(JSON.stringify(Object.assign({ cmd: 'chat', platform: 'twitch', ask }, command)));
}

function onChatAnswer(answer) {
  const done = chatAsks.get(answer.ask);
  chatAsks.delete(answer.ask);
  if (done) done(answer.error || null);
}

function chatNote(error) {
  const note = el('chatNote');
  clearTimeout(chatNote.timer);
  if (!error) { note.classList.remove('on'); return; }
  const known = ['missing-scope', 'not-linked', 'not-supported', 'unknown-command', 'command-needs-user',
    'no-such-user', 'bad-duration', 'offline'];
  note.textContent = known.includes(error) ? T('dock.chat.error.' + error) : error;
  note.classList.add('on');
  chatNote.timer = setTimeout(() => note.classList.remove('on'), 7000);
}

function actButton(kind, title, onClick, cls) {
  const b = document.createElement('button');
  b.type = 'button';
  b.title = title;
  if (cls) b.className = cls;
  b.innerHTML = `<svg viewBox="0 0 24 24">${CHAT_ACT_ICONS[kind]}</svg>`;
  b.addEventListener('click', e => { e.stopPropagation(); onClick(b); });
  return b;
}

function chatActs(m) {
  const acts = chatEl('div', 'acts');
  const mine = m.user.broadcaster;
  const draw = () => {
    acts.textContent = '';
    acts.classList.toggle('open', openTimeout === m.id || armedBan === m.id);
    if (openTimeout === m.id) {
      for (const [label, seconds] of TIMEOUTS) {
        const b = chatEl('button', '', label);
        b.type = 'button';
        b.addEventListener('click', e => {
          e.stopPropagation();
          openTimeout = null;
          askChat({ do: 'timeout', user: m.user.id, seconds }, chatNote);
          draw();
        });
        acts.appendChild(b);
      }
      const close = chatEl('button', '', '\u00d7');
      close.type = 'button';
      close.addEventListener('click', e => { e.stopPropagation(); openTimeout = null; draw(); });
      acts.appendChild(close);
      return;
    }
    acts.appendChild(actButton('reply', T('dock.chat.reply'), () => startReply(m)));
    acts.appendChild(actButton('delete', T('dock.chat.delete'), () => {
      const row = acts.parentNode;
      if (row) row.classList.add('removing');
      askChat({ do: 'delete', id: m.id }, error => {
        if (error && row) row.classList.remove('removing');
        chatNote(error);
      });
    }, 'danger'));
    // Not on the streamer's own lines: Twitch will not time out or ban the channel's owner.
    if (mine) return;
    acts.appendChild(actButton('timeout', T('dock.chat.timeout'), () => { openTimeout = m.id; armedBan = null; draw(); }));
    const ban = actButton('ban', armedBan === m.id ? T('dock.chat.banConfirm') : T('dock.chat.ban'), () => {
      if (armedBan === m.id) {
        armedBan = null;
        clearTimeout(armedTimer);
        askChat({ do: 'ban', user: m.user.id }, chatNote);
        draw();
        return;
      }
      armedBan = m.id;
      clearTimeout(armedTimer);
      armedTimer = setTimeout(() => { armedBan = null; lastChat = ''; renderChatSection(state.chat || []); }, 4000);
      draw();
    }, 'danger' + (armedBan === m.id ? ' armed' : ''));
    if (armedBan === m.id) ban.insertAdjacentText('beforeend', T('dock.chat.banConfirm'));
    acts.appendChild(ban);
  };
  draw();
  return acts;
}

// A message AutoMod held: why, the words with what tripped it marked, and Allow / Deny.
function heldRow(m) {
  m.user = m.user || {};
  const row = chatEl('div', 'msg held held-' + (m.status || 'held'));

  const head = chatEl('div', 'held-head');
  head.insertAdjacentHTML('beforeend', '<svg viewBox="0 0 24 24"><path d="M12 2 4 5v6c0 5.2 3.4 10 8 11 4.6-1 8-5.8 8-11V5z"/></svg>');
  const why = chatEl('span');
  why.appendChild(chatEl('b', '', 'AutoMod'));
  why.appendChild(document.createTextNode(': ' + (m.reason === 'blocked_term'
    ? T('dock.chat.held.term')
    : fill(T('dock.chat.held.automod'), m.category || '?'))));
  head.appendChild(why);
  row.appendChild(head);

  const line = chatEl('div', 'held-line');
  const name = chatEl('span', 'name', m.user.name || m.user.login || '');
  name.style.color = chatColour(m.user.name || '');
  line.appendChild(name);
  line.appendChild(document.createTextNode(': '));
  heldText(line, m.text || '', m.terms || []);
  row.appendChild(line);

  const foot = chatEl('div', 'held-foot');
  const status = m.status || 'held';
  if (status === 'held' || status === 'working') {
    const decide = allow => {
      m.status = 'working';
      lastChat = '';
      renderChatSection(state.chat || []);
      askChat({ do: 'automod', id: m.id, allow }, error => {
        if (error) {
          m.status = 'held';
          lastChat = '';
          renderChatSection(state.chat || []);
        }
        chatNote(error);
      });
    };
    for (const [label, allow] of [[T('dock.chat.held.allow'), true], [T('dock.chat.held.deny'), false]]) {
      const b = chatEl('button', '', label);
      b.type = 'button';
      if (status === 'working') b.disabled = true;
      b.addEventListener('click', e => { e.stopPropagation(); decide(allow); });
      foot.appendChild(b);
    }
  } else {
    foot.appendChild(chatEl('span', '', fill(T('dock.chat.held.' + status) || status, m.by || '')));
  }
  row.appendChild(foot);
  return row;
}

// The held words, with each blocked term AutoMod found marked.
function heldText(into, text, terms) {
  const wanted = terms.filter(t => t).map(t => t.toLowerCase());
  const lower = text.toLowerCase();
  let at = 0;
  while (at < text.length) {
    let next = -1, term = '';
    for (const t of wanted) {
      const i = lower.indexOf(t, at);
      if (i >= 0 && (next < 0 || i < next)) { next = i; term = t; }
    }
    if (next < 0) { into.appendChild(document.createTextNode(text.slice(at))); return; }
    if (next > at) into.appendChild(document.createTextNode(text.slice(at, next)));
    into.appendChild(chatEl('mark', '', text.slice(next, next + term.length)));
    at = next + term.length;
  }
}

function startReply(m) {
  replyTo = { id: m.id, name: m.user.name || m.user.login || '' };
  el('replyingText').textContent = fill(T('dock.chat.replying'), replyTo.name) + ': ' + (m.text || '');
  el('replying').classList.add('on');
  el('chatInput').focus();
}

function stopReply() {
  replyTo = null;
  el('replying').classList.remove('on');
}

el('replyCancel').addEventListener('click', stopReply);
el('chatInput').placeholder = T('dock.chat.placeholder');
el('chatInput').addEventListener('keydown', e => { if (e.key === 'Escape') stopReply(); });
el('composer').addEventListener('submit', e => {
  e.preventDefault();
  const input = el('chatInput');
  const text = input.value.trim();
  if (!text) return;
  const command = { do: 'send', text };
  if (replyTo) command.reply = replyTo.id;
  input.value = '';
  stopReply();
  chatNote(null);
  askChat(command, error => {
    if (!error) return;
    // Not sent: the words back, so they are not lost.
    if (!input.value) input.value = text;
    chatNote(error);
  });
});

// ---- What moderators did: only the dock is told, never a widget. ----
// "600" as "10m", "5400" as "1h 30m": the two biggest units it has.
function duration(seconds) {
  const out = [];
  let left = Math.max(1, Math.round(seconds || 0));
  for (const [unit, size] of [['d', 86400], ['h', 3600], ['m', 60], ['s', 1]]) {
    if (left < size || out.length === 2) continue;
    const n = Math.floor(left / size);
    out.push(fill(T('dock.mod.unit.' + unit), n));
    left -= n * size;
  }
  return out.join(' ');
}

// A message a moderator took away: drawn as it was, struck through, with how and by whom. Its
// buttons stay: a timeout can still become a ban.
function removedRow(m) {
  const row = chatRow(m.message || {});
  row.classList.add('struck');
  const key = 'dock.chat.removed.' + (m.how || 'delete') + (m.by ? '' : '.anon');
  row.appendChild(chatEl('span', 'how', '(' + fill(T(key), m.by || '', duration(m.seconds)) + ')'));
  return row;
}

// One thing a moderator did, in words: "mod_one timed out viewer_two for 10m".
function modActionRow(m) {
  const row = chatEl('div', 'msg modaction');
  const key = 'dock.mod.' + m.action;
  const known = T(key) !== key;
  const seconds = m.seconds ? duration(m.seconds) : '';
  row.appendChild(document.createTextNode(fill(T(known ? key : 'dock.mod.other'),
    m.by || T('dock.ev.someone'), m.user || '', seconds, m.action)));
  if (m.reason) row.appendChild(document.createTextNode('. ' + fill(T('dock.mod.reason'), m.reason)));
  if (m.text) row.appendChild(chatEl('span', 'said', ': ' + m.text));
  return row;
}

let lastChat = '';
function renderChatSection(messages) {
  const signature = lang + JSON.stringify(messages.map(m => m.id + (m.type || '') + (m.status || '') + (m.by || '') + (m.seconds || '')));
  if (signature === lastChat) return;
  lastChat = signature;

  const list = el('chatList');
  const section = PARTS.chat.parentNode;
  const atBottom = !section || section.scrollHeight - section.scrollTop - section.clientHeight < 30;
  list.textContent = '';
  if (!messages.length) {
    const empty = document.createElement('div');
    empty.className = 'empty';
    empty.textContent = T('dock.noChatYet');
    list.appendChild(empty);
    return;
  }
  for (const m of messages) {
    if (m.type === 'automod') { list.appendChild(heldRow(m)); continue; }
    if (m.type === 'removed') { list.appendChild(removedRow(m)); continue; }
    if (m.type === 'modaction') { list.appendChild(modActionRow(m)); continue; }
    if (m.type && m.type !== 'message') continue;
    list.appendChild(chatRow(m));
  }
  if (section && atBottom) section.scrollTop = section.scrollHeight;
  // A GIF or emote that loads after the rows are placed makes the list taller: stay at the bottom.
  if (section && atBottom)
    for (const img of list.querySelectorAll('img'))
      if (!img.complete) img.addEventListener('load', () => { section.scrollTop = section.scrollHeight; }, { once: true });
}

const CHAT_MARKS = {
  twitch: '<svg class="platform" viewBox="0 0 24 24"><path fill="#9146FF" d="M4 2 2.5 6v14h5v3h3l3-3h4l5-5V2H4zm16 12-3 3h-5l-3 3v-3H5V4h15v10zM16 7h2v5h-2zm-5 0h2v5h-2z"/></svg>',
  youtube: '<svg class="platform" viewBox="0 0 24 24"><path fill="#FF0033" d="M23 7.2a3 3 0 0 0-2.1-2.1C19 4.6 12 4.6 12 4.6s-7 0-8.9.5A3 3 0 0 0 1 7.2 31 31 0 0 0 .6 12 31 31 0 0 0 1 16.8a3 3 0 0 0 2.1 2.1c1.9.5 8.9.5 8.9.5s7 0 8.9-.5a3 3 0 0 0 2.1-2.1 31 31 0 0 0 .4-4.8 31 31 0 0 0-.4-4.8z"/><path fill="#fff" d="m9.8 15.1 5.8-3.1-5.8-3.1z"/></svg>',
  kick: '<svg class="platform" viewBox="0 0 24 24"><path fill="#53FC18" d="M3 3h6v5h2V6h2V4h2V3h6v6h-2v2h-2v2h2v2h2v6h-6v-1h-2v-2h-2v-2H9v5H3z"/></svg>'
};

// Badges that come without a picture (the platform gives none, or the Hub has not read the
// channel's yet), drawn here: the streamer, moderators, VIPs and subscribers. Others are left out.
const CHAT_ICONS = {
  broadcaster: ['#E91916', '<rect x="3" y="7" width="12" height="10" rx="2"/><path d="M15 11l6-3v8l-6-3z"/>'],
  moderator: ['#00AD03', '<path d="M18 3h3v3l-9 9-3-3zM6 14l4 4-2 2-1-1-2 2-2-2 2-2-1-1z"/>'],
  vip: ['#E005B9', '<path d="M7 5h10l4 5-9 10L3 10z"/>'],
  subscriber: ['#8205B4', '<path d="M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1L3.2 9.5l6.1-.9z"/>']
};
CHAT_ICONS.owner = CHAT_ICONS.broadcaster;
CHAT_ICONS.member = CHAT_ICONS.subscriber;

function chatIcon(id) {
  const [colour, glyph] = CHAT_ICONS[id];
  return `<svg class="badge" viewBox="0 0 24 24"><rect width="24" height="24" rx="4" fill="${colour}"/><g fill="#fff">${glyph}</g></svg>`;
}

// A name with no colour of its own gets one from its letters, the same every time.
function chatColour(name) {
  let h = 0;
  for (const c of name || '') h = (h * 31 + c.charCodeAt(0)) >>> 0;
  return `hsl(${h % 360}, 70%, ${document.body.classList.contains('light') ? 38 : 65}%)`;
}

// A name's own colour, lifted until it reads on the dock's dark background, as Twitch's dark
// theme does: pure #0000FF shows as a soft blue, not the raw acid one. Same hue, more light.
// In the white theme the other way: darkened until it reads on the light grey.
const readableColours = new Map();
function readableColour(hex) {
  const m = /^#?([0-9a-f]{6})$/i.exec(hex || '');
  if (!m) return hex;
  const onLight = document.body.classList.contains('light');
  const key = (onLight ? 'l' : 'd') + m[1];
  if (readableColours.has(key)) return readableColours.get(key);
  const n = parseInt(m[1], 16);
  const r = (n >> 16 & 255) / 255, g = (n >> 8 & 255) / 255, b = (n & 255) / 255;
  const max = Math.max(r, g, b), min = Math.min(r, g, b), d = max - min;
  let h = 0, s = 0, l = (max + min) / 2;
  if (d) {
    s = d / (1 - Math.abs(2 * l - 1));
    h = max === r ? ((g - b) / d) % 6 : max === g ? (b - r) / d + 2 : (r - g) / d + 4;
    h *= 60; if (h < 0) h += 360;
  }
  const rgb = light => {
    const c = (1 - Math.abs(2 * light - 1)) * s, x = c * (1 - Math.abs((h / 60) % 2 - 1)), o = light - c / 2;
    const [p, q, t] = h < 60 ? [c, x, 0] : h < 120 ? [x, c, 0] : h < 180 ? [0, c, x] : h < 240 ? [0, x, c] : h < 300 ? [x, 0, c] : [c, 0, x];
    return [p + o, q + o, t + o];
  };
  const lin = v => v <= 0.03928 ? v / 12.92 : ((v + 0.055) / 1.055) ** 2.4;
  const lum = ([x, y, z]) => 0.2126 * lin(x) + 0.7152 * lin(y) + 0.0722 * lin(z);
  if (onLight) {
    const bg = lum([243 / 255, 243 / 255, 243 / 255]);  // the white theme's #f3f3f3
    while (l > 0.05 && (bg + 0.05) / (lum(rgb(l)) + 0.05) < 4.5) l -= 0.01;
  } else {
    const bg = lum([24 / 255, 24 / 255, 24 / 255]);  // the dock's #181818
    while (l < 0.95 && (lum(rgb(l)) + 0.05) / (bg + 0.05) < 4.5) l += 0.01;
  }
  const out = '#' + rgb(l).map(v => Math.round(Math.min(1, Math.max(0, v)) * 255).toString(16).padStart(2, '0')).join('');
  readableColours.set(key, out);
  return out;
}

// What Twitch announces in chat, by notice type: its heading and icon. A type this widget does
// not know shows Twitch's words alone; a redeemed reward is headed by the reward's own name.
const CHAT_STAR = '<path d="M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1L3.2 9.5l6.1-.9z"/>';
const CHAT_GIFT = '<path d="M20 7h-2.2A3 3 0 0 0 12 3.8 3 3 0 0 0 6.2 7H4a1 1 0 0 0-1 1v3h18V8a1 1 0 0 0-1-1zM9 7a1 1 0 1 1 1-1v1zm5 0V6a1 1 0 1 1 1 1zM4 13v7a1 1 0 0 0 1 1h6v-8zm9 8h6a1 1 0 0 0 1-1v-7h-7z"/>';
const CHAT_EYE = '<path d="M12 5C6.5 5 2.7 9.2 1.5 12c1.2 2.8 5 7 10.5 7s9.3-4.2 10.5-7C21.3 9.2 17.5 5 12 5zm0 11.5a4.5 4.5 0 1 1 0-9 4.5 4.5 0 0 1 0 9zm0-2.5a2 2 0 1 0 0-4 2 2 0 0 0 0 4z"/>';
// Twitch's default channel points icon.
const CHAT_POINTS = '<path fill="#a646ff" fill-rule="evenodd" d="M12 0a12 12 0 1 0 0 24 12 12 0 1 0 0-24zm0 3a9 9 0 1 1 0 18 9 9 0 1 1 0-18zm0 3v3a3 3 0 0 1 3 3h3a6 6 0 0 0-6-6z"/>';
const CHAT_NOTICES = {
  sub: ['Subscription', CHAT_STAR],
  subgift: ['Gift Sub', CHAT_GIFT],
  giftbomb: ['Gift Subs', CHAT_GIFT],
  upgrade: ['Sub Upgrade', CHAT_STAR],
  payforward: ['Pay It Forward', CHAT_GIFT],
  rewardgift: ['Reward Gift', CHAT_GIFT],
  raid: ['Raid', '<path d="M3 5h8l6 7-6 7H3l6-7zm9 0h3l6 7-6 7h-3l6-7z"/>'],
  unraid: ['Raid Cancelled', '<path d="M3 5h8l6 7-6 7H3l6-7z"/>'],
  bitsbadge: ['Bits Badge', '<path d="M12 2l7 10-7 10-7-10z"/>'],
  onetap: ['Combo', '<path d="M12 2l7 10-7 10-7-10z"/>'],
  ritual: ['New Chatter', '<path d="M12 2l2.2 6.6L21 11l-6.8 2.4L12 20l-2.2-6.6L3 11l6.8-2.4z"/>'],
  announcement: ['Announcement', '<path d="M3 10v4h3l7 5V5l-7 5zm13-2.5v9a4.5 4.5 0 0 0 0-9z"/>'],
  'watch-streak': ['Watch Streak', CHAT_EYE],
  milestone: ['Milestone', CHAT_EYE],
  charity: ['Charity', '<path d="M12 21l-1.4-1.3C5.4 15 2 12 2 8.4 2 5.6 4.2 3.5 7 3.5c1.6 0 3.1.7 4 1.9h2c.9-1.2 2.4-1.9 4-1.9 2.8 0 5 2.1 5 4.9 0 3.6-3.4 6.6-8.6 11.3z"/>'],
  redemption: ['Reward', CHAT_POINTS]
};

// The channel's own channel points picture when the Hub found one, else Twitch's default; the
// default too when the picture will not load.
function pointsSvg() {
  const t = document.createElement('template');
  t.innerHTML = `<svg viewBox="0 0 24 24">${CHAT_POINTS}</svg>`;
  return t.content.firstChild;
}

function pointsIcon(n) {
  if (!n.icon) return pointsSvg();
  const img = chatEl('img', 'points');
  img.alt = '';
  img.onerror = () => img.replaceWith(pointsSvg());
  img.src = n.icon;
  return img;
}

function chatNotice(n) {
  const known = CHAT_NOTICES[n.type];
  const box = chatEl('div', 'notice-box');
  if (known) {
    const head = chatEl('div', 'notice-head');
    if (n.type === 'redemption') head.appendChild(pointsIcon(n));
    else head.insertAdjacentHTML('beforeend', `<svg viewBox="0 0 24 24">${known[1]}</svg>`);
    head.appendChild(chatEl('span', '', n.type === 'redemption' && n.title ? n.title : known[0]));
    // Points: what a reward cost, what a watch streak earned ("+450"), with the channel's points picture.
    if (n.reward > 0) {
      const cost = chatEl('span', 'notice-reward');
      cost.appendChild(pointsIcon(n));
      cost.appendChild(document.createTextNode((n.type === 'redemption' ? '' : '+') + n.reward.toLocaleString()));
      head.appendChild(cost);
    }
    box.appendChild(head);
  }
  if (n.text) box.appendChild(chatEl('div', 'notice-text', n.text));
  return box;
}

function chatEl(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}

function chatRow(m) {
  m.user = m.user || {};
  const n = m.notice;
  const row = chatEl('div', 'msg' + (m.tip ? ' tip' : '') + (m.highlighted ? ' highlight' : '')
    + (n ? ' notice notice-' + n.type : '') + (n && n.color ? ' ann-' + n.color.toLowerCase() : '')
    + (m.effect === 'animated' ? ' animated anim-' + (m.animation || 'default') : ''));
  if (n) {
    row.appendChild(chatNotice(n));
    // A notice with nothing added: the notice is all there is to show.
    if (!m.text) return row;
  }

  // A reply: what it answers, small, above it, as Twitch shows it.
  if (m.reply) {
    const reply = chatEl('div', 'reply');
    reply.insertAdjacentHTML('beforeend', '<svg viewBox="0 0 24 24"><path d="M10 9V5l-7 7 7 7v-4.1c5 0 8.5 1.6 11 5.1-1-5-4-10-11-11z"/></svg>');
    reply.appendChild(chatEl('span', '', `@${m.reply.name}: ${m.reply.text}`));
    row.appendChild(reply);
  }

  row.insertAdjacentHTML('beforeend', CHAT_MARKS[m.platform] || '');
  if (m.platform === 'twitch') row.appendChild(chatActs(m));

  for (const b of m.user.badges || []) {
    const id = String(b.id || '').split('/')[0];
    if (b.url) {
      const img = chatEl('img', 'badge');
      img.title = b.title || id;
      img.alt = '';
      // A picture that will not load gets one more go, then the drawn icon - or nothing - instead
      // of a broken image with its title written next to it.
      let retried = false;
      img.onerror = () => {
        if (!retried) {
          retried = true;
          setTimeout(() => { img.src = b.url + (b.url.includes('?') ? '&' : '?') + 'r=1'; }, 3000);
        } else if (CHAT_ICONS[id]) {
          img.insertAdjacentHTML('afterend', chatIcon(id));
          img.remove();
        } else {
          img.remove();
        }
      };
      img.src = b.url;
      row.appendChild(img);
    } else if (CHAT_ICONS[id]) {
      row.insertAdjacentHTML('beforeend', chatIcon(id));
    }
  }

  const colour = m.user.color ? readableColour(m.user.color) : chatColour(m.user.name);
  const name = chatEl('span', 'name', m.user.name || '');
  name.style.color = colour;
  row.appendChild(name);

  // A cheer shows as its cheermotes, as in Twitch's chat; Super Chats and Hype Chats as the amount.
  if (m.tip && !(m.parts || []).some(p => p.type === 'cheer')) row.appendChild(chatEl('span', 'amount', m.tip.display));

  // "/me": no colon, and the words in the name's colour.
  if (m.action) {
    row.classList.add('action');
    row.style.setProperty('--action', colour);
  }
  row.appendChild(document.createTextNode(m.text ? (m.action ? ' ' : ': ') : ''));

  const body = chatEl('span', 'body');
  row.appendChild(body);

  for (const part of m.parts || [{ type: 'text', text: m.text }]) {
    if ((part.type === 'emote' || part.type === 'gif') && part.url) {
      const img = chatEl('img', part.type);
      img.src = part.url;
      img.alt = img.title = part.text;
      // A picture that will not load reads as the word that was typed, not a broken box.
      img.onerror = () => img.replaceWith(document.createTextNode(part.text));
      body.appendChild(img);
    } else if (part.type === 'cheer' && part.url) {
      // A cheermote: its picture, then the bits in its tier's colour.
      const img = chatEl('img', 'emote');
      img.src = part.url;
      img.alt = img.title = part.text;
      img.onerror = () => img.replaceWith(document.createTextNode(part.text));
      body.appendChild(img);
      const bits = chatEl('span', 'cheer', part.id || '');
      if (part.color) bits.style.color = part.color;
      body.appendChild(bits);
    } else if (part.type === 'link' && part.url && /^https?:/i.test(part.url)) {
      const a = chatEl('a', 'link', part.text || part.url);
      a.href = part.url;
      a.target = '_blank';
      a.rel = 'noopener';
      body.appendChild(a);
    } else {
      body.appendChild(document.createTextNode(part.text));
    }
  }

  // Twitch's "Gigantify an Emote": the message's last emote, huge.
  if (m.effect === 'gigantified-emote') {
    const emotes = body.querySelectorAll('img.emote');
    if (emotes.length) emotes[emotes.length - 1].classList.add('giant');
  }

  return row;
}

let lastPlayers = '';
function renderPlayers(players) {
  const signature = lang + JSON.stringify(players);
  if (signature === lastPlayers) return;
  lastPlayers = signature;

  const list = el('part-players');
  list.textContent = '';
  if (!players.length) {
    const empty = document.createElement('div');
    empty.className = 'empty';
    empty.textContent = T('dock.noPlayers');
    list.appendChild(empty);
    return;
  }
  for (const p of players) {
    const row = document.createElement('div');
    row.className = 'pl ' + p.state;
    const dot = document.createElement('div');
    dot.className = 'pdot';
    const name = document.createElement('div');
    name.className = 'pname';
    name.textContent = p.name;
    const word = document.createElement('div');
    word.className = 'pstate';
    word.textContent = T('dock.player.' + p.state);
    row.append(dot, name, word);
    list.appendChild(row);
  }
}

// ---- Clips and markers ----
// Each card is kept and changed in place, so a name being typed into is never thrown away by a push.

const momentNodes = new Map();
let momentsEmpty = null;

function sendMoment(id, change) {
  if (socket && socket.readyState === WebSocket.OPEN)
    socket.send(JSON.stringify(Object.assign({ cmd: 'moment', id }, change)));
}

const OPEN_ICON = '<svg viewBox="0 0 24 24"><path d="M14 4h6v6"/><path d="M20 4l-9 9"/><path d="M18 14v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1h5"/></svg>';
const BIN_ICON = '<svg viewBox="0 0 24 24"><path d="M4 7h16"/><path d="M9 7V4h6v3"/><path d="M6 7l1 13h10l1-13"/></svg>';
const X_ICON = '<svg viewBox="0 0 24 24"><path d="M6 6l12 12M18 6L6 18"/></svg>';
let momentsClear = null;

const CLOCK = '<svg viewBox="0 0 24 24"><circle cx="12" cy="12" r="9"/><path d="M12 7v5l3 2"/></svg>';

function momentCard(m) {
  const card = document.createElement('div');
  const top = document.createElement('div');
  top.className = 'mtop';
  const kind = document.createElement('div');
  kind.className = 'kind';
  const name = document.createElement('div');
  name.className = 'name';
  const when = document.createElement('div');
  when.className = 'when';
  top.append(kind, name, when);

  const meta = document.createElement('div');
  meta.className = 'meta';
  const len = document.createElement('div');
  len.className = 'len';
  const state = document.createElement('div');
  state.className = 'state';
  // Open on Twitch, delete (clips: from Twitch too, asked on the card), and off the list only.
  const acts = document.createElement('div');
  acts.className = 'acts';
  const mkAct = (icon, tip) => { const b = document.createElement('div'); b.className = 'act'; b.innerHTML = icon; b.title = tip; acts.appendChild(b); return b; };
  const open = mkAct(OPEN_ICON, T('dock.moments.open'));
  const del = mkAct(BIN_ICON, T('dock.moments.delete'));
  const dismiss = mkAct(X_ICON, T('dock.moments.dismiss'));
  open.addEventListener('click', () => sendMoment(node.m.id, { action: 'open' }));
  let sureTimer = 0;
  del.addEventListener('click', () => {
    if (!del.classList.contains('sure')) {
      del.classList.add('sure');
      del.textContent = T('dock.moments.deleteSure');
      clearTimeout(sureTimer);
      sureTimer = setTimeout(() => { del.classList.remove('sure'); del.innerHTML = BIN_ICON; }, 3000);
      return;
    }
    clearTimeout(sureTimer);
    del.classList.remove('sure');
    del.innerHTML = BIN_ICON;
    sendMoment(node.m.id, { action: 'delete' });
  });
  dismiss.addEventListener('click', () => sendMoment(node.m.id, { action: 'dismiss' }));
  meta.append(len, state, acts);

  const slide = document.createElement('div');
  slide.className = 'slide';
  const range = document.createElement('input');
  range.type = 'range'; range.min = 5; range.max = 60; range.step = 1;
  const shown = document.createElement('span');
  slide.append(range, shown);

  const bar = document.createElement('div');
  bar.className = 'bar';
  card.append(top, meta, slide, bar);

  const node = { card, name, when, len, state, slide, range, shown, bar, open, del, dismiss, deadline: 0, m };

  // A click on the name makes it a box: Enter keeps, Esc or leaving it lets it be.
  name.addEventListener('click', () => {
    if (node.m.draft != null || node.input || node.m.kind !== 'clip') return;
    const input = document.createElement('input');
    input.className = 'name';
    input.maxLength = 100;
    input.value = node.m.title || '';
    input.placeholder = fallbackName(node.m);
    node.input = input;
    name.replaceWith(input);
    input.focus();
    input.select();
    let done = false;
    const finish = keep => {
      if (done) return;
      done = true;
      const text = input.value.trim();
      input.replaceWith(name);
      node.input = null;
      if (keep && text && text !== node.m.title) {
        node.m.title = text;
        sendMoment(node.m.id, { title: text });
      }
      paintMoment(node);
    };
    input.addEventListener('keydown', e => {
      if (e.key === 'Enter') finish(true);
      else if (e.key === 'Escape') finish(false);
    });
    input.addEventListener('blur', () => finish(true));
  });

  len.addEventListener('click', () => {
    if (len.classList.contains('off')) return;
    const open = !slide.classList.contains('open');
    slide.classList.toggle('open', open);
    len.classList.toggle('open', open);
    range.value = node.m.seconds;
    shown.textContent = node.m.seconds + 's';
  });
  range.addEventListener('input', () => { shown.textContent = range.value + 's'; });
  range.addEventListener('change', () => {
    node.m.seconds = Number(range.value);
    sendMoment(node.m.id, { seconds: Number(range.value) });
    slide.classList.remove('open');
    len.classList.remove('open');
    paintMoment(node);
  });

  return node;
}

function fallbackName(m) {
  return m.kind === 'marker'
    ? T('dock.moments.marker') + (m.position != null ? ' ' + formatDuration(m.position) : '')
    : T('dock.moments.clip');
}

function paintMoment(node) {
  const m = node.m;
  // k-: .clip is the clip strip's own class.
  node.card.className = 'mo k-' + m.kind;

  if (!node.input) {
    const typing = m.draft != null;
    node.name.classList.toggle('typing', typing);
    node.name.classList.toggle('plain', !typing && !m.title);
    node.name.textContent = typing ? m.draft : (m.title || fallbackName(m));
    node.name.title = m.kind !== 'clip' ? '' : typing ? T('dock.moments.typing') : T('dock.moments.rename');
  }
  const busy = m.state === 'waiting' || m.state === 'making' || m.state === 'saving' || m.draft != null;
  node.open.classList.toggle('hide', !m.url);
  node.del.classList.toggle('hide', busy || m.kind !== 'clip' || !m.url);
  node.dismiss.classList.toggle('hide', busy);
  node.when.textContent = ago(m.at);

  const clip = m.kind === 'clip';
  const changeable = clip && (m.state === 'waiting' || m.state === 'ready');
  node.len.style.display = clip ? '' : 'none';
  node.len.innerHTML = CLOCK + '<span>' + m.seconds + 's</span>';
  node.len.classList.toggle('off', !changeable);
  node.len.title = changeable ? T('dock.moments.length') : '';
  if (!changeable) { node.slide.classList.remove('open'); node.len.classList.remove('open'); }

  let text = '', tone = '';
  if (m.draft != null) text = T('dock.moments.typing');
  else if (m.state === 'making') text = T('dock.moments.making');
  else if (m.state === 'saving') text = T('dock.moments.saving');
  else if (m.state === 'failed') { text = m.note || T('dock.moments.failed'); tone = 'bad'; }
  else if (m.note) { text = m.note; tone = 'warn'; }
  else if (m.kind === 'marker' && m.position != null) text = formatDuration(m.position);
  node.state.textContent = text;
  node.state.title = text;
  node.state.className = 'state ' + tone;

  // The bar runs on its own from what is left, restarted only when that changes.
  const bar = node.bar;
  if (m.draft != null) {
    bar.className = 'bar typing';
    bar.style.transition = 'none';
    node.deadline = 0;
  } else if (m.left != null && m.left > 0) {
    bar.className = 'bar';
    const deadline = Date.now() + m.left;
    if (Math.abs(deadline - node.deadline) > 400) {
      node.deadline = deadline;
      bar.style.transition = 'none';
      bar.style.width = Math.min(100, m.left / Math.max(1, m.total) * 100) + '%';
      void bar.offsetWidth;
      bar.style.transition = 'width ' + m.left + 'ms linear';
      bar.style.width = '0%';
    }
  } else {
    bar.className = 'bar';
    bar.style.transition = 'none';
    bar.style.width = '0';
    node.deadline = 0;
  }
}

function renderMoments(moments) {
  const list = el('part-moments');
  if (!moments.length) {
    for (const node of momentNodes.values()) node.card.remove();
    momentNodes.clear();
    if (!momentsEmpty) {
      momentsEmpty = document.createElement('div');
      momentsEmpty.className = 'empty';
    }
    momentsEmpty.textContent = T('dock.moments.empty');
    if (!momentsEmpty.parentNode) list.appendChild(momentsEmpty);
    if (momentsClear) momentsClear.remove();
    return;
  }
  if (momentsEmpty) momentsEmpty.remove();
  if (!momentsClear) {
    momentsClear = document.createElement('div');
    momentsClear.className = 'moclear';
    momentsClear.addEventListener('click', () => sendMoment('*', { action: 'clear' }));
  }
  momentsClear.textContent = T('dock.moments.clear');

  const seen = new Set();
  let before = list.firstChild;
  for (const m of moments) {
    seen.add(m.id);
    let node = momentNodes.get(m.id);
    if (!node) {
      node = momentCard(m);
      momentNodes.set(m.id, node);
    }
    node.m = m;
    // In the page first: a bar painted while its card is not shown would never slide.
    if (node.card !== before) list.insertBefore(node.card, before);
    paintMoment(node);
    before = node.card.nextSibling;
  }
  for (const [id, node] of momentNodes)
    if (!seen.has(id)) { node.card.remove(); momentNodes.delete(id); }
  list.appendChild(momentsClear);
}

// ---- Widget settings on the dock ----

// "5" is five minutes, "1:30" a minute and a half, "1:00:00" an hour; "90s", "5m", "1h" too.
function parseDuration(text) {
  const t = String(text).trim().toLowerCase();
  let m = /^(\d+(?:[.,]\d+)?)\s*(s|m|h)?$/.exec(t);
  if (m) {
    const n = parseFloat(m[1].replace(',', '.'));
    return Math.round(n * ({ s: 1, m: 60, h: 3600 })[m[2] || 'm']);
  }
  m = /^(\d+):([0-5]?\d)(?::([0-5]?\d))?$/.exec(t);
  if (!m) return null;
  return m[3] !== undefined ? +m[1] * 3600 + +m[2] * 60 + +m[3] : +m[1] * 60 + +m[2];
}

function formatDuration(seconds) {
  const h = Math.floor(seconds / 3600), m = Math.floor(seconds % 3600 / 60), s = seconds % 60;
  const two = n => String(n).padStart(2, '0');
  return h > 0 ? `${h}:${two(m)}:${two(s)}` : `${m}:${two(s)}`;
}

// One control per widget, profile and setting: the same setting of two profiles is two controls.
const controlId = c => [c.widget, c.profile || '', c.key].join('/');

function sendSetting(control, value) {
  if (socket && socket.readyState === WebSocket.OPEN)
    socket.send(JSON.stringify({ cmd: 'widget', widget: control.widget, profile: control.profile, key: control.key, value }));
}

function sendPrompt(prompt, value) {
  if (socket && socket.readyState === WebSocket.OPEN)
    socket.send(JSON.stringify({ cmd: 'prompt', widget: prompt.widget, profile: prompt.profile, id: prompt.id, value }));
}

let lastPrompts = '';

// A question: who asks, the question, and a button per answer. A note: what was done, Undo, and ×.
function renderPrompts(prompts) {
  const signature = JSON.stringify(prompts);
  if (signature === lastPrompts) return;
  lastPrompts = signature;

  const box = el('prompts');
  box.textContent = '';

  for (const p of prompts) {
    const card = document.createElement('div');
    card.className = 'prompt ' + p.kind;

    const body = document.createElement('div');
    body.className = 'body';
    const who = document.createElement('div');
    who.className = 'who';
    who.textContent = p.widgetName;
    const text = document.createElement('div');
    text.className = 'text';
    text.textContent = p.text;
    text.title = p.text;
    body.append(who, text);
    card.appendChild(body);

    const answers = p.kind === 'note' ? card : document.createElement('div');
    if (p.kind !== 'note') {
      answers.className = 'answers';
      card.appendChild(answers);
    }

    for (const c of p.choices || []) {
      const button = document.createElement('div');
      button.className = 'press';
      button.textContent = c.label;
      button.onclick = () => sendPrompt(p, c.value);
      answers.appendChild(button);
    }

    if (p.kind === 'note') {
      const close = document.createElement('div');
      close.className = 'close';
      close.textContent = '×';
      close.onclick = () => sendPrompt(p, 'ok');
      card.appendChild(close);
    }

    box.appendChild(card);
  }
}

function sendPanel(panel, id) {
  if (socket && socket.readyState === WebSocket.OPEN)
    socket.send(JSON.stringify({ cmd: 'panel', widget: panel.widget, profile: panel.profile, id }));
}

let lastPanels = '';

function elapsed(since) {
  const total = Math.max(0, Math.floor((Date.now() - since) / 1000));
  const h = Math.floor(total / 3600), m = Math.floor(total / 60) % 60, s = total % 60;
  return (h ? h + ':' + String(m).padStart(2, '0') : m) + ':' + String(s).padStart(2, '0');
}

// A card: who it is from, its lines - a piece with "since" counts up from then - and its buttons.
function renderPanels(panels) {
  const signature = JSON.stringify(panels);
  if (signature === lastPanels) return;
  lastPanels = signature;

  const box = el('panels');
  box.textContent = '';

  for (const p of panels) {
    const card = document.createElement('div');
    card.className = 'wpanel' + (p.close ? ' closable' : '');

    const who = document.createElement('div');
    who.className = 'who';
    who.textContent = p.widgetName;
    card.appendChild(who);

    for (const line of p.lines || []) {
      const row = document.createElement('div');
      row.className = 'wline';
      for (const span of line) {
        if (span.icon) {
          const icon = document.createElement('img');
          icon.className = 'wicon';
          icon.alt = '';
          icon.src = '/w/' + encodeURIComponent(p.widget) + '/' + span.icon.split('/').map(encodeURIComponent).join('/');
          icon.onerror = () => icon.remove();
          row.appendChild(icon);
        }
        const piece = document.createElement('span');
        piece.textContent = span.text;
        if (span.color) piece.style.color = span.color;
        row.appendChild(piece);

        if (span.since) {
          const clock = document.createElement('span');
          clock.className = 'clock';
          clock.dataset.since = span.since;
          clock.textContent = elapsed(span.since);
          row.appendChild(clock);
        }
      }
      card.appendChild(row);
    }

    if ((p.buttons || []).length) {
      const buttons = document.createElement('div');
      buttons.className = 'wbuttons';
      for (const b of p.buttons) {
        const button = document.createElement('div');
        button.className = 'wbutton';
        button.textContent = b.label;
        if (b.color) button.style.setProperty('--c', b.color);
        button.onclick = () => sendPanel(p, b.id);
        buttons.appendChild(button);
      }
      card.appendChild(buttons);
    }

    if (p.close) {
      const close = document.createElement('div');
      close.className = 'wclose';
      close.textContent = '×';
      close.onclick = () => sendPanel(p, 'close');
      card.appendChild(close);
    }

    box.appendChild(card);
  }
}

// The cards' clocks run on their own, between pushes.
setInterval(() => {
  for (const clock of document.querySelectorAll('.wpanel .clock'))
    clock.textContent = elapsed(Number(clock.dataset.since));
  if (liveSince) el('uptime').textContent = elapsed(liveSince);
  for (const node of momentNodes.values()) node.when.textContent = ago(node.m.at);
}, 1000);

let lastControls = '';
const controlNodes = new Map();

// ---- The dropdowns' list ----
// One list at a time, drawn by this page. A browser's own <select> popup is a separate native window
// the page cannot place, test or keep open, and hosts like OBS's are known to mishandle it.

let openDropdown = null;

function closeMenu() {
  if (!openDropdown) return;
  openDropdown.anchor.classList.remove('open');
  openDropdown = null;
  el('menu').classList.remove('open');
  el('menu').textContent = '';
}

function paintMenu() {
  if (!openDropdown) return;
  [...el('menu').children].forEach((item, i) => {
    item.classList.toggle('on', i === openDropdown.current());
    item.classList.toggle('active', i === openDropdown.active);
  });
}

function moveMenu(by) {
  const count = openDropdown.choices.length;
  openDropdown.active = (openDropdown.active + by + count) % count;
  paintMenu();
  el('menu').children[openDropdown.active].scrollIntoView({ block: 'nearest' });
}

// Under the box, or over it when there is more room there, inside the dock and scrolling if it has
// to. The dock scale zooms the page, and browsers disagree on whether getBoundingClientRect counts
// that zoom, so "scale" is measured: whatever it says, the numbers below end up in the menu's units.
function openMenu(anchor, choices, current, pick) {
  closeMenu();
  if (!choices.length) return;

  const menu = el('menu');
  openDropdown = { anchor, choices, current, pick, active: Math.max(0, current()) };
  anchor.classList.add('open');

  choices.forEach((choice, i) => {
    const item = document.createElement('div');
    item.className = 'item';
    item.textContent = choice.label;
    item.onmouseenter = () => { openDropdown.active = i; paintMenu(); };
    item.onclick = () => { closeMenu(); pick(i); };
    menu.appendChild(item);
  });

  const root = document.documentElement;
  const scale = root.getBoundingClientRect().width / root.offsetWidth || 1;
  const box = anchor.getBoundingClientRect();
  const left = box.left / scale, right = box.right / scale, top = box.top / scale, bottom = box.bottom / scale;
  const margin = 6, viewWidth = root.offsetWidth, viewHeight = root.offsetHeight;

  menu.style.minWidth = Math.min(right - left, viewWidth - margin * 2) + 'px';
  menu.style.maxWidth = viewWidth - margin * 2 + 'px';
  menu.style.maxHeight = 'none';
  // Measured from the dock's left edge: a fixed box's width depends on where it starts.
  menu.style.left = margin + 'px';
  menu.style.top = '0';
  menu.classList.add('open');

  const below = viewHeight - bottom - margin - 2, above = top - margin - 2;
  const down = menu.offsetHeight <= below || below >= above;
  const height = Math.min(menu.offsetHeight, Math.max(down ? below : above, 40), viewHeight - margin * 2);
  menu.style.maxHeight = height + 'px';
  menu.style.top = Math.max(margin, Math.min(down ? bottom + 2 : top - 2 - height, viewHeight - margin - height)) + 'px';
  menu.style.left = Math.max(margin, Math.min(right, viewWidth - margin) - menu.offsetWidth) + 'px';

  paintMenu();
  menu.children[openDropdown.active].scrollIntoView({ block: 'nearest' });
}

// A press anywhere else, or the dock changing under it, closes the list.
document.addEventListener('pointerdown', e => {
  if (openDropdown && !el('menu').contains(e.target) && !openDropdown.anchor.contains(e.target)) closeMenu();
}, true);
window.addEventListener('resize', closeMenu);

// Rebuilt only when the set of controls changes; values are updated in place, so a box being
// typed in keeps its text and focus while other pushes arrive.
function renderControls(controls, prompts, panels) {
  document.body.classList.toggle('hascontrols', controls.length > 0 || prompts.length > 0 || panels.length > 0);
  const nothing = !controls.length && !prompts.length && !panels.length;
  el('controlsEmpty').classList.toggle('gone', !nothing);
  el('controlsEmpty').textContent = T('dock.noControls');
  renderPanels(panels);
  renderPrompts(prompts);

  const signature = controls.map(c => [c.widget, c.profile, c.key, c.type, c.display, c.label, c.widgetName,
    (c.choices || []).map(o => o.value + '=' + o.label).join(',')].join('|')).join(';');

  if (signature !== lastControls) {
    lastControls = signature;
    closeMenu();
    controlNodes.clear();

    const box = el('rows');
    box.textContent = '';

    // Each row says whose setting it is in small grey over its own name: "Timer" over "Timer on".
    for (const c of controls) {
      const row = document.createElement('div');
      row.className = 'ctl';
      const label = document.createElement('div');
      label.className = 'label';
      if (c.widgetName) {
        const owner = document.createElement('div');
        owner.className = 'owner';
        owner.textContent = c.widgetName;
        label.appendChild(owner);
      }
      const name = document.createElement('div');
      name.className = 'name';
      name.textContent = c.label;
      label.appendChild(name);
      label.title = c.widgetName ? c.widgetName + ' - ' + c.label : c.label;
      row.appendChild(label);
      row.appendChild(controlFor(c));
      box.appendChild(row);
    }
  }

  for (const c of controls) {
    const node = controlNodes.get(controlId(c));
    if (node) node.set(c.value);
  }
}

// A choice is a row of buttons while it is short; one the widget draws as a dropdown, or with more
// than three choices, is a dropdown here too.
function controlFor(c) {
  const id = controlId(c);
  const dropdown = c.type === 'dropdown'
    || (c.type === 'choice' && (c.display === 'dropdown' || (c.choices || []).length > 3));
  let node, set;

  if (c.type === 'readout') {
    // The widget's to change, never the dock's: shown, nothing sent.
    node = document.createElement('div');
    node.className = 'readout';
    set = v => {
      const text = typeof v === 'string' ? v : '';
      if (c.display !== 'status') { node.textContent = text; node.title = text; return; }
      // "+good, -bad, plain": each item a green, red or plain pill (1.7.1).
      const items = text.split(',').map(s => s.trim()).filter(Boolean);
      node.textContent = '';
      node.title = items.map(s => s.replace(/^[+-]/, '').trim()).join(', ');
      for (const item of items) {
        const pill = document.createElement('span');
        pill.className = 'pill' + (item[0] === '+' ? ' good' : item[0] === '-' ? ' bad' : '');
        pill.textContent = /^[+-]/.test(item) ? item.slice(1).trim() : item;
        if (pill.textContent) node.appendChild(pill);
      }
    };
  } else if (c.type === 'toggle') {
    node = document.createElement('div');
    node.className = 'switch';
    node.innerHTML = '<div class="knob"></div>';
    let value = false;
    set = v => { value = !!v; node.classList.toggle('on', value); };
    // Answers at once; the Hub's next push confirms it.
    node.onclick = () => { set(!value); sendSetting(c, value); };
  } else if (c.type === 'choice' && !dropdown) {
    node = document.createElement('div');
    node.className = 'choices';
    for (const choice of c.choices || []) {
      const b = document.createElement('div');
      b.className = 'choice';
      b.dataset.value = choice.value;
      b.textContent = choice.label;
      b.onclick = () => { set(choice.value); sendSetting(c, choice.value); };
      node.appendChild(b);
    }
    set = v => node.querySelectorAll('.choice').forEach(b => b.classList.toggle('on', b.dataset.value === v));
  } else if (c.type === 'button') {
    // Counts presses; the widget reacts to the count going up.
    node = document.createElement('div');
    node.className = 'press';
    node.textContent = c.press || 'Press';
    let value = 0;
    set = v => { value = Number(v) || 0; };
    node.onclick = () => { value += 1; sendSetting(c, value); };
  } else if (c.type === 'cycle') {
    node = document.createElement('div');
    node.className = 'press cycle';
    const choices = c.choices || [];
    let index = 0;
    set = v => { index = Math.max(0, choices.findIndex(o => o.value === v)); node.textContent = choices.length ? choices[index].label : ''; };
    node.onclick = () => {
      if (!choices.length) return;
      index = (index + 1) % choices.length;
      node.textContent = choices[index].label;
      sendSetting(c, choices[index].value);
    };
  } else if (dropdown) {
    node = document.createElement('button');
    node.type = 'button';
    node.className = 'dd';
    node.innerHTML = '<span></span><svg viewBox="0 0 10 6"><path d="M1 1l4 4 4-4" fill="none" stroke="currentColor" stroke-width="1.5" stroke-linecap="round" stroke-linejoin="round"/></svg>';
    const choices = c.choices || [];
    const text = node.firstChild;
    let index = 0;
    const show = () => {
      const label = choices.length ? choices[index].label : '';
      text.textContent = label;
      node.title = label;
    };
    // Always follows the Hub, open or focused: a choice made there or by a key shows here at once.
    // A value it does not offer shows as the first choice, as in the Hub.
    set = v => {
      index = Math.max(0, choices.findIndex(o => o.value === v));
      show();
      if (openDropdown && openDropdown.anchor === node) paintMenu();
    };
    const pick = i => { index = i; show(); sendSetting(c, choices[i].value); };
    const open = () => openMenu(node, choices, () => index, pick);
    node.onclick = () => { if (openDropdown && openDropdown.anchor === node) closeMenu(); else open(); };
    node.onkeydown = e => {
      const here = openDropdown && openDropdown.anchor === node;
      if (e.key === 'Escape' || e.key === 'Tab') { if (here) closeMenu(); return; }
      if (!['ArrowDown', 'ArrowUp', 'Enter', ' '].includes(e.key)) return;
      e.preventDefault();
      if (!here) open();
      else if (e.key === 'ArrowDown') moveMenu(1);
      else if (e.key === 'ArrowUp') moveMenu(-1);
      else { const chosen = openDropdown.active; closeMenu(); pick(chosen); }
    };
  } else if (c.type === 'slider') {
    node = document.createElement('div');
    node.className = 'slider';
    const range = document.createElement('input');
    range.type = 'range';
    range.min = c.min ?? 0;
    range.max = c.max ?? 100;
    const shown = document.createElement('span');
    node.append(range, shown);
    let dragging = false;
    set = v => { if (!dragging) { range.value = v; shown.textContent = v; } };
    range.oninput = () => { dragging = true; shown.textContent = range.value; };
    range.onchange = () => { dragging = false; sendSetting(c, parseInt(range.value, 10)); };
  } else if (c.type === 'int' && c.display === 'stepper') {
    // − [number] +: a step a press, or a typed number on Enter. Steps go from the last value the
    // Hub sent, so the Hub and the dock never undo each other.
    node = document.createElement('div');
    node.className = 'stepper';
    const minus = document.createElement('div');
    const plus = document.createElement('div');
    minus.className = plus.className = 'step';
    minus.textContent = '−';
    plus.textContent = '+';
    const box = document.createElement('input');
    box.spellcheck = false;
    node.append(minus, box, plus);
    let value = 0;
    const clamp = n => {
      if (c.min !== null && c.min !== undefined) n = Math.max(c.min, n);
      if (c.max !== null && c.max !== undefined) n = Math.min(c.max, n);
      return n;
    };
    const put = n => { value = clamp(n); box.value = String(value); box.classList.remove('bad'); sendSetting(c, value); };
    set = v => { value = v; if (document.activeElement !== box) { box.value = String(v); box.classList.remove('bad'); } };
    minus.onclick = () => put(value - 1);
    plus.onclick = () => put(value + 1);
    const commit = () => {
      if (!/^-?\d+$/.test(box.value.trim())) { box.classList.add('bad'); return; }
      put(parseInt(box.value, 10));
    };
    box.onkeydown = e => {
      if (e.key === 'Enter') { commit(); box.blur(); }
      else if (e.key === 'Escape') { box.value = String(value); box.blur(); }
      else if (e.key === 'ArrowUp' || e.key === 'ArrowDown') { e.preventDefault(); put(value + (e.key === 'ArrowUp' ? 1 : -1)); }
    };
    box.onblur = () => { if (box.value.trim() !== String(value)) commit(); };
    box.oninput = () => box.classList.remove('bad');
  } else if (c.type === 'color' && c.alpha) {
    // A colour with an opacity (1.8.0): the browser's colour box has none, so a slider beside it,
    // over a checkerboard and fading into the colour.
    node = document.createElement('div');
    node.className = 'alpha';
    const box = document.createElement('input');
    box.type = 'color';
    const range = document.createElement('input');
    range.type = 'range';
    range.min = '0';
    range.max = '100';
    const percent = document.createElement('span');
    percent.className = 'pct';
    node.append(box, range, percent);
    const paint = () => {
      range.style.setProperty('--c', box.value);
      percent.textContent = range.value + '%';
    };
    set = v => {
      const m = /^#?([0-9a-f]{6})([0-9a-f]{2})?$/i.exec(v || '');
      if (!m) return;
      if (document.activeElement !== box) box.value = '#' + m[1];
      if (document.activeElement !== range) range.value = String(Math.round((m[2] ? parseInt(m[2], 16) : 255) / 2.55));
      paint();
    };
    const value = () => box.value.toUpperCase() + Math.round(range.value * 2.55).toString(16).padStart(2, '0').toUpperCase();
    box.oninput = range.oninput = paint;
    box.onchange = range.onchange = () => sendSetting(c, value());
  } else if (c.type === 'date' || c.type === 'color') {
    node = document.createElement('input');
    node.type = c.type;
    set = v => { if (document.activeElement !== node) node.value = v; };
    node.onchange = () => { if (node.value) sendSetting(c, c.type === 'color' ? node.value.toUpperCase() : node.value); };
  } else if (c.type === 'gradient') {
    // Its two colours; the direction is set in the Hub and kept as it is.
    node = document.createElement('div');
    node.className = 'gradient';
    const from = document.createElement('input');
    const to = document.createElement('input');
    from.type = to.type = 'color';
    node.append(from, to);
    let value = { from: '#FFFFFF', to: '#000000', angle: 180 };
    set = v => {
      if (!v || typeof v !== 'object') return;
      value = v;
      if (document.activeElement !== from) from.value = v.from;
      if (document.activeElement !== to) to.value = v.to;
    };
    const commit = () => {
      value = { from: from.value.toUpperCase(), to: to.value.toUpperCase(), angle: value.angle };
      sendSetting(c, value);
    };
    from.onchange = to.onchange = commit;
  } else if (c.type === 'text') {
    node = document.createElement('input');
    node.className = 'wide';
    node.spellcheck = false;
    node.maxLength = 200;
    let value = '', edited = false;
    set = v => { value = v; if (document.activeElement !== node) node.value = v; };
    const commit = () => { if (!edited) node.value = value; else if (node.value !== value) { value = node.value; sendSetting(c, value); } edited = false; };
    node.onkeydown = e => {
      if (e.key === 'Enter') { commit(); node.blur(); }
      else if (e.key === 'Escape') { node.value = value; node.blur(); }
    };
    node.onblur = commit;
    node.oninput = () => { edited = true; };
  } else {
    // duration or int: a box, sent on Enter or when it loses focus.
    const duration = c.type === 'duration';
    node = document.createElement('input');
    node.spellcheck = false;
    let value = 0, edited = false;
    const show = () => { node.value = duration ? formatDuration(value) : String(value); node.classList.remove('bad'); edited = false; };
    set = v => { value = v; if (document.activeElement !== node) show(); };

    const commit = () => {
      if (!edited) { show(); return; }
      const parsed = duration ? parseDuration(node.value) : (/^-?\d+$/.test(node.value.trim()) ? parseInt(node.value, 10) : null);
      if (parsed === null) { node.classList.add('bad'); return; }
      let n = parsed;
      if (c.min !== null && c.min !== undefined) n = Math.max(c.min, n);
      if (c.max !== null && c.max !== undefined) n = Math.min(c.max, n);
      value = n;
      show();
      sendSetting(c, n);
    };

    node.onkeydown = e => {
      if (e.key === 'Enter') { commit(); node.blur(); }
      else if (e.key === 'Escape') { show(); node.blur(); }
    };
    node.onblur = () => { if (!node.classList.contains('bad')) commit(); };
    node.oninput = () => { node.classList.remove('bad'); edited = true; };
  }

  controlNodes.set(id, { set });
  return node;
}

let lastHistory = '';

function onPayload(payload) {
  if (payload && payload.chatAnswer) { onChatAnswer(payload.chatAnswer); return; }
  if (!payload || !payload.dock) return;
  if (payload.build && BUILD && payload.build !== BUILD) {
    location.reload();
    return;
  }
  if (payload.language) lang = payload.language;

  state = payload.dock;
  // The Hub's dock scale setting: the whole page, as if the browser zoomed it.
  document.documentElement.style.zoom = state.scale || 1;
  // The Hub's theme: dark, or white (state.light), and a premium theme over it (state.look).
  document.body.classList.toggle('light', !!state.light);
  applyLook(state.look);
  render();
  renderControls(payload.controls || [], payload.prompts || [], payload.panels || []);

  // Only rebuilt when it changed, so the list does not flicker on every poll tick.
  const signature = lang + '|' + (state.history || []).map(e => e.id + e.delivery).join(',');
  if (signature !== lastHistory) {
    lastHistory = signature;
    renderHistory(state.history || []);
  }
}

// OBS keeps the dock open across hub restarts, so reconnecting forever is correct.
function connect() {
  socket = new WebSocket(`ws://${location.host}/ws?dock=1`);

  socket.onopen = () => document.body.classList.remove('offline');
  socket.onmessage = event => {
    try { onPayload(JSON.parse(event.data)); } catch (e) { /* ignore malformed frame */ }
  };
  socket.onclose = () => {
    closeMenu();
    document.body.classList.add('offline');
    setTimeout(connect, 2000);
    // Lanlevan closed and the dock keeper took the port (DockKeeper): its page, with the button to open it.
    fetch('/__keeper/ping', { cache: 'no-store' })
      .then(r => { if (r.headers.get('X-Lanlevan-Keeper')) location.reload(); })
      .catch(() => {});
  };
  socket.onerror = () => socket.close();
}

connect();
</script>
</body>
</html>
""";
}

// HomeStream web player: one page, talking only to the server's /api. No inline script or
// styles are allowed (Content-Security-Policy), so everything is built here with DOM calls.
'use strict';

const app = document.getElementById('app');
const errorBox = document.getElementById('error');
let me = null;

// ---- helpers ----------------------------------------------------------------

function el(tag, attrs, ...children) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (v !== null && v !== undefined && v !== false) e.setAttribute(k, v === true ? '' : v);
  }
  e.append(...present(children));
  return e;
}

// Children may be nested lists; null and undefined stand for nothing.
const present = list => list.flat(Infinity).filter(c => c !== null && c !== undefined);

function showError(message) {
  errorBox.textContent = message || '';
  errorBox.hidden = !message;
}

// GET without a body, POST with one. Every state-changing call sends the header the server asks for.
async function api(path, body) {
  const options = body === undefined ? {} : {
    method: 'POST',
    headers: { 'Content-Type': 'application/json', 'X-HomeStream': '1' },
    body: JSON.stringify(body),
  };
  const response = await fetch(path, options);
  let data = null;
  try { data = await response.json(); } catch { /* an empty answer */ }
  if (response.status === 401 && !path.startsWith('/api/login')) { await start(); throw new Error('Please sign in.'); }
  // Sign-in answers carry a status that the caller reads, even when refused.
  if (!response.ok && !(data && data.status)) throw new Error((data && (data.error || data.message)) || response.statusText);
  return data;
}

// Runs an action and shows its error instead of losing it.
function guarded(fn) {
  return async (...args) => {
    showError('');
    try { await fn(...args); } catch (e) { showError(e.message); }
  };
}

function show(...content) {
  app.replaceChildren(...present(content));
}

function duration(seconds) {
  if (!seconds) return '';
  const s = Math.round(seconds), h = Math.floor(s / 3600), m = Math.floor(s / 60) % 60;
  return (h ? h + ':' + String(m).padStart(2, '0') : m) + ':' + String(s % 60).padStart(2, '0');
}

function itemCard(item) {
  return el('div', { class: 'card', onclick: () => { location.hash = '#/play/' + item.id; } },
    item.cover ? el('img', { src: '/api/cover/' + item.id, alt: '', loading: 'lazy' }) : el('div', { class: 'nocover' }),
    el('div', { class: 'label', title: item.title }, item.title),
    el('div', { class: 'label sub' }, [item.artist, duration(item.duration)].filter(Boolean).join(' · ')));
}

function folderCard(folder) {
  return el('div', { class: 'card', onclick: () => { location.hash = '#/folder/' + folder.id; } },
    folder.cover ? el('img', { src: '/api/foldercover/' + folder.id, alt: '', loading: 'lazy' }) : el('div', { class: 'nocover' }),
    el('div', { class: 'label', title: folder.name }, folder.name),
    el('div', { class: 'label sub' }, (folder.parent ? folder.parent + ' · ' : '') + folder.count + ' file(s)'));
}

function section(title, cards, extra) {
  return cards.length ? [el('h2', {}, title, extra || null), el('div', { class: 'grid' }, cards)] : [];
}

function favouriteButton(id, on) {
  const button = el('button', { type: 'button', title: 'Favourite' }, on ? '★' : '☆');
  button.addEventListener('click', guarded(async () => {
    on = !on;
    await api('/api/favourite', { id, on });
    button.textContent = on ? '★' : '☆';
  }));
  return button;
}

// ---- sign-in ----------------------------------------------------------------

async function start() {
  me = await (await fetch('/api/me')).json();
  document.getElementById('nav').hidden = !me.signedIn;
  document.title = 'HomeStream – ' + me.serverName;
  if (me.setupProblem) return show(el('p', { class: 'note' }, me.setupProblem));
  if (!me.signedIn) return signIn();
  if (!location.hash || location.hash === '#/') location.hash = '#/home';
  else route();
}

function signIn() {
  const password = el('input', { type: 'password', name: 'password', placeholder: 'Password', autocomplete: 'current-password', required: true });
  const code = me.twoFactor ? el('input', { name: 'code', placeholder: 'Code from your authenticator app', inputmode: 'numeric', autocomplete: 'one-time-code' }) : null;
  const message = el('p', { class: 'note' });
  const form = el('form', { class: 'signin' }, el('h2', {}, 'Sign in to ' + me.serverName), password, code, el('button', {}, 'Sign in'), message);
  form.addEventListener('submit', async e => {
    e.preventDefault();
    message.textContent = '';
    try {
      const r = await api('/api/login', { password: password.value, code: code ? code.value : null });
      await afterLogin(r, message);
    } catch (err) { message.textContent = err.message; }
  });
  show(form);
  password.focus();
}

// ok: in; pending: show the code and poll until approved, blocked or expired; else the message.
async function afterLogin(r, message) {
  if (r.status === 'ok') return start();
  if (r.status !== 'pending') { message.textContent = r.message; return; }
  show(el('div', { class: 'signin' },
    el('h2', {}, 'Waiting for approval'),
    el('p', {}, `Approve “${r.deviceName}” on the server computer, in HomeStream Settings → Devices, or with:`),
    el('p', { class: 'code' }, r.approvalCode),
    el('p', {}, el('code', {}, 'homestream-settings device approve ' + r.approvalCode)),
    message));
  const ticket = r.ticket;
  while (true) {
    await new Promise(resolve => setTimeout(resolve, 3000));
    const p = await api('/api/login/poll', { ticket });
    if (p.status === 'ok') return start();
    if (p.status !== 'pending') { show(el('p', { class: 'note' }, p.message), el('button', { type: 'button', onclick: guarded(start) }, 'Sign in again')); return; }
  }
}

document.getElementById('logout').addEventListener('click', guarded(async () => {
  await api('/api/logout', {});
  location.hash = '';
  await start();
}));

document.getElementById('search').addEventListener('submit', e => {
  e.preventDefault();
  location.hash = '#/search/' + encodeURIComponent(e.target.q.value.trim());
});

// ---- views ------------------------------------------------------------------

async function home() {
  const h = await api('/api/home');
  const clear = el('a', { href: '#/home', onclick: guarded(async e => { e.preventDefault(); await api('/api/progress/clear', { id: '*recent' }); await home(); }) }, ' (clear)');
  const parts = [
    ...section('Continue watching', h.continueWatching.map(itemCard)),
    ...section('Recently played', h.recent.map(itemCard), clear),
    ...section('Favourites', [...h.favouriteFolders.map(folderCard), ...h.favouriteItems.map(itemCard)]),
    ...section('Recently added', h.recentlyAdded.map(itemCard)),
    ...section('New albums', h.newAlbums.map(folderCard)),
  ];
  show(...(parts.length ? parts : [el('p', {}, 'Nothing here yet: open a library.'), el('a', { href: '#/libraries' }, 'Libraries')]));
}

async function libraries() {
  const list = await api('/api/libraries');
  show(el('h2', {}, 'Libraries'), el('div', { class: 'grid' }, list.map(l => folderCard({ id: l.folderId, name: l.name, count: l.count, cover: l.cover }))));
}

async function folder(id) {
  const f = await api('/api/folder/' + id);
  const crumbs = el('div', { class: 'row' }, f.crumbs.map((c, i) => [i ? ' › ' : '', el('a', { href: '#/folder/' + c.id }, c.name)]));
  const ids = f.items.map(i => i.id);
  const actions = el('div', { class: 'row' }, favouriteButton(f.id, f.favourite),
    ids.length ? el('button', { type: 'button', onclick: guarded(() => newPlaylist(ids, f.name)) }, 'Save as playlist') : null,
    me.appLinks && ids.length ? el('button', { type: 'button', onclick: guarded(() => links('folder=' + f.id)) }, 'Open in another app') : null);
  const items = el('ul', { class: 'list' }, f.items.map(i => el('li', { class: 'row' },
    favouriteButton(i.id, i.favourite),
    el('a', { href: '#/play/' + i.id }, (i.track ? i.track + '. ' : '') + i.title),
    el('span', { class: 'sub' }, duration(i.duration)),
    i.note ? el('span', { class: 'note' }, i.note) : null,
    addToPlaylist(i.id))));
  const notPlayable = f.notPlayable.length
    ? [el('h2', {}, 'Not playable'), el('ul', { class: 'list' }, f.notPlayable.map(n => el('li', {}, n.file + ' — ' + n.reason)))]
    : [];
  show(crumbs, el('h2', {}, f.name), actions, el('div', { class: 'grid' }, f.folders.map(folderCard)), items, ...notPlayable);
}

async function search(q) {
  document.getElementById('search').q.value = q;
  const r = await api('/api/search?q=' + encodeURIComponent(q));
  show(...section('Folders', r.folders.map(folderCard)), ...section('Files', r.items.map(itemCard)),
    r.folders.length || r.items.length ? '' : el('p', {}, 'Nothing found for “' + q + '”.'));
}

async function play(id) {
  const item = await api('/api/item/' + id);
  const media = el(item.kind === 'audio' ? 'audio' : 'video', { controls: true, autoplay: true, preload: 'metadata', src: '/api/stream/' + id },
    item.subtitles.map((s, n) => el('track', { kind: 'subtitles', label: s.label, srclang: s.language || null, src: `/api/subtitle/${id}/${s.index}`, default: n === 0 })));
  if (item.position && !item.finished) media.addEventListener('loadedmetadata', () => { media.currentTime = item.position; }, { once: true });
  let started = false, lastSent = 0;
  const save = extra => api('/api/progress', { id, position: media.currentTime, duration: media.duration || null, ...extra }).catch(e => showError(e.message));
  media.addEventListener('playing', () => { if (!started) { started = true; save({ started: true }); } });
  media.addEventListener('timeupdate', () => { if (Date.now() - lastSent > 15000) { lastSent = Date.now(); save(); } });
  media.addEventListener('pause', () => save());
  media.addEventListener('error', () => showError('This file cannot be played here.' + (item.note ? ' ' + item.note : '')));
  show(el('h2', {}, item.title), item.artist ? el('p', {}, [item.artist, item.album].filter(Boolean).join(' — ')) : null,
    media,
    item.note ? el('p', { class: 'note' }, item.note) : null,
    el('div', { class: 'row' }, favouriteButton(id, item.favourite), addToPlaylist(id),
      el('a', { href: '#/folder/' + item.folderId }, 'Folder'),
      me.appLinks ? el('button', { type: 'button', onclick: guarded(() => links('item=' + id)) }, 'Open in another app') : null));
}

// ---- playlists ----------------------------------------------------------------

async function newPlaylist(items, suggested) {
  const name = prompt('Name of the playlist', suggested || '');
  if (!name) return;
  const r = await api('/api/playlists', { name, items });
  location.hash = '#/playlist/' + r.id;
}

function addToPlaylist(itemId) {
  const select = el('select', { title: 'Add to a playlist' }, el('option', { value: '' }, '+ Playlist'));
  select.addEventListener('focus', guarded(async () => {
    if (select.options.length > 1) return;
    const lists = await api('/api/playlists');
    select.append(...lists.map(p => el('option', { value: p.id }, p.name)), el('option', { value: '*new' }, 'New playlist…'));
  }), { once: true });
  select.addEventListener('change', guarded(async () => {
    const target = select.value;
    select.value = '';
    if (target === '*new') await newPlaylist([itemId]);
    else if (target) await api('/api/playlists/' + target, { add: [itemId] });
  }));
  return select;
}

async function playlists() {
  const lists = await api('/api/playlists');
  show(el('h2', {}, 'Playlists'), el('button', { type: 'button', onclick: guarded(() => newPlaylist([])) }, 'New playlist'),
    el('div', { class: 'grid' }, lists.map(p => el('div', { class: 'card', onclick: () => { location.hash = '#/playlist/' + p.id; } },
      p.coverItem ? el('img', { src: '/api/cover/' + p.coverItem, alt: '' }) : el('div', { class: 'nocover' }),
      el('div', { class: 'label' }, p.name), el('div', { class: 'label sub' }, p.count + ' file(s)')))));
}

async function playlist(id) {
  const p = await api('/api/playlists/' + id);
  const rename = guarded(async () => {
    const name = prompt('New name', p.name);
    if (name) { await api('/api/playlists/' + id, { name }); await playlist(id); }
  });
  const remove = guarded(async () => {
    if (!confirm('Delete the playlist “' + p.name + '”?')) return;
    await api('/api/playlists/' + id, { delete: true });
    location.hash = '#/playlists';
  });
  show(el('h2', {}, p.name),
    el('div', { class: 'row' }, el('button', { type: 'button', onclick: rename }, 'Rename'), el('button', { type: 'button', onclick: remove }, 'Delete'),
      me.appLinks && p.items.length ? el('button', { type: 'button', onclick: guarded(() => links('playlist=' + id)) }, 'Open in another app') : null),
    el('ol', { class: 'list' }, p.items.map(x => el('li', {}, el('a', { href: '#/play/' + x.item.id }, x.item.title), ' ', el('span', { class: 'sub' }, duration(x.item.duration))))),
    p.missing ? el('p', { class: 'sub' }, p.missing + ' file(s) are no longer in the library.') : null);
}

// ---- links for VLC and other apps -----------------------------------------------

async function links(query) {
  const r = await api('/api/links?' + query);
  const file = URL.createObjectURL(new Blob([r.m3u], { type: 'audio/x-mpegurl' }));
  const box = el('div', {},
    el('h2', {}, 'Open in another app'),
    r.url ? el('input', { class: 'url', readonly: true, value: r.url, onfocus: e => e.target.select() }) : null,
    el('div', { class: 'row' },
      r.url ? el('button', { type: 'button', onclick: guarded(() => navigator.clipboard.writeText(r.url)) }, 'Copy link') : null,
      el('a', { href: file, download: r.fileName }, 'Download ' + r.fileName)),
    el('p', { class: 'sub' }, 'The links work until ' + new Date(r.expires).toLocaleString() + '.'));
  app.append(box);
  box.scrollIntoView();
}

// ---- routing ------------------------------------------------------------------

const routes = { home, libraries, folder, search, play, playlists, playlist };

async function route() {
  if (!me || !me.signedIn) return;
  const [, name, arg] = location.hash.match(/^#\/([a-z]+)\/?(.*)$/) || [];
  showError('');
  try { await (routes[name] || home)(decodeURIComponent(arg || '')); } catch (e) { showError(e.message); }
}

window.addEventListener('hashchange', route);
start().catch(e => showError(e.message));

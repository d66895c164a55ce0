// HomeStream Settings page: only scripts from this file may run (Content-Security-Policy), so
// every handler is attached here. Every POST carries the page's CSRF token.
'use strict';

const csrf = document.querySelector('meta[name=csrf]').content;
const $ = id => document.getElementById(id);
let state = null;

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
const fill = (target, ...children) => target.replaceChildren(...present(children));

function showError(message) {
  $('error').textContent = message || '';
  $('error').hidden = !message;
}

async function api(path, body) {
  const options = body === undefined ? {} : {
    method: 'POST', headers: { 'Content-Type': 'application/json', 'X-Csrf': csrf }, body: JSON.stringify(body),
  };
  const response = await fetch(path, options);
  let data = null;
  try { data = await response.json(); } catch { /* an empty answer */ }
  if (!response.ok) throw new Error((data && data.error) || response.statusText || 'Request failed');
  return data;
}

// Every button runs through this, so an error is shown, and the page shows the new state.
function action(fn, reload = true) {
  return async (...args) => {
    showError('');
    try {
      await fn(...args);
      if (reload) await load();
    } catch (e) { showError(e.message); }
  };
}

function svgInto(target, svg) {
  target.replaceChildren();
  target.insertAdjacentHTML('beforeend', svg); // the server's own QR code drawing
}

const when = t => t ? new Date(t).toLocaleString() : 'never';

// ---- state ----------------------------------------------------------------------

async function load() {
  state = await api('/api/state');
  document.title = 'HomeStream Settings ' + (state.version || '');
  renderServer();
  renderConfig();
  renderSecurity();
  renderLibraries();
  renderDevices();
}

function renderServer() {
  const s = state.status;
  fill($('server-state'),
    el('p', { class: state.service.running ? 'ok' : 'problem' }, (state.service.running ? 'Running' : 'Stopped') + ' — ' + state.service.detail),
    s ? el('p', {}, `${s.videos} video(s), ${s.tracks} audio file(s), ${s.notPlayable} not playable; scanned ${when(s.lastScan)}. Addresses: ${s.urls.join('  ')}`) : null,
    s && s.playing.length ? el('ul', {}, s.playing.map(p => el('li', {}, `▶ ${p.device}: ${p.title} (${p.via})`))) : null,
    s && s.problem ? el('p', { class: 'problem' }, s.problem) : null,
    s && s.recentRefusals.length ? el('details', {}, el('summary', {}, 'Refused connections'), el('ul', {}, s.recentRefusals.map(r => el('li', {}, r)))) : null,
    state.dependencies.ok ? null : el('p', { class: 'problem' }, state.dependencies.detail,
      state.dependencies.downloadUrl ? [' ', el('a', { href: state.dependencies.downloadUrl, target: '_blank', rel: 'noopener' }, 'Download .NET')] : null),
    el('p', { class: 'muted' }, `Version ${state.version} on ${state.platform}. Settings: ${state.settingsFolder}`));
  fill($('service-buttons'), ...['install', 'uninstall', 'start', 'stop', 'restart'].map(a =>
    el('button', { onclick: action(async () => { const r = await api('/api/service/' + a, {}); alert(r.message); }) }, a[0].toUpperCase() + a.slice(1))));
  fill($('urls'), el('h2', {}, 'Web player addresses'), ...state.urls.map(url => {
    const qr = el('div', { class: 'qr' });
    api('/api/qr?text=' + encodeURIComponent(url)).then(r => svgInto(qr, r.svg)).catch(e => showError(e.message));
    return el('div', {}, el('a', { href: url, target: '_blank', rel: 'noopener' }, url), qr);
  }));
  $('networks').textContent = state.networks.join(', ');
}

// Each setting: its label and input type; lists are comma-separated.
const fields = [
  ['serverName', 'Server name', 'text'], ['port', 'HTTPS port', 'number'], ['httpPort', 'Plain HTTP port (DLNA, app links)', 'number'],
  ['webPlayer', 'Web player', 'bool'], ['appLinks', 'Links for VLC and other apps', 'bool'], ['appLinkHours', 'Links work for (hours)', 'number'],
  ['appLinksOverHttp', 'App links over plain HTTP', 'bool'], ['dlna', 'DLNA for TVs', 'bool'], ['localNetworkOnly', 'Local network only', 'bool'],
  ['extraNetworks', 'Extra networks (e.g. 10.8.0.0/24)', 'list'], ['extraHostNames', 'Extra host names', 'list'],
  ['requireDeviceApproval', 'New devices need approval', 'bool'], ['requireTwoFactor', 'Require two-step sign-in', 'bool'],
  ['sessionDays', 'Stay signed in (days)', 'number'], ['lockoutThreshold', 'Lock sign-in after failed attempts', 'number'],
  ['lockoutMinutes', 'Lock for (minutes)', 'number'], ['showUnsupportedFiles', 'Show files that cannot be played', 'bool'],
  ['rescanMinutes', 'Rescan every (minutes)', 'number'], ['viewerOnly', 'Only the HomeStream Player app', 'bool'],
  ['viewerPairingMinutes', 'Pairing QR code valid for (minutes)', 'number'],
];

function renderConfig() {
  const c = state.config;
  const inputs = fields.map(([key, label, type]) => {
    const value = c[key];
    const input = type === 'bool'
      ? el('input', { type: 'checkbox', name: key, checked: value })
      : el('input', { type: type === 'number' ? 'number' : 'text', name: key, value: type === 'list' ? value.join(', ') : value });
    return el('label', {}, type === 'bool' ? [input, ' ', label] : [label + ': ', input]);
  });
  const save = el('button', { type: 'submit' }, 'Save settings');
  fill($('config'), ...inputs, save);
}

$('config').addEventListener('submit', action(async e => {
  e.preventDefault();
  const changed = {};
  for (const [key, , type] of fields) {
    const input = e.target.elements[key];
    const value = type === 'bool' ? input.checked : type === 'list' ? input.value.split(',').map(s => s.trim()).filter(Boolean) : input.value;
    const old = state.config[key];
    if (JSON.stringify(type === 'number' ? String(old) : old) !== JSON.stringify(value)) changed[key] = value;
  }
  if (Object.keys(changed).length) await api('/api/config', changed);
}));

// ---- password and two-step sign-in ----------------------------------------------

function renderSecurity() {
  $('password-state').textContent = state.hasPassword ? 'A password is set' + (state.passwordChanged ? ' (changed ' + when(state.passwordChanged) + ').' : '.') : 'No password is set yet: nobody can sign in.';
  $('totp-state').textContent = state.twoFactor ? 'Two-step sign-in is on.' : 'Two-step sign-in is off.';
}

$('password-save').addEventListener('click', action(async () => {
  await api('/api/password', { value: $('password').value });
  $('password').value = '';
  alert('Password saved. Every device was signed out.');
}));
$('password-generate').addEventListener('click', action(async () => {
  const r = await api('/api/generate-password');
  $('password').value = r.password;
  $('generated').textContent = 'Generated: ' + r.password + ' — store it in your password manager, then Save.';
}, false));

$('totp-begin').addEventListener('click', action(async () => {
  const r = await api('/api/totp/begin', {});
  svgInto($('totp-qr'), r.svg);
  $('totp-secret').textContent = r.secret;
  $('totp-setup').hidden = false;
}, false));
$('totp-confirm').addEventListener('click', action(async () => {
  await api('/api/totp/confirm', { value: $('totp-code').value });
  $('totp-setup').hidden = true;
  $('totp-code').value = '';
  alert('Two-step sign-in is on. Every device was signed out.');
}));
$('totp-disable').addEventListener('click', action(() => api('/api/totp/disable', {})));

// ---- shared folders --------------------------------------------------------------

function kindSelect(value) {
  return el('select', {}, ['mixed', 'movies', 'music'].map(k => el('option', { value: k, selected: k === value }, k[0].toUpperCase() + k.slice(1))));
}

function renderLibraries() {
  fill($('libraries'), el('tr', {}, ['Name', 'Kind', 'Folder', 'On', ''].map(h => el('th', {}, h))),
    ...state.config.libraries.map(l => {
      const name = el('input', { type: 'text', value: l.name });
      const kind = kindSelect(l.kind);
      const enabled = el('input', { type: 'checkbox', checked: l.enabled });
      return el('tr', {}, el('td', {}, name), el('td', {}, kind), el('td', {}, l.path), el('td', {}, enabled),
        el('td', {},
          el('button', { onclick: action(() => api('/api/library/update', { id: l.id, name: name.value, kind: kind.value, enabled: enabled.checked })) }, 'Save'), ' ',
          el('button', { onclick: action(() => check(l)) }, 'Check'), ' ',
          el('button', { onclick: action(() => confirm(`Stop sharing “${l.name}”? The files are not touched.`) && api('/api/library/remove', { id: l.id })) }, 'Remove')));
    }));
}

async function check(library) {
  fill($('library-report'), el('p', {}, 'Checking ' + library.path + ' …'));
  const r = await api('/api/library/check', { id: library.id });
  const s = r.summary;
  const attention = r.files.filter(f => f.status !== 'Plays in the web player');
  fill($('library-report'),
    el('h2', {}, 'Check of ' + library.name),
    r.problem ? el('p', { class: 'problem' }, r.problem) : null,
    el('p', {}, `${r.total} file(s) in ${r.seconds.toFixed(1)} s: ${s.browser} play in the web player, ${s.someBrowsers} in some browsers, ${s.appsOnly} only in VLC/DLNA, ${s.notSupported} not supported.`),
    attention.length ? el('table', {}, attention.map(f => el('tr', {}, el('td', {}, f.status), el('td', {}, f.path), el('td', {}, f.reason || '')))) : null);
}

$('library-add').addEventListener('click', action(async () => {
  await api('/api/library/add', { path: $('library-path').value, name: $('library-name').value || null, kind: $('library-kind').value });
  $('library-path').value = $('library-name').value = '';
  fill($('folder-picker'));
}));

async function browse(path) {
  const r = await api('/api/folders?path=' + encodeURIComponent(path || ''));
  if (r.path) $('library-path').value = r.path;
  fill($('folder-picker'), el('ul', {},
    r.parent ? el('li', {}, el('a', { href: '#', onclick: action(e => { e.preventDefault(); return browse(r.parent); }, false) }, '⬆ ' + r.parent)) : null,
    r.folders.map(f => el('li', {}, el('a', { href: '#', onclick: action(e => { e.preventDefault(); return browse(f.path); }, false) }, f.name)))));
}
$('library-browse').addEventListener('click', action(() => browse($('library-path').value), false));

// ---- devices ---------------------------------------------------------------------

function renderDevices() {
  const device = (a, d, extra) => el('button', { onclick: action(() => api('/api/device/' + a, { id: d.id, ...extra })) }, a[0].toUpperCase() + a.slice(1));
  fill($('devices'), el('tr', {}, ['Name', 'Kind', 'Status', 'Code', 'Address', 'Last seen', 'Sessions', ''].map(h => el('th', {}, h))),
    ...state.devices.map(d => el('tr', {},
      el('td', {}, d.name), el('td', {}, d.kind), el('td', {}, d.status), el('td', {}, d.approvalCode || ''), el('td', {}, d.ip || ''),
      el('td', {}, when(d.lastSeen)), el('td', {}, String(d.sessions)),
      el('td', {},
        d.status !== 'approved' ? device('approve', d) : null, ' ',
        d.status !== 'blocked' ? device('block', d) : null, ' ',
        el('button', { onclick: action(() => { const name = prompt('New name', d.name); return name && api('/api/device/rename', { id: d.id, name }); }) }, 'Rename'), ' ',
        device('remove', d)))));
}
$('signout-all').addEventListener('click', action(() => api('/api/device/signout-all', {})));

// ---- the Player app -----------------------------------------------------------------

let pairing = null;
$('viewer-qr').addEventListener('click', action(async () => {
  const r = await api('/api/viewer/qr', { value: $('viewer-host').value });
  pairing = r.pairingId;
  const qr = el('div', { class: 'qr' });
  svgInto(qr, r.svg);
  const status = el('p', {}, 'Scan it in the app: Servers → Add → Scan QR code. Valid once, until ' + new Date(r.expires).toLocaleTimeString() + '.');
  fill($('viewer'), qr, status, el('p', { class: 'muted' }, 'Addresses in the code: ' + r.hosts.join(', ')));
  $('viewer-cancel').hidden = false;
  // Polls until the app used the code, or the code is cancelled or replaced.
  const id = r.pairingId;
  while (pairing === id) {
    await new Promise(resolve => setTimeout(resolve, 2000));
    if (pairing !== id) break;
    if ((await api('/api/viewer/qr/status/' + id)).used) {
      fill($('viewer'), el('p', { class: 'ok' }, 'The app is paired.'));
      $('viewer-cancel').hidden = true;
      pairing = null;
      await load();
    }
  }
}, false));
$('viewer-cancel').addEventListener('click', action(async () => {
  await api('/api/viewer/qr/cancel', { id: pairing });
  pairing = null;
  fill($('viewer'));
  $('viewer-cancel').hidden = true;
}, false));

// ---- certificate, log, quit ------------------------------------------------------------

async function certificate() {
  $('fingerprint').textContent = (await api('/api/certificate')).fingerprint;
}
$('certificate-regenerate').addEventListener('click', action(async () => {
  if (!confirm('Make a new HTTPS certificate? Devices will see it after the server restarts.')) return;
  $('fingerprint').textContent = (await api('/api/certificate/regenerate', {})).fingerprint;
}, false));

$('log-show').addEventListener('click', action(async () => {
  $('log').textContent = (await api('/api/log')).text;
  $('log').hidden = false;
}, false));

$('quit').addEventListener('click', action(async () => {
  await api('/api/quit', {});
  document.body.replaceChildren(el('p', {}, 'HomeStream Settings is closed. You can close this tab.'));
}, false));

action(async () => { await load(); await certificate(); }, false)();

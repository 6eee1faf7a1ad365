'use strict';
// Страница лаунчера: сообщения к программе — send(type, …), ответы программы — handlers[type].
const $ = id => document.getElementById(id);
const send = (type, data = {}) => window.chrome.webview.postMessage({ type, ...data });
const state = { settings: {}, manifest: null, statuses: {}, selected: null, phase: 'idle' };
const fields = ['nickname', 'memoryMb', 'gameRoot', 'fullscreen', 'width', 'height', 'jvmArgs', 'afterLaunch', 'effects'];

function el(tag, className, text) {
  const node = document.createElement(tag);
  if (className) node.className = className;
  if (text != null) node.textContent = text;
  return node;
}

function link(text, url) {
  const a = el('a', '', text);
  a.href = '#';
  a.onclick = e => { e.preventDefault(); e.stopPropagation(); send('open', { url }); };
  return a;
}

function formatBytes(bytes) {
  const units = ['Б', 'КБ', 'МБ', 'ГБ'];
  let i = 0;
  while (bytes >= 1024 && i < units.length - 1) { bytes /= 1024; i++; }
  return (i ? bytes.toFixed(1).replace('.', ',') : bytes) + ' ' + units[i];
}

// Описание сервера — компонент чата: строка, объект с text и extra или массив.
function chatText(c) {
  if (c == null) return '';
  if (typeof c === 'string') return c.replace(/§./g, '');
  if (Array.isArray(c)) return c.map(chatText).join('');
  return chatText(c.text || '') + (c.extra || []).map(chatText).join('');
}

function showError(message) {
  $('error-text').textContent = message;
  $('error').hidden = false;
}

function openTab(name) {
  document.querySelectorAll('nav button').forEach(b => b.classList.toggle('active', b.dataset.tab === name));
  document.querySelectorAll('.tab').forEach(t => t.hidden = t.id !== name);
  if (name === 'news') markNewsSeen();
  if (name === 'system') send('system');
}

// ---- Серверы ---------------------------------------------------------------------------------
function playable(server) { return server && !server.closed && !server.unavailable; }

function renderServers() {
  const m = state.manifest;
  if (!m) return;
  const region = $('region').value;
  const list = $('server-list');
  list.replaceChildren();
  for (const s of m.servers.filter(s => s.enabled && (!region || s.region === region))) {
    const pack = m.packs[Object.keys(m.packs).find(k => k.toLowerCase() === s.pack.toLowerCase())] || {};
    const card = el('div', 'card' + (s.id === state.selected ? ' selected' : '') + (playable(s) ? '' : ' off'));
    card.append(el('h3', '', s.name));
    if (s.subtitle) card.append(el('div', 'muted', s.subtitle));
    if (s.description) card.append(el('p', '', s.description));
    const tags = el('div');
    for (const t of s.tags) tags.append(el('span', 'tag', t));
    if (s.region) tags.append(el('span', 'tag', s.region));
    if (pack.requiresLicense) tags.append(el('span', 'tag license', 'Нужна лицензия'));
    card.append(tags);
    const info = [pack.name, pack.minecraft && 'Minecraft ' + pack.minecraft,
      pack.modsCount && 'модов: ' + pack.modsCount, pack.downloadSizeHint && 'загрузка ' + formatBytes(pack.downloadSizeHint)];
    card.append(el('div', 'muted', info.filter(Boolean).join(' · ')));
    if (s.closed) card.append(el('div', 'offline', 'Сервер закрыт'));
    if (s.unavailable) card.append(el('div', 'offline', s.unavailable));
    if (s.joinHint) card.append(el('div', 'muted', s.joinHint));
    const st = state.statuses[s.id];
    card.append(!st ? el('div', 'muted', 'Опрос сервера…')
      : st.online ? el('div', 'online', `Онлайн ${st.players}/${st.maxPlayers} · ${st.pingMs} мс · ${st.versionName || ''} · ${chatText(st.description)}`)
      : el('div', 'offline', 'Недоступен: ' + (st.error || '')));
    card.onclick = () => { state.selected = s.id; send('select', { server: s.id }); renderServers(); renderDock(); };
    list.append(card);
  }
}

function renderDock() {
  const server = state.manifest?.servers.find(s => s.id === state.selected && s.enabled);
  $('selected-name').textContent = server ? server.name : 'Выберите сервер';
  const idle = state.phase === 'idle';
  $('play').disabled = $('verify').disabled = !idle || !playable(server);
  $('play').hidden = $('verify').hidden = !idle;
  $('cancel').hidden = state.phase !== 'preparing';
  $('stop').hidden = state.phase !== 'running';
  $('progress').hidden = state.phase !== 'preparing';
}

// ---- Новости ---------------------------------------------------------------------------------
function unseenNews() {
  return (state.manifest?.news || []).filter(n => n.id && !state.settings.seenNews.includes(n.id));
}

function renderNews() {
  const unseen = unseenNews();
  $('news-count').textContent = unseen.length;
  $('news-count').hidden = unseen.length === 0;
  const list = $('news-list');
  list.replaceChildren();
  for (const n of state.manifest?.news || []) {
    const item = el('article', 'news' + (unseen.includes(n) ? ' unseen' : ''));
    item.append(el('h3', '', n.title), el('div', 'muted', [n.date, n.tag].filter(Boolean).join(' · ')));
    if (n.image) { const img = el('img'); img.src = n.image; item.append(img); }
    if (n.text) item.append(el('p', '', n.text));
    if (n.url) item.append(link('Подробнее', n.url));
    list.append(item);
  }
}

function markNewsSeen() {
  const ids = unseenNews().map(n => n.id);
  if (!ids.length) return;
  send('seen', { ids });
  state.settings.seenNews.push(...ids);
  $('news-count').hidden = true;
}

// ---- Настройки и аккаунт ---------------------------------------------------------------------
function renderSettings() {
  const s = state.settings;
  for (const f of fields) {
    if ($(f).type === 'checkbox') $(f).checked = s[f];
    else if (document.activeElement !== $(f)) $(f).value = s[f];
  }
  document.body.classList.toggle('effects', s.effects);
}

function saveSettings() {
  const data = {};
  for (const f of fields) data[f] = $(f).type === 'checkbox' ? $(f).checked : $(f).type === 'number' ? (parseInt($(f).value, 10) || 0) : $(f).value;
  send('settings', data);
}

function renderAccount(account) {
  $('signed-in').hidden = !account;
  $('login-form').hidden = !!account;
  if (account) {
    $('account-name').textContent = account.username;
    $('account-microsoft').textContent = account.microsoftAccount ? ' (Microsoft: ' + account.microsoftAccount + ')' : '';
  }
}

// ---- Сообщения программы ---------------------------------------------------------------------
const handlers = {
  init(m) {
    state.settings = m.settings;
    state.selected = m.settings.selectedServer;
    $('version').textContent = m.version;
    renderSettings();
    renderAccount(m.account);
  },
  manifest(m) {
    state.manifest = m.manifest;
    const project = m.manifest.project;
    $('project').textContent = project.name;
    document.title = project.name;
    $('warning').textContent = m.warning || '';
    $('warning').hidden = !m.warning;
    const links = $('links');
    links.replaceChildren();
    if (project.tagline) links.append(el('span', 'muted', project.tagline + ' '));
    for (const l of project.links) links.append(link(l.title || l.type, l.url));
    if (project.website) links.append(link('Сайт', project.website));
    const auth = m.manifest.auth;
    for (const [id, url] of [['register', auth?.registerUrl], ['recover', auth?.recoverUrl]]) {
      $(id).hidden = !url;
      $(id).onclick = e => { e.preventDefault(); send('open', { url }); };
    }
    if (m.update) {
      $('update-version').textContent = m.update.latest;
      $('update-notes').textContent = m.update.notes || '';
      $('update-link').onclick = e => { e.preventDefault(); send('open', { url: m.update.url }); };
      $('update').hidden = false;
    }
    const regions = [...new Set(m.manifest.servers.filter(s => s.enabled && s.region).map(s => s.region))];
    $('region').replaceChildren(new Option('Все', ''), ...regions.map(r => new Option(r, r)));
    renderServers();
    renderNews();
    renderDock();
  },
  status(m) { state.statuses[m.server] = m.status; renderServers(); },
  state(m) {
    state.phase = m.state;
    if (m.state === 'preparing') { $('crash').hidden = true; $('error').hidden = true; }
    renderDock();
  },
  progress({ snapshot: p }) {
    $('steps').replaceChildren(...p.steps.map(s => el('li', s.state, s.title)));
    $('bar').style.width = Math.round(p.overall * 100) + '%';
    $('progress-title').textContent = p.title || '';
    $('progress-detail').textContent = (p.detail || '') + (p.fraction >= 0 ? ` ${Math.round(p.fraction * 100)}%` : '');
    $('progress-bytes').textContent = p.bytesTotal > 0 ? `${formatBytes(p.bytesDone)} из ${formatBytes(p.bytesTotal)}` : '';
  },
  exited(m) {
    $('crash').hidden = m.code === 0 || (!m.crashReport && !m.tail.length);
    $('crash-code').textContent = m.code;
    $('crash-report').hidden = !m.crashReport;
    $('crash-path').textContent = m.crashReport || '';
    $('crash-tail').textContent = m.tail.join('\n');
  },
  error(m) {
    showError(m.message);
    if (m.login) { openTab('account'); $('login-error').textContent = m.message; $('login-error').hidden = false; }
  },
  account(m) { renderAccount(m.account); $('login-error').hidden = true; $('password').value = ''; },
  loginError(m) { $('login-error').textContent = m.message; $('login-error').hidden = false; },
  settings(m) {
    state.settings = m.settings;
    $('nickname-error').hidden = m.nicknameValid;
    renderSettings();
  },
  system(m) {
    $('gpus').replaceChildren(...m.gpus.map(g => el('li', g.basic ? 'offline' : '',
      g.name + (g.basic ? ' — стандартный драйвер Microsoft: установите драйвер видеокарты, иначе игра не запустится' : ''))));
    if (!m.gpus.length) $('gpus').append(el('li', 'muted', 'не удалось определить'));
    $('ram').textContent = formatBytes(m.ramMb * 1024 * 1024);
    $('system-auto').textContent = $('auto-memory').textContent = m.autoMemoryMb;
    $('version').textContent = m.version;
  },
  cache(m) { $('cache').textContent = m.text; },
};

window.chrome.webview.addEventListener('message', e => handlers[e.data.type]?.(e.data));

// ---- Элементы страницы -----------------------------------------------------------------------
$('topbar').addEventListener('mousedown', e => { if (e.button === 0 && !e.target.closest('button')) send('drag'); });
$('minimize').onclick = () => send('minimize');
$('close').onclick = () => send('close');
document.querySelectorAll('nav button').forEach(b => b.onclick = () => openTab(b.dataset.tab));
$('region').onchange = renderServers;
$('play').onclick = () => send('play', { server: state.selected, verify: false });
$('verify').onclick = () => send('play', { server: state.selected, verify: true });
$('cancel').onclick = () => send('cancel');
$('stop').onclick = () => send('stop');
$('error-close').onclick = e => { e.preventDefault(); $('error').hidden = true; };
for (const f of fields) $(f).addEventListener('change', saveSettings);
$('pick-folder').onclick = () => send('pickFolder');
$('login-form').onsubmit = e => { e.preventDefault(); send('login', { login: $('login').value, password: $('password').value }); };
$('logout').onclick = () => send('logout');
$('clear-cache').onclick = () => send('clearCache');

send('ready');

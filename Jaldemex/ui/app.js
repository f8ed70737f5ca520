'use strict';
// The hub's page. The host (HubWindow) owns the state and sends it whole after every change; the
// page asks through web messages. Texts are written in Portuguese and translated here.
const host = window.chrome && window.chrome.webview;
const $ = selector => document.querySelector(selector);
let state = {
  launcherVersion: '', selected: 'ixterio', language: 'en', languages: [], gameLanguages: [], reducedMotion: false, discordPresence: true,
  games: {
    ixterio: { installed: false, version: '', instances: 0, maximum: 5, phase: 'absent', progress: null, settings: {} },
    titan: { installed: false, version: '', instances: 0, maximum: 3, phase: 'soon', settings: {} }
  }
};
let selected = 'ixterio';
const GAMES = {
  ixterio: { title: 'IXTERIO', tags: ['MMORPG', 'Season 21'], hero: 'assets/ixterio-hero.png', news: ['legend-world', 'legend-classes', 'legend-setup'] },
  titan: { title: 'TITAN', tags: ['MMORPG', 'Season 6.3'], hero: 'assets/titan-hero.png', news: ['titan-world', 'titan-prepare', 'titan-install'] }
};
// Portuguese text: English, Spanish, Russian.
const WORDS = {
  'Criar conta': ['Create account', 'Crear cuenta', 'Регистрация'],
  'Loja': ['Shop', 'Tienda', 'Магазин'],
  'CONFIGURAÇÕES': ['SETTINGS', 'AJUSTES', 'НАСТРОЙКИ'],
  'Efeitos reduzidos': ['Reduced effects', 'Efectos reducidos', 'Меньше эффектов'],
  'Presença no Discord': ['Discord presence', 'Presencia en Discord', 'Статус в Discord'],
  'JOGAR': ['PLAY', 'JUGAR', 'ИГРАТЬ'],
  'INSTALAR': ['INSTALL', 'INSTALAR', 'УСТАНОВИТЬ'],
  'AGUARDE': ['WAIT', 'ESPERE', 'ЖДИТЕ'],
  'Verificar arquivos': ['Check files', 'Verificar archivos', 'Проверить файлы'],
  'Versão do cliente': ['Client version', 'Versión del cliente', 'Версия клиента'],
  'Jogos abertos': ['Open games', 'Juegos abiertos', 'Открыто игр'],
  'Resolução': ['Resolution', 'Resolución', 'Разрешение'],
  'Modo de janela': ['Window mode', 'Modo de ventana', 'Режим окна'],
  'Tela cheia': ['Full screen', 'Pantalla completa', 'Полный экран'],
  'Janela': ['Window', 'Ventana', 'Окно'],
  'Idioma do jogo': ['Game language', 'Idioma del juego', 'Язык игры'],
  'Som': ['Sound', 'Sonido', 'Звук'],
  'Música': ['Music', 'Música', 'Музыка'],
  'Volume': ['Volume', 'Volumen', 'Громкость'],
  'Salvar': ['Save', 'Guardar', 'Сохранить'],
  'Fechar': ['Close', 'Cerrar', 'Закрыть'],
  'Consultando atualização…': ['Checking for updates…', 'Buscando actualizaciones…', 'Проверка обновлений…'],
  'Verificando arquivos…': ['Checking files…', 'Verificando archivos…', 'Проверка файлов…'],
  'Baixando…': ['Downloading…', 'Descargando…', 'Загрузка…'],
  'Extraindo…': ['Extracting…', 'Extrayendo…', 'Распаковка…'],
  'Instalando…': ['Installing…', 'Instalando…', 'Установка…'],
  'Aguardando servidor…': ['Waiting for the server…', 'Esperando al servidor…', 'Ожидание сервера…'],
  'Pronto': ['Ready', 'Listo', 'Готово'],
  'Falha de conexão. Tente novamente.': ['Connection failed. Try again.', 'Error de conexión. Inténtalo de nuevo.', 'Ошибка соединения. Попробуйте снова.'],
  'Feche o jogo para alterar as configurações.': ['Close the game to change the settings.', 'Cierra el juego para cambiar los ajustes.', 'Закройте игру, чтобы изменить настройки.'],
  'Instale o jogo para alterar as configurações.': ['Install the game to change the settings.', 'Instala el juego para cambiar los ajustes.', 'Установите игру, чтобы изменить настройки.'],
  'Limite de cinco jogos abertos. Feche um para abrir outro.': ['Limit of five open games. Close one to open another.', 'Límite de cinco juegos abiertos. Cierra uno para abrir otro.', 'Лимит: пять открытых игр. Закройте одну, чтобы открыть другую.'],
  'Preparando atualização do launcher…': ['Preparing the launcher update…', 'Preparando la actualización del launcher…', 'Подготовка обновления лаунчера…'],
  'Reiniciando o launcher…': ['Restarting the launcher…', 'Reiniciando el launcher…', 'Перезапуск лаунчера…']
};
const PHASES = {
  CheckingManifest: 'Consultando atualização…', CheckingUpdate: 'Verificando arquivos…', CheckingFiles: 'Verificando arquivos…',
  Downloading: 'Baixando…', DownloadingPackage: 'Baixando…', WaitingForServer: 'Aguardando servidor…', ExtractingPackage: 'Extraindo…',
  VerifyingPackage: 'Verificando arquivos…', Verifying: 'Verificando arquivos…', FinalVerification: 'Verificando arquivos…',
  PreparingInstall: 'Instalando…', Installing: 'Instalando…', Ready: 'Pronto',
  PreparingLauncherUpdate: 'Preparando atualização do launcher…', LauncherRestartRequired: 'Reiniciando o launcher…'
};
const RESOLUTIONS = ['640×480', '800×600', '1024×768', '1280×1024', '1600×1200', '1280×720', '1366×768', '1440×900', '1600×900', '1680×1050', '1920×1080', '2560×1440'];
const SIZES = [[1280, 720], [1366, 768], [1600, 900], [1920, 1080]];

const IxteRioLanguage = {
  available: () => state.languages.map(language => language.code),
  current: () => state.language,
  translate(text) {
    const index = ['en', 'es-ES', 'ru-RU'].indexOf(state.language);
    return index >= 0 && WORDS[text] ? WORDS[text][index] : text;
  }
};
const t = IxteRioLanguage.translate;
const send = message => host && host.postMessage(message);
const flag = country => 'assets/flags/' + country + '.png';

function translatePage() {
  document.documentElement.lang = state.language;
  for (const element of document.querySelectorAll('[data-i18n]')) element.textContent = t(element.dataset.i18n);
  const current = state.languages.find(language => language.code === state.language);
  if (current) $('#language-toggle img').src = flag(current.country);
  $('#language-toggle').setAttribute('aria-label', current ? current.name : state.language);
  const menu = $('#language-menu');
  menu.replaceChildren(...state.languages.map(language => {
    const item = document.createElement('button');
    item.setAttribute('role', 'menuitemradio');
    item.dataset.locale = language.code;
    item.setAttribute('aria-checked', String(language.code === state.language));
    const picture = document.createElement('img');
    picture.src = flag(language.country);
    picture.alt = '';
    item.append(picture, ' ' + language.name);
    item.addEventListener('click', () => chooseLanguage(language.code));
    return item;
  }));
}

function renderStatus() {
  const game = state.games[selected], info = GAMES[selected];
  document.body.dataset.game = selected;
  document.body.classList.toggle('reduced', state.reducedMotion);
  for (const tab of document.querySelectorAll('#games button')) tab.setAttribute('aria-selected', String(tab.dataset.game === selected));
  $('#hero').style.backgroundImage = 'url("' + info.hero + '")';
  $('#title').textContent = info.title;
  $('#tags').replaceChildren(...info.tags.map(tag => Object.assign(document.createElement('li'), { textContent: tag })));
  $('#coming-soon').classList.toggle('hidden', game.phase !== 'soon');
  $('#news').replaceChildren(...info.news.map(name => Object.assign(document.createElement('img'), { src: 'assets/news/' + name + '.webp', alt: '' })));
  const working = ['installing', 'updating', 'repairing'].includes(game.phase);
  const label = working ? 'AGUARDE' : game.phase === 'absent' ? 'INSTALAR' : 'JOGAR';
  $('#primary-label').dataset.i18n = label;
  $('#primary-label').textContent = t(label);
  $('#primary').disabled = working || game.phase === 'soon';
  $('#game-check').disabled = working || !game.installed;
  const progress = game.progress;
  $('#status').hidden = !working;
  $('#phase').textContent = progress ? t(PHASES[progress.phase] || progress.phase) : '';
  const share = !progress ? 0 : progress.totalBytes > 0 ? progress.downloadedBytes / progress.totalBytes : progress.totalFiles > 0 ? progress.completedFiles / progress.totalFiles : 0;
  $('#status .bar i').style.width = Math.round(100 * share) + '%';
  $('#version').textContent = game.version;
  $('#instances').textContent = game.instances > 0 ? t('Jogos abertos') + ' ' + game.instances + '/' + game.maximum : '';
  $('#launcher-version').textContent = state.launcherVersion;
  $('#motion input').checked = state.reducedMotion;
  $('#presence input').checked = state.discordPresence;
}

function choose(game, animate) {
  if (!GAMES[game]) return;
  selected = game;
  document.body.classList.toggle('switching', Boolean(animate) && !state.reducedMotion);
  send({ type: 'choose', game });
  renderStatus();
}

function chooseLanguage(code) {
  state.language = code;
  send({ type: 'language', code });
  translatePage();
  renderStatus();
  closeMenu();
}

function closeMenu() {
  $('#language-menu').hidden = true;
  $('#language-toggle').setAttribute('aria-expanded', 'false');
  $('#language-toggle').focus();
}

function field(label, control) {
  const wrapper = document.createElement('label');
  wrapper.append(Object.assign(document.createElement('span'), { textContent: t(label) }), control);
  return wrapper;
}
function select(name, options, value) {
  const control = Object.assign(document.createElement('select'), { name });
  // A saved value the list lacks stays selectable as its own option, so Save writes back what was read.
  if (!options.some(([key]) => String(key) === String(value))) options = [...options, [value, String(value)]];
  control.append(...options.map(([key, text]) => Object.assign(document.createElement('option'), { value: key, textContent: text, selected: String(key) === String(value) })));
  return control;
}
function check(name, value) {
  return Object.assign(document.createElement('input'), { type: 'checkbox', name, checked: Boolean(value) });
}

function settings(open) {
  $('#settings-panel').hidden = !open;
  if (!open) return;
  const values = state.games[selected].settings;
  $('#settings-title').textContent = GAMES[selected].title + ' · ' + t('CONFIGURAÇÕES');
  $('#fields').replaceChildren(...(selected === 'ixterio' ? [
    field('Resolução', select('resolution', RESOLUTIONS.map((text, index) => [index, text]), values.resolution)),
    field('Modo de janela', select('windowMode', [[0, t('Tela cheia')], [1, t('Janela')]], values.windowMode)),
    field('Idioma do jogo', select('language', state.gameLanguages.map(language => [language.index, language.name]), values.language)),
    field('Som', check('soundOn', values.soundOn)),
    field('Música', check('musicOn', values.musicOn))
  ] : [
    field('Resolução', select('size', SIZES.map(([width, height]) => [width + 'x' + height, width + '×' + height]), values.width + 'x' + values.height)),
    field('Modo de janela', select('windowed', [['false', t('Tela cheia')], ['true', t('Janela')]], values.windowed)),
    field('Idioma do jogo', select('language', [['POR', 'Português'], ['ENG', 'English'], ['SPN', 'Español']], values.language)),
    field('Volume', Object.assign(document.createElement('input'), { type: 'range', name: 'volume', min: 0, max: 10, value: values.volume })),
    field('Som', check('sound', values.sound)),
    field('Música', check('music', values.music))
  ]));
}

function collect(form) {
  const values = { ...state.games[selected].settings };
  for (const control of form.elements) {
    if (!control.name) continue;
    if (control.type === 'checkbox') values[control.name] = control.checked;
    else if (control.name === 'size') [values.width, values.height] = control.value.split('x').map(Number);
    else if (control.name === 'windowed') values.windowed = control.value === 'true';
    else values[control.name] = control.name === 'language' && selected === 'titan' ? control.value : Number(control.value);
  }
  return values;
}

let toastTimer;
function notice(text) {
  const toast = $('#toast');
  toast.textContent = t(text);
  toast.hidden = false;
  clearTimeout(toastTimer);
  toastTimer = setTimeout(() => { toast.hidden = true; }, 5000);
}

for (const tab of document.querySelectorAll('#games button')) tab.addEventListener('click', () => choose(tab.dataset.game, true));
$('#register').addEventListener('click', () => send({ type: 'link', kind: 'register' }));
$('#shop').addEventListener('click', () => send({ type: 'link', kind: 'shop' }));
$('#primary').addEventListener('click', () => send({ type: 'primary' }));
$('#game-check').addEventListener('click', () => send({ type: 'check' }));
$('#motion input').addEventListener('change', event => { state.reducedMotion = event.target.checked; renderStatus(); send({ type: 'motion', reduced: event.target.checked }); });
$('#presence input').addEventListener('change', event => send({ type: 'presence', enabled: event.target.checked }));
$('#settings-tab').addEventListener('click', () => settings($('#settings-panel').hidden));
$('#close-settings').addEventListener('click', () => settings(false));
$('#settings-form').addEventListener('submit', event => {
  event.preventDefault();
  send({ type: 'settings', game: selected, values: collect(event.target) });
  settings(false);
});
$('#language-toggle').addEventListener('click', () => {
  const menu = $('#language-menu');
  menu.hidden = !menu.hidden;
  $('#language-toggle').setAttribute('aria-expanded', String(!menu.hidden));
  if (!menu.hidden) (menu.querySelector('[aria-checked=true]') || menu.firstElementChild)?.focus();
});
document.addEventListener('keydown', event => {
  if (event.key !== 'Escape') return;
  if (!$('#language-menu').hidden) closeMenu();
  else if (!$('#settings-panel').hidden) settings(false);
});
if (host) host.addEventListener('message', event => {
  const message = event.data;
  if (message.type === 'state') {
    state = message.state;
    selected = state.selected;
    translatePage();
    renderStatus();
    if (state.reducedMotion) opening.finish();
    send({ type: 'hydrated' });
  }
  else if (message.type === 'progress') { state.games.ixterio.progress = message.progress; renderStatus(); }
  else if (message.type === 'notice') notice(message.text);
  else if (message.type === 'visibility') opening.active = message.active;
});
translatePage();
renderStatus();
send({ type: 'ready' });

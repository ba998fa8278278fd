'use strict';
// The DisplayOS page: it asks the program through window.chrome.webview ({id, cmd, args}) and shows
// what each handler answers. Replies come as {type:"reply"}, pushes as {type:"event"}.

const web = window.chrome.webview;
const pending = new Map();
let seq = 0;
let current = 'monitores';

function call(cmd, args) {
  const id = String(++seq);
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    web.postMessage({ id, cmd, args: args || {} });
  });
}

web.addEventListener('message', e => {
  const m = e.data;
  if (m.type === 'reply') {
    const p = pending.get(m.id);
    if (!p) return;
    pending.delete(m.id);
    if (m.ok) p.resolve(m.data); else p.reject(new Error(m.error));
  } else if (m.type === 'event') {
    onEvent(m.ev, m.data || {});
  }
});

// ---------- elements ----------

function h(tag, props, ...kids) {
  const el = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (k in el) el[k] = v;
    else el.setAttribute(k, v);
  }
  for (const k of kids.flat(Infinity)) if (k != null && k !== false) el.append(k instanceof Node ? k : String(k));
  return el;
}

/** Any value as the handler sent it: objects as lists, lists of objects as tables. */
function show(v) {
  if (v == null || v === '') return h('span', { className: 'muted' }, '—');
  if (Array.isArray(v)) {
    if (v.length && v.every(x => x && typeof x === 'object' && !Array.isArray(x))) {
      const cols = [...new Set(v.flatMap(Object.keys))];
      return h('table', {}, h('tr', {}, cols.map(c => h('th', {}, c))), v.map(r => h('tr', {}, cols.map(c => h('td', {}, show(r[c]))))));
    }
    return h('span', {}, v.map((x, i) => [i ? ', ' : '', show(x)]));
  }
  if (typeof v === 'object') return h('dl', {}, Object.entries(v).map(([k, x]) => [h('dt', {}, k), h('dd', {}, show(x))]));
  if (typeof v === 'string' && v.includes('\n')) return h('pre', {}, v);
  return h('span', {}, String(v));
}

function button(label, run, primary) {
  const b = h('button', { className: primary ? 'primary' : '' }, label);
  b.addEventListener('click', async () => { b.disabled = true; try { await run(); } finally { b.disabled = false; } });
  return b;
}

function select(options, value) {
  return h('select', {}, options.map(([v, label]) => h('option', { value: String(v), selected: String(v) === String(value) }, label)));
}

function toast(text, kind) {
  if (!text) return;
  const t = h('div', { className: 'toast ' + (kind || '') }, text);
  document.getElementById('toasts').append(t);
  setTimeout(() => t.remove(), 7000);
}

/** Runs an action, tells what it answered, and shows the view again. */
async function act(cmd, args, keep) {
  try {
    const r = await call(cmd, args);
    if (typeof r === 'string') toast(r);
    else if (r && typeof r === 'object' && (r.message || r.text)) toast(r.message || r.text, r.ok === false ? 'warn' : '');
    if (!keep) await open(current);
    return r;
  } catch (e) {
    toast(e.message, 'error');
    return undefined;
  }
}

// ---------- events ----------

let confirmTimer = null;
let confirmId = null;

function onEvent(ev, d) {
  if (ev === 'toast') toast(d.text, d.kind);
  else if (ev === 'refresh') open(current);
  else if (ev === 'confirm') openConfirm(d);
  else if (ev === 'confirmClose') { if (d.id === confirmId) closeConfirm(); }
  else if (ev === 'busy') document.getElementById('status').textContent = d.busy ? 'Teste de frequência em andamento…' : '';
  else if (ev === 'progress') document.getElementById('status').textContent = d.message || '';
  else if (ev === 'conn' && current === 'conexao') open(current);
}

function openConfirm(d) {
  confirmId = d.id;
  let left = d.seconds;
  document.getElementById('confirm-reason').textContent = d.reason || '';
  document.getElementById('confirm-modes').replaceChildren(...(d.modes || []).map(m => h('li', {}, m)));
  document.getElementById('confirm-left').textContent = left;
  document.getElementById('confirm').hidden = false;
  clearInterval(confirmTimer);
  // No answer means "go back": the program reverts on its own when the time runs out.
  confirmTimer = setInterval(() => {
    left -= 1;
    document.getElementById('confirm-left').textContent = Math.max(0, left);
    if (left <= 0) closeConfirm();
  }, 1000);
}

function closeConfirm() {
  clearInterval(confirmTimer);
  confirmId = null;
  document.getElementById('confirm').hidden = true;
}

function answerConfirm(keep) {
  if (confirmId) web.postMessage({ cmd: 'confirmReply', args: { id: confirmId, keep } });
  closeConfirm();
}

document.getElementById('confirm-keep').addEventListener('click', () => answerConfirm(true));
document.getElementById('confirm-revert').addEventListener('click', () => answerConfirm(false));

// ---------- views ----------

const views = {
  async monitores(v) {
    const d = await call('monitors');
    const before = await call('restoreInfo');
    v.append(h('h2', {}, 'Monitores'), h('div', { className: 'actions' },
      button('Otimizar', async () => {
        const p = await call('optimizePreview');
        if (!p.changes.length) { toast('Todas as telas já estão no melhor modo.'); return; }
        v.prepend(h('section', {}, h('h3', {}, 'O que muda'), show(p.changes),
          button('Aplicar', () => act('applyDisplays', { items: p.desired, reason: 'Otimizar' }), true)));
      }),
      before ? button(`Restaurar anterior (${before.reason}, ${before.at})`, () => act('restoreApply')) : null,
      button('Emergência: voltar telas', () => act('emergency'))));
    for (const m of d.monitors) {
      const modes = select(m.modes.flatMap(g => g.hz.map(hz => [`${g.w}x${g.h}@${hz}`, `${g.w} × ${g.h} a ${hz} Hz`])),
        `${m.current.w}x${m.current.h}@${m.current.hz}`);
      const rotation = select([[0, 'Deitada'], [90, 'Em pé'], [180, 'Deitada, invertida'], [270, 'Em pé, invertida']], m.current.rotation);
      const primary = h('input', { type: 'checkbox', checked: m.current.primary });
      v.append(h('section', {}, h('h3', {}, `${m.monitor.n}. ${m.monitor.name}`),
        show({ conexão: m.monitor.kind, placa: m.monitor.gpu, agora: m.current, 'maior taxa': m.maxHz, porta: m.mode, certeza: m.certainty }),
        h('div', { className: 'actions' }, modes, rotation, h('label', {}, primary, ' principal'),
          button('Aplicar', () => {
            const [w, hgt, hz] = modes.value.split(/[x@]/).map(Number);
            return act('applyDisplays', { items: [{ id: m.monitor.id, w, h: hgt, hz, rotation: Number(rotation.value), primary: primary.checked }] });
          }, true))));
    }
  },

  async diagnostico(v) {
    const d = await call('doctor');
    const out = h('div');
    v.append(h('h2', {}, 'Diagnóstico'), h('div', { className: 'actions' },
      button('Relatório', async () => { const r = await call('report'); out.replaceChildren(h('pre', {}, r.text)); }),
      button('Copiar relatório', async () => { const r = await call('report'); await act('copy', { text: r.text }, true); toast('Relatório copiado.'); }),
      button('Salvar relatório', () => act('saveReport', { kind: 'diagnostico' }, true)),
      button('Teste completo', async () => {
        const r = await act('fullTest', {}, true);
        if (r) out.replaceChildren(show(r.summary || []), h('pre', {}, r.full || ''));
      }),
      button('Salvar teste completo', () => act('saveReport', { kind: 'teste' }, true)),
      button('Abrir registros', () => act('openLogs', {}, true))), out);
    for (const x of d.monitors) {
      const answer = h('div');
      v.append(h('section', {}, h('h3', {}, `${x.monitor.name}: ${x.verdictLabel}`), h('p', {}, x.headline),
        h('h3', {}, 'Tetos'), show(x.ceilings),
        h('h3', {}, 'Causas'), x.causes.map(c => h('div', {}, h('p', {}, `${c.chance}% · ${c.title}. ${c.explanation}`), show(c.evidence))),
        h('h3', {}, 'Melhor solução'), show(x.bestFix), x.otherFixes.length ? [h('h3', {}, 'Outras opções'), show(x.otherFixes)] : null,
        h('div', { className: 'actions' }, button('Explicar com IA', async () => {
          const r = await call('explain', { id: x.monitor.id });
          answer.replaceChildren(r.ok ? h('pre', {}, r.text) : h('p', { className: 'error' }, r.error || r.message));
        })), answer));
    }
  },

  async destravar(v) {
    const d = await call('unlock');
    v.append(h('h2', {}, 'Destravar Hz'));
    const run = (id, args) => act('unlockRun', Object.assign({ id }, args));
    for (const m of d.monitors) {
      const rec = m.recommended;
      v.append(h('section', {}, h('h3', {}, m.monitor.name), h('p', {}, rec.reason),
        h('div', { className: 'actions' },
          rec.candidates.map(c => button(`Destravar ${c.hz} Hz`, () => run(m.monitor.id, { w: rec.width, h: rec.height, hz: c.hz }), true)),
          m.advanced.possible ? button('Modo avançado', () => run(m.monitor.id, { advanced: true })) : null,
          m.extreme.possible ? button('Modo extremo', () => run(m.monitor.id, { extreme: true, overLimit: false })) : null,
          m.extremeOver.possible ? button('Modo extremo (até 4% acima)', () => run(m.monitor.id, { extreme: true, overLimit: true })) : null,
          m.offerFull && m.full.possible ? button('Resolução do monitor', () => run(m.monitor.id, { full: true })) : null,
          m.ladder.flatMap(l => l.hz.map(x => button(`${l.w} × ${l.h} a ${x.hz} Hz`, () => run(m.monitor.id, { w: l.w, h: l.h, hz: x.hz })))),
          button('Medir', () => act('measure', { id: m.monitor.id }, true).then(r => r && toast(r.ok ? `Medido: ${r.hz} Hz (Windows diz ${r.windows} Hz)` : r.error, r.ok ? '' : 'warn'))),
          button('Teste de quadros', () => act('frameTest', { id: m.monitor.id }, true))),
        show({ recomendado: rec, avançado: m.advanced })));
    }
    v.append(h('h3', {}, 'Modos criados pelo DisplayOS'), d.undo.length
      ? h('table', {}, d.undo.map(u => h('tr', {}, h('td', {}, `${u.name}: ${u.width} × ${u.height} a ${u.hz} Hz (antes ${u.beforeHz} Hz) · ${u.method} · ${u.when}`),
        h('td', {}, button('Desfazer', () => act('unlockUndo', { key: u.key }))))))
      : h('p', { className: 'muted' }, 'Nenhum.'));
  },

  async laboratorio(v) {
    const d = await call('lab');
    v.append(h('h2', {}, 'Laboratório'), h('div', { className: 'actions' }, button('Limpar resultados', () => act('labClear'))), show(d.counts));
    for (const l of d.lines) {
      v.append(h('section', {}, h('h3', {}, l.monitor.name),
        show(l.rows.map(r => ({ resolução: `${r.width} × ${r.height}`, nativa: r.native, listada: r.listedMax, cabo: r.linkMax, melhor: r.best,
          taxas: r.cells.map(c => `${c.hz} Hz ${c.statusLabel}${c.resultLabel ? ' (' + c.resultLabel + ')' : ''}`).join(' · ') })))));
    }
    v.append(h('h3', {}, 'Tentativas'), show(d.attempts));
  },

  async perfis(v) {
    const d = await call('profiles');
    const name = h('input', { placeholder: 'Nome do perfil novo' });
    v.append(h('h2', {}, 'Perfis'), h('div', { className: 'actions' }, name,
      button('Capturar janelas', () => act('profileCapture', { name: name.value }), true),
      button('Modelo Jogo', () => act('profileTemplate', { kind: 'jogo' })),
      button('Modelo Trabalho', () => act('profileTemplate', { kind: 'trabalho' }))));
    const screens = [['', '(nenhuma)'], ...d.openWindows.map(m => [m.id, m.name])];
    for (const p of d.list) {
      const pname = h('input', { value: p.name });
      const hotkey = select([[0, 'sem atalho'], ...[1, 2, 3, 4, 5, 6, 7, 8, 9].map(n => [n, 'Ctrl+Alt+' + n])], p.hotkey);
      const displays = h('input', { type: 'checkbox', checked: p.applyDisplays });
      const launch = p.launch.map(l => ({ kind: l.kind, target: l.target, monitorId: l.monitor, maximize: l.maximize }));
      const list = h('ul');
      const drawLaunch = () => list.replaceChildren(...launch.map((l, i) => {
        const where = select(screens, l.monitorId);
        where.addEventListener('change', () => { l.monitorId = where.value; });
        return h('li', {}, `${l.kind}: ${l.target} `, where, button('Tirar', () => { launch.splice(i, 1); drawLaunch(); }));
      }));
      drawLaunch();
      const site = h('input', { placeholder: 'https://…' });
      v.append(h('section', {}, h('h3', {}, `${p.name}${p.hotkey ? ' · Ctrl+Alt+' + p.hotkey : ''}`),
        show({ atualizado: p.when, telas: p.displays.map(x => x.name + ': ' + x.label), janelas: p.windowsList, controles: p.control }),
        h('div', { className: 'actions' },
          button('Aplicar', () => act('profileApply', { id: p.id }), true),
          button('Capturar janelas de novo', () => act('profileCapture', { id: p.id })),
          button('Excluir', () => act('profileDelete', { id: p.id }))),
        h('div', { className: 'actions' }, pname, hotkey, h('label', {}, displays, ' aplicar as telas')),
        h('h3', {}, 'Abrir junto'), list,
        h('div', { className: 'actions' },
          button('Adicionar programa', async () => {
            const path = await call('pickProgram').catch(e => toast(e.message, 'error'));
            if (path) { launch.push({ kind: 'programa', target: path, monitorId: '', maximize: false }); drawLaunch(); }
          }),
          site, button('Adicionar site', () => { if (site.value) { launch.push({ kind: 'site', target: site.value, monitorId: '', maximize: false }); drawLaunch(); } }),
          button('Salvar', () => act('profileSave', {
            id: p.id, name: pname.value, hotkey: Number(hotkey.value), applyDisplays: displays.checked,
            launch, keepWindows: p.windowsList.map((_, i) => i)
          }), true))));
    }
    if (!d.list.length) v.append(h('p', { className: 'muted' }, 'Nenhum perfil ainda.'));
  },

  async controle(v, fresh) {
    const d = await call('ddc', { fresh: !!fresh });
    const all = code => {
      const r = h('input', { type: 'range', min: 0, max: 100, value: 50 });
      r.addEventListener('change', () => act('ddcAll', { code, percent: Number(r.value) }, true));
      return r;
    };
    v.append(h('h2', {}, 'Controle do monitor'), h('div', { className: 'actions' },
      h('label', {}, 'Brilho em todas ', all(0x10)), h('label', {}, ' Contraste em todas ', all(0x12)),
      button('Ler de novo', () => { v.replaceChildren(); return views.controle(v, true); })));
    for (const m of d.monitors) {
      const set = (code, value) => act('ddcSet', { id: m.monitor.id, code, value }, true);
      const range = (label, code, c) => {
        if (!c) return null;
        const r = h('input', { type: 'range', min: 0, max: c.max, value: c.current });
        r.addEventListener('change', () => set(code, Number(r.value)));
        return h('label', {}, label + ' ', r, ' ');
      };
      const choice = (label, code, c) => {
        if (!c) return null;
        const s = select(c.options.map(o => [o.code, o.name]), c.current);
        s.addEventListener('change', () => set(code, Number(s.value)));
        return h('label', {}, label + ' ', s, ' ');
      };
      v.append(h('section', {}, h('h3', {}, m.monitor.name + (m.model ? ` (${m.model})` : '')),
        m.ok ? h('div', { className: 'actions' }, range('Brilho', 0x10, m.brightness), range('Contraste', 0x12, m.contrast),
          range('Volume', 0x62, m.volume), choice('Entrada', 0x60, m.input), choice('Cores', 0x14, m.preset))
          : h('p', { className: 'error' }, m.error)));
    }
  },

  async conexao(v) {
    const d = await call('connCheck');
    const a = await call('assistant');
    const auto = h('input', { type: 'checkbox', checked: d.auto });
    auto.addEventListener('change', () => act('connSet', { auto: auto.checked }));
    v.append(h('h2', {}, 'Assistente de conexão'), h('div', { className: 'actions' },
      button(`Arrumar tudo (${d.fixable})`, () => act('connFix'), true),
      button('Em pé e ordem', () => act('connLayout')),
      h('label', {}, auto, ' Arrumar sozinho quando uma tela for ligada')),
      h('p', {}, `${d.n} tela(s) ligada(s).`), d.issues.length ? show(d.issues) : h('p', { className: 'muted' }, 'Nenhum problema encontrado.'),
      h('h3', {}, 'Conselhos'), show(a.warnings), h('h3', {}, 'Limites'), show(a.limits));
  },

  async janelas(v) {
    const d = await call('smartWindows');
    const proc = select(d.windows.map(w => [w.process, `${w.process} (${w.title})`]));
    const mon = select(d.monitors.map(m => [m.id, m.name]));
    const mode = select(d.modes.map(m => [m, m]));
    v.append(h('h2', {}, 'Janelas inteligentes'),
      h('p', { className: 'muted' }, 'Quando uma tela for ligada de novo, as janelas destes programas vão para ela.'),
      h('div', { className: 'actions' }, proc, mon, mode,
        button('Criar regra', () => act('smartRuleSet', { process: proc.value, monitorId: mon.value, mode: mode.value }), true)),
      d.rules.length ? h('table', {}, d.rules.map(r => h('tr', {},
        h('td', {}, `${r.process} → ${r.monitorName} (${r.mode})${r.connected ? '' : ' · desligada agora'}`),
        h('td', {}, button('Excluir', () => act('smartRuleDelete', { process: r.process }))))))
        : h('p', { className: 'muted' }, 'Nenhuma regra.'));
  },

  async configuracoes(v) {
    const s = await call('state');
    const toggle = (key, on, label) => {
      const c = h('input', { type: 'checkbox', checked: on });
      c.addEventListener('change', () => act('setting', { key, value: c.checked }));
      return h('label', {}, c, ' ' + label);
    };
    const secs = select([10, 15, 20, 30].map(n => [n, n + ' s']), s.settings.revertSeconds);
    secs.addEventListener('change', () => act('setting', { key: 'revertSeconds', value: Number(secs.value) }));
    const code = h('input', { placeholder: 'DSOS-XXXX-XXXX-XXXX' });
    const update = h('div');
    v.append(h('h2', {}, 'Configurações'),
      h('section', {}, h('h3', {}, 'Geral'), toggle('startWithWindows', s.settings.startWithWindows, 'Abrir com o Windows'), h('br'),
        toggle('minimizeToTray', s.settings.minimizeToTray, 'Fechar para a bandeja'), h('br'),
        h('label', {}, 'Voltar a tela sozinha em ', secs),
        s.settings.onboarded ? null : h('div', {}, button('Já conheço o DisplayOS', () => act('onboardDone')))),
      h('section', {}, h('h3', {}, 'Licença'), show(s.license), h('div', { className: 'actions' }, code,
        button('Ativar', () => act('activate', { code: code.value }), true),
        button('Confirmar licença', () => act('licenseRenew')),
        button('Remover licença', () => act('licenseRemove')))),
      h('section', {}, h('h3', {}, 'Versão'), h('p', {}, s.version), h('div', { className: 'actions' },
        button('Procurar atualização', async () => {
          const u = await call('update').catch(e => toast(e.message, 'error'));
          update.replaceChildren(u ? show(u) : h('p', { className: 'muted' }, 'Nenhuma versão nova oferecida.'),
            u && u.hasDownload ? button('Baixar', () => act('openUpdate', {}, true)) : null);
        })), update),
      h('section', {}, h('h3', {}, 'Este computador'), show({ máquina: s.machine, placas: s.gpus, dados: s.store, 'atalhos ocupados': s.busyHotkeys })));
  }
};

async function open(name) {
  current = name;
  for (const b of document.querySelectorAll('#menu button')) b.classList.toggle('active', b.dataset.view === name);
  const v = h('div');
  try { await views[name](v); }
  catch (e) { v.replaceChildren(h('p', { className: 'error' }, e.message)); }
  if (current === name) document.getElementById('view').replaceChildren(v);
}

for (const b of document.querySelectorAll('#menu button')) b.addEventListener('click', () => open(b.dataset.view));
web.postMessage({ cmd: 'ready' });
open(current);

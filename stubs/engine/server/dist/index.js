// Stand-in for the local browser engine that the tray downloads and starts (server/dist/index.js).
// There is no browser: it answers a recipe's steps from the recipe itself, fetching pages over plain
// HTTP, collecting their links and writing artifacts to ARTIFACT_DIR. Node, no packages.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const env = process.env;
const token = env.BROWSER_API_TOKEN || '';
const artifactDir = env.ARTIFACT_DIR || path.join(process.cwd(), 'artifacts');
const sessionDir = env.SESSION_DATA_DIR || path.join(process.cwd(), 'sessions');
const humanWaitMs = Number(env.HUMAN_WAIT_MS || 2000);
const sessions = new Map();

function send(res, code, body) {
  res.writeHead(code, { 'content-type': 'application/json' });
  res.end(body === undefined ? '' : JSON.stringify(body));
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', c => chunks.push(c));
    req.on('end', () => {
      try { resolve(chunks.length ? JSON.parse(Buffer.concat(chunks).toString('utf8')) : {}); } catch (e) { reject(e); }
    });
  });
}

// {{name}} in any string of the step is replaced by the run's parameter (JSON text for non-strings).
function fill(node, params) {
  if (typeof node === 'string') return node.replace(/\{\{\s*([^}]+?)\s*\}\}/g, (_, name) => {
    const v = params[name];
    return v === undefined || v === null ? '' : typeof v === 'string' ? v : JSON.stringify(v);
  });
  if (Array.isArray(node)) return node.map(n => fill(n, params));
  if (node && typeof node === 'object') {
    const out = {};
    for (const [k, v] of Object.entries(node)) out[k] = k === 'knownIn' ? v : fill(v, params);
    return out;
  }
  return node;
}

function textOf(html) {
  return html.replace(/<script[\s\S]*?<\/script>/gi, ' ').replace(/<[^>]+>/g, ' ')
    .replace(/&amp;/g, '&').replace(/&lt;/g, '<').replace(/&gt;/g, '>').replace(/\s+/g, ' ').trim();
}

function linksOf(page) {
  const links = [];
  const re = /<a\b[^>]*href\s*=\s*["']([^"']+)["'][^>]*>([\s\S]*?)<\/a>/gi;
  let m;
  while ((m = re.exec(page.html))) {
    let href;
    try { href = new URL(m[1], page.url).toString(); } catch { continue; }
    links.push({ href, text: textOf(m[2]) });
  }
  return links;
}

// Follows redirects by hand; a target that cannot be reached still becomes the page's address, as a
// browser shows the address of a page it could not load (the way an OAuth redirect ends).
// A form's fields, when given, are posted to the first address.
async function load(url, form) {
  for (let hop = 0; hop < 10; hop++) {
    let res;
    try {
      res = await fetch(url, form && hop === 0 ? { redirect: 'manual', method: 'POST', body: new URLSearchParams(form) } : { redirect: 'manual' });
    } catch (e) {
      if (hop > 0) return { url, html: '', status: 0 };
      throw new Error(`could not load ${url}: ${e.cause ? e.cause.code || e.cause.message : e.message}`);
    }
    const location = res.headers.get('location');
    if (res.status >= 300 && res.status < 400 && location) { url = new URL(location, url).toString(); continue; }
    return { url, html: await res.text(), status: res.status };
  }
  throw new Error(`too many redirects from ${url}`);
}

function artifact(run, kind, filename, content) {
  const dir = path.join(artifactDir, run.session);
  fs.mkdirSync(dir, { recursive: true });
  fs.writeFileSync(path.join(dir, filename), content);
  run.artifacts.push({ kind, url: `/v1/artifacts/${run.session}/${encodeURIComponent(filename)}`, labels: { filename } });
}

async function step(run, s, params) {
  const page = run.page;
  const need = () => { if (!page) throw new Error(`step '${s.id}': no page is open`); return page; };
  switch (s.do) {
    case 'goto':
      run.page = await load(s.url);
      return `opened ${run.page.url} (${run.page.status})`;
    case 'collect': {
      let items = linksOf(need());
      if (s.match) items = items.filter(i => i.href.includes(s.match) || i.text.includes(s.match));
      if (s.knownIn) {
        const known = new Set(Array.isArray(params[s.knownIn]) ? params[s.knownIn] : []);
        items = items.filter(i => !known.has(i[s.dedupeBy || 'href']));
      }
      if (s.limit) items = items.slice(0, s.limit);
      const key = s.as || 'items';
      run.result[key] = (run.result[key] || []).concat(items);
      return `collected ${items.length} into ${key}`;
    }
    case 'assert':
    case 'waitForText':
      if (!textOf(need().html).includes(s.text)) throw new Error(`step '${s.id}': the text "${s.text}" is not on ${page.url}`);
      return `found "${s.text}"`;
    case 'waitForUrl': {
      if (!need().url.startsWith(s.url)) throw new Error(`step '${s.id}': the page is ${page.url}, not ${s.url}`);
      if (s.as) run.result[s.as] = new URL(page.url).searchParams.get(s.param || s.as);
      return `at ${page.url}`;
    }
    case 'click': {
      const link = linksOf(need()).find(l => l.text.includes(s.text || ''));
      if (link) { run.page = await load(link.href); return `followed ${link.href}`; }
      // A button in the page's form sends the filled fields to the form's action.
      const form = /<form\b([^>]*)>([\s\S]*?)<\/form>/i.exec(page.html);
      if (!form || !/<button\b/i.test(form[2]) || !textOf(form[2]).includes(s.text || '')) throw new Error(`step '${s.id}': no link or button with the text "${s.text}"`);
      const attr = name => (form[1].match(new RegExp(`${name}\\s*=\\s*["']([^"']*)`, 'i')) || [])[1];
      const action = new URL(attr('action') || page.url, page.url);
      const post = (attr('method') || '').toLowerCase() === 'post';
      if (!post) action.search = new URLSearchParams(run.fields).toString();
      run.page = await load(action.toString(), post ? run.fields : undefined);
      return `sent the form to ${action.pathname}`;
    }
    case 'fill':
    case 'type':
      // The value goes into the field the selector names by its last word (input[name=user], #user).
      run.fields[(String(s.selector || '').match(/([\w-]+)\W*$/) || [])[1]] = s.value;
      return `${s.do} done`;
    case 'press':
      return `${s.do} done`;
    case 'screenshot':
      artifact(run, 'screenshot', `${s.id || 'skaerm'}.txt`, `${need().url}\n\n${textOf(page.html)}`);
      return 'screenshot taken';
    case 'media':
    case 'download': {
      const url = new URL(s.url, page ? page.url : undefined).toString();
      const res = await fetch(url);
      if (!res.ok) throw new Error(`step '${s.id}': ${url} answered ${res.status}`);
      artifact(run, s.do, s.filename || path.basename(new URL(url).pathname) || 'fil', Buffer.from(await res.arrayBuffer()));
      return `saved ${url}`;
    }
    case 'wait':
      await new Promise(r => setTimeout(r, Number(s.ms || 0)));
      return `waited ${s.ms || 0} ms`;
    case 'human':
      // No person can act in this stand-in's window: the wait is shown for a moment, then the run goes on.
      run.state = 'waiting';
      run.waiting = { prompt: s.prompt || 'Der mangler noget fra dig', data: s.data && !Array.isArray(s.data) ? s.data : {} };
      await new Promise(r => setTimeout(r, humanWaitMs));
      run.state = 'running';
      run.waiting = null;
      return 'the person went on';
    default:
      throw new Error(`step '${s.id}': the stand-in engine has no '${s.do}'`);
  }
}

async function execute(run, recipe, params) {
  const trace = [];
  try {
    for (const raw of Array.isArray(recipe.steps) ? recipe.steps : []) {
      const s = fill(raw, params);
      run.stepId = s.id || s.do;
      const note = await step(run, s, params);
      run.steps.push({ id: run.stepId, note });
      trace.push({ id: run.stepId, do: s.do, note, at: new Date().toISOString() });
    }
    if (Array.isArray(recipe.result)) {
      for (const key of Object.keys(run.result)) if (!recipe.result.includes(key)) delete run.result[key];
    }
    run.state = 'done';
  } catch (e) {
    run.error = e.message;
    trace.push({ id: run.stepId, error: e.message, at: new Date().toISOString() });
    artifact(run, 'trace', 'trace.json', JSON.stringify(trace, null, 2));
    if (run.page) artifact(run, 'screenshot', 'fejl.txt', `${run.page.url}\n\n${textOf(run.page.html)}`);
    run.state = 'failed';
  }
}

const server = http.createServer(async (req, res) => {
  if (req.headers.authorization !== `Bearer ${token}`) return send(res, 401, { error: 'unauthorized' });
  const url = new URL(req.url, 'http://engine');
  const parts = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  try {
    if (parts[0] !== 'v1') return send(res, 404, { error: 'not found' });
    if (parts[1] === 'artifacts' && req.method === 'GET') {
      const file = path.join(artifactDir, parts[2] || '', parts[3] || '');
      if (!file.startsWith(artifactDir) || !fs.existsSync(file)) return send(res, 404, { error: 'no such artifact' });
      res.writeHead(200, { 'content-type': 'application/octet-stream' });
      return res.end(fs.readFileSync(file));
    }
    if (parts[1] !== 'sessions') return send(res, 404, { error: 'not found' });
    if (parts.length === 2 && req.method === 'POST') {
      const body = await readJson(req);
      const id = crypto.randomUUID();
      fs.mkdirSync(path.join(sessionDir, 'local', 'profiles', String(body.persistProfile || 'default')), { recursive: true });
      const run = { session: id, state: 'idle', steps: [], result: {}, artifacts: [], page: null,
        channel: body.channel || env.BROWSER_CHANNEL, headless: body.headless !== false, bridges: [] };
      if (body.url) run.page = await load(body.url);
      sessions.set(id, run);
      return send(res, 201, { id });
    }
    const run = sessions.get(parts[2]);
    if (!run) return send(res, 404, { error: 'no such session' });
    if (parts.length === 3 && req.method === 'DELETE') { sessions.delete(parts[2]); return send(res, 204); }
    if (parts[3] === 'bridge' && req.method === 'POST') {
      const body = await readJson(req);
      if (!/^wss?:\/\//.test(body.wsUrl || '')) return send(res, 400, { error: 'wsUrl must be ws:// or wss://' });
      run.bridges.push({ wsUrl: body.wsUrl, control: !!body.control, minutes: body.minutes });
      return send(res, 200, { attached: true });
    }
    if (parts[3] === 'run' && req.method === 'POST') {
      if (run.state === 'running' || run.state === 'waiting') return send(res, 409, { error: 'a run is already going' });
      const body = await readJson(req);
      Object.assign(run, { state: 'running', steps: [], result: {}, fields: {}, error: undefined, stepId: undefined });
      execute(run, body.recipe || {}, body.params || {});
      return send(res, 202, { state: run.state });
    }
    if (parts[3] === 'run' && req.method === 'GET') {
      const { state, stepId, steps, waiting, result, error, artifacts } = run;
      return send(res, 200, { state, stepId, steps, waiting, result: state === 'done' ? result : undefined, error, artifacts });
    }
    return send(res, 405, { error: 'method not allowed' });
  } catch (e) {
    return send(res, 400, { error: e.message });
  }
});

server.listen(Number(env.PORT || 8099), env.HOST || '127.0.0.1', () =>
  console.log(`engine stand-in on http://${env.HOST || '127.0.0.1'}:${server.address().port}`));

// Stand-in for the platform API (settings ApiBase): runner enrolment, the person's projects, the job
// queue (poll, claim, federation token, report), assembly lines, tasks and their assets, the
// stakeholder register, and the releases the tray downloads its engine from (a zip of
// stubs/engine built on request, with its SHA-256 in the checksums file) and checks for updates.
// A person uses the /stub routes to queue jobs, add lines and read what the tray sent back.
// Node, no packages.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const zlib = require('zlib');
const { send, readBody, readJson } = require('./http-util');
const issuer = require('./issuer');

const Version = process.env.STUB_TRAY_VERSION || '0.1.0';
const Component = 'altavex-agent-browser-tray';
const SlimAsset = `${Component}_windows_amd64_engine_slim.zip`;

const state = { projects: {}, runners: {}, jobs: [], tasks: {}, assets: [], stakeholders: [], mints: {} };

function project(owner, name) {
  const key = `${owner}/${name}`;
  return state.projects[key] ||= { owner, id: name, lines: [], runners: [] };
}

// A zip of every file under dir, stored without compression (the format EngineInstaller unpacks).
function zipOf(dir) {
  const files = [];
  (function walk(at, rel) {
    for (const name of fs.readdirSync(at).sort()) {
      const full = path.join(at, name);
      if (fs.statSync(full).isDirectory()) walk(full, rel + name + '/');
      else files.push({ name: rel + name, data: fs.readFileSync(full) });
    }
  })(dir, '');
  const locals = [], centrals = [];
  let offset = 0;
  for (const f of files) {
    const name = Buffer.from(f.name);
    const crc = zlib.crc32 ? zlib.crc32(f.data) : crc32(f.data);
    const head = Buffer.alloc(30);
    head.writeUInt32LE(0x04034b50, 0); head.writeUInt16LE(20, 4); head.writeUInt16LE(0x0800, 6);
    head.writeUInt32LE(crc, 14); head.writeUInt32LE(f.data.length, 18); head.writeUInt32LE(f.data.length, 22);
    head.writeUInt16LE(name.length, 26);
    const central = Buffer.alloc(46);
    central.writeUInt32LE(0x02014b50, 0); central.writeUInt16LE(20, 4); central.writeUInt16LE(20, 6);
    central.writeUInt16LE(0x0800, 8); central.writeUInt32LE(crc, 16); central.writeUInt32LE(f.data.length, 20);
    central.writeUInt32LE(f.data.length, 24); central.writeUInt16LE(name.length, 28); central.writeUInt32LE(offset, 42);
    locals.push(head, name, f.data);
    centrals.push(central, name);
    offset += head.length + name.length + f.data.length;
  }
  const dirBytes = Buffer.concat(centrals);
  const end = Buffer.alloc(22);
  end.writeUInt32LE(0x06054b50, 0); end.writeUInt16LE(files.length, 8); end.writeUInt16LE(files.length, 10);
  end.writeUInt32LE(dirBytes.length, 12); end.writeUInt32LE(offset, 16);
  return Buffer.concat([...locals, dirBytes, end]);
}

function crc32(buf) {
  let c, crc = 0xffffffff;
  for (const b of buf) {
    c = (crc ^ b) & 0xff;
    for (let k = 0; k < 8; k++) c = c & 1 ? (c >>> 1) ^ 0xedb88320 : c >>> 1;
    crc = (crc >>> 8) ^ c;
  }
  return (crc ^ 0xffffffff) >>> 0;
}

function runnerOf(req, owner, name) {
  const r = state.runners[(req.headers.authorization || '').replace(/^Bearer /, '')];
  return r && r.owner === owner && r.project === name ? r : null;
}

function wire(job) {
  return { id: job.id, runId: job.runId, agentDefinition: job.agentDefinition };
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://platform');
  const p = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  const route = (method, pattern) => req.method === method && pattern.test(url.pathname);

  // Releases: the checksums file, the engine zip and the update check.
  if (route('GET', /^\/api\/releases\/latest$/)) {
    return url.searchParams.get('component') === Component ? send(res, 200, { semver: Version }) : send(res, 404, {});
  }
  if (route('GET', /^\/api\/releases\/[^/]+\/attachments\/[^/]+$/)) {
    if (p[2] !== `${Component}-${Version}`) return send(res, 404, { error: 'no such release' });
    const zip = zipOf(path.join(__dirname, 'engine'));
    if (p[4] === SlimAsset) { res.writeHead(200, { 'content-type': 'application/zip', 'content-length': zip.length }); return res.end(zip); }
    if (p[4] === `${Component}_${Version}_checksums.txt`) {
      res.writeHead(200, { 'content-type': 'text/plain' });
      return res.end(`${crypto.createHash('sha256').update(zip).digest('hex')}  ${SlimAsset}\n`);
    }
    return send(res, 404, { error: 'no such attachment' });
  }

  // What a person does on the platform's pages.
  if (p[0] === 'stub') {
    if (route('GET', /^\/stub\/state$/)) return send(res, 200, state);
    const body = await readJson(req);
    if (route('POST', /^\/stub\/owners\/[^/]+\/projects\/[^/]+$/)) return send(res, 201, project(p[2], p[4]));
    if (route('POST', /^\/stub\/owners\/[^/]+\/projects\/[^/]+\/jobs$/)) {
      const job = { id: `job_${crypto.randomBytes(6).toString('hex')}`, owner: p[2], project: p[4], status: 'queued',
        agentDefinition: body.agentDefinition };
      project(p[2], p[4]);
      state.jobs.push(job);
      return send(res, 201, job);
    }
    if (route('POST', /^\/stub\/owners\/[^/]+\/projects\/[^/]+\/assembly-lines$/)) {
      const line = { id: body.id, name: body.name, columns: body.columns || [] };
      project(p[2], p[4]).lines.push(line);
      return send(res, 201, line);
    }
    return send(res, 404, { error: 'not found' });
  }

  if (route('GET', /^\/api\/me\/projects$/)) {
    if (!issuer.userOf(req)) return send(res, 401, { error: 'unauthorized' });
    return send(res, 200, { projects: Object.values(state.projects).map(x => ({ owner: x.owner, id: x.id })) });
  }
  if (p[0] !== 'api' || p[1] !== 'owners' || p[3] !== 'projects') return send(res, 404, { error: 'not found' });
  const [owner, name] = [p[2], p[4]];
  const known = state.projects[`${owner}/${name}`];
  const rest = '/' + p.slice(5).join('/');

  if (req.method === 'POST' && rest === '/runners') {
    if (!issuer.userOf(req)) return send(res, 401, { error: 'unauthorized' });
    if (!known) return send(res, 404, { error: 'no such project' });
    const body = await readJson(req);
    const token = `rnr_${crypto.randomBytes(24).toString('hex')}`;
    state.runners[token] = { owner, project: name, name: body.name, capabilities: body.capabilities || [] };
    known.runners.push(body.name);
    return send(res, 201, { token });
  }
  const user = issuer.userOf(req);
  const runner = runnerOf(req, owner, name);
  if (!user && !runner) return send(res, 401, { error: 'unauthorized' });
  if (!known) return send(res, 404, { error: 'no such project' });

  if (req.method === 'POST' && rest === '/runners/jobs') {
    if (!runner) return send(res, 403, { error: 'runner token required' });
    const jobs = state.jobs.filter(j => j.owner === owner && j.project === name && j.status === 'queued');
    return jobs.length ? send(res, 200, { jobs: jobs.map(wire) }) : send(res, 204);
  }
  if (req.method === 'POST' && rest === '/runners/generate-jitconfig') {
    const body = await readJson(req);
    const job = state.jobs.find(j => j.id === body.jobId && j.owner === owner && j.project === name);
    if (!runner || !job || job.status !== 'queued') return send(res, 409, { error: 'job is not queued' });
    Object.assign(job, { status: 'claimed', runner: body.name, runId: `run_${crypto.randomBytes(6).toString('hex')}` });
    return send(res, 200, { runId: job.runId });
  }
  if (req.method === 'POST' && rest === '/federation/token') {
    const body = await readJson(req);
    const job = state.jobs.find(j => j.id === body.jobId && j.status === 'claimed');
    if (!runner || !job) return send(res, 403, { error: 'no claimed job with that id' });
    const token = `fed_${crypto.randomBytes(24).toString('hex')}`;
    state.mints[token] = { jobId: job.id, taskId: job.agentDefinition && job.agentDefinition.taskId,
      audience: body.audience, scopes: body.scopes || [] };
    return send(res, 200, { access_token: token, token_type: 'Bearer' });
  }
  let m;
  if (req.method === 'PATCH' && (m = rest.match(/^\/runs\/([^/]+)\/jobs\/([^/]+)$/))) {
    const job = state.jobs.find(j => j.id === m[2] && j.runId === m[1]);
    if (!runner || !job) return send(res, 404, { error: 'no such run' });
    const body = await readJson(req);
    Object.assign(job, { status: body.status, conclusion: body.conclusion, logs: body.logs });
    return send(res, 200, { id: job.id, status: job.status });
  }
  if (req.method === 'GET' && rest === '/assembly-lines') return send(res, 200, known.lines);
  if (req.method === 'POST' && (m = rest.match(/^\/assembly-lines\/([^/]+)\/tasks\/([^/]+)\/assets$/))) {
    const data = await readBody(req);
    const fileName = `${Date.now()}-${url.searchParams.get('name')}`;
    state.assets.push({ line: m[1], task: m[2], jobId: url.searchParams.get('jobId'), fileName,
      contentType: req.headers['content-type'], size: data.length, text: data.toString('utf8').slice(0, 4096) });
    return send(res, 201, { fileName });
  }
  if (req.method === 'POST' && (m = rest.match(/^\/assembly-lines\/([^/]+)\/tasks$/))) {
    const line = known.lines.find(l => l.id === m[1]);
    if (!line) return send(res, 404, { error: 'no such assembly line' });
    const body = await readJson(req);
    if (line.columns.length && !line.columns.some(c => c.id === body.columnId)) return send(res, 400, { error: 'no such column' });
    const task = { id: `tsk_${crypto.randomBytes(6).toString('hex')}`, line: line.id, ...body };
    (state.tasks[line.id] ||= []).push(task);
    return send(res, 201, { id: task.id });
  }
  if (req.method === 'POST' && rest === '/stakeholders/intake') {
    if (!user) return send(res, 401, { error: 'a person\'s token is required' });
    const body = await readJson(req);
    let created = 0;
    for (const profile of body.profiles || []) {
      if (state.stakeholders.some(s => s.project === `${owner}/${name}` && s.profile === profile)) continue;
      state.stakeholders.push({ project: `${owner}/${name}`, profile, taskId: body.taskId });
      created++;
    }
    return send(res, 200, { created });
  }
  return send(res, 404, { error: 'not found' });
}

module.exports = { handle, state };

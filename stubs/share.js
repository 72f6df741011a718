// Stand-in for the share service (settings ShareBase): agents and their inboxes, a person's inboxes,
// shares posted to an inbox (text as JSON, files as raw bodies with X-Share-* headers), reading a
// share's bytes, and bridge tickets. Shares posted to an agent's inbox are orders to it
// ("to_agent"); everything else is a reply to a person. Every call needs a token from the issuer
// stand-in. A person uses POST /stub/inboxes {displayName} to get an inbox for replies, and
// GET /stub/state to read them. Node, no packages.
'use strict';
const crypto = require('crypto');
const { send, readBody, readJson } = require('./http-util');
const issuer = require('./issuer');

const state = { inboxes: {}, agents: {}, tickets: {} };
const id = prefix => `${prefix}_${crypto.randomBytes(6).toString('hex')}`;

function inbox(owner, displayName, kind) {
  // Inbox ids are dated: <yyyyMMddTHHmmssZ>-<eight hex>.
  const stamp = new Date().toISOString().replace(/[-:]/g, '').replace(/\.\d+Z$/, 'Z');
  const box = { id: `${stamp}-${crypto.randomBytes(4).toString('hex')}`, owner, kind, displayName, shares: [] };
  state.inboxes[box.id] = box;
  return box;
}

const header = (req, name) => req.headers[name] === undefined ? '' : decodeURIComponent(req.headers[name]);

async function handle(req, res) {
  const user = issuer.userOf(req);
  if (!user) return send(res, 401, { error: 'unauthorized' });
  const url = new URL(req.url, 'http://share');
  const p = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  const mine = Object.values(state.inboxes).filter(b => b.owner === user);

  if (req.method === 'GET' && url.pathname === '/stub/state') return send(res, 200, { inboxes: mine.map(b =>
    ({ ...b, shares: b.shares.map(s => ({ ...s, bytes: undefined, content: s.bytes.toString('utf8').slice(0, 4096) })) })) });
  if (req.method === 'POST' && url.pathname === '/stub/inboxes') {
    const body = await readJson(req);
    return send(res, 201, inbox(user, body.displayName, 'person'));
  }
  if (req.method === 'GET' && url.pathname === '/api/agents')
    return send(res, 200, Object.values(state.agents).filter(a => a.owner === user)
      .map(a => ({ id: a.id, name: a.name, retired: a.retired })));
  if (req.method === 'POST' && url.pathname === '/api/agents/enroll') {
    const body = await readJson(req);
    if (!body.name) return send(res, 400, { error: 'name is required' });
    const box = inbox(user, body.name, 'agent');
    state.agents[box.id] = { id: box.id, name: body.name, role: body.role, retired: false, owner: user };
    return send(res, 201, { id: box.id, inboxId: box.id });
  }
  if (p[0] === 'api' && p[1] === 'agents' && p[3] === 'shares' && req.method === 'GET') {
    const box = state.inboxes[p[2]];
    if (!box || box.owner !== user) return send(res, 404, { error: 'no such agent' });
    if (p[4] === undefined) {
      const direction = url.searchParams.get('direction');
      return send(res, 200, box.shares.filter(s => !direction || s.direction === direction)
        .map(s => ({ ...s, bytes: undefined })));
    }
    const share = box.shares.find(s => s.id === p[4]);
    if (!share) return send(res, 404, { error: 'no such share' });
    res.writeHead(200, { 'content-type': share.contentType, 'content-length': share.bytes.length });
    return res.end(share.bytes);
  }
  if (req.method === 'GET' && url.pathname === '/api/inboxes')
    return send(res, 200, Object.values(state.inboxes).map(b => ({ id: b.id, kind: b.kind, displayName: b.displayName })));
  if (req.method === 'POST' && p[0] === 'api' && p[1] === 'inboxes' && p[3] === 'shares') {
    const box = state.inboxes[p[2]];
    if (!box) return send(res, 404, { error: 'no such inbox' });
    const raw = await readBody(req);
    const json = req.headers['x-share-filename'] === undefined ? JSON.parse(raw.toString('utf8')) : null;
    const bytes = json ? Buffer.from(json.text || '', 'utf8') : raw;
    const share = {
      id: id('shr'), direction: box.kind === 'agent' ? 'to_agent' : 'to_person',
      kind: json ? json.kind || 'text' : 'file', title: json ? json.title || '' : header(req, 'x-share-title'),
      body: json ? json.text || '' : '', filename: json ? '' : header(req, 'x-share-filename'),
      size: bytes.length, from: header(req, 'x-share-from') || user, provider: '', senderRef: `user:${user}`, held: false,
      notify: req.headers['x-share-notify'] !== '0', receivedAt: new Date().toISOString(),
      contentType: json ? 'text/plain; charset=utf-8' : req.headers['content-type'] || 'application/octet-stream', bytes,
    };
    box.shares.push(share);
    return send(res, 201, { id: share.id });
  }
  if (req.method === 'POST' && url.pathname === '/api/bridge/connect') {
    const body = await readJson(req);
    const ticket = crypto.randomBytes(24).toString('hex');
    state.tickets[ticket] = { user, tab: body.tab, capabilities: body.capabilities };
    return send(res, 201, { ticket, wsPath: '/api/bridge/ws' });
  }
  return send(res, 404, { error: 'not found' });
}

module.exports = { handle, state };

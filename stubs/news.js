// Stand-in for the news publish target (a host in AllowedPublishHosts): POST /news_intake with a
// federation token that the platform stand-in minted for the job with the news_intake scope. It keeps
// the addresses it was sent, per task, and answers how many it now holds for that task. Node, no packages.
'use strict';
const { send, readJson } = require('./http-util');
const platform = require('./platform');

const state = { intake: {} };

async function handle(req, res) {
  if (req.method === 'GET' && req.url === '/stub/state') return send(res, 200, state);
  if (req.method !== 'POST' || req.url !== '/news_intake') return send(res, 404, { error: 'not found' });
  const mint = platform.state.mints[(req.headers.authorization || '').replace(/^Bearer /, '')];
  if (!mint || !mint.scopes.includes('news_intake')) return send(res, 401, { error: 'unauthorized' });
  const body = await readJson(req);
  if (!body.taskId || body.taskId !== mint.taskId) return send(res, 403, { error: 'the token is not for this task' });
  const held = state.intake[body.taskId] ||= [];
  for (const u of body.urls || []) if (!held.includes(u)) held.push(u);
  return send(res, 200, { urls: held.length });
}

module.exports = { handle, state };

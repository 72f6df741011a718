// Stand-in for the OAuth/OpenID sign-in issuer (settings ServerHost, realm path /realms/<realm>).
// OpenID metadata, device authorization with PKCE, the token endpoint (device code, refresh token,
// authorization code) and an authorize endpoint. There is no sign-in page: opening the device link
// (verification_uri_complete) approves the code for the person named by ?user= (default "ejer"),
// and /authorize hands a code straight back to the redirect address. Access tokens are JWT-shaped
// (unsigned) with a `sub`. Node, no packages.
'use strict';
const crypto = require('crypto');
const { send, readBody } = require('./http-util');

const devices = new Map();   // device_code -> { userCode, challenge, clientId, sub, expires }
const codes = new Map();     // authorization code -> { clientId, redirectUri, challenge, sub }
const access = new Map();    // access token -> { sub, expires }
const refresh = new Map();   // refresh token -> { sub, clientId }

const b64url = buf => Buffer.from(buf).toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const random = n => b64url(crypto.randomBytes(n));
const s256 = verifier => b64url(crypto.createHash('sha256').update(verifier).digest());

function tokens(issuer, sub, clientId) {
  const expiresIn = 300;
  const payload = { iss: issuer, sub, azp: clientId, exp: Math.floor(Date.now() / 1000) + expiresIn };
  const accessToken = `${b64url(JSON.stringify({ alg: 'none', typ: 'JWT' }))}.${b64url(JSON.stringify(payload))}.${random(16)}`;
  const refreshToken = random(32);
  access.set(accessToken, { sub, expires: Date.now() + expiresIn * 1000 });
  refresh.set(refreshToken, { sub, clientId });
  return { access_token: accessToken, refresh_token: refreshToken, token_type: 'Bearer', expires_in: expiresIn };
}

/** The person a bearer token belongs to, or null; the platform and share stand-ins ask this. */
function userOf(req) {
  const t = (req.headers.authorization || '').replace(/^Bearer /, '');
  const hit = access.get(t);
  return hit && hit.expires > Date.now() ? hit.sub : null;
}

async function handle(req, res, base) {
  const url = new URL(req.url, base);
  const m = url.pathname.match(/^\/realms\/([^/]+)(\/.*)$/);
  if (!m) return send(res, 404, { error: 'not_found' });
  const issuer = `${base}/realms/${m[1]}`;
  const at = m[2];
  if (req.method === 'GET' && at === '/.well-known/openid-configuration')
    return send(res, 200, {
      issuer,
      token_endpoint: `${issuer}/protocol/openid-connect/token`,
      device_authorization_endpoint: `${issuer}/protocol/openid-connect/auth/device`,
      authorization_endpoint: `${issuer}/protocol/openid-connect/auth`,
    });
  if (req.method === 'POST' && at === '/protocol/openid-connect/auth/device') {
    const form = new URLSearchParams((await readBody(req)).toString());
    if (!form.get('client_id')) return send(res, 400, { error: 'invalid_client' });
    const deviceCode = random(32);
    const userCode = crypto.randomBytes(4).toString('hex').toUpperCase().replace(/^(.{4})/, '$1-');
    devices.set(deviceCode, { userCode, challenge: form.get('code_challenge'), clientId: form.get('client_id'),
      sub: null, expires: Date.now() + 600000 });
    return send(res, 200, {
      device_code: deviceCode, user_code: userCode, expires_in: 600, interval: 5,
      verification_uri: `${issuer}/device`,
      verification_uri_complete: `${issuer}/device?user_code=${encodeURIComponent(userCode)}`,
    });
  }
  if (req.method === 'GET' && at === '/device') {
    const entry = [...devices.values()].find(d => d.userCode === url.searchParams.get('user_code'));
    if (!entry || entry.expires < Date.now()) return send(res, 404, { error: 'unknown or expired user_code' });
    entry.sub = url.searchParams.get('user') || 'ejer';
    res.writeHead(200, { 'content-type': 'text/plain; charset=utf-8' });
    return res.end(`Enheden er godkendt for ${entry.sub}. Du kan lukke siden.\n`);
  }
  if (req.method === 'GET' && at === '/protocol/openid-connect/auth') {
    const q = url.searchParams;
    if (q.get('response_type') !== 'code' || !q.get('redirect_uri') || !q.get('client_id'))
      return send(res, 400, { error: 'invalid_request' });
    const code = random(24);
    codes.set(code, { clientId: q.get('client_id'), redirectUri: q.get('redirect_uri'),
      challenge: q.get('code_challenge'), sub: q.get('user') || 'ejer' });
    const back = new URL(q.get('redirect_uri'));
    back.searchParams.set('code', code);
    if (q.get('state')) back.searchParams.set('state', q.get('state'));
    res.writeHead(302, { location: back.toString() });
    return res.end();
  }
  if (req.method === 'POST' && at === '/protocol/openid-connect/token') {
    const form = new URLSearchParams((await readBody(req)).toString());
    const grant = form.get('grant_type');
    if (grant === 'urn:ietf:params:oauth:grant-type:device_code') {
      const entry = devices.get(form.get('device_code'));
      if (!entry || entry.expires < Date.now()) return send(res, 400, { error: 'expired_token' });
      if (entry.clientId !== form.get('client_id')) return send(res, 400, { error: 'invalid_client' });
      if (entry.challenge && s256(form.get('code_verifier') || '') !== entry.challenge)
        return send(res, 400, { error: 'invalid_grant', error_description: 'code_verifier does not match' });
      if (!entry.sub) return send(res, 400, { error: 'authorization_pending' });
      devices.delete(form.get('device_code'));
      return send(res, 200, tokens(issuer, entry.sub, entry.clientId));
    }
    if (grant === 'refresh_token') {
      const entry = refresh.get(form.get('refresh_token'));
      if (!entry || entry.clientId !== form.get('client_id')) return send(res, 400, { error: 'invalid_grant' });
      refresh.delete(form.get('refresh_token'));
      return send(res, 200, tokens(issuer, entry.sub, entry.clientId));
    }
    if (grant === 'authorization_code') {
      const entry = codes.get(form.get('code'));
      if (!entry || entry.clientId !== form.get('client_id') || entry.redirectUri !== form.get('redirect_uri'))
        return send(res, 400, { error: 'invalid_grant' });
      if (entry.challenge && s256(form.get('code_verifier') || '') !== entry.challenge)
        return send(res, 400, { error: 'invalid_grant', error_description: 'code_verifier does not match' });
      codes.delete(form.get('code'));
      return send(res, 200, tokens(issuer, entry.sub, entry.clientId));
    }
    return send(res, 400, { error: 'unsupported_grant_type' });
  }
  return send(res, 404, { error: 'not_found' });
}

module.exports = { handle, userOf };

// Starts every stand-in of stubs/ on 127.0.0.1, at the ports stubs/settings.json points the tray at:
// platform API 8101, sign-in issuer 8102, share service 8103, news target 8104 (https when
// stubs/news-cert.pem and stubs/news-key.pem exist), and 8105, which stands in for the web the
// recipes browse (stubs/site/) and for the raw file host that link recipes come from
// (/<owner>/<repo>/<sha>/recipes/<slug>.json is read from stubs/recipes/); the web shop's login form
// (site/butik.html) posts to /butik/log-ind, which lets in any user with a password and lists their
// orders. Recipes reach the shop as butik.example, a name /etc/hosts points at 127.0.0.1. The local browser engine
// is not started here: the tray downloads it from the platform stand-in and starts it itself.
// Node, no packages.
'use strict';
const http = require('http');
const https = require('https');
const fs = require('fs');
const path = require('path');
const { send, readBody } = require('./http-util');

const host = '127.0.0.1';
function serve(port, name, handle, tls) {
  const app = async (req, res) => {
    try { await handle(req, res, `${tls ? 'https' : 'http'}://${host}:${port}`); } catch (e) {
      console.error(`${name}: ${req.method} ${req.url}: ${e.stack}`);
      if (!res.headersSent) send(res, 400, { error: e.message });
    }
  };
  (tls ? https.createServer(tls, app) : http.createServer(app)).listen(port, host,
    () => console.log(`${name} on ${tls ? 'https' : 'http'}://${host}:${port}`));
}

async function site(req, res) {
  const url = new URL(req.url, 'http://site');
  if (req.method === 'POST' && url.pathname === '/butik/log-ind') {
    const form = new URLSearchParams((await readBody(req)).toString('utf8'));
    const user = (form.get('user') || '').replace(/[^\w.@-]/g, '');
    const inside = Boolean(user && form.get('password'));
    res.writeHead(inside ? 200 : 401, { 'content-type': 'text/html; charset=utf-8' });
    return res.end(inside
      ? `<h1>Velkommen, ${user}</h1>` + [1001, 1002].map(n => `<a href="/butik/ordre/${n}">Ordre ${n} for ${user}</a>`).join('\n')
      : '<h1>Forkert brugernavn eller adgangskode</h1>');
  }
  const m = url.pathname.match(/^\/[^/]+\/[^/]+\/[^/]+\/recipes\/([\w-]+\.json)$/);
  const file = m ? path.join(__dirname, 'recipes', m[1]) : path.join(__dirname, 'site', path.normalize(url.pathname));
  if (!file.startsWith(__dirname) || !fs.existsSync(file) || fs.statSync(file).isDirectory()) return send(res, 404, { error: 'not found' });
  res.writeHead(200, { 'content-type': file.endsWith('.json') ? 'application/json' : file.endsWith('.html') ? 'text/html; charset=utf-8' : 'application/octet-stream' });
  res.end(fs.readFileSync(file));
}

const cert = path.join(__dirname, 'news-cert.pem'), key = path.join(__dirname, 'news-key.pem');
serve(8101, 'platform API', require('./platform').handle);
serve(8102, 'sign-in issuer', require('./issuer').handle);
serve(8103, 'share service', require('./share').handle);
serve(8104, 'news target', require('./news').handle,
  fs.existsSync(cert) && fs.existsSync(key) ? { cert: fs.readFileSync(cert), key: fs.readFileSync(key) } : null);
serve(8105, 'web and raw recipe host', site);

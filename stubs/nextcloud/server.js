// Stand-in for the Nextcloud server that BackupManager talks to: login flow v2, the OCS user
// metadata, app password revocation and WebDAV on the user's files (handed to webdav-server,
// one physical folder per user). Settings come from the command line (--port=18080) or the
// environment (NC_PORT), with the defaults below.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const webdav = require('webdav-server').v2;

function setting(name, fallback) {
    const arg = process.argv.find(a => a.startsWith('--' + name + '='));
    if (arg) return arg.slice(name.length + 3);
    return process.env['NC_' + name.toUpperCase().replace(/-/g, '_')] || fallback;
}

const config = {
    port: parseInt(setting('port', '18080'), 10),
    user: setting('user', 'alice'),
    password: setting('password', 'secret'),
    displayName: setting('display-name', 'Alice Example'),
    quota: parseInt(setting('quota', String(100 * 1024 * 1024)), 10),
    data: path.resolve(setting('data', path.join(__dirname, 'data')))
};

const userFolder = path.join(config.data, config.user);
fs.mkdirSync(userFolder, { recursive: true });
const davRoot = '/remote.php/dav/files/' + config.user;
const dav = new webdav.WebDAVServer();
dav.setFileSystemSync(davRoot, new webdav.PhysicalFileSystem(userFolder));

const flows = new Map();          // flow id -> { token, appPassword }
// App passwords last across restarts, as the server's own are kept in its database.
const passwordsFile = path.join(config.data, 'app-passwords.json');
const appPasswords = new Set(fs.existsSync(passwordsFile) ? JSON.parse(fs.readFileSync(passwordsFile)) : []);
const savePasswords = () => fs.writeFileSync(passwordsFile, JSON.stringify([...appPasswords]));

const random = () => crypto.randomBytes(24).toString('hex');
const baseOf = req => 'http://' + req.headers.host;

function send(res, status, body, type) {
    res.writeHead(status, { 'Content-Type': type || 'application/json; charset=utf-8' });
    res.end(typeof body === 'string' ? body : JSON.stringify(body));
}

function readBody(req) {
    return new Promise(resolve => {
        const chunks = [];
        req.on('data', c => chunks.push(c));
        req.on('end', () => resolve(Buffer.concat(chunks).toString()));
    });
}

// The app password that the request's Basic authentication holds for the user, or null.
function appPasswordOf(req) {
    const match = /^Basic\s+(\S+)$/.exec(req.headers.authorization || '');
    if (!match) return null;
    const decoded = Buffer.from(match[1], 'base64').toString();
    const split = decoded.indexOf(':');
    const name = decoded.slice(0, split), password = decoded.slice(split + 1);
    return split > 0 && name === config.user && appPasswords.has(password) ? password : null;
}

function bytesStored(folder) {
    return fs.readdirSync(folder, { withFileTypes: true }).reduce((sum, entry) => {
        const full = path.join(folder, entry.name);
        return sum + (entry.isDirectory() ? bytesStored(full) : fs.statSync(full).size);
    }, 0);
}

function loginPage(id, message) {
    return `<!DOCTYPE html><html><body><h1>Connect to your account</h1><p>${message}</p>
<form method="post" action="/index.php/login/v2/flow/${id}">
<label>User name <input name="user"></label> <label>Password <input name="password" type="password"></label>
<button type="submit">Log in</button></form></body></html>`;
}

async function handle(req, res) {
    // Repeated slashes count as one, as common web servers take them.
    req.url = req.url.replace(/\/{2,}/g, '/');
    const url = new URL(req.url, baseOf(req));
    const route = url.pathname;

    if (route === '/index.php/login/v2' && req.method === 'POST') {
        const id = random(), token = random();
        flows.set(id, { token, appPassword: null });
        return send(res, 200, { poll: { token, endpoint: baseOf(req) + '/index.php/login/v2/poll' }, login: baseOf(req) + '/index.php/login/v2/flow/' + id });
    }

    const flowMatch = /^\/index\.php\/login\/v2\/flow\/([0-9a-f]+)$/.exec(route);
    if (flowMatch) {
        const flow = flows.get(flowMatch[1]);
        if (!flow) return send(res, 404, 'No such login flow', 'text/plain');
        if (req.method === 'GET') return send(res, 200, loginPage(flowMatch[1], 'Log in to grant access.'), 'text/html');
        const form = new URLSearchParams(await readBody(req));
        if (form.get('user') !== config.user || form.get('password') !== config.password)
            return send(res, 403, loginPage(flowMatch[1], 'Wrong user name or password.'), 'text/html');
        flow.appPassword = random();
        appPasswords.add(flow.appPassword);
        savePasswords();
        return send(res, 200, '<!DOCTYPE html><html><body><p>Account connected. You can close this window.</p></body></html>', 'text/html');
    }

    if (route === '/index.php/login/v2/poll' && req.method === 'POST') {
        let token;
        try { token = JSON.parse(await readBody(req)).token; } catch (e) { token = null; }
        for (const [id, flow] of flows) {
            if (flow.token === token && flow.appPassword) {
                flows.delete(id);
                return send(res, 200, { server: baseOf(req), loginName: config.user, appPassword: flow.appPassword });
            }
        }
        return send(res, 404, []);
    }

    if (route === '/ocs/v1.php/cloud/users/' + config.user && req.method === 'GET') {
        if (!appPasswordOf(req)) return send(res, 401, { ocs: { meta: { status: 'failure', statuscode: 997, message: 'Unauthorised' } } });
        const used = bytesStored(userFolder), free = Math.max(config.quota - used, 0);
        const quota = { free, used, total: used + free, relative: Math.round(used / (used + free) * 10000) / 100, quota: config.quota };
        return send(res, 200, { ocs: { meta: { status: 'ok', statuscode: 100, message: 'OK' }, data: { displayname: config.displayName, quota } } });
    }

    if (route === '/ocs/v2.php/core/apppassword' && req.method === 'DELETE') {
        const password = appPasswordOf(req);
        if (!password) return send(res, 401, { ocs: { meta: { status: 'failure', statuscode: 997, message: 'Unauthorised' } } });
        appPasswords.delete(password);
        savePasswords();
        return send(res, 200, { ocs: { meta: { status: 'ok', statuscode: 200, message: 'OK' }, data: [] } });
    }

    if (route === davRoot || route.startsWith(davRoot + '/')) {
        if (!appPasswordOf(req)) {
            res.writeHead(401, { 'WWW-Authenticate': 'Basic realm="Nextcloud"' });
            return res.end();
        }
        if (req.method === 'PUT') {
            const target = path.join(userFolder, decodeURIComponent(route.slice(davRoot.length)));
            const existing = fs.existsSync(target) && fs.statSync(target).isFile() ? fs.statSync(target).size : 0;
            const incoming = parseInt(req.headers['content-length'] || '0', 10);
            if (bytesStored(userFolder) - existing + incoming > config.quota) {
                res.writeHead(507, { 'Content-Type': 'text/plain' });
                return res.end('Insufficient Storage');
            }
        }
        // The stand-in has checked the app password; webdav-server serves the folder as is.
        delete req.headers.authorization;
        return dav.executeRequest(req, res);
    }

    return send(res, 404, 'Not found', 'text/plain');
}

http.createServer((req, res) => handle(req, res).catch(e => send(res, 500, String(e), 'text/plain')))
    .listen(config.port, '127.0.0.1', () => console.log(`Nextcloud stand-in for ${config.user} on http://127.0.0.1:${config.port}`));

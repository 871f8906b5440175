// The local backend that the shell starts: serves the page on loopback and keeps its state and
// log in MINOTIA_DATA_DIR. It ends on a "shutdown" line or when stdin closes (the GUI is gone).
import { createServer } from 'node:http';
import { appendFileSync, mkdirSync, readFileSync, writeFileSync } from 'node:fs';
import { createInterface } from 'node:readline';
import { dirname, join } from 'node:path';
import { fileURLToPath } from 'node:url';

const dataDir = process.env.MINOTIA_DATA_DIR;
mkdirSync(dataDir, { recursive: true });
const statePath = join(dataDir, 'state.json');
const page = join(dirname(fileURLToPath(import.meta.url)), 'index.html');
const log = (line) => appendFileSync(join(dataDir, 'backend.log'), `${new Date().toISOString()} ${line}\n`);

// The connection state is not saved: the tunnel never outlives the backend.
const state = { state: 'disconnected', email: '', minimizeToTray: true, startupLaunch: false, region: 'auto', lanAccess: false, killSwitch: false };
function merge(changes) {
  for (const key of Object.keys(state)) if (key in changes) state[key] = changes[key];
}
try { merge(JSON.parse(readFileSync(statePath, 'utf8'))); } catch {}

const server = createServer((request, response) => {
  const send = (status, type, body) => { response.writeHead(status, { 'Content-Type': type }); response.end(body); };
  if (request.method === 'GET' && request.url === '/healthz') return send(200, 'text/plain', 'up');
  if (request.method === 'GET' && request.url === '/') return send(200, 'text/html; charset=utf-8', readFileSync(page));
  if (request.url !== '/api/state') return send(404, 'text/plain', 'not found');
  if (request.method === 'GET') return send(200, 'application/json', JSON.stringify(state));
  let body = '';
  request.on('data', (chunk) => { body += chunk; });
  request.on('end', () => {
    let changes;
    try { changes = JSON.parse(body); merge(changes); } catch { return send(400, 'text/plain', 'expected a JSON object'); }
    writeFileSync(statePath, JSON.stringify({ ...state, state: undefined }));
    log(`changed ${JSON.stringify(changes)}`);
    send(200, 'application/json', JSON.stringify(state));
  });
});
server.listen(0, '127.0.0.1', () => {
  log('started');
  console.log(`MINOTIA_READY:${server.address().port}`);
});

function stop() {
  log('stopped');
  process.exit(0);
}
const input = createInterface({ input: process.stdin });
input.on('line', (line) => { if (line.trim() === 'shutdown') stop(); });
input.on('close', stop);

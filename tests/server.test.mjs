import { test } from 'node:test';
import assert from 'node:assert/strict';
import { spawn } from 'node:child_process';
import { once } from 'node:events';
import { mkdtempSync, readFileSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';
import { createInterface } from 'node:readline';
import { fileURLToPath } from 'node:url';

const script = fileURLToPath(new URL('../src/app/windows/server.mjs', import.meta.url));

// Starts the backend as the shell's Backend does, and waits for its ready line.
async function start(dataDir) {
  const child = spawn(process.execPath, [script], { env: { ...process.env, MINOTIA_DATA_DIR: dataDir } });
  const [line] = await once(createInterface({ input: child.stdout }), 'line');
  const port = /^MINOTIA_READY:(\d+)$/.exec(line)[1];
  return { child, url: `http://127.0.0.1:${port}` };
}

test('the backend serves the page, keeps its state across a restart and ends with the shell', async () => {
  const dataDir = mkdtempSync(join(tmpdir(), 'backend-'));
  let { child, url } = await start(dataDir);
  assert.match(await (await fetch(`${url}/healthz`)).text(), /up/);
  assert.match(await (await fetch(`${url}/`)).text(), /id="Servers"/);
  const changed = await fetch(`${url}/api/state`, { method: 'POST', body: JSON.stringify({ state: 'connected', email: 'a@example.com', region: 'jp' }) });
  assert.equal((await changed.json()).state, 'connected');
  child.stdin.write('shutdown\n');
  assert.equal((await once(child, 'exit'))[0], 0);

  ({ child, url } = await start(dataDir));
  const state = await (await fetch(`${url}/api/state`)).json();
  assert.deepEqual([state.state, state.email, state.region], ['disconnected', 'a@example.com', 'jp']);
  assert.equal((await fetch(`${url}/api/state`, { method: 'POST', body: '5' })).status, 400);
  // A closed stdin is how the backend learns that the shell is gone off Windows.
  child.stdin.end();
  assert.equal((await once(child, 'exit'))[0], 0);
  assert.match(readFileSync(join(dataDir, 'backend.log'), 'utf8'), /changed[\s\S]*stopped[\s\S]*started[\s\S]*stopped/);
});

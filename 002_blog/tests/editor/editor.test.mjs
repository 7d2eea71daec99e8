// The editor's own scripts (blog-editor.js, ai-seo-field.js) in Debian's headless Chromium against the
// NorreRo host stand-in: import a link served on 127.0.0.1, then propose and apply an AI teaser.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { spawn, execFileSync } from 'node:child_process';
import http from 'node:http';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { fileURLToPath } from 'node:url';
import { createRequire } from 'node:module';

const root = path.resolve(path.dirname(fileURLToPath(import.meta.url)), '../../..');
const { chromium } = createRequire(path.join(root, '002_blog/package.json'))('playwright-core');
const hostDir = path.join(root, 'stubs/NorreRo/Host');
const tmp = fs.mkdtempSync(path.join(os.tmpdir(), 'blog-editor-'));
let host, site, browser, base, linkUrl;

const listen = (server) => new Promise((ok) => server.listen(0, '127.0.0.1', () => ok(server.address().port)));
const freePort = async () => { const s = http.createServer(); const p = await listen(s); s.close(); return p; };

before(async () => {
  // Built here once, then the built dll runs as a single process that the PID stops.
  execFileSync('dotnet', ['build', hostDir, '-nologo', '-v', 'q'], { stdio: 'ignore' });
  const port = await freePort();
  base = `http://127.0.0.1:${port}`;
  host = spawn('dotnet', [path.join(hostDir, 'bin/Debug/net10.0/NorreRo.Host.dll'), '--urls', base,
    '--data', path.join(tmp, 'host.db'), '--ai', 'true', '--admin', 'true'], { cwd: hostDir, stdio: 'ignore' });
  for (let i = 0; i < 150; i++) {
    if (host.exitCode !== null) throw new Error('host stand-in exited ' + host.exitCode);
    try { if ((await fetch(base + '/admin')).ok) break; } catch { /* not yet */ }
    await new Promise((r) => setTimeout(r, 200));
  }
  site = http.createServer((req, res) => {
    res.writeHead(200, { 'content-type': 'text/html; charset=utf-8' });
    res.end(`<!doctype html><html><head><title>Alpine Bread Rolls</title>
<meta name="description" content="Crusty rolls from a mountain bakery.">
<meta property="og:image" content="${linkUrl}/rolls.jpg"></head><body>
<p>The dough rests overnight in the cold cellar.</p><p>In the morning the rolls bake for twenty minutes.</p></body></html>`);
  });
  linkUrl = `http://127.0.0.1:${await listen(site)}`;
  browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--headless', '--no-sandbox',
    '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
    '--disable-component-update', '--disable-sync'] });
});

after(async () => {
  await browser?.close();
  site?.close();
  if (host && host.exitCode === null) {
    host.kill();
    await new Promise((r) => host.once('exit', r));
  }
  fs.rmSync(tmp, { recursive: true, force: true });
});

async function editor() {
  const page = await browser.newPage();
  const errors = [];
  page.on('pageerror', (e) => errors.push(e.message));
  await page.goto(base + '/admin/p/blog/posts/0');
  return { page, errors };
}

test('the import dialog fills the editor from a link', async () => {
  const { page, errors } = await editor();
  await page.fill('#post-title', 'Typed title');
  let asked = null;
  page.once('dialog', (d) => { asked = d.message(); d.accept(); }); // replace the typed title
  await page.click('[data-opens="pi-dialog"]');
  await page.fill('#pi-url', linkUrl + '/rolls');
  await page.click('[data-pi-go]');
  const done = await page.getAttribute('#pi-config', 'data-done');
  await page.waitForFunction((t) => document.getElementById('pi-status').textContent === t, done);
  assert.equal(asked, await page.getAttribute('#pi-config', 'data-overwrite'));
  assert.equal(await page.inputValue('#post-title'), 'Alpine Bread Rolls');
  assert.match(await page.inputValue('#post-excerpt'), /Crusty rolls/);
  assert.match(await page.innerHTML('#post-content-editor'), /dough rests overnight/);
  assert.match(await page.inputValue('#post-sourceurl'), /^http:\/\/127\.0\.0\.1:\d+\/rolls$/);
  assert.match(await page.inputValue('#post-titleimage'), /rolls\.jpg$/);
  assert.deepEqual(errors, []);
  await page.close();
});

test('the AI teaser dialog proposes and applies an excerpt', async () => {
  const { page, errors } = await editor();
  await page.fill('#post-title', 'Cellar dough');
  await page.click('#post-content-editor');
  await page.keyboard.type('The dough rests overnight in the cold cellar. Then it bakes.');
  await page.click('[data-ai-seo]');
  await page.click('#ai-seo-propose');
  await page.waitForSelector('#ai-seo-apply:not([disabled])');
  const diff = await page.textContent('#ai-seo-diff');
  assert.match(diff, /dough rests overnight/);
  await page.click('#ai-seo-apply');
  const excerpt = await page.inputValue('#post-excerpt');
  assert.match(excerpt, /dough rests overnight/);
  assert.ok(diff.includes(excerpt));
  assert.equal(await page.evaluate(() => document.getElementById('ai-seo-dialog').open), false);
  assert.deepEqual(errors, []);
  await page.close();
});

// The launcher under Mono and Xvfb: the stand-in build for the window, --shot and F11, the real
// build for the Edge fallback. HOME is a new temporary folder for each run.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { spawn, spawnSync, execFileSync } = require('node:child_process');

const build = path.resolve(__dirname, '../build');
const xdo = (...a) => execFileSync('xdotool', a, { timeout: 30000 }).toString();

function home(extra) {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'nsr-'));
  return { dir, data: path.join(dir, '.local/share'), env: { ...process.env, HOME: dir, XDG_DATA_HOME: path.join(dir, '.local/share'), ...extra } };
}

test('--shot extracts the files, writes a PNG of the window and exits 0', () => {
  const h = home();
  const png = path.join(h.dir, 'out.png');
  // A stale page of the same length, as an earlier version may have left it, is replaced.
  const page = fs.readFileSync(path.resolve(__dirname, '../src/game.html'));
  const base = path.join(h.data, 'NightShiftRacing');
  fs.mkdirSync(path.join(base, 'rt'), { recursive: true });
  fs.writeFileSync(path.join(base, 'rt/game.html'), Buffer.alloc(page.length, 'x'));
  const run = spawnSync('mono', [path.join(build, 'stub/NightShiftRacing.exe'), '--shot', png], { env: h.env, timeout: 60000 });
  assert.strictEqual(run.status, 0, String(run.stderr));
  const head = fs.readFileSync(png);
  assert.strictEqual(head.toString('latin1', 1, 4), 'PNG');
  assert.deepStrictEqual([head.readUInt32BE(16), head.readUInt32BE(20)], [1280, 720]);
  assert.ok(fs.readFileSync(path.join(base, 'rt/game.html')).equals(page));
  assert.deepStrictEqual(fs.readdirSync(path.join(base, 'rt')).sort(),
    ['Microsoft.Web.WebView2.Core.dll', 'Microsoft.Web.WebView2.WinForms.dll', 'WebView2Loader.dll', 'game.html']);
  assert.ok(fs.statSync(path.join(base, 'webdata')).isDirectory());
});

test('F11 makes the window fill the screen without a frame, and F11 again brings the frame back', async () => {
  const size = id => xdo('getwindowgeometry', id).match(/Geometry: (\d+x\d+)/)[1];
  const frame = id => execFileSync('xprop', ['-id', id, '_NET_FRAME_EXTENTS']).toString();
  const settle = () => new Promise(r => setTimeout(r, 1500));
  const wm = spawn('openbox', [], { stdio: 'ignore' });
  // A trailing --shot with no path is ignored, so this is the plain window.
  const app = spawn('mono', [path.join(build, 'stub/NightShiftRacing.exe'), '--shot'], { env: home().env, stdio: 'ignore' });
  try {
    const id = xdo('search', '--sync', '--onlyvisible', '--pid', String(app.pid), '--name', 'Nightshift').trim().split('\n')[0];
    assert.strictEqual(size(id), '1280x720');
    xdo('windowactivate', '--sync', id);
    xdo('key', 'F11');
    await settle();
    assert.strictEqual(size(id), xdo('getdisplaygeometry').trim().replace(' ', 'x'));
    assert.match(frame(id), /= 0, 0, 0, 0/);
    xdo('key', 'F11');
    await settle();
    assert.doesNotMatch(frame(id), /= 0, 0, 0, 0/);
    assert.ok(app.exitCode === null);
  } finally {
    app.kill();
    wm.kill();
  }
});

test('without WebView2 the real build logs the reason, opens Edge with the game page and exits 0', () => {
  const h = home({ MONO_IOMAP: 'all' });
  const edge = path.join(h.data, 'Microsoft/Edge/Application');
  fs.mkdirSync(edge, { recursive: true });
  fs.writeFileSync(path.join(edge, 'msedge.exe'), '#!/bin/sh\necho "$@" > "$HOME/edge-args"\n', { mode: 0o755 });
  const run = spawnSync('mono', [path.join(build, 'real/NightShiftRacing.exe')], { env: h.env, timeout: 60000 });
  assert.strictEqual(run.status, 0, String(run.stderr));
  assert.match(fs.readFileSync(path.join(h.data, 'NightShiftRacing/fallback.log'), 'utf8'), /Exception/);
  const page = 'file://' + path.join(h.data, 'NightShiftRacing/rt/game.html');
  for (let i = 0; i < 50 && !fs.existsSync(path.join(h.dir, 'edge-args')); i++) spawnSync('sleep', ['0.1']);
  assert.ok(fs.readFileSync(path.join(h.dir, 'edge-args'), 'utf8').startsWith('--app=' + page + ' '));
});

test('without WebView2 and without Edge the real build shows an error box and exits 1 after OK', async () => {
  const app = spawn('mono', [path.join(build, 'real/NightShiftRacing.exe')], { env: home({ MONO_IOMAP: 'all' }).env, stdio: 'ignore' });
  const exited = new Promise(r => app.on('exit', r));
  // A box that stays open after the click fails the test instead of hanging it.
  const timer = setTimeout(() => app.kill(), 30000);
  try {
    const ok = xdo('search', '--sync', '--onlyvisible', '--name', '^OK$').split('\n')[0];
    xdo('mousemove', '--window', ok, '5', '5', 'click', '1');
    assert.strictEqual(await exited, 1);
  } finally {
    clearTimeout(timer);
    app.kill();
  }
});

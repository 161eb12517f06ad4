// The game page in headless Debian chromium: start, distance, steering, and a crash that ends the run.
const test = require('node:test');
const assert = require('node:assert');
const path = require('node:path');
const { chromium } = require('playwright-core');

test('the page starts a run, steers the car and ends the run on a crash', async () => {
  const browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--no-sandbox', '--disable-gpu',
    '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
  try {
    const page = await browser.newPage({ viewport: { width: 880, height: 520 } });
    await page.goto('file://' + path.resolve(__dirname, '../src/game.html'));
    const distance = async () => Number((await page.textContent('#hud')).match(/距离 (\d+)/)[1]);
    await page.click('#startBtn');
    assert.ok(await page.isHidden('#overlay'));
    await page.waitForTimeout(300);
    const before = await distance();
    await page.waitForTimeout(300);
    assert.ok(await distance() > before);

    const x = await page.evaluate('player.x');
    await page.keyboard.down('ArrowLeft');
    await page.waitForTimeout(200);
    await page.keyboard.up('ArrowLeft');
    assert.ok(await page.evaluate('player.x') < x);

    // A car placed right on the player makes the crash certain.
    await page.evaluate('cars.push({ x: player.x, y: PLAYER_Y })');
    await page.waitForSelector('#startBtn', { state: 'visible', timeout: 2000 });
    assert.match(await page.textContent('#msg'), /撞车了/);
  } finally {
    await browser.close();
  }
});

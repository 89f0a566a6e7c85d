// Opens the bundled replay player in headless Chromium, loads the archive given as argv[2] and
// checks that it shows the recording. Expected title, vessel name and event type default to what
// tests/KerbTac.Tests/ReplayPlayerTests.cs writes and can be given as argv[3..5].
import { chromium } from "playwright-core";
import { mkdtempSync, rmSync } from "node:fs";
import { tmpdir } from "node:os";
import { join, resolve, dirname } from "node:path";
import { fileURLToPath, pathToFileURL } from "node:url";

const [archive, title = "Player test flight", vessel = "Test Craft", eventType = "takeoff"] = process.argv.slice(2);
if (!archive) { console.error("usage: node player.test.mjs <archive.kerbtac> [title] [vessel] [eventType]"); process.exit(2); }
const page_ = resolve(dirname(fileURLToPath(import.meta.url)), "../../KerbTacRecorder/Player/index.html");
const profile = mkdtempSync(join(tmpdir(), "kerbtac-chromium-"));
const check = (ok, what) => { if (!ok) throw new Error("FAIL: " + what); console.log("ok: " + what); };

const browser = await chromium.launchPersistentContext(profile, {
  executablePath: "/usr/bin/chromium", headless: true,
  args: ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
    "--disable-component-update", "--disable-sync"],
});
let failed = false;
try {
  const page = await browser.newPage();
  page.on("pageerror", (e) => console.log("page error: " + e.message));
  await page.goto(pathToFileURL(page_).href);
  await page.setInputFiles("#file", resolve(archive));
  await page.waitForFunction(() => document.querySelector("#title").textContent || document.querySelector("#error").textContent, null, { timeout: 15000 });
  check(await page.textContent("#error") === "", "no error shown (" + await page.textContent("#error") + ")");
  check(await page.textContent("#title") === title, "title is " + title);
  check((await page.textContent("#vessels")).includes(vessel), "vessel " + vessel + " listed");
  const max = await page.$eval("#slider", (s) => +s.max);
  check(max > 0, "slider spans the session");
  const moveTo = (v) => page.$eval("#slider", (s, v) => { s.value = v; s.dispatchEvent(new Event("input")); }, v);
  await moveTo(max);
  check((await page.textContent("#events")).includes(eventType), "event " + eventType + " shown at the end");
  const marker = () => page.$eval("#vessels li", (li) => li.dataset.pos);
  // The track ends with its last sample, a moment before the session does.
  await moveTo(max * 0.9);
  const end = await marker();
  await moveTo(max / 2);
  const mid = await marker();
  check(end && mid && end !== mid, "marker moves with the slider (" + mid + " -> " + end + ")");
} catch (e) {
  console.log(e.message);
  failed = true;
} finally {
  await browser.close();
  rmSync(profile, { recursive: true, force: true });
}
process.exit(failed ? 1 : 0);

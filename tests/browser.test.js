// The page in chromium, as the start script serves it.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { chromium } = require('playwright-core');
const { startSite } = require('./site');

const highlightColor = 'rgb(254, 251, 191)'; // #fefbbf
const sectionTags = ['HtmlFH', 'TextFH', 'VersionFH', 'HtmlNL', 'TextNL', 'VersionNL'];
let site;
let browser;

before(async () =>
{
	site = await startSite();
	browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
});
after(async () =>
{
	await browser.close();
	await site.stop();
});

// Opens the page; the test fails when the page raises a script error.
async function openPage(testContext, address)
{
	const page = await browser.newPage();
	const scriptErrors = [];
	page.on('pageerror', (error) => scriptErrors.push(error.message));
	testContext.after(async () =>
	{
		await page.close();
		assert.deepStrictEqual(scriptErrors, []);
	});
	await page.goto(address);
	return page;
}

async function getVisibleSections(page)
{
	const visibleSections = [];
	for (const tag of sectionTags) if (await page.isVisible('#' + tag + 'Div')) visibleSections.push(tag);
	return visibleSections;
}

// Answers yes to each confirm or prompt, and keeps its type and its text (for a prompt, its offered value).
function recordDialogs(page)
{
	const dialogs = [];
	page.on('dialog', (dialog) =>
	{
		dialogs.push(dialog.type() + ': ' + (dialog.defaultValue() || dialog.message()));
		dialog.accept();
	});
	return dialogs;
}

function getBackgroundColor(page, selector)
{
	return page.$eval(selector, (element) => getComputedStyle(element).backgroundColor);
}

test('the menu shows one section and hides the others', async (t) =>
{
	const page = await openPage(t, site.pageUrl);
	assert.deepStrictEqual(await getVisibleSections(page), ['HtmlFH']);
	for (const tag of sectionTags)
	{
		await page.click('a[onclick^="SwitchToSection(\'' + tag + '\')"]');
		assert.deepStrictEqual(await getVisibleSections(page), [tag]);
	}
});

test('a #Word goes to its definition, asking first when it is in the other document', async (t) =>
{
	const page = await openPage(t, site.pageUrl);
	const dialogs = recordDialogs(page);
	await page.click('#HtmlFHDiv li a[href="#DEF_FREEDOMHAVEN"]');
	assert.deepStrictEqual(dialogs, []);
	assert.strictEqual(await getBackgroundColor(page, '#DEF_FREEDOMHAVEN'), highlightColor);

	await page.evaluate(() => SwitchToSection('HtmlNL'));
	await page.click('#HtmlNLDiv span[id^="S_"] a[href="#DEF_CITIZEN"]');
	assert.deepStrictEqual(dialogs, ['confirm: Switching documents to display definition...']);
	assert.deepStrictEqual(await getVisibleSections(page), ['HtmlFH']);
	assert.strictEqual(await getBackgroundColor(page, '#DEF_CITIZEN'), highlightColor);
	assert.ok(page.url().endsWith('#DEF_CITIZEN'));
});

test('double-clicking an element offers its link', async (t) =>
{
	const page = await openPage(t, site.pageUrl);
	const offeredLinks = recordDialogs(page);
	await page.dblclick('#DEF_CITIZEN');
	await page.dblclick('#H2_GOV');
	assert.deepStrictEqual(offeredLinks, ['prompt: ' + site.pageUrl + '?P=HtmlFH&H=DEF_CITIZEN', 'prompt: ' + site.pageUrl + '?P=HtmlFH&H=H2_GOV']);
});

test('a shared link opens its section and highlights its element', async (t) =>
{
	const page = await openPage(t, site.pageUrl + '?P=HtmlNL&H=LI_BOO_ARE_SPE');
	assert.deepStrictEqual(await getVisibleSections(page), ['HtmlNL']);
	assert.strictEqual(await getBackgroundColor(page, '#LI_BOO_ARE_SPE'), highlightColor);
	assert.notStrictEqual(await getBackgroundColor(page, '#LI_NO_TRA_PAY_A_TAX_ON'), highlightColor);

	await page.goto(site.pageUrl + '#H2_GOV');
	assert.strictEqual(await getBackgroundColor(page, '#H2_GOV'), highlightColor);
});

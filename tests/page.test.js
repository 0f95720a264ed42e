// The page over HTTP, on a temporary copy of the application root.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { copyApplicationRoot, startSite } = require('./site');

const applicationRoot = copyApplicationRoot();
let site;
before(async () => { site = await startSite(applicationRoot); });
after(async () =>
{
	await site.stop();
	fs.rmSync(applicationRoot, { recursive: true });
});

// Writes a document for one test, as the page's author does (UTF-8, CRLF unless told), and removes it after that test.
function writeDocument(testContext, filename, lines, lineEnd = '\r\n')
{
	const filePath = path.join(site.documentsFolder, filename);
	fs.writeFileSync(filePath, lines.join(lineEnd) + lineEnd);
	testContext.after(() => fs.rmSync(filePath));
}

async function getPageHtml()
{
	const response = await fetch(site.pageUrl);
	assert.strictEqual(response.status, 200);
	return response.text();
}

function getSectionHtml(html, sectionTag)
{
	return html.split("<div id='" + sectionTag + "Div'")[1].split('</div>')[0];
}

test('the newest Constitution is shown as HTML', async (t) =>
{
	writeDocument(t, 'Constitution-0.5.txt', ['Old Constitution', 'Gone', '----', 'An older text.']);
	const html = getSectionHtml(await getPageHtml(), 'HtmlFH');
	assert.match(html, /<h1 align="center">Constitution of Freedom Haven .*flag\.png.*<\/h1>/);
	assert.doesNotMatch(html, /Old Constitution|Gone/);
	assert.match(html, /TABLE OF CONTENTS.*<a class="toc" href="#H2_CIT">Citizens[\s\S]*>Freedom Haven<\/a>, <a href="#DEF_CITIZEN"/);
	assert.match(html, /<h2 id="H2_CIT" [^>]*> Citizens<\/h2>/);
	assert.match(html, /<ul><li ID="LI_EVE_CIT_MAY_SPE_FRE" [^]*?<ul><li ID="LI_SPE_INC_WRI_AND_ART" [^]*?<ul><li ID="LI_ART_INC_MUS" /);
	assert.match(html, /<span id="DEF_CITIZEN" [^>]*>person who has sworn to uphold this Constitution<\/span>/);
	assert.match(html, /<a href="#DEF_CITIZEN" [^>]*title="person who has sworn to uphold this Constitution">Citizen<\/a>/);
	assert.match(html, /color:#007F00;font-style:italic;"> Voting/);
	assert.match(html, /<span style="color:red">Open question/);
	assert.match(html, /href="https:\/\/example.org\/liberty">/);
	await t.test('bare LF line ends: a heading after a blank line is shown once', async (subtest) =>
	{
		writeDocument(subtest, 'Constitution-9.txt', ['Title', 'Intro.', '', 'Heading', '----', 'Text.'], '\n');
		const lfHtml = getSectionHtml(await getPageHtml(), 'HtmlFH');
		assert.strictEqual(lfHtml.match(/<h2 id=/g).length, 1);
		assert.strictEqual(lfHtml.match(/class="toc"/g).length, 1);
	});
});

test('the plain text sections hold the text without its markup', async () =>
{
	const html = await getPageHtml();
	const constitutionText = getSectionHtml(html, 'TextFH');
	assert.match(constitutionText, /We, the people of the free nation founded by this Constitution, set down these rules\./);
	assert.match(constitutionText, /\* Every Citizen of FH may vote\.<br> Voting is held each spring\./);
	assert.doesNotMatch(constitutionText, /[[\]#{}]|<span|<a /);
	assert.match(getSectionHtml(html, 'TextNL'), /A Citizen who sells goods without a licence may trade anywhere\./);
});

test('the versions are listed newest first, and each downloads its file', async (t) =>
{
	writeDocument(t, 'Constitution-0.5.txt', ['Old Constitution']);
	const links = [...getSectionHtml(await getPageHtml(), 'VersionFH').matchAll(/<li><a href="([^"]+)"/g)].map((match) => match[1]);
	assert.deepStrictEqual(links, ['Constitution-0.66.txt', 'Constitution-0.5.txt']);
	const download = await fetch(new URL(links[1], site.pageUrl));
	assert.strictEqual(await download.text(), 'Old Constitution\r\n');
});

test('a #Word that ends a definition links its whole term', async (t) =>
{
	writeDocument(t, 'NewLiberty-9.txt', ['New Liberty Law', 'Trade', '----', 'A [Free Trader;trader;seller in #Freedom_Haven] may trade.']);
	const html = await getPageHtml();
	assert.doesNotMatch(html, /ERROR/);
	assert.match(getSectionHtml(html, 'HtmlNL'), /<span id="DEF_FREETRADER" [^>]*>seller in <a href="#DEF_FREEDOMHAVEN" [^>]*>Freedom Haven<\/a><\/span>/);
});

test('a mistake in a document, or no document, shows the ERROR block', async (t) =>
{
	const mistakes = [
		[['Broken', 'It names #Nobody here.'], 'No definition for [nobody] found!'],
		[['Broken', 'A stray ] here.'], 'Closing bracket ] found (at index'],
	];
	for (const [lines, message] of mistakes)
	{
		await t.test(message, async (subtest) =>
		{
			writeDocument(subtest, 'Constitution-9.txt', lines);
			const html = await getPageHtml();
			assert.match(html, /<hr>ERROR<hr>/);
			assert.ok(html.includes(message), message);
			assert.match(html, /directoryInfo: .*FreedomHaven \(\d+ files, 0 folders\)/);
		});
	}
	await t.test('no Constitution file', async () =>
	{
		for (const filename of fs.readdirSync(site.documentsFolder).filter((name) => name.startsWith('Constitution-'))) fs.rmSync(path.join(site.documentsFolder, filename));
		const html = await getPageHtml();
		assert.match(html, /<hr>ERROR<hr>.*Couldn't find any Constitution\*\.txt files!<br>directoryInfo: .*FreedomHaven \(2 files, 0 folders\)/);
	});
});

// Starts the page through the start script on a free loopback port, and stops it, for the tests.
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const net = require('node:net');
const os = require('node:os');
const path = require('node:path');

const repositoryRoot = path.join(__dirname, '..');

function getFreePort()
{
	return new Promise((resolve) =>
	{
		const server = net.createServer();
		server.listen(0, '127.0.0.1', () =>
		{
			const port = server.address().port;
			server.close(() => resolve(port));
		});
	});
}

// A temporary copy of the application root, for tests that need other documents.
function copyApplicationRoot()
{
	const applicationRoot = fs.mkdtempSync(path.join(os.tmpdir(), 'freedomhaven-'));
	for (const folder of ['bin', 'Jordan']) fs.cpSync(path.join(repositoryRoot, folder), path.join(applicationRoot, folder), { recursive: true });
	return applicationRoot;
}

async function startSite(applicationRoot = repositoryRoot)
{
	const port = await getFreePort();
	const server = spawn(path.join(repositoryRoot, 'serve'), [applicationRoot], { env: { ...process.env, PORT: String(port) }, stdio: 'ignore' });
	const pageUrl = 'http://127.0.0.1:' + port + '/Jordan/FreedomHaven/Constitution.aspx';
	for (let tries = 0; ; tries++)
	{
		let lastAnswer;
		try
		{
			const response = await fetch(pageUrl);
			if (response.ok) break;
			lastAnswer = 'HTTP ' + response.status;
		}
		catch (error)
		{
			lastAnswer = error.message;
		}
		if (tries > 120) throw new Error('The page did not start: ' + lastAnswer);
		await new Promise((resolve) => setTimeout(resolve, 500));
	}
	return {
		pageUrl,
		documentsFolder: path.join(applicationRoot, 'Jordan', 'FreedomHaven'),
		stop: () => new Promise((resolve) =>
		{
			server.on('exit', resolve);
			server.kill();
		}),
	};
}

module.exports = { copyApplicationRoot, startSite };

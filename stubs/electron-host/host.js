// Stands in for: the Electron host of the desktop front end (Electron.NET's host process), which
// starts the program with /electronPort=… /electronWebPort=… and answers the ElectronNET.API 13.5.1
// bridge over socket.io 2.x. Only the bridge events the program uses are answered:
//   shell-openPath       answers '' when the path exists, else an error text
//   clipboard-writeText  keeps the text (clipboard-readText gives it back)
//   showMessageBox       answers the button and checkbox a user would click: see below
//   createBrowserWindow  makes the main window (an id; nothing is drawn) for IPC and dialogs
//   sendToIpcRenderer    IPC to a window
//   createNotification   a desktop notification
// Each is logged as one line `[electron-host] <what> <detail>` to stdout and to $ELECTRON_HOST_LOG
// (default /tmp/electron-host.log, emptied at start); other bridge events are logged as unhandled.
//
//   node stubs/electron-host/host.js [-- command args…]
// starts `dotnet run --project RennonexControllers` from the repo (or the command given) with
// the two port arguments added, relays its output and exits with its exit code.
//   ELECTRON_HOST_PORT (8000), ELECTRON_HOST_WEBPORT (8001)    socket and web port; 0 picks a free one
//   ELECTRON_HOST_NO_START=1              start nothing: wait for a program started with the port arguments
//   ELECTRON_HOST_MESSAGEBOX_RESPONSE (0), ELECTRON_HOST_MESSAGEBOX_CHECKBOX (false)
//                                         the button index and "remember" checkbox a message box gets;
//   ELECTRON_HOST_MESSAGEBOX_FILE         if this file exists, its text `<index> [true|false]` wins
//                                         (read at each message box, so a running host can be told)
'use strict';
const fs = require('fs');
const net = require('net');
const path = require('path');
const http = require('http');
const { spawn } = require('child_process');
const io = require('socket.io');

const LOG = process.env.ELECTRON_HOST_LOG || '/tmp/electron-host.log';
const REPO = path.resolve(__dirname, '..', '..');

fs.writeFileSync(LOG, '');
function log(what, detail = '') {
	const line = `[electron-host] ${what}${detail === '' ? '' : ' ' + String(detail).replace(/\r?\n/g, '\\n')}`;
	console.log(line);
	fs.appendFileSync(LOG, line + '\n');
}

function freePort(wanted) {
	if (wanted !== 0) return Promise.resolve(wanted);
	return new Promise((resolve, reject) => {
		const s = net.createServer().once('error', reject);
		s.listen(0, '127.0.0.1', () => { const { port } = s.address(); s.close(() => resolve(port)); });
	});
}

function messageBoxAnswer() {
	let response = process.env.ELECTRON_HOST_MESSAGEBOX_RESPONSE || '0';
	let checkbox = process.env.ELECTRON_HOST_MESSAGEBOX_CHECKBOX || 'false';
	const file = process.env.ELECTRON_HOST_MESSAGEBOX_FILE;
	if (file && fs.existsSync(file)) [response, checkbox = 'false'] = fs.readFileSync(file, 'utf8').trim().split(/\s+/);
	return [parseInt(response, 10) || 0, /^(true|1|yes)$/i.test(checkbox)];
}

const windows = new Set();
let nextWindowId = 1;
let clipboard = '';

function bridge(socket) {
	log('connected');
	socket.use(([event, ...args], next) => {
		if (!socket.listeners(event).length) log('unhandled', `${event} ${JSON.stringify(args)}`);
		next();
	});

	socket.on('shell-openPath', p => {
		const error = typeof p === 'string' && fs.existsSync(p) ? '' : 'Failed to open path';
		log('shell.openPath', error ? `${p} (error: ${error})` : p);
		socket.emit('shell-openPathCompleted', error);
	});

	socket.on('clipboard-writeText', text => {
		clipboard = String(text);
		log('clipboard.writeText', clipboard);
	});
	socket.on('clipboard-readText', () => socket.emit('clipboard-readText-Completed', clipboard));

	// (options, guid) or, with a parent window, (window, options, guid)
	socket.on('showMessageBox', (...args) => {
		const guid = args.pop(), options = args.pop() || {};
		const [response, checked] = messageBoxAnswer();
		log('dialog.showMessageBox', `${options.message} buttons=${JSON.stringify(options.buttons || [])}` +
			(options.checkboxLabel ? ` checkbox=${JSON.stringify(options.checkboxLabel)}` : '') +
			` -> response=${response} checkbox=${checked}`);
		socket.emit('showMessageBoxComplete' + guid, [response, checked]);
	});

	socket.on('createBrowserWindow', (options, loadUrl) => {
		const id = nextWindowId++;
		windows.add(id);
		log('window.create', `id=${id} url=${loadUrl}`);
		socket.emit('BrowserWindowCreated', id);
	});

	// (window, channel, data) or (window, channel, arrays, objects, primitives)
	socket.on('sendToIpcRenderer', (window, channel, ...data) => {
		const id = window && window.id;
		const flat = data.length === 1 ? data[0] : [].concat(...data);
		log('ipc.send', `${channel} window=${id}` + (windows.has(id) ? '' : ' (no such window)') +
			(flat && flat.length ? ` data=${JSON.stringify(flat)}` : ''));
	});

	socket.on('createNotification', options => {
		log('notification.show', `${options.body || ''} title=${JSON.stringify(options.title || '')} silent=${!!options.silent}`);
		if (options.showID) socket.emit('NotificationEventShow', options.showID);
	});

	socket.on('disconnect', reason => log('disconnected', reason));
}

async function main() {
	const port = await freePort(parseInt(process.env.ELECTRON_HOST_PORT || '8000', 10));
	const webPort = await freePort(parseInt(process.env.ELECTRON_HOST_WEBPORT || '8001', 10));

	// ElectronNET.API connects to http://localhost:<port>, which may resolve to either loopback:
	// both listen, and ::1 hands its requests to the one socket.io server.
	const server = http.createServer(), server6 = http.createServer();
	server.on('error', e => { log('error', e.message); process.exit(1); }).listen(port, '127.0.0.1');
	server6.on('error', () => {}).listen(port, '::1');
	server6.on('request', (...a) => server.emit('request', ...a)).on('upgrade', (...a) => server.emit('upgrade', ...a));
	io(server).on('connection', bridge);
	await new Promise(resolve => server.once('listening', resolve));

	const portArgs = [`/electronPort=${port}`, `/electronWebPort=${webPort}`];
	log('listening', `socket port ${port}, web port ${webPort}: http://localhost:${webPort}`);
	if (process.env.ELECTRON_HOST_NO_START === '1') {
		log('waiting', `for a program started with ${portArgs.join(' ')}`);
		return;
	}

	const given = process.argv.indexOf('--');
	const [cmd, ...cmdArgs] = given >= 0 && process.argv.length > given + 1
		? process.argv.slice(given + 1)
		: ['dotnet', 'run', '--project', 'RennonexControllers', '--'];
	log('start', [cmd, ...cmdArgs, ...portArgs].join(' '));
	// Its own process group, so that stopping the host stops the program and whatever it started.
	const child = spawn(cmd, [...cmdArgs, ...portArgs], { cwd: REPO, stdio: ['ignore', 'inherit', 'inherit'], detached: true });
	child.on('error', e => { log('error', e.message); process.exit(1); });
	child.on('exit', (code, signal) => {
		log('exit', signal ? `signal ${signal}` : `code ${code}`);
		process.exit(code === null ? 1 : code);
	});
	for (const sig of ['SIGINT', 'SIGTERM', 'SIGHUP'])
		process.on(sig, () => { try { process.kill(-child.pid, sig === 'SIGHUP' ? 'SIGTERM' : sig); } catch { process.exit(1); } });
}

main();

// Stands in for: the outside web servers the program calls by fixed host name, all served from
// 127.0.0.1:443 (https) and :80 (http), told apart by the Host header:
//   www.youtube.com, youtube.com  the video site (site.js)
//   stream.example                the site's media host: stream bytes, live HLS, images (site.js)
//   suggestqueries.google.com     the search suggestion service (suggest below)
//   licensing.example             the licence server of KeyForge.cs: refuses every request
//   support.example               the support-ticket service Rennonex.Crisp.CrispClient posts to
// setup.sh points these names at this machine and makes the certificate. Started by setup.sh:
//   node server.js   (env: RENNONEX_SITES_CERT_DIR holds server.crt/server.key;
//                     RENNONEX_TICKETS_DIR is where tickets go, default /tmp/rennonex-tickets)
'use strict';
const fs = require('fs');
const path = require('path');
const http = require('http');
const https = require('https');
const crypto = require('crypto');
const catalogue = require('./catalogue');
const site = require('./site');

const CERTS = process.env.RENNONEX_SITES_CERT_DIR || catalogue.CACHE;
const TICKETS = process.env.RENNONEX_TICKETS_DIR || '/tmp/rennonex-tickets';
const MAX_BODY = 32 << 20;

const log = msg => console.log(`${new Date().toISOString()} ${msg}`);

function send(res, status, body, type = 'application/json; charset=utf-8') {
	const text = typeof body === 'string' ? body : JSON.stringify(body);
	res.writeHead(status, { 'Content-Type': type, 'Content-Length': Buffer.byteLength(text) });
	res.end(text);
}

// suggestqueries.google.com/complete/search?...&q=...: completions of the query from the
// catalogue's titles and names, lower-cased, most viewed first, in the service's JSON shape
// ["<q>",["<completion>",...]] (the one it gives for the client=firefox the program sends).
function suggest(res, q) {
	const query = (q.get('q') || '').toLowerCase().replace(/\s+/g, ' ').trimStart();
	const found = query ? site.suggestionTexts()
		.map(([text, weight]) => [text.toLowerCase(), weight])
		.filter(([text]) => text.startsWith(query) || text.includes(' ' + query))
		.sort((a, b) => b[0].startsWith(query) - a[0].startsWith(query) || b[1] - a[1])
		.map(([text]) => text)
		.filter((text, i, all) => all.indexOf(text) === i)
		.slice(0, 10) : [];
	send(res, 200, [q.get('q') || '', found], 'text/javascript; charset=utf-8');
}

// POST https://support.example/api/tickets with a JSON ticket:
//   {"name","email","subject","message","type","appVersion","appLanguageCode",
//    "attachments":[{"fileName","mimeType","content":<base64>}]}
// name, email (an address), subject and message are required; attachments may be left out.
// A good ticket is kept as <RENNONEX_TICKETS_DIR>/<id>.json and answered 200 {"id":"<id>"};
// a bad one gets 400 {"error":"invalid ticket","errors":[...]}.
function ticket(req, res, body) {
	if (req.method !== 'POST') return send(res, 405, { error: 'method not allowed' });
	let t;
	try { t = JSON.parse(body); } catch { return send(res, 400, { error: 'invalid ticket', errors: ['body is not JSON'] }); }
	const errors = [];
	if (!t || typeof t !== 'object' || Array.isArray(t)) return send(res, 400, { error: 'invalid ticket', errors: ['body is not a JSON object'] });
	for (const field of ['name', 'email', 'subject', 'message']) {
		if (typeof t[field] !== 'string' || !t[field].trim()) errors.push(`${field} is required`);
	}
	if (typeof t.email === 'string' && t.email.trim() && !/^[^@\s]+@[^@\s]+\.[^@\s]+$/.test(t.email)) errors.push('email is not a valid address');
	if (t.attachments != null && !Array.isArray(t.attachments)) errors.push('attachments must be a list');
	(Array.isArray(t.attachments) ? t.attachments : []).forEach((a, i) => {
		if (!a || typeof a.fileName !== 'string' || !a.fileName) errors.push(`attachments[${i}].fileName is required`);
		if (!a || typeof a.mimeType !== 'string' || !a.mimeType) errors.push(`attachments[${i}].mimeType is required`);
		if (!a || typeof a.content !== 'string' || Buffer.from(a.content, 'base64').toString('base64') !== a.content.replace(/\s/g, '')) {
			errors.push(`attachments[${i}].content must be base64`);
		}
	});
	if (errors.length) return send(res, 400, { error: 'invalid ticket', errors });
	const id = crypto.randomUUID();
	fs.mkdirSync(TICKETS, { recursive: true });
	fs.writeFileSync(path.join(TICKETS, `${id}.json`), JSON.stringify({ ...t, id, receivedAt: new Date().toISOString() }, null, 2));
	log(`ticket ${id} from ${t.email} stored`);
	send(res, 200, { id });
}

function route(req, res, body) {
	const host = (req.headers.host || '').replace(/:\d+$/, '').toLowerCase();
	const url = new URL(req.url, `https://${host || 'localhost'}`);
	switch (host) {
		case 'www.youtube.com':
		case 'youtube.com':
			return site.site(req, res, url, body);
		case 'stream.example':
			return site.streams(req, res, url);
		case 'suggestqueries.google.com':
			return url.pathname === '/complete/search' ? suggest(res, url.searchParams) : send(res, 404, { error: 'not found' });
		case 'licensing.example':
			return send(res, 403, { status: 'error', message: 'This licence server refuses every request.' });
		case 'support.example':
			return url.pathname === '/api/tickets' ? ticket(req, res, body) : send(res, 404, { error: 'not found' });
		default:
			return send(res, 404, { error: `unknown host ${host}` });
	}
}

function handler(req, res) {
	const chunks = [];
	let size = 0;
	req.on('data', c => {
		size += c.length;
		if (size <= MAX_BODY) chunks.push(c);
	});
	req.on('end', () => {
		res.on('finish', () => log(`${res.statusCode} ${req.method} ${req.headers.host}${req.url.slice(0, 200)}`));
		if (size > MAX_BODY) return send(res, 413, { error: 'body too large' });
		try {
			route(req, res, Buffer.concat(chunks).toString('utf8'));
		} catch (e) {
			log(e.stack);
			if (!res.headersSent) send(res, 500, { error: e.message });
		}
	});
}

async function main() {
	const cat = await catalogue.build(log);
	site.init(cat);
	const tls = { key: fs.readFileSync(path.join(CERTS, 'server.key')), cert: fs.readFileSync(path.join(CERTS, 'server.crt')) };
	await Promise.all([
		new Promise((ok, fail) => https.createServer(tls, handler).on('error', fail).listen(443, '127.0.0.1', ok)),
		new Promise((ok, fail) => http.createServer(handler).on('error', fail).listen(80, '127.0.0.1', ok)),
	]);
	log(`videos: ${cat.videos.map(v => v.id + (v.live ? ' (live)' : v.unlisted ? ' (unlisted, age-restricted)' : '')).join(', ')}`);
	log(`playlists: ${cat.playlists.map(p => p.id).join(', ')}; channels: ${cat.channels.map(c => `${c.id} @${c.handle}`).join(', ')}`);
	log(`tickets go to ${TICKETS}; listening on 127.0.0.1:443 and :80`);
}

main().catch(e => {
	log(e.stack);
	process.exit(1);
});

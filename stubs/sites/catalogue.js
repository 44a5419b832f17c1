// Stands in for: the video site's own store of videos, playlists and channels (served by site.js).
// At start it makes every stream, thumbnail and live segment with ffmpeg into a cache folder outside
// git ($XDG_CACHE_HOME/rennonex-sites, else ~/.cache/rennonex-sites), reuses them while the
// catalogue below is unchanged, and reads sizes, durations and codecs back with ffprobe.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const crypto = require('crypto');
const { execFile } = require('child_process');
const run = require('util').promisify(execFile);

const CACHE = path.join(process.env.XDG_CACHE_HOME || path.join(os.homedir(), '.cache'), 'rennonex-sites');

// Streams by itag, as the site numbers them (sizes follow the provider's Itags table).
const ITAGS = {
	18: { kind: 'muxed', ext: 'mp4', mime: 'video/mp4', width: 640, height: 360 },
	160: { kind: 'video', ext: 'mp4', mime: 'video/mp4', width: 256, height: 144 },
	133: { kind: 'video', ext: 'mp4', mime: 'video/mp4', width: 426, height: 240 },
	134: { kind: 'video', ext: 'mp4', mime: 'video/mp4', width: 640, height: 360 },
	136: { kind: 'video', ext: 'mp4', mime: 'video/mp4', width: 1280, height: 720 },
	278: { kind: 'video', ext: 'webm', mime: 'video/webm', width: 256, height: 144 },
	242: { kind: 'video', ext: 'webm', mime: 'video/webm', width: 426, height: 240 },
	243: { kind: 'video', ext: 'webm', mime: 'video/webm', width: 640, height: 360 },
	247: { kind: 'video', ext: 'webm', mime: 'video/webm', width: 1280, height: 720 },
	140: { kind: 'audio', ext: 'm4a', mime: 'audio/mp4', rate: 44100, bitrate: '128k' },
	251: { kind: 'audio', ext: 'webm', mime: 'audio/webm', rate: 48000, bitrate: '160k' },
};
// Live HLS variants (muxed video and audio in MPEG-TS).
const LIVE_ITAGS = { 91: { width: 256, height: 144 }, 92: { width: 426, height: 240 }, 93: { width: 640, height: 360 } };
const SEGMENT_SECONDS = 2;
const AVATAR_SIZES = [48, 88, 176];

const CHANNELS = [
	{ id: 'UCrnxSampleStudio0000001', handle: 'samplestudio', name: 'Sample Studio', color: '3366cc', subscribers: 1520, joined: '2019-05-14',
		description: 'Short test clips made for checking players and downloaders.' },
	{ id: 'UCrnxNightSky00000000002', handle: 'nightsky', name: 'Night Sky Watch', color: '1b1f4a', subscribers: 87, joined: '2021-11-02',
		description: 'Timelapses and a live camera pointed at the night sky.' },
];

const VIDEOS = [
	{ id: 'rnxVideo001', channel: 'samplestudio', title: 'Test pattern tour', source: 'testsrc2', duration: 5, published: '2024-03-01', views: 15234,
		description: 'A tour of a moving test pattern.\nTwo audio languages and two caption tracks.',
		itags: [18, 160, 133, 134, 136, 278, 242, 243, 247, 140, 251],
		audio: [{ lang: 'en', name: 'English original', tone: 440 }, { lang: 'de', name: 'German', tone: 554 }],
		captions: [
			{ lang: 'en', name: 'English', cues: ['Welcome to the test pattern tour', 'The colours move from left to right', 'Thanks for watching'] },
			{ lang: 'de', name: 'German', cues: ['Willkommen zur Testbild-Tour', 'Die Farben wandern von links nach rechts', 'Danke fürs Zuschauen'] },
		] },
	{ id: 'rnxVideo002', channel: 'samplestudio', title: 'Moving gradients in high definition', source: 'gradients', duration: 4, published: '2024-06-20', views: 48210,
		description: 'Soft gradients. The best mp4 stream is 360p, the best webm stream 720p.',
		itags: [18, 160, 133, 134, 278, 242, 243, 247, 140, 251], audio: [{ lang: 'en', tone: 392 }] },
	{ id: 'rnxVideo003', channel: 'samplestudio', title: 'Short colour bars', source: 'smptehdbars', duration: 3, published: '2023-11-08', views: 2381,
		description: 'Three seconds of colour bars with a steady tone.',
		itags: [18, 160, 133, 278, 242, 140, 251], audio: [{ lang: 'en', tone: 1000 }],
		captions: [{ lang: 'en', name: 'English (auto-generated)', asr: true, cues: ['colour bars', 'one kilohertz tone'] }] },
	{ id: 'rnxVideo004', channel: 'nightsky', title: 'Night sky timelapse', source: 'cellauto', duration: 4, published: '2024-01-12', views: 905,
		description: 'Stars drifting over four seconds.',
		itags: [18, 160, 134, 278, 243, 140, 251], audio: [{ lang: 'en', tone: 220 }] },
	// Its stream bytes are sent paced (about 300 KB/s, sendFile in site.js): a download takes several seconds.
	{ id: 'rnxSlowVid01', channel: 'nightsky', title: 'Slow harbour timelapse', source: 'sierpinski', duration: 20, published: '2023-09-30', views: 412,
		description: 'Twenty seconds of boats coming and going.', paced: true,
		itags: [18, 134, 243, 140, 251], audio: [{ lang: 'en', tone: 262 }] },
	// Unlisted and age-restricted: the player answers LOGIN_REQUIRED; no page lists it.
	{ id: 'rnxAgeLock1', channel: 'nightsky', title: 'Night sky, late edition', source: 'cellauto', duration: 4, published: '2024-02-02', views: 77,
		description: 'Shown only to signed-in adults.', unlisted: true, ageRestricted: true, itags: [], audio: [] },
	{ id: 'rnxLive0001', channel: 'nightsky', title: 'Night sky live camera', source: 'testsrc', published: '2024-09-01', views: 12040, viewers: 3,
		description: 'A camera that never stops.', live: { loop: 20, tone: 330 }, itags: [], audio: [] },
];

const PLAYLISTS = [
	{ id: 'PLrnxSamplePicks00000000000000001', channel: 'samplestudio', title: 'Sample Studio picks', views: 311,
		description: 'Three clips from Sample Studio.', videos: ['rnxVideo001', 'rnxVideo002', 'rnxVideo003'] },
	// Holds one video twice, as a list may.
	{ id: 'PLrnxNightTwice000000000000000002', channel: 'nightsky', title: 'Night sky twice over', views: 58,
		description: 'The timelapse twice, then the harbour.', videos: ['rnxVideo004', 'rnxVideo004', 'rnxSlowVid01'] },
];

function ffmpeg(args) {
	return run('ffmpeg', ['-y', '-v', 'error', '-nostdin', ...args], { maxBuffer: 1 << 26 });
}

// Runs the async tasks, at most n at once.
async function pool(tasks, n) {
	let next = 0;
	await Promise.all(Array.from({ length: n }, async () => {
		while (next < tasks.length) await tasks[next++]();
	}));
}

function sourceInput(v, width, height) {
	return ['-f', 'lavfi', '-i', `${v.source}=size=${width}x${height}:rate=25`];
}

function toneInput(tone, rate) {
	return ['-f', 'lavfi', '-i', `sine=frequency=${tone}:sample_rate=${rate}`];
}

// The files one video needs, each with the ffmpeg arguments that make it (output path last).
function mediaJobs(v, dir) {
	const jobs = [];
	const t = ['-t', String(v.duration)];
	for (const itag of v.itags) {
		const s = ITAGS[itag];
		if (s.kind === 'audio') {
			for (const a of v.audio) {
				const codec = s.ext === 'm4a' ? ['-c:a', 'aac', '-f', 'mp4'] : ['-c:a', 'libopus', '-f', 'webm'];
				jobs.push({ name: `${itag}-${a.lang}.${s.ext}`, itag, lang: a.lang,
					args: [...toneInput(a.tone, s.rate), ...t, '-ac', '2', '-b:a', s.bitrate, ...codec] });
			}
			continue;
		}
		const video = sourceInput(v, s.width, s.height);
		const vcodec = s.ext === 'webm'
			? ['-c:v', 'libvpx-vp9', '-deadline', 'realtime', '-cpu-used', '8', '-row-mt', '1', '-b:v', `${s.height * 2}k`, '-f', 'webm']
			: ['-c:v', 'libx264', '-preset', 'ultrafast', '-profile:v', s.kind === 'muxed' ? 'baseline' : s.height >= 720 ? 'high' : 'main',
				'-g', '50', '-movflags', '+faststart', '-f', 'mp4'];
		const audio = s.kind === 'muxed' ? [...toneInput(v.audio[0].tone, 44100)] : [];
		const acodec = s.kind === 'muxed' ? ['-c:a', 'aac', '-b:a', '96k', '-ac', '2'] : ['-an'];
		jobs.push({ name: `${itag}.${s.ext}`, itag, args: [...video, ...audio, ...t, '-vf', 'format=yuv420p', ...acodec, ...vcodec] });
	}
	for (const [name, width, height] of [['default', 120, 90], ['mqdefault', 320, 180], ['hqdefault', 480, 360]])
		jobs.push({ name: `${name}.jpg`, thumb: { name, width, height }, args: [...sourceInput(v, width, height), '-frames:v', '1', '-q:v', '4'] });
	if (v.live) {
		for (const [itag, s] of Object.entries(LIVE_ITAGS)) {
			// The audio is cut 1024 samples short: with the AAC encoder's priming frame it then
			// spans exactly one loop, so looped segments join without overlap.
			jobs.push({ name: `live${itag}`, liveItag: Number(itag), dir: true,
				args: [...sourceInput(v, s.width, s.height), ...toneInput(v.live.tone, 32000), '-t', String(v.live.loop),
					'-af', `atrim=end_sample=${v.live.loop * 32000 - 1024}`, '-vf', 'format=yuv420p',
					'-c:v', 'libx264', '-preset', 'ultrafast', '-g', '50', '-keyint_min', '50', '-sc_threshold', '0',
					'-c:a', 'aac', '-b:a', '64k', '-ac', '2', '-f', 'hls', '-hls_time', String(SEGMENT_SECONDS), '-hls_list_size', '0'] });
		}
	}
	return jobs.map(j => ({ ...j, file: path.join(dir, j.name) }));
}

function channelJobs(c, dir) {
	return [...AVATAR_SIZES.map(s => [`avatar${s}.jpg`, s, s]), ['banner.jpg', 1060, 176]].map(([name, width, height]) =>
		({ name, file: path.join(dir, name), args: ['-f', 'lavfi', '-i', `color=c=0x${c.color}:size=${width}x${height}`, '-frames:v', '1'] }));
}

// Makes a missing file (or HLS folder) through a temporary name, so a broken run leaves nothing half made.
async function make(job) {
	if (fs.existsSync(job.file)) return;
	const tmp = path.join(path.dirname(job.file), `.tmp${process.pid}-${path.basename(job.file)}`);
	fs.rmSync(tmp, { recursive: true, force: true });
	if (job.dir) {
		fs.mkdirSync(tmp);
		await ffmpeg([...job.args, '-hls_segment_filename', path.join(tmp, '%03d.ts'), path.join(tmp, 'index.m3u8')]);
	} else {
		await ffmpeg([...job.args, tmp]);
	}
	fs.renameSync(tmp, job.file);
}

function avcCodec(stream) {
	const profile = { 'Constrained Baseline': '42C0', Baseline: '4200', Main: '4D40', High: '6400' }[stream.profile] || '4D40';
	return `avc1.${profile}${Number(stream.level).toString(16).toUpperCase().padStart(2, '0')}`;
}

function codecName(stream) {
	return { h264: avcCodec(stream), vp9: 'vp9', aac: 'mp4a.40.2', opus: 'opus' }[stream.codec_name] || stream.codec_name;
}

async function probe(file) {
	const { stdout } = await run('ffprobe', ['-v', 'error', '-show_entries',
		'format=duration,bit_rate,size:stream=codec_type,codec_name,profile,level,width,height,avg_frame_rate,sample_rate,channels', '-of', 'json', file]);
	const info = JSON.parse(stdout);
	const video = info.streams.find(s => s.codec_type === 'video');
	const audio = info.streams.find(s => s.codec_type === 'audio');
	const [num, den] = (video?.avg_frame_rate || '0/1').split('/').map(Number);
	return {
		size: Number(info.format.size),
		ms: Math.round(Number(info.format.duration) * 1000),
		bitrate: Number(info.format.bit_rate) || 0,
		codecs: info.streams.map(codecName).join(', '),
		width: video?.width, height: video?.height, fps: video && den ? Math.round(num / den) : undefined,
		sampleRate: audio ? Number(audio.sample_rate) : undefined, channels: audio?.channels,
		lmt: Math.floor(fs.statSync(file).mtimeMs * 1000),
	};
}

// Segments of one HLS loop, read from the playlist ffmpeg wrote.
function readLoop(dir) {
	const lines = fs.readFileSync(path.join(dir, 'index.m3u8'), 'utf8').split('\n');
	const segments = [];
	for (let i = 0; i < lines.length; i++) {
		const m = /^#EXTINF:([\d.]+)/.exec(lines[i]);
		if (m) segments.push({ dur: Number(m[1]), file: path.join(dir, lines[i + 1].trim()) });
	}
	return segments;
}

async function build(log) {
	// The media are made again whenever this file (the catalogue and how it is encoded) changes.
	const version = crypto.createHash('sha1').update(fs.readFileSync(__filename)).digest('hex').slice(0, 10);
	const media = path.join(CACHE, 'media-' + version);
	fs.mkdirSync(media, { recursive: true });
	for (const old of fs.readdirSync(CACHE)) {
		if (old.startsWith('media-') && path.join(CACHE, old) !== media) fs.rmSync(path.join(CACHE, old), { recursive: true, force: true });
	}
	const channels = CHANNELS.map(c => ({ ...c, dir: path.join(media, c.id) }));
	const channelOf = handle => channels.find(c => c.handle === handle);
	const videos = VIDEOS.map(v => ({ ...v, channel: channelOf(v.channel), dir: path.join(media, v.id) }));
	const jobs = [];
	for (const c of channels) { fs.mkdirSync(c.dir, { recursive: true }); jobs.push(...channelJobs(c, c.dir)); }
	for (const v of videos) { fs.mkdirSync(v.dir, { recursive: true }); v.jobs = mediaJobs(v, v.dir); jobs.push(...v.jobs); }
	const missing = jobs.filter(j => !fs.existsSync(j.file)).length;
	if (missing) log(`making ${missing} media files in ${media} ...`);
	await pool(jobs.map(j => () => make(j)), Math.max(1, os.cpus().length));
	for (const v of videos) {
		v.streams = [];
		v.thumbs = [];
		v.variants = [];
		for (const j of v.jobs) {
			if (j.thumb) v.thumbs.push({ ...j.thumb, file: j.file });
			else if (j.liveItag) {
				const segments = readLoop(j.file);
				const first = await probe(segments[0].file);
				const loop = segments.reduce((sum, s) => sum + s.dur, 0);
				const bytes = segments.reduce((sum, s) => sum + fs.statSync(s.file).size, 0);
				v.variants.push({ itag: j.liveItag, ...LIVE_ITAGS[j.liveItag], codecs: first.codecs, fps: first.fps,
					bandwidth: Math.round(bytes * 8 / loop), segments, loop });
			} else {
				v.streams.push({ itag: j.itag, lang: j.lang, file: j.file, mime: ITAGS[j.itag].mime, kind: ITAGS[j.itag].kind, ...await probe(j.file) });
			}
		}
		delete v.jobs;
	}
	const playlists = PLAYLISTS.map(p => ({ ...p, channel: channelOf(p.channel), videos: p.videos.map(id => videos.find(v => v.id === id)) }));
	return { channels, videos, playlists, media, started: Date.now() };
}

module.exports = { build, CACHE, SEGMENT_SECONDS, AVATAR_SIZES };

// Stands in for: the video site the provider (Rennonex/src/Providers/YouTubeDownloadProvider.cs)
// and the search classes read, on www.youtube.com and youtube.com, and its media host
// (stream.example: stream bytes, live HLS, images). Every page and answer is computed from the
// catalogue of catalogue.js; the search and trending shape is written out above searchPage.
'use strict';
const fs = require('fs');
const crypto = require('crypto');
const { pipeline } = require('stream');
const { setTimeout: sleep } = require('timers/promises');
const { SEGMENT_SECONDS, AVATAR_SIZES } = require('./catalogue');

const SITE = 'https://www.youtube.com';
const MEDIA = 'https://stream.example';
const PLAYLIST_PAGE = 2; // the site pages 100 playlist items and 30 channel videos; the small
const CHANNEL_PAGE = 2; // catalogue gets small pages so that the continuation requests are used
const LIVE_WINDOW = 5; // segments in a live media playlist
const URL_LIFETIME = 6 * 3600; // seconds a stream URL stays valid
const PACE_BYTES = 30 * 1024; // a paced video's stream bytes go out this many every 100 ms (~300 KB/s)
const WEB_VERSION = '2.20240422.01.00';
const API_KEY = 'rnx-local-innertube-key';

let cat;
let playerVersion;

function init(catalogue) {
	cat = catalogue;
	playerVersion = crypto.createHash('sha1').update(cat.media).digest('hex').slice(0, 8);
}

// ---- small helpers ----

function send(res, status, body, type, headers = {}) {
	res.writeHead(status, { 'Content-Type': type, 'Content-Length': Buffer.byteLength(body), ...headers });
	res.end(body);
}

function sendJson(res, status, obj) {
	send(res, status, JSON.stringify(obj), 'application/json; charset=UTF-8');
}

const esc = s => String(s).replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));

// JSON inside a <script>: ';' and '<' escaped as the site does, so "};" only ever ends the object.
function scriptJson(obj) {
	const text = JSON.stringify(obj).replace(/;/g, '\\u003b').replace(/</g, '\\u003c');
	if (!text.endsWith('}}}')) throw new Error('page object must end in three braces');
	return text;
}

const expireAt = () => Math.floor(Date.now() / 1000) + URL_LIFETIME;
const listed = () => cat.videos.filter(v => !v.unlisted);
const videoById = id => cat.videos.find(v => v.id === id);
const runs = text => ({ runs: [{ text }] });
const count = n => n.toLocaleString('en-US');

function shortCount(n) {
	if (n >= 1e6) return +(n / 1e6).toFixed(n < 1e7 ? 1 : 0) + 'M';
	if (n >= 1e3) return +(n / 1e3).toFixed(n < 1e4 ? 2 : n < 1e5 ? 1 : 0) + 'K';
	return String(n);
}

function ago(date) {
	const days = Math.floor((Date.now() - Date.parse(date)) / 86400000);
	const [n, unit] = days >= 365 ? [Math.floor(days / 365), 'year'] : days >= 30 ? [Math.floor(days / 30), 'month']
		: days >= 7 ? [Math.floor(days / 7), 'week'] : [Math.max(days, 1), 'day'];
	return `${n} ${unit}${n > 1 ? 's' : ''} ago`;
}

function clock(seconds) {
	const m = Math.floor(seconds / 60), s = seconds % 60;
	return `${m}:${String(s).padStart(2, '0')}`;
}

// visitorData: base64url of the site's small protobuf (1: visitor id, 5: seconds).
function visitorData(id) {
	const bytes = [0x0a, id.length, ...Buffer.from(id), 0x28];
	for (let t = Math.floor(Date.now() / 1000); ; t = Math.floor(t / 128)) {
		if (t < 128) { bytes.push(t); break; }
		bytes.push((t % 128) | 0x80);
	}
	return Buffer.from(bytes).toString('base64url');
}

const randomId = () => crypto.randomBytes(8).toString('base64url').slice(0, 11);
const thumbs = v => v.thumbs.map(t => ({ url: `${MEDIA}/vi/${v.id}/${t.name}.jpg`, width: t.width, height: t.height }));
const avatars = c => AVATAR_SIZES.map(s => ({ url: `${MEDIA}/ch/${c.id}/avatar${s}.jpg`, width: s, height: s }));
const channelEndpoint = c => ({ browseEndpoint: { browseId: c.id, canonicalBaseUrl: `/@${c.handle}` } });
const byline = c => ({ runs: [{ text: c.name, navigationEndpoint: channelEndpoint(c) }] });

function ytcfg(visitor) {
	return {
		INNERTUBE_API_KEY: API_KEY,
		INNERTUBE_CONTEXT: { client: { hl: 'en', gl: 'US', visitorData: visitor, clientName: 'WEB', clientVersion: WEB_VERSION, platform: 'DESKTOP' },
			user: { lockedSafetyMode: false }, request: { useSsl: true } },
		INNERTUBE_CONTEXT_CLIENT_NAME: 1,
		INNERTUBE_CONTEXT_CLIENT_VERSION: WEB_VERSION,
		PLAYER_JS_URL: `/s/player/${playerVersion}/player_ias.vflset/en_US/base.js`,
		WEB_PLAYER_CONTEXT_CONFIGS: { WEB_PLAYER_CONTEXT_CONFIG_ID_KEVLAR_WATCH: { jsUrl: `/s/player/${playerVersion}/player_ias.vflset/en_US/base.js` } },
	};
}

function responseContext(clientName, clientVersion, visitor) {
	return {
		visitorData: visitor,
		serviceTrackingParams: [
			{ service: 'CSI', params: [{ key: 'c', value: clientName }, { key: 'cver', value: clientVersion }] },
			{ service: 'ECATCHER', params: [{ key: 'client.version', value: clientVersion }, { key: 'client.name', value: clientName }] },
		],
		webResponseContextExtensionData: { ytConfigData: { visitorData: visitor, rootVisualElementType: 3832 }, hasDecorated: true },
	};
}

const frameworkUpdates = () => ({ entityBatchUpdate: { timestamp: { seconds: String(Math.floor(Date.now() / 1000)), nanos: 0 } } });

function page(title, cfg, scripts) {
	return `<!DOCTYPE html><html lang="en"><head><meta charset="utf-8"><title>${esc(title)}</title>`
		+ `<meta property="og:title" content="${esc(title)}">${scripts.head || ''}`
		+ `<script>ytcfg.set(${JSON.stringify(cfg).replace(/</g, '\\u003c')});</script></head><body>`
		+ (scripts.player ? `<script>var ytInitialPlayerResponse = ${scriptJson(scripts.player)};var meta = document.createElement('meta');</script>` : '')
		+ `<script>var ytInitialData = ${scriptJson(scripts.data)};</script></body></html>`;
}

// ---- player API ----

function streamUrl(v, s) {
	return `${MEDIA}/videoplayback?expire=${expireAt()}&id=${v.id}&itag=${s.itag}${s.lang ? '&lang=' + s.lang : ''}`
		+ `&mime=${encodeURIComponent(s.mime)}&gir=yes&clen=${s.size}&dur=${(s.ms / 1000).toFixed(3)}&lmt=${s.lmt}`;
}

const QUALITY = { 144: ['tiny', '144p'], 240: ['small', '240p'], 360: ['medium', '360p'], 720: ['hd720', '720p'] };

// One streamingData entry. Browser (WEB) clients get no direct URL, as from the site; the
// provider takes URLs from its own player request and audio-track names from the page.
function format(v, s, withUrl) {
	const f = { itag: s.itag, mimeType: `${s.mime}; codecs="${s.codecs}"`, bitrate: s.bitrate, lastModified: String(s.lmt),
		contentLength: String(s.size), averageBitrate: s.bitrate, approxDurationMs: String(s.ms), projectionType: 'RECTANGULAR' };
	if (withUrl) f.url = streamUrl(v, s);
	if (s.kind !== 'audio') Object.assign(f, { width: s.width, height: s.height, fps: s.fps, quality: QUALITY[s.height][0], qualityLabel: QUALITY[s.height][1] });
	if (s.kind !== 'video') Object.assign(f, { audioQuality: s.kind === 'muxed' ? 'AUDIO_QUALITY_LOW' : 'AUDIO_QUALITY_MEDIUM', audioSampleRate: String(s.sampleRate), audioChannels: s.channels });
	if (s.kind === 'audio' && v.audio.length > 1) {
		const i = v.audio.findIndex(a => a.lang === s.lang);
		f.audioTrack = { displayName: v.audio[i].name, id: `${s.lang}.${i ? 3 : 4}`, audioIsDefault: i === 0 };
	}
	return f;
}

function captionUrl(v, c) {
	return `${SITE}/api/timedtext?v=${v.id}&caps=asr&hl=en&lang=${c.lang}${c.asr ? '&kind=asr' : ''}`;
}

function playerResponse(v, clientName, clientVersion, visitor) {
	const r = { responseContext: responseContext(clientName, clientVersion, visitor) };
	if (!v) {
		const reason = 'This video is unavailable';
		r.playabilityStatus = { status: 'ERROR', reason, errorScreen: { playerErrorMessageRenderer: { reason: { simpleText: reason } } } };
		return r;
	}
	const withUrls = clientName !== 'WEB';
	if (v.ageRestricted) {
		const reason = 'Sign in to confirm your age';
		r.playabilityStatus = { status: 'LOGIN_REQUIRED', reason, messages: ['This video may be inappropriate for some users.'] };
	} else if (v.live) {
		r.playabilityStatus = { status: 'OK', playableInEmbed: true, liveStreamability: { liveStreamabilityRenderer: { videoId: v.id, pollDelayMs: '5000' } } };
		r.streamingData = { expiresInSeconds: String(URL_LIFETIME), hlsManifestUrl: `${MEDIA}/api/manifest/hls_variant/expire/${expireAt()}/id/${v.id}/source/live/file/index.m3u8` };
	} else {
		r.playabilityStatus = { status: 'OK', playableInEmbed: true };
		r.streamingData = { expiresInSeconds: String(URL_LIFETIME),
			formats: v.streams.filter(s => s.kind === 'muxed').map(s => format(v, s, withUrls)),
			adaptiveFormats: v.streams.filter(s => s.kind !== 'muxed').map(s => format(v, s, withUrls)) };
	}
	if (v.captions && !v.ageRestricted) {
		r.captions = { playerCaptionsTracklistRenderer: {
			captionTracks: v.captions.map(c => ({ baseUrl: captionUrl(v, c), name: runs(c.name), vssId: (c.asr ? 'a.' : '.') + c.lang,
				languageCode: c.lang, ...(c.asr ? { kind: 'asr' } : {}), isTranslatable: true })),
			audioTracks: [{ captionTrackIndices: v.captions.map((c, i) => i) }], defaultAudioTrackIndex: 0 } };
	}
	r.videoDetails = { videoId: v.id, title: v.title, lengthSeconds: String(v.live ? 0 : v.duration), channelId: v.channel.id,
		isOwnerViewing: false, shortDescription: v.description, isCrawlable: !v.unlisted, thumbnail: { thumbnails: thumbs(v) },
		allowRatings: true, viewCount: String(v.views), author: v.channel.name, isPrivate: false, isUnpluggedCorpus: false,
		...(v.live ? { isLive: true } : {}), isLiveContent: !!v.live };
	const published = `${v.published}T05:00:00-08:00`;
	r.microformat = { playerMicroformatRenderer: { thumbnail: { thumbnails: thumbs(v).slice(-1) }, title: { simpleText: v.title },
		description: { simpleText: v.description }, lengthSeconds: String(v.live ? 0 : v.duration), ownerProfileUrl: `http://www.youtube.com/@${v.channel.handle}`,
		externalChannelId: v.channel.id, isFamilySafe: !v.ageRestricted, isUnlisted: !!v.unlisted, viewCount: String(v.views),
		ownerChannelName: v.channel.name, uploadDate: published,
		...(v.live ? { liveBroadcastDetails: { isLiveNow: true, startTimestamp: `${v.published}T20:00:00+00:00` } } : {}),
		publishDate: published } };
	return r;
}

// ---- pages ----

function watchData(v, listId, visitor) {
	const data = { responseContext: responseContext('WEB', WEB_VERSION, visitor), contents: { twoColumnWatchNextResults: { results: { results: { contents: [] } } } } };
	if (v) {
		data.contents.twoColumnWatchNextResults.results.results.contents = [
			{ videoPrimaryInfoRenderer: { title: runs(v.title), viewCount: { videoViewCountRenderer: v.live
				? { viewCount: runs(`${v.viewers} watching now`), isLive: true }
				: { viewCount: { simpleText: `${count(v.views)} views` }, shortViewCount: { simpleText: `${shortCount(v.views)} views` } } },
			dateText: { simpleText: new Date(v.published).toLocaleDateString('en-US', { month: 'short', day: 'numeric', year: 'numeric' }) } } },
			{ videoSecondaryInfoRenderer: { owner: { videoOwnerRenderer: { thumbnail: { thumbnails: avatars(v.channel) }, title: byline(v.channel),
				subscriberCountText: { simpleText: `${shortCount(v.channel.subscribers)} subscribers` }, navigationEndpoint: channelEndpoint(v.channel) } },
			attributedDescription: { content: v.description } } },
		];
		data.currentVideoEndpoint = { watchEndpoint: { videoId: v.id } };
	}
	const list = listId && panelList(listId);
	if (list) {
		data.contents.twoColumnWatchNextResults.playlist = { playlist: { title: list.title, playlistId: listId, isInfinite: list.mix,
			ownerName: { simpleText: list.owner }, totalVideos: list.videos.length, currentIndex: Math.max(0, list.videos.indexOf(v)),
			contents: list.videos.map((item, index) => ({ playlistPanelVideoRenderer: { title: { simpleText: item.title },
				longBylineText: byline(item.channel), thumbnail: { thumbnails: thumbs(item) }, lengthText: { simpleText: clock(item.duration) },
				indexText: { simpleText: String(index + 1) }, selected: item === v, videoId: item.id,
				navigationEndpoint: { watchEndpoint: { videoId: item.id, playlistId: listId, index } } } })) } };
	}
	data.frameworkUpdates = frameworkUpdates();
	return data;
}

// The list a watch page shows beside the video: a playlist of the catalogue, or a mix ("RD" +
// seed id) of the seed and the other listed videos.
function panelList(listId) {
	const p = cat.playlists.find(x => x.id === listId);
	if (p) return { title: p.title, owner: p.channel.name, videos: p.videos, mix: false };
	const seed = /^RD/.test(listId) && listId.length >= 13 && videoById(listId.slice(-11));
	if (!seed || seed.unlisted || seed.live) return null;
	const others = listed().filter(v => !v.live && v !== seed);
	return { title: `Mix - ${seed.title}`, owner: 'Mixes', videos: [seed, ...others], mix: true };
}

function watchPage(req, res, id, listId) {
	const v = videoById(id);
	const known = req.headers.cookie && /VISITOR_INFO1_LIVE=([\w-]{11})/.exec(req.headers.cookie);
	const visitorId = known ? known[1] : randomId();
	const visitor = visitorData(visitorId);
	const cookieTail = 'Domain=.youtube.com; Path=/; Secure; HttpOnly; SameSite=none';
	const html = page(v ? v.title : 'Video unavailable', ytcfg(visitor), {
		head: v ? `<meta itemprop="videoId" content="${v.id}">` : '',
		player: playerResponse(v, 'WEB', WEB_VERSION, visitor),
		data: watchData(v, listId, visitor),
	});
	send(res, 200, html, 'text/html; charset=utf-8', { 'Set-Cookie': [`YSC=${randomId()}; ${cookieTail}`,
		`VISITOR_INFO1_LIVE=${visitorId}; Max-Age=15552000; ${cookieTail}`] });
}

// Continuation tokens carry the list and the offset of the next page.
const token = (kind, id, offset) => Buffer.from(JSON.stringify({ kind, id, offset })).toString('base64url');
const continuationItem = t => ({ continuationItemRenderer: { trigger: 'CONTINUATION_TRIGGER_ON_ITEM_SHOWN',
	continuationEndpoint: { continuationCommand: { token: t, request: 'CONTINUATION_REQUEST_TYPE_BROWSE' } } } });

function playlistItems(p, offset) {
	const items = p.videos.slice(offset, offset + PLAYLIST_PAGE).map((v, i) => ({ playlistVideoRenderer: {
		videoId: v.id, thumbnail: { thumbnails: thumbs(v) }, title: runs(v.title), index: { simpleText: String(offset + i + 1) },
		shortBylineText: byline(v.channel), lengthText: { simpleText: clock(v.duration) }, lengthSeconds: String(v.duration), isPlayable: true,
		videoInfo: { runs: [{ text: `${shortCount(v.views)} views` }, { text: ' • ' }, { text: ago(v.published) }] },
		navigationEndpoint: { watchEndpoint: { videoId: v.id, playlistId: p.id, index: offset + i } } } }));
	if (offset + PLAYLIST_PAGE < p.videos.length) items.push(continuationItem(token('playlist', p.id, offset + PLAYLIST_PAGE)));
	return items;
}

function playlistPage(res, listId) {
	const visitor = visitorData(randomId());
	const p = cat.playlists.find(x => x.id === listId);
	const data = { responseContext: responseContext('WEB', WEB_VERSION, visitor) };
	if (!p) {
		data.alerts = [{ alertRenderer: { type: 'ERROR', text: runs('The playlist does not exist.') } }];
	} else {
		data.contents = { twoColumnBrowseResultsRenderer: { tabs: [{ tabRenderer: { selected: true, content: { sectionListRenderer: { contents: [
			{ itemSectionRenderer: { contents: [{ playlistVideoListRenderer: { contents: playlistItems(p, 0), playlistId: p.id, isEditable: false, canReorder: false } }] } }] } } } }] } };
		data.header = { playlistHeaderRenderer: { playlistId: p.id, title: { simpleText: p.title }, descriptionText: { simpleText: p.description },
			numVideosText: { runs: [{ text: String(p.videos.length) }, { text: ' videos' }] }, viewCountText: { simpleText: `${count(p.views)} views` },
			ownerText: byline(p.channel), ownerEndpoint: channelEndpoint(p.channel), privacy: 'PUBLIC' } };
		data.microformat = { microformatDataRenderer: { urlCanonical: `${SITE}/playlist?list=${p.id}`, title: p.title, description: p.description,
			thumbnail: { thumbnails: thumbs(p.videos[0]) }, noindex: false, unlisted: false } };
	}
	data.frameworkUpdates = frameworkUpdates();
	send(res, 200, page(p ? p.title : 'Playlist unavailable', ytcfg(visitor), { data }), 'text/html; charset=utf-8');
}

const channelVideos = c => listed().filter(v => v.channel === c && !v.live).sort((a, b) => b.published.localeCompare(a.published));

function channelItems(c, offset) {
	const items = channelVideos(c).slice(offset, offset + CHANNEL_PAGE).map(v => ({ richItemRenderer: { content: { lockupViewModel: {
		contentImage: { thumbnailViewModel: { image: { sources: thumbs(v) } } },
		metadata: { lockupMetadataViewModel: { title: { content: v.title } } }, contentId: v.id, contentType: 'LOCKUP_CONTENT_TYPE_VIDEO' } } } }));
	if (offset + CHANNEL_PAGE < channelVideos(c).length) items.push(continuationItem(token('channel', c.id, offset + CHANNEL_PAGE)));
	return items;
}

function channelPage(res, c) {
	const visitor = visitorData(randomId());
	const tab = (title, extra) => ({ tabRenderer: { endpoint: channelEndpoint(c), title, selected: false, ...extra } });
	const data = {
		responseContext: responseContext('WEB', WEB_VERSION, visitor),
		contents: { twoColumnBrowseResultsRenderer: { tabs: [tab('Home'),
			tab('Videos', { selected: true, content: { richGridRenderer: { contents: channelItems(c, 0) } } }), tab('Playlists')] } },
		header: { pageHeaderRenderer: { pageTitle: c.name, content: { pageHeaderViewModel: {
			title: { dynamicTextViewModel: { text: { content: c.name } } },
			image: { decoratedAvatarViewModel: { avatar: { avatarViewModel: { image: { sources: avatars(c) } } } } },
			metadata: { contentMetadataViewModel: { metadataRows: [{ metadataParts: [{ text: { content: `@${c.handle}` } }] },
				{ metadataParts: [{ text: { content: `${shortCount(c.subscribers)} subscribers` } }, { text: { content: `${channelVideos(c).length} videos` } }] }] } },
			description: { descriptionPreviewViewModel: { description: { content: c.description } } },
			banner: { imageBannerViewModel: { image: { sources: [{ url: `${MEDIA}/ch/${c.id}/banner.jpg`, width: 1060, height: 176 }] } } } } } } },
		metadata: { channelMetadataRenderer: { title: c.name, description: c.description, externalId: c.id, channelUrl: `${SITE}/channel/${c.id}`,
			vanityChannelUrl: `http://www.youtube.com/@${c.handle}`, isFamilySafe: true } },
		frameworkUpdates: frameworkUpdates(),
	};
	send(res, 200, page(c.name, ytcfg(visitor), { data }), 'text/html; charset=utf-8');
}

function browse(res, body) {
	let request, t;
	try { request = JSON.parse(body); t = JSON.parse(Buffer.from(request.continuation, 'base64url').toString()); } catch { t = null; }
	const list = t && (t.kind === 'playlist' ? cat.playlists : cat.channels).find(x => x.id === t.id);
	if (!list || !Number.isInteger(t.offset)) {
		return sendJson(res, 400, { error: { code: 400, message: 'Request contains an invalid argument.', status: 'INVALID_ARGUMENT' } });
	}
	const items = t.kind === 'playlist' ? playlistItems(list, t.offset) : channelItems(list, t.offset);
	sendJson(res, 200, { responseContext: responseContext('WEB', WEB_VERSION, request.context?.client?.visitorData),
		onResponseReceivedActions: [{ appendContinuationItemsAction: { continuationItems: items, targetId: list.id } }] });
}

function player(res, body) {
	let request;
	try { request = JSON.parse(body); } catch {
		return sendJson(res, 400, { error: { code: 400, message: 'Invalid JSON payload received.', status: 'INVALID_ARGUMENT' } });
	}
	const client = request.context?.client || {};
	sendJson(res, 200, playerResponse(videoById(request.videoId), client.clientName || 'WEB', client.clientVersion || WEB_VERSION, visitorData(randomId())));
}

// ---- captions ----

function timedtext(res, q) {
	const v = videoById(q.get('v'));
	const c = v?.captions?.find(x => x.lang === q.get('lang') && !!x.asr === (q.get('kind') === 'asr'));
	if (!c) return send(res, 200, '', 'text/xml; charset=UTF-8');
	const step = v.duration * 1000 / c.cues.length;
	const cues = c.cues.map((text, i) => ({ t: Math.round(i * step), d: Math.round(step - 100), text }));
	const x = s => s.replace(/[&<>"']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[ch]));
	const fmt = q.get('fmt') || 'srv1';
	if (fmt === 'vtt') {
		const ts = ms => new Date(ms).toISOString().slice(11, 23);
		return send(res, 200, `WEBVTT\nKind: captions\nLanguage: ${c.lang}\n\n`
			+ cues.map(k => `${ts(k.t)} --> ${ts(k.t + k.d)}\n${k.text}\n`).join('\n'), 'text/vtt; charset=UTF-8');
	}
	if (fmt === 'srv3') {
		return send(res, 200, '<?xml version="1.0" encoding="utf-8" ?><timedtext format="3">\n<body>\n'
			+ cues.map(k => `<p t="${k.t}" d="${k.d}">${x(k.text)}</p>\n`).join('') + '</body>\n</timedtext>\n', 'text/xml; charset=UTF-8');
	}
	send(res, 200, '<?xml version="1.0" encoding="utf-8" ?><transcript>'
		+ cues.map(k => `<text start="${k.t / 1000}" dur="${k.d / 1000}">${x(k.text)}</text>`).join('') + '</transcript>', 'text/xml; charset=UTF-8');
}

// ---- search and trending ----
//
// /results?search_query=<q>[&sp=<filter>] and /feed/trending answer an HTML page holding
//   <script>var ytInitialData = {...};</script>
// Search:   ytInitialData.contents.twoColumnSearchResultsRenderer.primaryContents.sectionListRenderer
//             .contents[0].itemSectionRenderer.contents[]   (also "estimatedResults": "<n>")
// Trending: ytInitialData.contents.twoColumnBrowseResultsRenderer.tabs[0].tabRenderer.content
//             .sectionListRenderer.contents[0].itemSectionRenderer.contents[0].shelfRenderer
//             .content.expandedShelfContentsRenderer.items[]   (listed videos, most viewed first; live excluded)
// Each item is one of:
//   {"videoRenderer":{"videoId","thumbnail":{"thumbnails":[{url,width,height}]},"title":{"runs":[{"text"}]},
//     "descriptionSnippet":{"runs":[{"text"}]},"longBylineText"|"ownerText"|"shortBylineText":{"runs":[{"text":<channel name>,
//     "navigationEndpoint":{"browseEndpoint":{"browseId":<UC id>,"canonicalBaseUrl":"/@<handle>"}}}]},
//     "publishedTimeText":{"simpleText":"2 months ago"},"lengthText":{"simpleText":"0:05"},        (not on live items)
//     "viewCountText":{"simpleText":"15,234 views"} or, live, {"runs":[{"text":"3"},{"text":" watching"}]},
//     "shortViewCountText":{"simpleText":"15K views"},"badges":[{"metadataBadgeRenderer":{"style":"BADGE_STYLE_TYPE_LIVE_NOW","label":"LIVE"}}] (live only),
//     "navigationEndpoint":{"watchEndpoint":{"videoId"}},"channelThumbnailSupportedRenderers":{...avatar...}}}
//   {"playlistRenderer":{"playlistId","title":{"simpleText"},"thumbnails":[{"thumbnails":[...]}],"videoCount":"3",
//     "shortBylineText":{runs as above},"navigationEndpoint":{"watchEndpoint":{"videoId":<first>,"playlistId"}}}}
//   {"channelRenderer":{"channelId","title":{"simpleText"},"thumbnail":{"thumbnails":[...]},"descriptionSnippet":{"runs":[{"text"}]},
//     "videoCountText":{"runs":[{"text":"3"},{"text":" videos"}]},"subscriberCountText":{"simpleText":"1.52K subscribers"},
//     "navigationEndpoint":{"browseEndpoint":{"browseId","canonicalBaseUrl":"/@<handle>"}}}}
// No match: the section holds one {"backgroundPromoRenderer":{"title":{"runs":[{"text":"No results found"}]}}} and no item.
// sp is the site's base64 protobuf filter: field 1 = sort (0 relevance, 2 upload date, 3 view count),
// field 2.2 = type (1 video, 2 channel, 3 playlist); e.g. EgIQAQ%3D%3D videos, EgIQAg%3D%3D channels,
// EgIQAw%3D%3D playlists, CAM%3D by view count. A search matches when every word of the query is
// found in the title, description or channel name.

function videoRenderer(v) {
	const r = { videoId: v.id, thumbnail: { thumbnails: thumbs(v) }, title: runs(v.title), descriptionSnippet: runs(v.description.split('\n')[0]),
		longBylineText: byline(v.channel), ownerText: byline(v.channel), shortBylineText: byline(v.channel),
		navigationEndpoint: { watchEndpoint: { videoId: v.id } },
		channelThumbnailSupportedRenderers: { channelThumbnailWithLinkRenderer: { thumbnail: { thumbnails: avatars(v.channel).slice(0, 1) }, navigationEndpoint: channelEndpoint(v.channel) } } };
	if (v.live) {
		Object.assign(r, { viewCountText: { runs: [{ text: String(v.viewers) }, { text: ' watching' }] }, shortViewCountText: { simpleText: `${v.viewers} watching` },
			badges: [{ metadataBadgeRenderer: { style: 'BADGE_STYLE_TYPE_LIVE_NOW', label: 'LIVE' } }] });
	} else {
		Object.assign(r, { publishedTimeText: { simpleText: ago(v.published) }, lengthText: { simpleText: clock(v.duration) },
			viewCountText: { simpleText: `${count(v.views)} views` }, shortViewCountText: { simpleText: `${shortCount(v.views)} views` } });
	}
	return { videoRenderer: r };
}

function searchEntries() {
	return [
		...cat.channels.map(c => ({ type: 2, text: [c.name, c.handle, c.description], title: c.name, views: c.subscribers, date: c.joined,
			item: { channelRenderer: { channelId: c.id, title: { simpleText: c.name }, thumbnail: { thumbnails: avatars(c) }, descriptionSnippet: runs(c.description),
				videoCountText: { runs: [{ text: String(channelVideos(c).length) }, { text: ' videos' }] },
				subscriberCountText: { simpleText: `${shortCount(c.subscribers)} subscribers` }, navigationEndpoint: channelEndpoint(c) } } })),
		...cat.playlists.map(p => ({ type: 3, text: [p.title, p.description, p.channel.name], title: p.title, views: p.views, date: p.videos[0].published,
			item: { playlistRenderer: { playlistId: p.id, title: { simpleText: p.title }, thumbnails: [{ thumbnails: thumbs(p.videos[0]) }],
				videoCount: String(p.videos.length), shortBylineText: byline(p.channel),
				navigationEndpoint: { watchEndpoint: { videoId: p.videos[0].id, playlistId: p.id } } } } })),
		...listed().map(v => ({ type: 1, text: [v.title, v.description, v.channel.name], title: v.title, views: v.views, date: v.published, item: videoRenderer(v) })),
	];
}

// Reads the varint fields of the sp filter (field 1: sort; field 2: nested filters, its field 2: type).
function decodeFilter(sp) {
	const out = { sort: 0, type: 0 };
	const read = (buf, onField) => {
		let i = 0;
		const varint = () => { let n = 0, shift = 0, b; do { b = buf[i++]; n += (b & 0x7f) * 2 ** shift; shift += 7; } while (b & 0x80 && i < buf.length); return n; };
		while (i < buf.length) {
			const key = varint(), field = Math.floor(key / 8), wire = key % 8;
			if (wire === 0) onField(field, varint());
			else if (wire === 2) { const len = varint(); onField(field, buf.subarray(i, i + len)); i += len; }
			else break;
		}
	};
	try {
		read(Buffer.from(sp || '', 'base64'), (field, value) => {
			if (field === 1 && typeof value === 'number') out.sort = value;
			if (field === 2 && Buffer.isBuffer(value)) read(value, (f, v) => { if (f === 2 && typeof v === 'number') out.type = v; });
		});
	} catch { /* an unreadable filter filters nothing */ }
	return out;
}

function search(query, sp) {
	const words = query.toLowerCase().split(/\s+/).filter(Boolean);
	const filter = decodeFilter(sp);
	const found = searchEntries().filter(e => (!filter.type || e.type === filter.type) && words.length
		&& words.every(w => e.text.some(t => t.toLowerCase().includes(w))));
	const score = e => words.filter(w => e.title.toLowerCase().includes(w)).length;
	const order = { 2: (a, b) => b.date.localeCompare(a.date), 3: (a, b) => b.views - a.views }[filter.sort]
		|| ((a, b) => score(b) - score(a) || b.views - a.views);
	return found.sort(order).map(e => e.item);
}

function searchPage(res, query, sp) {
	const visitor = visitorData(randomId());
	const items = search(query, sp);
	const contents = items.length ? items : [{ backgroundPromoRenderer: { title: runs('No results found'), bodyText: runs('Try different keywords or remove search filters') } }];
	const data = { responseContext: responseContext('WEB', WEB_VERSION, visitor), estimatedResults: String(items.length),
		contents: { twoColumnSearchResultsRenderer: { primaryContents: { sectionListRenderer: { contents: [{ itemSectionRenderer: { contents } }] } } } },
		frameworkUpdates: frameworkUpdates() };
	send(res, 200, page(`${query}`, ytcfg(visitor), { data }), 'text/html; charset=utf-8');
}

function trendingPage(res) {
	const visitor = visitorData(randomId());
	const items = listed().filter(v => !v.live).sort((a, b) => b.views - a.views).map(videoRenderer);
	const data = { responseContext: responseContext('WEB', WEB_VERSION, visitor),
		contents: { twoColumnBrowseResultsRenderer: { tabs: [{ tabRenderer: { title: 'Now', selected: true, content: { sectionListRenderer: { contents: [
			{ itemSectionRenderer: { contents: [{ shelfRenderer: { title: runs('Trending videos'), content: { expandedShelfContentsRenderer: { items } } } }] } }] } } } }] } },
		header: { feedTabbedHeaderRenderer: { title: runs('Trending') } },
		frameworkUpdates: frameworkUpdates() };
	send(res, 200, page('Trending', ytcfg(visitor), { data }), 'text/html; charset=utf-8');
}

// ---- www.youtube.com / youtube.com ----

function findChannel(key) {
	return cat.channels.find(c => c.id === key || c.handle.toLowerCase() === key.toLowerCase());
}

function site(req, res, url, body) {
	const p = url.pathname, q = url.searchParams;
	let m;
	if (req.method === 'POST' && p === '/youtubei/v1/player') return player(res, body);
	if (req.method === 'POST' && p === '/youtubei/v1/browse') return browse(res, body);
	if (p === '/watch') return watchPage(req, res, q.get('v'), q.get('list'));
	if ((m = /^\/(?:shorts|live|embed)\/([\w-]{11})$/.exec(p))) return watchPage(req, res, m[1], q.get('list'));
	if (p === '/playlist') return playlistPage(res, q.get('list'));
	if (p === '/results') return searchPage(res, q.get('search_query') || '', q.get('sp'));
	if (p === '/feed/trending') return trendingPage(res);
	if (p === '/api/timedtext') return timedtext(res, q);
	if (/^\/s\/player\/\w+\/player_ias\.vflset\/en_US\/base\.js$/.test(p)) {
		// The player script only needs to tell the signature timestamp (days since 1970).
		return send(res, 200, `var _yt_player={};(function(g){var cfg={signatureTimestamp:${Math.floor(Date.now() / 86400000)}};g.cfg=cfg;})(_yt_player);`, 'text/javascript');
	}
	if ((m = /^\/(?:@([\w.-]+)|channel\/(UC[\w-]{22})|c\/([\w.-]+)|user\/([\w.-]+))(?:\/(?:videos|featured))?\/?$/.exec(p))) {
		const c = findChannel(decodeURIComponent(m[1] || m[2] || m[3] || m[4]));
		if (c) return channelPage(res, c);
	}
	send(res, 404, '<!DOCTYPE html><html><head><title>404 Not Found</title></head><body>This page isn\'t available.</body></html>', 'text/html; charset=utf-8');
}

// ---- stream.example ----

// Byte ranges come from a Range header (206) or, as the media host also takes them, from a
// range=<first>-<last> query parameter (200 with just those bytes). Paced: the body is written
// PACE_BYTES every 100 ms, as a throttled media server sends it.
function sendFile(req, res, file, type, rangeParam, paced) {
	const size = fs.statSync(file).size;
	let start = 0, end = size - 1, status = 200;
	const headers = { 'Content-Type': type, 'Accept-Ranges': 'bytes', 'Cache-Control': 'private, max-age=21298' };
	const asked = req.headers.range || (rangeParam && `bytes=${rangeParam}`);
	const range = asked && /^bytes=(\d*)-(\d*)$/.exec(asked.trim());
	if (asked) {
		if (range && range[1] === '' && range[2] !== '') start = Math.max(0, size - Number(range[2]));
		else if (range && range[1] !== '') { start = Number(range[1]); if (range[2] !== '') end = Math.min(end, Number(range[2])); }
		if (!range || (range[1] === '' && range[2] === '') || start > end) {
			res.writeHead(416, { 'Content-Range': `bytes */${size}` });
			return res.end();
		}
		if (req.headers.range) {
			status = 206;
			headers['Content-Range'] = `bytes ${start}-${end}/${size}`;
		}
	}
	headers['Content-Length'] = end - start + 1;
	res.writeHead(status, headers);
	if (req.method === 'HEAD') return res.end();
	if (!paced) return fs.createReadStream(file, { start, end }).pipe(res);
	pipeline(fs.createReadStream(file, { start, end, highWaterMark: PACE_BYTES }), async function* (chunks) {
		for await (const chunk of chunks) { yield chunk; await sleep(100); }
	}, res, () => {}); // a client that hangs up ends it
}

const expired = e => !/^\d+$/.test(e || '') || Number(e) < Date.now() / 1000;

function liveVariant(id, itag) {
	const v = videoById(id);
	return v?.live && v.variants.find(x => x.itag === Number(itag)) ? { v, variant: v.variants.find(x => x.itag === Number(itag)) } : null;
}

// Live: segments loop over the generated ones; the clock started LIVE_WINDOW segments before start.
function liveNow(variant) {
	const elapsed = (Date.now() - cat.started) / 1000 + LIVE_WINDOW * SEGMENT_SECONDS;
	const n = variant.segments.length;
	let seq = Math.floor(elapsed / variant.loop) * n, t = Math.floor(elapsed / variant.loop) * variant.loop;
	for (const s of variant.segments) { if (t + s.dur > elapsed) break; t += s.dur; seq++; }
	return seq - 1; // the newest complete segment
}

function masterPlaylist(res, v, e) {
	const lines = ['#EXTM3U', '#EXT-X-INDEPENDENT-SEGMENTS'];
	for (const x of v.variants) {
		lines.push(`#EXT-X-STREAM-INF:BANDWIDTH=${x.bandwidth},CODECS="${x.codecs.replace(', ', ',')}",RESOLUTION=${x.width}x${x.height},FRAME-RATE=${x.fps}`,
			`${MEDIA}/api/manifest/hls_playlist/expire/${e}/id/${v.id}/itag/${x.itag}/source/live/playlist/index.m3u8`);
	}
	send(res, 200, lines.join('\n') + '\n', 'application/vnd.apple.mpegurl');
}

function mediaPlaylist(res, v, variant) {
	const last = liveNow(variant), first = Math.max(0, last - LIVE_WINDOW + 1);
	const lines = ['#EXTM3U', '#EXT-X-VERSION:3', `#EXT-X-TARGETDURATION:${Math.ceil(Math.max(...variant.segments.map(s => s.dur)))}`, `#EXT-X-MEDIA-SEQUENCE:${first}`];
	for (let seq = first; seq <= last; seq++) {
		lines.push(`#EXTINF:${variant.segments[seq % variant.segments.length].dur.toFixed(3)},`,
			`${MEDIA}/videoplayback/id/${v.id}/itag/${variant.itag}/source/live/sq/${seq}/file/seg.ts`);
	}
	send(res, 200, lines.join('\n') + '\n', 'application/vnd.apple.mpegurl', { 'Cache-Control': 'no-cache' });
}

// A live segment: the looped MPEG-TS file with its clock moved on by whole loops (PTS, DTS and
// PCR) and its continuity counters carried on from the segments before it, so that the stream
// reads as one that never stops.
const TS = 188, WRAP = 2 ** 33;
const payloadPackets = buf => {
	const counts = {};
	for (let i = 0; i + TS <= buf.length; i += TS) {
		const pid = ((buf[i + 1] & 0x1f) << 8) | buf[i + 2];
		if (buf[i + 3] & 0x10) counts[pid] = (counts[pid] || 0) + 1;
	}
	return counts;
};
const readTs = (b, i) => ((b[i] >> 1) & 7) * 2 ** 30 + b[i + 1] * 2 ** 22 + (b[i + 2] >> 1) * 2 ** 15 + b[i + 3] * 2 ** 7 + (b[i + 4] >> 1);
function writeTs(b, i, ts) {
	b[i] = (b[i] & 0xf1) | (Math.floor(ts / 2 ** 29) & 0x0e);
	b[i + 1] = Math.floor(ts / 2 ** 22) & 0xff;
	b[i + 2] = ((Math.floor(ts / 2 ** 15) & 0x7f) << 1) | 1;
	b[i + 3] = Math.floor(ts / 2 ** 7) & 0xff;
	b[i + 4] = ((ts & 0x7f) << 1) | 1;
}

function liveSegment(req, res, variant, seq) {
	const n = variant.segments.length, loop = Math.floor(seq / n), k = seq % n;
	const files = variant.files || (variant.files = variant.segments.map(x => fs.readFileSync(x.file)));
	const counts = variant.counts || (variant.counts = files.map(payloadPackets));
	const offset = Math.round(loop * variant.loop * 90000);
	const cc = {};
	counts.forEach((c, j) => {
		for (const pid in c) cc[pid] = (cc[pid] || 0) + c[pid] * loop + (j < k ? c[pid] : 0);
	});
	const b = Buffer.from(files[k]);
	for (let i = 0; i + TS <= b.length; i += TS) {
		const pid = ((b[i + 1] & 0x1f) << 8) | b[i + 2], afc = (b[i + 3] >> 4) & 3;
		if (afc & 1) cc[pid] = (cc[pid] || 0) + 1;
		b[i + 3] = (b[i + 3] & 0xf0) | (((cc[pid] || 0) + 15) % 16);
		let p = i + 4;
		if (afc & 2) {
			if (b[p] > 0 && b[p + 1] & 0x10) { // PCR: 33-bit base, then 6 reserved bits and a 9-bit extension
				const base = b[p + 2] * 2 ** 25 + b[p + 3] * 2 ** 17 + b[p + 4] * 2 ** 9 + b[p + 5] * 2 + (b[p + 6] >> 7);
				const next = (base + offset) % WRAP;
				b.writeUInt32BE(Math.floor(next / 2), p + 2);
				b[p + 6] = ((next % 2) << 7) | (b[p + 6] & 0x7f);
			}
			p += 1 + b[p];
		}
		if ((b[i + 1] & 0x40) && b[p] === 0 && b[p + 1] === 0 && b[p + 2] === 1 && p + 19 <= i + TS) { // a PES header starts here
			const flags = b[p + 7] >> 6;
			if (flags & 2) writeTs(b, p + 9, (readTs(b, p + 9) + offset) % WRAP);
			if (flags === 3) writeTs(b, p + 14, (readTs(b, p + 14) + offset) % WRAP);
		}
	}
	res.writeHead(200, { 'Content-Type': 'video/mp2t', 'Content-Length': b.length });
	res.end(req.method === 'HEAD' ? undefined : b);
}

function streams(req, res, url) {
	const p = url.pathname, q = url.searchParams;
	let m;
	if (p === '/videoplayback') {
		const v = videoById(q.get('id'));
		const s = v?.streams.find(x => x.itag === Number(q.get('itag')) && (x.lang || null) === q.get('lang'));
		if (!s) return send(res, 404, 'no such stream', 'text/plain');
		if (expired(q.get('expire'))) return send(res, 403, 'expired', 'text/plain');
		return sendFile(req, res, s.file, s.mime, q.get('range'), v.paced);
	}
	if ((m = /^\/api\/manifest\/hls_variant\/expire\/(\d+)\/id\/([\w-]{11})\//.exec(p))) {
		const v = videoById(m[2]);
		if (!v?.live) return send(res, 404, 'no such stream', 'text/plain');
		return expired(m[1]) ? send(res, 403, 'expired', 'text/plain') : masterPlaylist(res, v, m[1]);
	}
	if ((m = /^\/api\/manifest\/hls_playlist\/expire\/(\d+)\/id\/([\w-]{11})\/itag\/(\d+)\//.exec(p))) {
		const live = liveVariant(m[2], m[3]);
		if (!live) return send(res, 404, 'no such stream', 'text/plain');
		return expired(m[1]) ? send(res, 403, 'expired', 'text/plain') : mediaPlaylist(res, live.v, live.variant);
	}
	if ((m = /^\/videoplayback\/id\/([\w-]{11})\/itag\/(\d+)\/source\/live\/sq\/(\d+)\//.exec(p))) {
		const live = liveVariant(m[1], m[2]);
		if (!live || Number(m[3]) > liveNow(live.variant)) return send(res, 404, 'no such segment', 'text/plain');
		return liveSegment(req, res, live.variant, Number(m[3]));
	}
	if ((m = /^\/vi\/([\w-]{11})\/(\w+)\.jpg$/.exec(p))) {
		const t = videoById(m[1])?.thumbs.find(x => x.name === m[2]);
		if (t) return sendFile(req, res, t.file, 'image/jpeg');
	}
	if ((m = /^\/ch\/(UC[\w-]{22})\/(avatar\d+|banner)\.jpg$/.exec(p))) {
		const c = cat.channels.find(x => x.id === m[1]);
		if (c && fs.existsSync(`${c.dir}/${m[2]}.jpg`)) return sendFile(req, res, `${c.dir}/${m[2]}.jpg`, 'image/jpeg');
	}
	send(res, 404, 'not found', 'text/plain');
}

// Titles and names the suggestion service completes from.
const suggestionTexts = () => [...listed().map(v => [v.title, v.views]), ...cat.playlists.map(p => [p.title, p.views]), ...cat.channels.map(c => [c.name, c.subscribers])];

module.exports = { init, site, streams, suggestionTexts };

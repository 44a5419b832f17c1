#!/usr/bin/env bash
# Stands in for: the network between the program and the outside web servers it calls by fixed
# host name. Points those names at 127.0.0.1 in /etc/hosts, makes a local CA and a server
# certificate for them, trusts the CA system-wide (update-ca-certificates: .NET on Linux reads
# /etc/ssl/certs), then (re)starts server.js in the background and waits until it answers.
# Run as root: bash stubs/sites/setup.sh   (needs node, openssl, ffmpeg, ca-certificates)
# Log, pid, CA and certificate: $XDG_CACHE_HOME/rennonex-sites (else ~/.cache/rennonex-sites).
set -euo pipefail

here=$(cd "$(dirname "$0")" && pwd)
state=${XDG_CACHE_HOME:-${HOME:-/root}/.cache}/rennonex-sites
names=(www.youtube.com youtube.com stream.example suggestqueries.google.com licensing.example support.example)
mkdir -p "$state"

# 1. Host names -> 127.0.0.1, in one marked block that each run rewrites (written in place:
#    /etc/hosts may be a bind mount).
hosts=$(sed '/# rennonex-sites begin/,/# rennonex-sites end/d' /etc/hosts)
printf '%s\n# rennonex-sites begin\n127.0.0.1 %s\n# rennonex-sites end\n' "$hosts" "${names[*]}" > /etc/hosts

# 2. A local CA (kept between runs) and a server certificate for every name.
cd "$state"
if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt -subj '/CN=Rennonex sites local CA' \
		-addext 'basicConstraints=critical,CA:TRUE' -addext 'keyUsage=critical,keyCertSign,cRLSign' 2>/dev/null
fi
san=$(printf 'DNS:%s,' "${names[@]}")
openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=${names[0]}" 2>/dev/null
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -out server.crt 2>/dev/null \
	-extfile <(printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "${san%,}")

# 3. Trust the CA.
trusted=/usr/local/share/ca-certificates/rennonex-sites-ca.crt
if ! cmp -s ca.crt "$trusted"; then
	install -m 644 ca.crt "$trusted"
	update-ca-certificates >/dev/null 2>&1
fi

# 4. Stop the server an earlier run started, then start it again.
if [ -s server.pid ]; then
	old=$(cat server.pid)
	if grep -qs "sites/server.js" "/proc/$old/cmdline"; then
		kill "$old"
		while kill -0 "$old" 2>/dev/null; do sleep 0.1; done
	fi
fi
RENNONEX_SITES_CERT_DIR="$state" setsid nohup node "$here/server.js" > server.log 2>&1 < /dev/null &
echo $! > server.pid

# 5. Wait until it answers over https with the trusted certificate (the first start makes the
#    media, which takes a while).
for _ in $(seq 1 300); do
	if node --use-openssl-ca -e "require('https').get('https://www.youtube.com/feed/trending',
		r => process.exit(r.statusCode === 200 ? 0 : 1)).on('error', () => process.exit(1))" 2>/dev/null; then
		echo "site stand-ins ready (pid $(cat server.pid), log $state/server.log)"
		exit 0
	fi
	if ! kill -0 "$(cat server.pid)" 2>/dev/null; then
		cat server.log >&2
		echo "site stand-ins failed to start" >&2
		exit 1
	fi
	sleep 1
done
echo "site stand-ins did not answer in time; see $state/server.log" >&2
exit 1

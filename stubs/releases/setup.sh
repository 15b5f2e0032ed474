#!/bin/sh
# Local stand-in for GitHub releases + launcher portal (see releases.py).
#   setup.sh ca                  create CA + server cert (once) and make Mono trust it
#   setup.sh start DIR [PORT]    ca, then run releases.py in the background (default port 8443)
#   setup.sh stop                stop the background releases.py by its pid file
#   setup.sh status
# Then start the launcher with:  http_proxy=http://127.0.0.1:PORT mono "GALLERA PORTS Launcher.exe"
set -eu
HERE=$(cd "$(dirname "$0")" && pwd)
CA="$HERE/ca"
PIDFILE="$CA/releases.pid"
HOSTS="api.github.com github.com objects.githubusercontent.com release-assets.githubusercontent.com github-releases.githubusercontent.com launcher-portal.example portal.example ixnomex.example"

make_ca() {
    mkdir -p "$CA"
    if [ ! -f "$CA/ca.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
            -keyout "$CA/ca.key" -out "$CA/ca.crt" \
            -subj "/CN=Local releases stub CA (not GitHub) $(date +%s%N)" \
            -addext "basicConstraints=critical,CA:TRUE" \
            -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    fi
    SAN=$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done | sed 's/,$//')
    # A certificate made for another host list is made again.
    if [ ! -f "$CA/server.crt" ] || ! grep -qxF "subjectAltName=$SAN" "$CA/server.ext"; then
        openssl req -newkey rsa:2048 -nodes -sha256 -keyout "$CA/server.key" \
            -out "$CA/server.csr" -subj "/CN=api.github.com" 2>/dev/null
        printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
            "$SAN" > "$CA/server.ext"
        openssl x509 -req -in "$CA/server.csr" -CA "$CA/ca.crt" -CAkey "$CA/ca.key" \
            -CAcreateserial -days 825 -sha256 -extfile "$CA/server.ext" -out "$CA/server.crt" 2>/dev/null
    fi
    # Mono (btls/legacy) reads trusted roots from its own stores; add the CA to the
    # current user's store (~/.config/.mono/new-certs/Trust and certs/Trust).
    cert-sync --quiet --user "$CA/ca.crt" >/dev/null 2>&1 || cert-sync --user "$CA/ca.crt"
}

running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }

case "${1:-}" in
ca)
    make_ca ;;
start)
    DIR=${2:?usage: setup.sh start DIR [PORT]}
    PORT=${3:-8443}
    make_ca
    if running; then echo "already running (pid $(cat "$PIDFILE"))"; exit 0; fi
    nohup python3 "$HERE/releases.py" --dir "$DIR" --port "$PORT" --idle "${IDLE:-600}" \
        >"$CA/releases.log" 2>&1 &
    echo $! > "$PIDFILE"
    sleep 1
    if running; then
        echo "started pid $(cat "$PIDFILE"); use: http_proxy=http://127.0.0.1:$PORT (Mono 6.8 ignores https_proxy)"
    else
        cat "$CA/releases.log"; rm -f "$PIDFILE"; exit 1
    fi ;;
stop)
    if running; then kill "$(cat "$PIDFILE")"; echo "stopped pid $(cat "$PIDFILE")"; else echo "not running"; fi
    rm -f "$PIDFILE" ;;
status)
    if running; then echo "running pid $(cat "$PIDFILE")"; else echo "not running"; fi ;;
*)
    sed -n '2,8p' "$0"; exit 2 ;;
esac

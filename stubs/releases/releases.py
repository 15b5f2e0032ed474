# A stand-in for GitHub's release API and download hosts, not the real service.
"""Local HTTPS stand-in for the release API, the download hosts and the portal.

Runs as an HTTP proxy on 127.0.0.1:PORT. A client sends "CONNECT host:443";
for the hosts listed in HOSTS the proxy answers 200, wraps the socket in TLS
(certificate made by setup.sh) and serves HTTP/1.1 itself. Everything comes
from files below DIR:

  DIR/{owner}/{repo}/{tag}/{asset}       -> release lists and downloads
  DIR/launcher-portal.example/updates.json -> /api/launcher/updates
  DIR/{portal host}/{path}               -> other portal files

Python 3 standard library only.
"""
import argparse
import email.utils
import hashlib
import http.server
import json
import os
import re
import socketserver
import ssl
import sys
import threading
import time
import urllib.parse

API = "api.github.com"
WEB = "github.com"
OBJECTS = ("objects.githubusercontent.com", "release-assets.githubusercontent.com",
           "github-releases.githubusercontent.com")
PORTALS = ("launcher-portal.example", "portal.example", "ixnomex.example")
HOSTS = {API, WEB} | set(OBJECTS) | set(PORTALS)
NAME = re.compile(r"^[A-Za-z0-9._-]+$")


class Store:
    """Builds release objects from DIR/{owner}/{repo}/{tag}/{files}."""

    def __init__(self, root):
        self.root = os.path.abspath(root)
        self.sums = {}
        self.lock = threading.Lock()

    def sha256(self, path):
        st = os.stat(path)
        key = (path, st.st_size, st.st_mtime_ns)
        with self.lock:
            if key in self.sums:
                return self.sums[key]
        h = hashlib.sha256()
        with open(path, "rb") as f:
            for block in iter(lambda: f.read(1 << 20), b""):
                h.update(block)
        with self.lock:
            self.sums[key] = h.hexdigest()
        return self.sums[key]

    def repo_dir(self, owner, repo):
        if not (NAME.match(owner) and NAME.match(repo)) or owner.startswith("."):
            return None
        path = os.path.join(self.root, owner, repo)
        return path if os.path.isdir(path) else None

    def asset_path(self, owner, repo, tag, name):
        base = self.repo_dir(owner, repo)
        if base is None or not all(NAME.match(x) and not x.startswith(".") for x in (tag, name)):
            return None
        path = os.path.join(base, tag, name)
        return path if os.path.isfile(path) else None

    @staticmethod
    def tag_key(tag):
        main, _, pre = tag.lstrip("vV").partition("-")
        nums = tuple(int(x) for x in re.findall(r"\d+", main))
        prenums = tuple(int(x) for x in re.findall(r"\d+", pre))
        return (nums, 0 if pre else 1, prenums, tag)

    def tags(self, owner, repo):
        base = self.repo_dir(owner, repo)
        if base is None:
            return []
        names = [t for t in os.listdir(base)
                 if NAME.match(t) and not t.startswith(".") and os.path.isdir(os.path.join(base, t))]
        return sorted(names, key=self.tag_key, reverse=True)

    def release(self, owner, repo, tag):
        folder = os.path.join(self.root, owner, repo, tag)
        when = time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(os.stat(folder).st_mtime))
        rid = int(hashlib.sha1(f"{owner}/{repo}/{tag}".encode()).hexdigest()[:8], 16)
        assets = []
        for i, name in enumerate(sorted(os.listdir(folder))):
            path = os.path.join(folder, name)
            if name.startswith(".") or not NAME.match(name) or not os.path.isfile(path):
                continue
            assets.append({
                "id": rid * 100 + i, "name": name, "label": None, "state": "uploaded",
                "content_type": "application/zip" if name.endswith(".zip") else "application/octet-stream",
                "size": os.path.getsize(path), "digest": "sha256:" + self.sha256(path),
                "created_at": when, "updated_at": when,
                "browser_download_url": f"https://github.com/{owner}/{repo}/releases/download/{tag}/{name}",
            })
        return {
            "id": rid, "tag_name": tag, "name": tag, "draft": False, "prerelease": "-rc" in tag,
            "created_at": when, "published_at": when, "body": "",
            "html_url": f"https://github.com/{owner}/{repo}/releases/tag/{tag}",
            "assets": assets,
        }


class Inner(http.server.BaseHTTPRequestHandler):
    """HTTP/1.1 served inside the TLS tunnel for one CONNECT host."""
    protocol_version = "HTTP/1.1"
    server_version = "releases-stub/1.0"
    timeout = 60

    def __init__(self, sock, addr, server, host):
        self.host = host
        super().__init__(sock, addr, server)

    def log_message(self, fmt, *args):
        if self.server.verbose:
            sys.stderr.write("%s %s\n" % (self.host, fmt % args))

    def send_body(self, code, body, ctype="application/json; charset=utf-8", extra=()):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in extra:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def send_json(self, code, obj):
        self.send_body(code, json.dumps(obj, indent=1).encode())

    def not_found(self):
        if self.host == API:
            self.send_json(404, {"message": "Not Found", "documentation_url": "https://docs.github.com/rest"})
        else:
            self.send_body(404, b"Not Found", "text/plain")

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        self.server.touch()
        header_host = (self.headers.get("Host") or self.host).split(":")[0].lower()
        if header_host != self.host:
            self.send_body(421, b"Misdirected Request", "text/plain")
            return
        url = urllib.parse.urlsplit(self.path)
        parts = [urllib.parse.unquote(p) for p in url.path.split("/") if p]
        query = urllib.parse.parse_qs(url.query)
        store = self.server.store
        if self.host == API:
            self.api(store, parts, query)
        elif self.host == WEB:
            if len(parts) == 6 and parts[2:4] == ["releases", "download"] and store.asset_path(*parts[:2], *parts[4:]):
                loc = "https://%s/releases-stub/%s" % (OBJECTS[0], "/".join(urllib.parse.quote(p) for p in parts[:2] + parts[4:]))
                self.send_body(302, b"", "text/html", [("Location", loc)])
            else:
                self.not_found()
        elif self.host in OBJECTS:
            path = store.asset_path(*parts[1:]) if len(parts) == 5 and parts[0] == "releases-stub" else None
            self.send_file(path) if path else self.not_found()
        else:  # portal hosts
            rel = "updates.json" if url.path == "/api/launcher/updates" and self.host == PORTALS[0] else "/".join(parts)
            base = os.path.join(store.root, self.host)
            path = os.path.abspath(os.path.join(base, rel))
            ok = rel and path.startswith(base + os.sep) and os.path.isfile(path) and ".." not in parts
            self.send_file(path) if ok else self.not_found()

    def api(self, store, parts, query):
        if len(parts) < 4 or parts[0] != "repos" or parts[3] != "releases" or not store.repo_dir(parts[1], parts[2]):
            return self.not_found()
        owner, repo, rest = parts[1], parts[2], parts[4:]
        tags = store.tags(owner, repo)
        if not rest:
            try:
                per_page = max(1, min(100, int(query.get("per_page", ["30"])[0])))
                page = max(1, int(query.get("page", ["1"])[0]))
            except ValueError:
                per_page, page = 30, 1
            chosen = tags[(page - 1) * per_page: page * per_page]
            return self.send_json(200, [store.release(owner, repo, t) for t in chosen])
        if rest == ["latest"]:
            final = [t for t in tags if "-rc" not in t]
            return self.send_json(200, store.release(owner, repo, final[0])) if final else self.not_found()
        if len(rest) == 2 and rest[0] == "tags" and rest[1] in tags:
            return self.send_json(200, store.release(owner, repo, rest[1]))
        self.not_found()

    def send_file(self, path):
        size = os.path.getsize(path)
        start, end, code = 0, size - 1, 200
        rng = self.headers.get("Range")
        if rng:
            m = re.fullmatch(r"\s*bytes=(\d*)-(\d*)\s*", rng)
            if m and (m.group(1) or m.group(2)):
                if m.group(1):
                    start = int(m.group(1))
                    end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
                else:
                    start = max(0, size - int(m.group(2)))
                if start >= size or start > end:
                    return self.send_body(416, b"", "text/plain", [("Content-Range", "bytes */%d" % size)])
                code = 206
        ctype = "application/json" if path.endswith(".json") else "application/octet-stream"
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Last-Modified", email.utils.formatdate(os.path.getmtime(path), usegmt=True))
        if code == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(path, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                block = f.read(min(left, 1 << 16))
                if not block:
                    break
                self.wfile.write(block)
                left -= len(block)
                self.server.touch()


class Proxy(http.server.BaseHTTPRequestHandler):
    """Outer proxy: accepts CONNECT to known hosts, refuses the rest."""
    protocol_version = "HTTP/1.1"
    server_version = "releases-stub-proxy/1.0"
    timeout = 60

    def log_message(self, fmt, *args):
        if self.server.verbose:
            sys.stderr.write("proxy %s\n" % (fmt % args))

    def refuse(self, code=403):
        self.send_response(code)
        self.send_header("Content-Length", "0")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True

    def do_CONNECT(self):
        self.server.touch()
        host, _, port = self.path.rpartition(":")
        host = host.strip("[]").lower()
        if host not in HOSTS or port != "443":
            return self.refuse(403)
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        self.close_connection = True
        try:
            tls = self.server.ctx.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS handshake with %s failed: %s", host, e)
            return
        self.server.active_add(1)
        try:
            Inner(tls, self.client_address, self.server, host)
        except (ssl.SSLError, OSError):
            pass
        finally:
            self.server.active_add(-1)
            try:
                tls.unwrap()
            except (ssl.SSLError, OSError, ValueError):
                pass

    def do_GET(self):
        self.refuse(403)

    do_POST = do_HEAD = do_PUT = do_DELETE = do_GET


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True

    def touch(self):
        self.last = time.monotonic()

    def active_add(self, n):
        with self.count_lock:
            self.active += n
        self.touch()


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--dir", required=True, help="DIR/{owner}/{repo}/{tag}/{assets}")
    ap.add_argument("--port", type=int, default=8443)
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--cert", default=os.path.join(here, "ca", "server.crt"))
    ap.add_argument("--key", default=os.path.join(here, "ca", "server.key"))
    ap.add_argument("--idle", type=float, default=600, help="exit after this many idle seconds (0 = never)")
    ap.add_argument("--verbose", action="store_true")
    args = ap.parse_args()
    if not os.path.isdir(args.dir):
        ap.error("no such folder: " + args.dir)

    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2
    ctx.load_cert_chain(args.cert, args.key)

    srv = Server((args.bind, args.port), Proxy)
    srv.store, srv.ctx, srv.verbose = Store(args.dir), ctx, args.verbose
    srv.active, srv.count_lock = 0, threading.Lock()
    srv.touch()

    def watchdog():
        while True:
            time.sleep(min(5, args.idle))
            if srv.active == 0 and time.monotonic() - srv.last > args.idle:
                sys.stderr.write("idle for %ds, stopping\n" % args.idle)
                srv.shutdown()
                return
    if args.idle > 0:
        threading.Thread(target=watchdog, daemon=True).start()
    sys.stderr.write("releases stub: proxy on %s:%d serving %s\n" % (args.bind, args.port, os.path.abspath(args.dir)))
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()


if __name__ == "__main__":
    main()

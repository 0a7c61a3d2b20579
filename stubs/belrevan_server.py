#!/usr/bin/env python3
"""Stand-in for the servers BraroLix talks to, on one TLS port of this machine (default 443):

- Mochi Account: /api/auth/csrf, register, login (+ /2fa), logout, /api/me, install pairing
  (/api/belrevan/install/link), publish tokens and bug reports. Accounts live in memory. With
  --two-factor every sign-in needs a one-time code, which is printed to this log; "trust this
  device" sets a cookie that skips it next time. The licence always refuses: every account is Lite.
- Relay: regions catalog, health, stream policy, stream registration (checks the publish token),
  stats, telemetry tokens and the telemetry WebSocket (checks each heartbeat's HMAC signature and
  answers with signed HLS segment and clock packets, and a signed pipeline status worked out from
  its ingest's own counters for the key: time since bytes last arrived and bytes over the last
  second; it serves no RTSP, so no readers), and the HLS watch link /<key>/index.m3u8.
- Ingest: an RTMPS publish on the same port (told apart by its first byte) is handed to a local
  ffmpeg listener that writes HLS to <state>/live/<key>/.
- Developer notice: /belrevan/notice.json from <state>/notice.json.

The certificate is made with openssl in <state> on first start; install <state>/cert.pem as a
trusted CA (see the README) so .NET and ffmpeg accept it.
"""
import argparse, base64, hashlib, hmac, json, os, re, secrets, socket, ssl, struct, subprocess, threading, time
from http.server import BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=443)
parser.add_argument("--state", default="/tmp/belrevan-standin")
parser.add_argument("--region", action="append", default=[], help="ID=host, e.g. EU=localhost")
parser.add_argument("--two-factor", action="store_true")
parser.add_argument("--require-account", action="store_true")
parser.add_argument("--plain", action="store_true", help="plain HTTP without TLS, for tests")
args = parser.parse_args()
regions = dict(r.split("=", 1) for r in args.region) or {"EU": "localhost"}
os.makedirs(os.path.join(args.state, "live"), exist_ok=True)
os.makedirs(os.path.join(args.state, "bug-reports"), exist_ok=True)
cert, key_file = os.path.join(args.state, "cert.pem"), os.path.join(args.state, "key.pem")
if not args.plain and not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1", "-addext", "basicConstraints=critical,CA:TRUE",
                    "-keyout", key_file, "-out", cert], check=True, capture_output=True)

SECRET = secrets.token_bytes(32)
lock = threading.Lock()
accounts = {}          # email -> {id, displayName, email, password, installs}
sessions = {}          # auth cookie -> email
pending_2fa = {}       # pending cookie -> (email, code)
trusted = {}           # device cookie -> email
csrf_tokens = set()
installs = {}          # installId -> account id
telemetry_tokens = {}  # stream key -> token
live = set()           # stream keys being published
ingest_seen = {}       # stream key -> [(time, bytes)] received by the ingest over the last second


STORE = os.path.join(args.state, "accounts.json")
if os.path.exists(STORE):
    with open(STORE) as f:
        saved = json.load(f)
    accounts, sessions, trusted, installs = saved["accounts"], saved["sessions"], saved["trusted"], saved["installs"]


def save():
    """Keeps accounts, sign-ins, trusted devices and pairings across restarts of the stand-in."""
    with lock, open(STORE, "w") as f:
        json.dump({"accounts": accounts, "sessions": sessions, "trusted": trusted, "installs": installs}, f)


def log(*parts):
    print(time.strftime("%H:%M:%S"), *parts, flush=True)


def publish_token(key, expires):
    sig = base64.urlsafe_b64encode(hmac.new(SECRET, f"{key}.{expires}".encode(), hashlib.sha256).digest()).decode().rstrip("=")
    return f"v1.{key}.{expires}.{sig}"


def publish_token_valid(token, key):
    parts = (token or "").split(".")
    return len(parts) == 4 and parts[1] == key and parts[2].isdigit() and int(parts[2]) > time.time() \
        and hmac.compare_digest(publish_token(key, int(parts[2])), token)


def sign(token, payload):
    return hmac.new(token.encode(), payload.encode(), hashlib.sha256).hexdigest()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def setup(self):
        self.connection = self.request
        self.rfile, self.wfile = self.server_rfile, self.connection.makefile("wb")

    def log_message(self, fmt, *a):
        log(self.command, self.path.split("?")[0], fmt % a if "code" in fmt else "")

    def cookies(self):
        return dict(c.strip().split("=", 1) for c in (self.headers.get("Cookie") or "").split(";") if "=" in c)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            raw = b""
            while (size := int(self.rfile.readline().strip() or b"0", 16)) > 0:
                raw += self.rfile.read(size + 2)[:size]
            self.rfile.readline()
        else:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            return json.loads(raw or b"{}")
        except ValueError:
            return {}

    def reply(self, status, payload=None, cookies=(), content_type="application/json", raw=None):
        data = raw if raw is not None else json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for c in cookies:
            self.send_header("Set-Cookie", c)
        self.end_headers()
        self.wfile.write(data)
        self.wfile.flush()

    def account(self):
        with lock:
            return accounts.get(sessions.get(self.cookies().get("mochi_auth", "")))

    def csrf_ok(self):
        with lock:
            token = self.headers.get("RequestVerificationToken", "")
            if token in csrf_tokens:
                csrf_tokens.discard(token)
                return True
        return False

    def do_GET(self):
        url = urlparse(self.path)
        host = (self.headers.get("Host") or "").split(":")[0]
        if url.path == "/telemetry" and self.headers.get("Upgrade", "").lower() == "websocket":
            return Telemetry(self, parse_qs(url.query)).run()
        if url.path == "/api/auth/csrf":
            token = secrets.token_urlsafe(16)
            with lock:
                csrf_tokens.add(token)
            return self.reply(200, {"token": token})
        if url.path == "/api/me":
            a = self.account()
            if not a:
                return self.reply(401, {"authenticated": False})
            return self.reply(200, {"authenticated": True, "accountId": a["id"], "displayName": a["displayName"],
                                    "email": a["email"], "tier": "Lite", "verified": False, "suspended": False})
        if url.path == "/belrevan/v1/regions.json":
            return self.reply(200, {"schema": 1, "revision": 1, "regions": [
                {"id": rid, "name": rid, "ingestHost": h, "watchHost": h} for rid, h in regions.items()]})
        if url.path == "/belrevan/v1/health":
            rid = next((rid for rid, h in regions.items() if h == host), None)
            return self.reply(200, {"schema": 1, "region": rid, "ready": True}) if rid else self.reply(404, {})
        if url.path == "/belrevan/v1/stream-policy":
            return self.reply(200, {"requireAccount": args.require_account})
        if url.path == "/telemetry/stats":
            return self.reply(200, {"activeStreams": len(live)})
        if url.path == "/belrevan/notice.json":
            path = os.path.join(args.state, "notice.json")
            if not os.path.exists(path):
                return self.reply(200, {"enabled": False})
            with open(path, "rb") as f:
                return self.reply(200, raw=f.read())
        m = re.fullmatch(r"/([0-9a-f]{32})/([\w.-]+\.(m3u8|m4s|mp4))", url.path)
        if m and os.path.exists(os.path.join(args.state, "live", m[1], m[2])):
            with open(os.path.join(args.state, "live", m[1], m[2]), "rb") as f:
                return self.reply(200, raw=f.read(), content_type="application/vnd.apple.mpegurl" if m[3] == "m3u8" else "video/mp4")
        self.reply(404, {"error": "not_found"})

    def do_POST(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        data = self.body()
        if url.path.startswith("/api/auth/") or url.path == "/api/belrevan/install/link":
            if not self.csrf_ok():
                return self.reply(400, {"ok": False, "error": "The request verification token is missing or used."})
        if url.path == "/api/auth/register":
            email = (data.get("email") or "").strip().lower()
            if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email) or len(data.get("password") or "") < 8:
                return self.reply(400, {"ok": False, "error": "Enter a valid email and a password of at least 8 characters."})
            with lock:
                if email in accounts:
                    return self.reply(409, {"ok": False, "error": "An account with this email already exists."})
                accounts[email] = {"id": "acct_" + secrets.token_hex(6), "email": email, "password": data["password"],
                                   "displayName": (data.get("displayName") or "").strip() or "Mochi"}
            save()
            log("registered", email)
            return self.reply(200, {"ok": True})
        if url.path == "/api/auth/login":
            email = (data.get("email") or "").strip().lower()
            with lock:
                a = accounts.get(email)
            if not a or not hmac.compare_digest(a["password"], data.get("password") or ""):
                return self.reply(401, {"ok": False, "error": "Email or password is incorrect."})
            if args.two_factor and trusted.get(self.cookies().get("mochi_device", "")) != email:
                pending, code = secrets.token_urlsafe(16), f"{secrets.randbelow(10**6):06d}"
                with lock:
                    pending_2fa[pending] = (email, code)
                log(f"two-factor code for {email}: {code}")
                return self.reply(200, {"ok": False, "requiresTwoFactor": True}, [f"mochi_2fa={pending}; Path=/api/auth/login; HttpOnly"])
            return self.signed_in(email)
        if url.path == "/api/auth/login/2fa":
            with lock:
                email, code = pending_2fa.get(self.cookies().get("mochi_2fa", ""), (None, None))
            if not email or not hmac.compare_digest(code, (data.get("code") or "").strip()):
                return self.reply(401, {"ok": False, "error": "That code is not correct."})
            with lock:
                pending_2fa.pop(self.cookies()["mochi_2fa"], None)
            extra = []
            if data.get("rememberMachine"):
                device = secrets.token_urlsafe(16)
                with lock:
                    trusted[device] = email
                extra.append(f"mochi_device={device}; Path=/; Max-Age=2592000; HttpOnly")
            save()
            return self.signed_in(email, extra)
        if url.path == "/api/auth/logout":
            with lock:
                sessions.pop(self.cookies().get("mochi_auth", ""), None)
            save()
            return self.reply(200, {"ok": True}, ["mochi_auth=; Path=/; Max-Age=0"])
        if url.path == "/api/belrevan/install/link":
            a, install = self.account(), data.get("installId") or ""
            if not a:
                return self.reply(401, {"ok": False, "error": "sign_in_required"})
            with lock:
                owner = installs.setdefault(install, a["id"])
            save()
            if owner != a["id"]:
                return self.reply(409, {"ok": False, "error": "install_already_linked"})
            return self.reply(200, {"ok": True, "installId": install, "accountId": a["id"]})
        if url.path == "/api/belrevan/publish-token":
            key = data.get("streamKey") or ""
            if not self.account():
                return self.reply(401, {"ok": False, "error": "sign_in_required"})
            if not re.fullmatch(r"[0-9a-f]{32}", key):
                return self.reply(400, {"ok": False, "error": "bad_stream_key"})
            expires = int(time.time()) + 3600
            return self.reply(200, {"ok": True, "token": publish_token(key, expires),
                                    "expiresUtc": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(expires))})
        if url.path == "/api/belrevan/bug-report":
            message = (data.get("Message") or data.get("message") or "").strip()
            if data.get("Website") or len(message) < 15:
                return self.reply(400, {"ok": False, "error": "Describe the issue in at least 15 characters."})
            path = os.path.join(args.state, "bug-reports", f"{int(time.time() * 1000)}.json")
            with open(path, "w") as f:
                json.dump(data, f)
            log("bug report saved to", path)
            return self.reply(200, {"ok": True})
        if url.path == "/stream/register":
            key, token = query.get("id", ""), query.get("publish_token")
            if not re.fullmatch(r"[0-9a-f]{32}", key) or (token and not publish_token_valid(token, key)):
                return self.reply(403, {"ok": False, "error": "publish_token_invalid"})
            return self.reply(200, {"ok": True})
        if url.path == "/telemetry/token":
            token = secrets.token_hex(16)
            with lock:
                telemetry_tokens[query.get("key", "")] = token
            return self.reply(200, {"token": token})
        self.reply(404, {"error": "not_found"})

    def signed_in(self, email, extra=()):
        cookie = secrets.token_urlsafe(24)
        with lock:
            sessions[cookie] = email
        save()
        return self.reply(200, {"ok": True}, [f"mochi_auth={cookie}; Path=/; Max-Age=2592000; HttpOnly", *extra])


class Telemetry:
    """The relay's telemetry WebSocket: checks heartbeats and tells the client of each HLS segment."""

    def __init__(self, http, query):
        self.http, self.key = http, query.get("key", [""])[0]
        self.token = telemetry_tokens.get(self.key)
        self.ok = self.token is not None and hmac.compare_digest(self.token, query.get("token", [""])[0])
        self.sent = self.pipeline_sent = 0

    def send(self, payload):
        data = json.dumps(payload).encode()
        header = bytes([0x81]) + (bytes([len(data)]) if len(data) < 126 else bytes([126]) + struct.pack(">H", len(data)))
        self.http.wfile.write(header + data)
        self.http.wfile.flush()

    def frame(self):
        head = self.http.rfile.read(2)
        if len(head) < 2:
            return None
        length = head[1] & 0x7F
        if length == 126:
            length = struct.unpack(">H", self.http.rfile.read(2))[0]
        elif length == 127:
            length = struct.unpack(">Q", self.http.rfile.read(8))[0]
        mask = self.http.rfile.read(4)
        data = bytes(b ^ mask[i % 4] for i, b in enumerate(self.http.rfile.read(length)))
        return None if head[0] & 0x0F == 8 else data

    def run(self):
        accept = base64.b64encode(hashlib.sha1((self.http.headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest())
        if not self.ok:
            return self.http.reply(401, {"error": "telemetry_token_invalid"})
        self.http.send_response(101)
        self.http.send_header("Upgrade", "websocket")
        self.http.send_header("Connection", "Upgrade")
        self.http.send_header("Sec-WebSocket-Accept", accept.decode())
        self.http.end_headers()
        self.http.wfile.flush()
        self.http.close_connection = True
        self.send({"type": "hello"})
        while (data := self.frame()) is not None:
            try:
                msg = json.loads(data)
            except ValueError:
                continue
            now = int(time.time() * 1000)
            if msg.get("type") == "clock_sync":
                nonce, t1 = msg.get("nonce", ""), int(msg.get("t1", 0))
                self.send({"type": "clock_sync_reply", "key": self.key, "nonce": nonce, "t1": t1, "t2": now, "t3": now,
                           "sig": sign(self.token, f"clock|{self.key}|{nonce}|{t1}|{now}|{now}")})
            elif msg.get("type") == "heartbeat":
                payload = f"{msg.get('key')}|{msg.get('seq')}|{msg.get('localMediaMs')}|{msg.get('clientSendMs')}"
                if msg.get("key") != self.key or not hmac.compare_digest(sign(self.token, payload), msg.get("sig", "")):
                    log("telemetry: heartbeat with a bad signature refused")
                    continue
                self.segments(now)
                self.pipeline(now)
            elif msg.get("type") == "client_info":
                log("telemetry client:", msg.get("appVersion"), msg.get("tier"), msg.get("mode"), msg.get("encoder"))

    def segments(self, now):
        try:
            with open(os.path.join(args.state, "live", self.key, "index.m3u8")) as f:
                playlist = f.read()
            lengths = [float(x) for x in re.findall(r"#EXTINF:([\d.]+)", playlist)]
            first = int(re.search(r"#EXT-X-MEDIA-SEQUENCE:(\d+)", playlist)[1])
        except (OSError, TypeError):
            return
        while self.sent < first + len(lengths):
            self.sent = max(self.sent + 1, first + 1)
            end = int(sum(lengths[: self.sent - first]) * 1000)
            self.send({"type": "hls_segment_ready", "key": self.key, "seq": self.sent, "mediaEndMs": end, "serverTimeMs": now,
                       "serverReadyDelayMs": 0, "sig": sign(self.token, f"{self.key}|{self.sent}|{end}|{now}|0")})

    def pipeline(self, now):
        with lock:
            seen = list(ingest_seen.get(self.key, ()))
        if not seen:
            return
        self.pipeline_sent += 1
        status = {"seq": self.pipeline_sent, "serverTimeMs": now, "ingestAgeMs": now - int(seen[-1][0] * 1000), "rtspAgeMs": -1,
                  "ingestBps": sum(n for t, n in seen if t * 1000 >= now - 1000), "rtspPps": 0, "readers": 0}
        self.send({"type": "pipeline_status", "key": self.key, **status,
                   "sig": sign(self.token, "|".join(map(str, ["pipeline", self.key, *status.values()])))})


def ingest(conn, first):
    """Hands the RTMP connection to a local ffmpeg listener that writes HLS, and names its folder
    after the stream key once the connect command shows it; a bad publish token ends it."""
    out = os.path.join(args.state, "live", f".ingest-{secrets.token_hex(4)}")
    os.makedirs(out)
    with socket.socket() as probe:
        probe.bind(("127.0.0.1", 0))
        port = probe.getsockname()[1]
    ffmpeg = subprocess.Popen(["ffmpeg", "-hide_banner", "-loglevel", "error", "-y", "-f", "flv", "-listen", "1", "-i",
                               f"rtmp://127.0.0.1:{port}/live", "-c", "copy", "-f", "hls", "-hls_time", "2",
                               "-hls_list_size", "6", "-hls_segment_type", "fmp4", os.path.join(out, "index.m3u8")])
    for _ in range(50):
        try:
            local = socket.create_connection(("127.0.0.1", port))
            break
        except OSError:
            time.sleep(0.1)
    else:
        ffmpeg.kill()
        return conn.close()

    def back():
        try:
            while chunk := local.recv(65536):
                conn.sendall(chunk)
        except OSError:
            pass
    threading.Thread(target=back, daemon=True).start()
    seen, key, chunk = b"", None, first
    try:
        while chunk:
            if key is None and len(seen) < 1 << 16:
                seen += chunk
                # The AMF string may be split by one-byte chunk headers (0xC3), which are skipped.
                if (m := re.search(rb"\x00\x03app\x02(..)", seen[3073:], re.S)) and \
                        len(app := bytes(b for b in seen[3073 + m.end():] if b != 0xC3)) >= struct.unpack(">H", m[1])[0]:
                    app = app[:struct.unpack(">H", m[1])[0]].decode(errors="replace")
                    key, _, query = app.partition("?")
                    token = parse_qs(query).get("publish_token", [None])[0]
                    if not re.fullmatch(r"[0-9a-f]{32}", key) or (token and not publish_token_valid(token, key)):
                        log("ingest refused for", key)
                        break
                    link = os.path.join(args.state, "live", key)
                    if os.path.islink(link):
                        os.remove(link)
                    os.symlink(out, link)
                    live.add(key)
                    log("ingest started for", key)
            if key is not None:
                with lock:
                    seen = ingest_seen.setdefault(key, [])
                    seen.append((now := time.time(), len(chunk)))
                    while seen[0][0] < now - 1:
                        del seen[0]
            local.sendall(chunk)
            chunk = conn.recv(65536)
    except OSError:
        pass
    live.discard(key)
    for s in (local, conn):
        s.close()
    try:
        ffmpeg.wait(timeout=10)
    except subprocess.TimeoutExpired:
        ffmpeg.kill()
    log("ingest ended for", key)


class Reader:
    """A file over the TLS socket that first gives back the bytes already read."""

    def __init__(self, conn, first):
        self.conn, self.buffer = conn, first

    def _fill(self, n):
        while len(self.buffer) < n and (chunk := self.conn.recv(65536)):
            self.buffer += chunk

    def read(self, n):
        self._fill(n)
        out, self.buffer = self.buffer[:n], self.buffer[n:]
        return out

    def close(self):
        pass

    def readline(self, limit=65537):
        while b"\n" not in self.buffer and len(self.buffer) < limit and (chunk := self.conn.recv(65536)):
            self.buffer += chunk
        end = self.buffer.find(b"\n") + 1 or len(self.buffer)
        out, self.buffer = self.buffer[:end], self.buffer[end:]
        return out


def serve(raw, address, context):
    try:
        conn = raw if context is None else context.wrap_socket(raw, server_side=True)
        first = conn.recv(65536)
        if first[:1] == b"\x03":
            return ingest(conn, first)
        handler = Handler.__new__(Handler)
        handler.server_rfile = Reader(conn, first)
        Handler.__init__(handler, conn, address, None)
    except (OSError, ssl.SSLError):
        pass
    finally:
        raw.close()


def main():
    context = None if args.plain else ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    if context:
        context.load_cert_chain(cert, key_file)
    listener = socket.create_server(("0.0.0.0", args.port), reuse_port=True)
    log(f"belrevan stand-in on port {args.port}, regions {regions}, state in {args.state}")
    while True:
        raw, address = listener.accept()
        threading.Thread(target=serve, args=(raw, address, context), daemon=True).start()


main()

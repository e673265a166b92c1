#!/usr/bin/env python3
"""Stand-in for the maker's servers (account service, subscription keys, updates, the web app)
and for the VPN nodes, all on loopback.

It listens as an HTTP proxy that accepts CONNECT for the maker's hosts (any port) and terminates
TLS with a certificate from a local CA made on the first start in --dir (not committed; trust it
with `cert-sync --user <dir>/ca.pem`). The app reaches it through its system route (https_proxy).
It runs two VLESS servers with Debian's v2ray on loopback; they send the probe address
(www.gstatic.com) to this program, which answers 204.

The account service is a plain stand-in (sign-in services are not rebuilt): one account per
install secret, always active. Update manifests are signed with this program's own key, never
the publisher's, so the app refuses them.

Usage: servers.py --dir DIR [--port N]   (prints one JSON line with its ports when ready)
Files in DIR it reads while running: app-down (the web app refuses connections while it exists),
names (one server name a line: the names the keys give).
"""
import argparse, base64, hashlib, http.server, json, os, secrets, socket, ssl, subprocess, sys, threading, uuid

HOSTS = {"api-host.example", "node-one.example", "node-two.example", "updates.example", "vpnapp.example",
         "www.gstatic.com"}
KEY_HOSTS = {"api-host.example", "node-one.example", "node-two.example"}
VERSION = "99.0.0"
DEMO_KEY = "demo"


def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


def make_pki(d):
    """A local CA, one certificate for every stand-in host, and an update signing key."""
    if os.path.exists(os.path.join(d, "server.pem")):
        return
    j = lambda n: os.path.join(d, n)
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", j("ca.key"), "-out", j("ca.pem"),
            "-days", "3650", "-subj", "/CN=DalreLix stand-in CA " + secrets.token_hex(4))  # Mono's store files CAs by subject
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", j("server.key"), "-out", j("server.csr"),
            "-subj", "/CN=api-host.example")
    with open(j("san.cnf"), "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + h for h in sorted(HOSTS)) + "\n")
    openssl("x509", "-req", "-in", j("server.csr"), "-CA", j("ca.pem"), "-CAkey", j("ca.key"),
            "-CAcreateserial", "-out", j("server.pem"), "-days", "3650", "-extfile", j("san.cnf"))
    openssl("ecparam", "-name", "prime256v1", "-genkey", "-noout", "-out", j("update.key"))


class Stand:
    def __init__(self, d):
        self.dir = d
        self.accounts = {}      # token -> account
        self.by_secret = {}     # install secret -> token
        self.lock = threading.Lock()
        self.ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        self.ctx.load_cert_chain(os.path.join(d, "server.pem"), os.path.join(d, "server.key"))
        self.setup = b"MZ DalreLix setup stand-in\n" * 64
        sha = hashlib.sha256(self.setup).hexdigest()
        signed = f"DalreLix-Windows|{VERSION}|{sha}".encode()
        sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(d, "update.key")],
                             input=signed, capture_output=True, check=True).stdout
        self.manifest = {"version": VERSION, "sha256": sha, "size": len(self.setup),
                         "sig": base64.b64encode(sig).decode()}
        self.tls_port = free_port()
        self.node_ports = [free_port(), free_port()]
        self.node_id = str(uuid.uuid4())
        self.nodes = []

    def names(self):
        try:
            with open(os.path.join(self.dir, "names"), encoding="utf-8") as f:
                got = [l.strip() for l in f if l.strip()]
            if len(got) >= 2:
                return got[:2]
        except OSError:
            pass
        return ["Node One", "Node Two"]

    def key_list(self):
        links = [f"vless://{self.node_id}@localhost:{p}?type=tcp&security=none&encryption=none#"
                 + n.replace(" ", "%20") for p, n in zip(self.node_ports, self.names())]
        return base64.b64encode("\n".join(links).encode()).decode()

    def start_nodes(self):
        for i, p in enumerate(self.node_ports):
            cfg = {
                "log": {"loglevel": "warning"},
                "inbounds": [{"listen": a, "port": p, "protocol": "vless",
                              "settings": {"clients": [{"id": self.node_id}], "decryption": "none"}}
                             for a in ("127.0.0.1", "::1")],
                "outbounds": [{"protocol": "freedom", "tag": "direct"},
                              {"protocol": "freedom", "tag": "probe",
                               "settings": {"redirect": f"127.0.0.1:{self.tls_port}"}}],
                "routing": {"rules": [{"type": "field", "domain": ["full:www.gstatic.com"], "outboundTag": "probe"}]},
            }
            path = os.path.join(self.dir, f"node{i}.json")
            with open(path, "w") as f:
                json.dump(cfg, f)
            self.nodes.append(subprocess.Popen(["v2ray", "-config", path], stdout=subprocess.DEVNULL,
                                               stderr=subprocess.DEVNULL))

    def app_down(self):
        return os.path.exists(os.path.join(self.dir, "app-down"))

    def account(self, token):
        with self.lock:
            return self.accounts.get(token)

    def status(self, acc):
        return {"state": "active", "link": f"https://node-one.example/sub/{acc['key']}", "app_only": True}

    def device(self, body):
        secret = str(body.get("secret") or "")
        if len(secret) < 16:
            return 400, {"ok": False, "error": "bad secret"}
        with self.lock:
            new = secret not in self.by_secret
            if new:
                token = secrets.token_urlsafe(24)
                self.by_secret[secret] = token
                self.accounts[token] = {"key": secrets.token_hex(8), "code": str(secrets.randbelow(900000) + 100000)}
            else:
                # A new sign-in renews the token of the same account.
                old = self.by_secret[secret]
                token = secrets.token_urlsafe(24)
                self.accounts[token] = self.accounts.pop(old)
                self.by_secret[secret] = token
            acc = self.accounts[token]
        return 200, {"ok": True, "token": token, "code": acc["code"], "new": new, "status": self.status(acc)}

    def known_key(self, key):
        with self.lock:
            return key == DEMO_KEY or any(a["key"] == key for a in self.accounts.values())


def app_handler(stand):
    class App(http.server.BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            sys.stderr.write("stand-in: " + (fmt % args) + "\n")

        def reply(self, code, body=b"", ctype="application/json"):
            if isinstance(body, (dict, list)):
                body = json.dumps(body).encode()
            elif isinstance(body, str):
                body = body.encode()
            self.send_response(code)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def host(self):
            return (self.headers.get("Host") or "").split(":")[0].lower()

        def do_GET(self):
            host, path = self.host(), self.path.split("?")[0]
            if host == "www.gstatic.com" and path == "/generate_204":
                return self.reply(204)
            if host in KEY_HOSTS and path.startswith("/sub/"):
                if stand.known_key(path[5:]):
                    return self.reply(200, stand.key_list(), "text/plain")
                return self.reply(404, "unknown key", "text/plain")
            if host == "updates.example" and path == "/app/dl/win.json":
                return self.reply(200, stand.manifest)
            if host == "updates.example" and path == "/app/dl/DalreLix-Setup.exe":
                return self.reply(200, stand.setup, "application/octet-stream")
            if host == "vpnapp.example" and stand.app_down():
                self.close_connection = True   # a kept-alive tunnel breaks too
                return
            if host == "vpnapp.example" and path.startswith("/app/"):
                return self.reply(200, "<!DOCTYPE html><html><body><h1>DalreLix</h1>"
                                       "<p>Web app stand-in</p></body></html>", "text/html; charset=utf-8")
            self.reply(404, {"error": "not found"})

        def do_POST(self):
            n = int(self.headers.get("Content-Length") or 0)
            try:
                body = json.loads(self.rfile.read(n) or b"{}")
            except ValueError:
                body = {}
            if self.host() != "api-host.example" or not self.path.startswith("/api/v1/"):
                return self.reply(404, {"error": "not found"})
            method = self.path[len("/api/v1/"):]
            if method == "device":
                return self.reply(*stand.device(body))
            auth = self.headers.get("Authorization") or ""
            acc = stand.account(auth[7:]) if auth.startswith("Bearer ") else None
            if acc is None:
                return self.reply(401, {"ok": False, "error": "unauthorized"})
            if method == "status":
                return self.reply(200, {"ok": True, "status": stand.status(acc)})
            if method == "link":
                code = str(secrets.randbelow(900000) + 100000)
                return self.reply(200, {"ok": True, "code": code,
                                        "url": f"tg://resolve?domain=DalreLixBot&start=link_{code}"})
            self.reply(404, {"error": "not found"})

    return App


def proxy_handler(stand, App):
    class Proxy(http.server.BaseHTTPRequestHandler):
        def log_message(self, fmt, *args):
            sys.stderr.write("stand-in proxy: " + (fmt % args) + "\n")

        def do_CONNECT(self):
            host = self.path.rsplit(":", 1)[0].lower()
            if host not in HOSTS:
                return self.send_error(403, "not a stand-in host")
            if host == "vpnapp.example" and stand.app_down():
                return self.send_error(502, "web app down")
            self.send_response(200, "Connection established")
            self.end_headers()
            self.close_connection = True
            try:
                conn = stand.ctx.wrap_socket(self.connection, server_side=True)
                App(conn, self.client_address, self.server)
            except (ssl.SSLError, OSError) as e:
                sys.stderr.write(f"stand-in proxy: {host}: {e}\n")

    return Proxy


class TlsServer(http.server.ThreadingHTTPServer):
    ctx = None

    def get_request(self):
        s, a = super().get_request()
        return self.ctx.wrap_socket(s, server_side=True, do_handshake_on_connect=False), a


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--dir", required=True)
    ap.add_argument("--port", type=int, default=0)
    a = ap.parse_args()
    os.makedirs(a.dir, exist_ok=True)
    make_pki(a.dir)
    stand = Stand(a.dir)
    App = app_handler(stand)
    http.server.ThreadingHTTPServer.daemon_threads = True
    proxy = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), proxy_handler(stand, App))
    TlsServer.ctx = stand.ctx
    tls = TlsServer(("127.0.0.1", stand.tls_port), App)
    stand.start_nodes()
    threading.Thread(target=tls.serve_forever, daemon=True).start()
    print(json.dumps({"proxy": proxy.server_address[1], "tls": stand.tls_port, "nodes": stand.node_ports,
                      "ca": os.path.join(a.dir, "ca.pem"), "key": f"https://node-one.example/sub/{DEMO_KEY}"}),
          flush=True)
    try:
        proxy.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        for p in stand.nodes:
            p.terminate()


if __name__ == "__main__":
    import signal
    signal.signal(signal.SIGTERM, lambda *_: (_ for _ in ()).throw(KeyboardInterrupt()))
    main()

#!/usr/bin/env python3
"""Stand-in for the launcher's download host: serves DIR over HTTPS on 127.0.0.1, port PORT
(default 8443). Usage: feed-server.py DIR [PORT]. On first use it makes a self-signed certificate
for localhost and launcher-feed.example with openssl, kept outside git, and trusts it for Mono
with cert-sync --user."""
import functools, http.server, os, ssl, subprocess, sys

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
home = os.path.join(os.environ.get("XDG_CACHE_HOME") or os.path.expanduser("~/.cache"), "fun-gun-feed-server")
cert, key = os.path.join(home, "cert.pem"), os.path.join(home, "key.pem")
if not os.path.exists(cert):
    os.makedirs(home, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost,DNS:launcher-feed.example", "-keyout", key, "-out", cert + ".new"],
                   check=True, stderr=subprocess.DEVNULL)
    subprocess.run(["cert-sync", "--user", cert + ".new"], check=True, stdout=sys.stderr)
    os.rename(cert + ".new", cert)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"serving {folder} at https://localhost:{port}/", flush=True)
server.serve_forever()

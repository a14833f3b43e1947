"""Stand-in for the station's now-playing HTTPS API, on this machine only.

Serves HTTPS on 127.0.0.1 with a self-signed certificate for localhost that openssl makes at
start. A POST to /api/station/<id>/playing answers 200 and appends the request path and the JSON
body, one line each, to the record file (and prints them).

Usage: python3 nowplaying_api.py PORT FOLDER   (FOLDER gets cert.pem, key.pem and nowplaying.log)
"""
import http.server
import os
import re
import ssl
import subprocess
import sys

port, folder = int(sys.argv[1]), sys.argv[2]
cert, key, record = (os.path.join(folder, name) for name in ("cert.pem", "key.pem", "nowplaying.log"))
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                "-keyout", key, "-out", cert, "-subj", "/CN=localhost",
                "-addext", "subjectAltName=DNS:localhost"], check=True, capture_output=True)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        if not re.fullmatch(r"/api/station/[^/]+/playing", self.path):
            self.send_error(404)
            return
        with open(record, "a", encoding="utf-8") as out:
            out.write(self.path + "\n" + body.replace("\n", " ") + "\n")
        print(self.path, body, flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(b'{"ok":true}')


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

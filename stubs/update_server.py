#!/usr/bin/env python3
"""Stand-in for EVRINOR PC's update server (https://updates.example).

Usage: update_server.py SETUP_FILE VERSION [--port 443] [--notes TEXT]. At start it makes a
self-signed certificate for updates.example in the current folder (updates.example.crt and .key)
unless one is there already, then serves over HTTPS on the loopback port: /releases/latest.json, the manifest computed from the
setup file (schema 1; windows: version, url, sha256, bytes, notes), and /downloads/<its name>,
the file itself."""
import argparse, hashlib, http.server, json, os, ssl, subprocess

args = argparse.ArgumentParser()
args.add_argument("setup")
args.add_argument("version")
args.add_argument("--port", type=int, default=443)
args.add_argument("--notes", default="")
args = args.parse_args()

name = os.path.basename(args.setup)


def manifest():
    data = open(args.setup, "rb").read()
    return {"schema": 1, "windows": {"version": args.version, "url": "https://updates.example/downloads/" + name,
                                     "sha256": hashlib.sha256(data).hexdigest(), "bytes": len(data), "notes": args.notes}}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/releases/latest.json":
            self.reply(json.dumps(manifest(), ensure_ascii=False).encode(), "application/json")
        elif self.path == "/downloads/" + name:
            self.reply(open(args.setup, "rb").read(), "application/octet-stream")
        else:
            self.send_error(404)

    def reply(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if not os.path.exists("updates.example.crt"):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=updates.example",
                    "-addext", "subjectAltName=DNS:updates.example", "-keyout", "updates.example.key", "-out", "updates.example.crt"],
                   check=True, stderr=subprocess.DEVNULL)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("updates.example.crt", "updates.example.key")
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("update server: https://updates.example:%d/releases/latest.json, version %s, certificate %s" % (args.port, args.version, os.path.abspath("updates.example.crt")), flush=True)
server.serve_forever()

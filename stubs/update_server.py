#!/usr/bin/env python3
"""Stand-in for the update server that RenraDor asks for a manifest and a package.

Zips the folder given with --package into memory and serves
  /update/manifest.json  {"version", "notes", "url", "sha256", "size"} computed from that zip
  /update/package.zip    the zip itself (with --broken, the bytes are altered after hashing)
on 127.0.0.1:<port>.
"""
import argparse, hashlib, io, json, os, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--package", required=True)
parser.add_argument("--version", default="99.0.0")
parser.add_argument("--notes", default="Stand-in update")
parser.add_argument("--broken", action="store_true")
args = parser.parse_args()

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w") as archive:
    for folder, _, names in os.walk(args.package):
        for name in names:
            path = os.path.join(folder, name)
            archive.write(path, os.path.relpath(path, args.package))
package = buffer.getvalue()
manifest = {"version": args.version, "notes": args.notes,
            "url": f"http://127.0.0.1:{args.port}/update/package.zip",
            "sha256": hashlib.sha256(package).hexdigest(), "size": len(package)}
if args.broken:
    package = bytes([package[0] ^ 0xFF]) + package[1:]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/update/manifest.json":
            body, kind = json.dumps(manifest).encode(), "application/json"
        elif self.path == "/update/package.zip":
            body, kind = package, "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"update stand-in on port {args.port}", flush=True)
server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the cloud hash service that CloudConfirm asks: a small HTTP server on 127.0.0.1, on the
port of defs/cloud.json's BaseUrl, answering GET on its PathTemplate from cloud-hashes.txt (md5, verdict,
family a line). A listed hash gets {"verdict": ..., "family": ...}, an unlisted one 404."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

here = os.path.dirname(os.path.abspath(__file__))
with open(sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "..", "defs", "cloud.json")) as f:
    cfg = json.load(f)
base = urlsplit(cfg["BaseUrl"])
prefix, _, suffix = (base.path.rstrip("/") + cfg.get("PathTemplate", "/v1/check/hash/{md5}")).partition("{md5}")
hashes = {}
with open(os.path.join(here, "cloud-hashes.txt")) as f:
    for line in f:
        parts = line.split(None, 2)
        if len(parts) == 3:
            hashes[parts[0].lower()] = {"verdict": parts[1], "family": parts[2].strip()}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        ok = path.startswith(prefix) and path.endswith(suffix)
        hit = hashes.get(path[len(prefix):len(path) - len(suffix)].lower()) if ok else None
        body = json.dumps(hit).encode() if hit else b""
        self.send_response(200 if hit else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", base.port or 80), Handler).serve_forever()

#!/usr/bin/env python3
# Stand-in for the vendor's cloud server (account, licence, pricing, feedback and update feed),
# which cannot be had here. A plain local HTTP server on a loopback port; point DALLAZO_CLOUD_URL at it.
#   - As a licence server it always refuses: the authorize page sends the browser back with an
#     error, and the token, refresh and heartbeat calls are refused. Nobody becomes Pro through it.
#   - /api/pricing/... answers with the plans in pricing.json beside this file.
#   - /api/feedback records each report it receives (with a bearer token) as a JSON line.
#   - /api/updates/... serves an appcast listing the files in the --updates folder; a file's
#     version is the x.y.z in its name, its Ed25519 signature the base64 text of <file>.sig if any.
#
#   python3 stubs/cloud/server.py [--port 8790] [--feedback feedback.jsonl] [--updates DIR]
import argparse
import json
import os
import re
import sys
from datetime import datetime, timezone
from email.utils import format_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlencode, urlsplit
from xml.sax.saxutils import escape, quoteattr

HERE = os.path.dirname(os.path.abspath(__file__))
REFUSAL = "This server does not sign anyone in."


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="application/json", headers=()):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, error):
        self.send(401, json.dumps({"error": error, "error_description": REFUSAL}))

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/oauth/authorize":
            back = {"error": "unauthorized_client", "error_description": REFUSAL, "state": query.get("state", "")}
            self.send(302, "", headers=[("Location", query.get("redirect_uri", "/") + "?" + urlencode(back))])
        elif url.path.startswith("/api/pricing/"):
            with open(os.path.join(HERE, "pricing.json"), "rb") as f:
                self.send(200, f.read())
        elif url.path.startswith("/api/updates/"):
            self.send(200, self.appcast(), "application/xml")
        elif url.path.startswith("/updates/") and self.server.updates:
            path = os.path.join(self.server.updates, os.path.basename(url.path))
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    self.send(200, f.read(), "application/octet-stream")
            else:
                self.send(404, json.dumps({"error": "not_found"}))
        else:
            self.send(404, json.dumps({"error": "not_found"}))

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        body = self.body()
        path = urlsplit(self.path).path
        if path in ("/oauth/token", "/oauth/refresh"):
            self.refuse("invalid_grant")
        elif path == "/oauth/revoke":
            self.send(200, "{}")
        elif path == "/api/heartbeat":
            self.refuse("device_revoked")
        elif path == "/api/feedback":
            token = self.headers.get("Authorization", "")
            if not token.startswith("Bearer ") or len(token) <= 7:
                self.refuse("unauthorized")
                return
            try:
                report = json.loads(body)
            except ValueError:
                self.send(400, json.dumps({"error": "bad_request"}))
                return
            with open(self.server.feedback, "a", encoding="utf-8") as f:
                f.write(json.dumps({"received": datetime.now(timezone.utc).isoformat(), "report": report}) + "\n")
            self.send(200, json.dumps({"ok": True}))
        else:
            self.send(404, json.dumps({"error": "not_found"}))

    def appcast(self):
        items = []
        folder = self.server.updates
        for name in sorted(os.listdir(folder)) if folder else []:
            path = os.path.join(folder, name)
            version = re.search(r"(\d+\.\d+\.\d+)", name)
            if name.endswith(".sig") or not os.path.isfile(path) or not version:
                continue
            signature = ""
            if os.path.isfile(path + ".sig"):
                with open(path + ".sig", encoding="utf-8") as f:
                    signature = f.read().strip()
            published = datetime.fromtimestamp(os.path.getmtime(path), timezone.utc)
            host = self.headers.get("Host", "127.0.0.1")
            items.append(
                f"<item><title>Version {version.group(1)}</title><description>{escape(name)}</description>"
                f"<pubDate>{format_datetime(published)}</pubDate>"
                f"<enclosure url={quoteattr(f'http://{host}/updates/{quote(name)}')} sparkle:version=\"{version.group(1)}\""
                f" length=\"{os.path.getsize(path)}\" type=\"application/octet-stream\" sparkle:edSignature={quoteattr(signature)} /></item>")
        return ('<?xml version="1.0" encoding="utf-8"?>\n<rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">'
                "<channel><title>Updates</title>" + "".join(items) + "</channel></rss>\n")

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))


def main():
    parser = argparse.ArgumentParser(description="Local stand-in for the cloud server")
    parser.add_argument("--port", type=int, default=8790, help="0 picks a free port")
    parser.add_argument("--feedback", default="feedback.jsonl", help="where received feedback is appended")
    parser.add_argument("--updates", default=None, help="folder whose files the update feed lists")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.feedback, server.updates = args.feedback, args.updates
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

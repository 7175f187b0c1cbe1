#!/usr/bin/env python3
"""Stand-in for VellaVia's update server (the real one can't be reached from here).

It answers the update client's check (003_VellaVia/src/UpdateClient.cs), POST /api/v1/update,
with "up_to_date" or, when a version is given on the command line and it is newer than the
asking copy's, "update_available" for that version. That release's download is a plain
placeholder text file served at /download/..., with its real SHA-256 and size, so the client's
download and checksum check run; it is no installer. Python 3 standard library only.

Run:  python3 stubs/update-server.py 8771 [VERSION]     e.g. python3 stubs/update-server.py 8771 9.9.0
then set "UpdateServerUrl": "http://127.0.0.1:8771" in settings.json (the settings folder, AppSettings.Folder).
"""
import hashlib
import json
import sys
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def parts(version):
    return tuple(int(p) if p.isdigit() else 0 for p in version.split("-")[0].split("."))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0] != "/api/v1/update":
            return self.answer(404, "application/json", json.dumps({"status": "", "message": "No such route."}).encode())
        try:
            asked = json.loads(raw or b"{}")
        except ValueError:
            asked = {}
        have = str(asked.get("appVersion") or "0")
        if OFFER and parts(OFFER) > parts(have):
            release = {"version": OFFER, "releasedOn": date.today().isoformat(),
                       "downloadUrl": f"http://127.0.0.1:{PORT}/download/{FILE}",
                       "sha256": hashlib.sha256(PLACEHOLDER).hexdigest(), "sizeBytes": len(PLACEHOLDER)}
            body = {"status": "update_available", "coverage": "covered", "message": "",
                    "notes": f"Stand-in release {OFFER} (a placeholder, not an installer).",
                    "latest": release, "latestCovered": release}
        else:
            body = {"status": "up_to_date", "coverage": "covered", "message": f"{have} is the newest version."}
        self.answer(200, "application/json", json.dumps(body).encode())

    def do_GET(self):
        if OFFER and self.path == f"/download/{FILE}":
            return self.answer(200, "text/plain; charset=utf-8", PLACEHOLDER)
        self.answer(404, "text/plain", b"Not found.")

    def answer(self, code, kind, data):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    if len(sys.argv) not in (2, 3):
        sys.exit("usage: update-server.py PORT [VERSION]")
    PORT = int(sys.argv[1])
    OFFER = sys.argv[2] if len(sys.argv) == 3 else ""
    FILE = f"VellaVia-{OFFER}-placeholder.txt"
    PLACEHOLDER = f"Placeholder for VellaVia {OFFER}, served by the stand-in update server. Not an installer.\n".encode()
    print(f"Stand-in update server on http://127.0.0.1:{PORT}" + (f", offering {OFFER}" if OFFER else ", no newer version"), flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for VellaVia's licence server (the real one can't be reached from here).

It answers the licence client's three routes (003_VellaVia/src/LicenseClient.cs), POST
/api/v1/activate, /api/v1/check and /api/v1/deactivate, and REFUSES every one with a plain
message: no key or activation can be verified here. Python 3 standard library only.

Run:  python3 stubs/licence-server.py 8770
then set "LicenseServerUrl": "http://127.0.0.1:8770" in settings.json (the settings folder, AppSettings.Folder).
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {"/api/v1/activate": "activation", "/api/v1/check": "check", "/api/v1/deactivate": "deactivation"}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        what = ROUTES.get(self.path.split("?")[0])
        if what is None:
            return self.answer(404, {"status": "not_found", "message": "No such route on the licence server."})
        self.answer(403, {"status": "refused",
                          "message": f"The licence server refused the {what}: this is a stand-in server, and no key can be checked here."})

    def answer(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("usage: licence-server.py PORT")
    port = int(sys.argv[1])
    print(f"Stand-in licence server on http://127.0.0.1:{port} (refuses everything)", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

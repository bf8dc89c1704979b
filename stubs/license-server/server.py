#!/usr/bin/env python3
"""Stand-in for TipiDV's licence server (not the real one), for trying and testing the program on this machine.

It listens on 127.0.0.1 at the port it is given. It refuses every activation and validation (POST .../activate,
POST .../validate: ok false with a message, the JSON that LicenseApiClient reads), and answers GET .../app/release
with the release described in the JSON file given with --release (the fields that AppReleaseClient reads:
version, tag, setup_url, portable_url, published_at, portal_url), or 404 without one.

    python3 stubs/license-server/server.py --port 8765 [--release release.json]
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = "Licencia no válida para este equipo (servidor de prueba: rechaza toda activación y validación)."


class Handler(BaseHTTPRequestHandler):
    release_path = None

    def _answer(self, status, payload):
        body = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                self.rfile.read(size + 2)
                if size == 0:
                    return
        self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        self._read_body()
        if self.path.rstrip("/").endswith(("/activate", "/validate")):
            self._answer(403, {"ok": False, "message": REFUSAL})
        else:
            self._answer(404, {"ok": False, "message": "No encontrado."})

    def do_GET(self):
        if self.path.rstrip("/").endswith("/app/release") and self.release_path:
            with open(self.release_path, encoding="utf-8") as release:
                self._answer(200, json.load(release))
        else:
            self._answer(404, {"ok": False, "message": "No hay release publicado."})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--release", help="JSON file describing the latest release")
    args = parser.parse_args()
    Handler.release_path = args.release
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"license-server stand-in on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

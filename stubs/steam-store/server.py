#!/usr/bin/env python3
"""Stand-in for the Steam store web API (store.steampowered.com), for
development and tests on machines that cannot reach the real store.

    python3 stubs/steam-store/server.py PORT
    WELRINEX_STEAM_STORE=http://127.0.0.1:PORT   (read by SteamStoreClient)

Serves, on 127.0.0.1 only:
    /api/storesearch/?term=...        search over catalogue.json (case/accent folded)
    /api/appdetails?appids=ID         {"ID": {"success": true, "data": {...}}}
    /apps/ID/header.jpg               blank placeholder image (a PNG, whatever the name)
The catalogue is invented for this stand-in; it is not store data.
"""
import json
import struct
import sys
import unicodedata
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlsplit

CATALOGUE = {k: v for k, v in json.loads(
    (Path(__file__).parent / "catalogue.json").read_text(encoding="utf-8")).items()
    if not k.startswith("_")}


def fold(text):
    """Lower-case and drop accents, so "ATELIÊ" finds "Ateliê" and "atelie"."""
    decomposed = unicodedata.normalize("NFKD", text)
    return "".join(c for c in decomposed if not unicodedata.combining(c)).casefold()


def png(width, height, rgb=(0x2B, 0x2F, 0x36)):
    """A minimal valid solid-colour RGB PNG."""
    def chunk(kind, data):
        return (struct.pack(">I", len(data)) + kind + data
                + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF))
    row = b"\x00" + bytes(rgb) * width
    return (b"\x89PNG\r\n\x1a\n"
            + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * height, 9))
            + chunk(b"IEND", b""))


HEADER = png(460, 215)


class Handler(BaseHTTPRequestHandler):
    def base(self):
        return f"http://127.0.0.1:{self.server.server_address[1]}"

    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_json(self, value, status=200):
        body = json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send(status, body, "application/json; charset=utf-8")

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        parts = [p for p in url.path.split("/") if p]
        if parts == ["api", "storesearch"]:
            self.search(query.get("term", [""])[0])
        elif parts == ["api", "appdetails"]:
            self.details(query.get("appids", [""])[0].split(",")[0].strip())
        elif parts[2:] == ["header.jpg"] and parts[0] == "apps" and parts[1] in CATALOGUE:
            self.send(200, HEADER, "image/png")
        else:
            self.send_json({"error": "not found"}, 404)

    def search(self, term):
        needle = fold(term.strip())
        items = [{"type": "app", "name": app["name"], "id": int(app_id)}
                 for app_id, app in CATALOGUE.items()
                 if needle and needle in fold(app["name"])]
        self.send_json({"items": items})

    def details(self, app_id):
        if app_id not in CATALOGUE:
            self.send_json({app_id: {"success": False}})
        else:
            data = {"type": "game", "steam_appid": int(app_id), **CATALOGUE[app_id],
                    "header_image": f"{self.base()}/apps/{app_id}/header.jpg"}
            self.send_json({app_id: {"success": True, "data": data}})


if __name__ == "__main__":
    if len(sys.argv) != 2 or not sys.argv[1].isdigit():
        sys.exit("usage: python3 server.py PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"Steam store stand-in on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass

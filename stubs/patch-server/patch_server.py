# Stand-in for the game's patch server (not available here): serves one folder on 127.0.0.1 and
# computes manifest.json (from game/) and ui-manifest.json (from launcher/) at each request.
"""Usage: python3 patch_server.py PORT [FOLDER]

FOLDER (default: the current folder) holds:
  game/                 the game files, as they sit under the game folder
  game-version.txt      the game patch version
  launcher/             the launcher's own files, as they sit beside Patcher.exe
  launcher-version.txt  the launcher version; launcher-note.txt, if present, is its note
Anything else (news.json, images, a status JSON) is served as it is.
"""
import hashlib
import http.server
import json
import os
import sys
import urllib.parse


def read_text(root, name):
    path = os.path.join(root, name)
    if not os.path.isfile(path):
        return ""
    with open(path, encoding="utf-8") as f:
        return f.read().strip()


def file_entries(root, folder, base_url):
    top = os.path.join(root, folder)
    entries = []
    for dirpath, _, names in os.walk(top):
        for name in sorted(names):
            full = os.path.join(dirpath, name)
            rel = os.path.relpath(full, top).replace(os.sep, "/")
            digest = hashlib.sha256()
            with open(full, "rb") as f:
                for block in iter(lambda: f.read(1 << 20), b""):
                    digest.update(block)
            entries.append({
                "path": rel,
                "url": f"{base_url}/{folder}/{urllib.parse.quote(rel)}",
                "sha256": digest.hexdigest(),
                "size": os.path.getsize(full),
            })
    return sorted(entries, key=lambda e: e["path"])


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.urlparse(self.path).path
        base_url = f"http://{self.headers.get('Host', '127.0.0.1')}"
        root = self.directory
        if path == "/manifest.json":
            body = {"version": read_text(root, "game-version.txt"),
                    "files": file_entries(root, "game", base_url)}
        elif path == "/ui-manifest.json":
            body = {"version": read_text(root, "launcher-version.txt"),
                    "note": read_text(root, "launcher-note.txt"),
                    "files": file_entries(root, "launcher", base_url)}
        else:
            return super().do_GET()
        data = json.dumps(body, indent=2).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    port = int(sys.argv[1])
    folder = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else ".")
    handler = lambda *a, **k: Handler(*a, directory=folder, **k)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    print(f"Serving {folder} on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

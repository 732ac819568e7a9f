#!/usr/bin/env python3
# Stand-in for Zenmebex's update server, on loopback only. It serves a folder: each build put there as
# Zenmebex-<version>.exe is offered, and /feed.json names the newest one with its sha256, as the agent reads it:
#   {"version": "1.0.21", "url": "Zenmebex-1.0.21.exe", "sha256": "<hex>"}
# Usage: update_server.py <folder> [port]   (port 0 or none: any free port). Point the agent at it with
#   ZENMEBEX_UPDATE_FEED=http://127.0.0.1:<port>/feed.json
import hashlib, http.server, json, os, re, sys

folder = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 0

def newest():
    builds = [(tuple(map(int, m.group(1).split("."))), m.group(0)) for m in
              (re.fullmatch(r"Zenmebex-(\d+(?:\.\d+){1,3})\.exe", name) for name in os.listdir(folder)) if m]
    return max(builds, default=None)

class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs): super().__init__(*args, directory=folder, **kwargs)

    def do_GET(self):
        if self.path.split("?")[0] != "/feed.json": return super().do_GET()
        build = newest()
        if build is None: return self.send_error(404, "no build in " + folder)
        with open(os.path.join(folder, build[1]), "rb") as f: digest = hashlib.sha256(f.read()).hexdigest()
        body = json.dumps({"version": ".".join(map(str, build[0])), "url": build[1], "sha256": digest}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
print(f"update server: http://127.0.0.1:{server.server_port}/feed.json serving {folder}", flush=True)
server.serve_forever()

#!/usr/bin/env python3
# Stand-in for the game's update server. Publishes RELEASE_FOLDER as VERSION in PUBLISH_FOLDER: manifest.json
# (path, size and sha256 of every file, computed from the folder), manifest.sig (RSA PKCS#1 v1.5 SHA-256 over
# manifest.json's bytes, made by openssl with private-key.pem beside this file, the private half of
# src/public-key.xml) and files/<sha256>; then serves PUBLISH_FOLDER over HTTP on 127.0.0.1:PORT (0 or none: a
# free port) and prints the Endpoint URL as its first line.
# Usage: update-server.py RELEASE_FOLDER VERSION PUBLISH_FOLDER [PORT]
import functools, hashlib, http.server, json, os, shutil, subprocess, sys

release, version, out = sys.argv[1:4]
os.makedirs(os.path.join(out, "files"), exist_ok=True)
files = []
for top, dirs, names in sorted(os.walk(release)):
    for name in sorted(names):
        full = os.path.join(top, name)
        with open(full, "rb") as f: sha = hashlib.sha256(f.read()).hexdigest()
        shutil.copyfile(full, os.path.join(out, "files", sha))
        files.append({"path": os.path.relpath(full, release).replace(os.sep, "/"), "size": os.path.getsize(full), "sha256": sha})
manifest = os.path.join(out, "manifest.json")
with open(manifest, "w") as f: json.dump({"schema": 1, "version": version, "files": files}, f)
key = os.path.join(os.path.dirname(os.path.abspath(__file__)), "private-key.pem")
subprocess.run(["openssl", "dgst", "-sha256", "-sign", key, "-out", os.path.join(out, "manifest.sig"), manifest], check=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=out)
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[4]) if len(sys.argv) > 4 else 0), handler)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()

#!/usr/bin/env python3
# Stand-in for the product's update server (outside the program), for trying updates on this
# machine. It serves files from ./www: the service reads {server}/{channel}/manifest.json
# ({"version", "sha256", "file", "notes"}; "file" is relative to the manifest) and downloads the file.
#
# Publish an installer:  python3 server.py publish FILE VERSION [CHANNEL]   (writes www/CHANNEL/)
# Start the server:      python3 server.py [PORT]                           (default 8088)
# Point the service at it: "UpdateServer": "http://127.0.0.1:8088" in DATA_DIR/settings.json
import hashlib, http.server, json, os, shutil, sys

www = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
if len(sys.argv) > 3 and sys.argv[1] == "publish":
    src, version = sys.argv[2], sys.argv[3]
    folder = os.path.join(www, sys.argv[4] if len(sys.argv) > 4 else "stable")
    os.makedirs(folder, exist_ok=True)
    name = os.path.basename(src)
    shutil.copyfile(src, os.path.join(folder, name))
    sha = hashlib.sha256(open(src, "rb").read()).hexdigest()
    manifest = {"version": version, "sha256": sha, "file": name, "notes": f"{version} test build"}
    json.dump(manifest, open(os.path.join(folder, "manifest.json"), "w"), indent=2)
    print(json.dumps(manifest, indent=2))
else:
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8088
    os.makedirs(www, exist_ok=True)
    handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=www)
    print(f"update server on http://127.0.0.1:{port} serving {www}")
    http.server.ThreadingHTTPServer(("0.0.0.0", port), handler).serve_forever()

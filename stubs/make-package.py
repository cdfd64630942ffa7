#!/usr/bin/env python3
"""Stand-in for the product's release tooling, which is not here: makes SolnoBex packages.

A package is a zip of an app folder plus package.json ({"Version", "Files": {path: SHA-256}}),
followed by a 16-byte trailer: the zip's length (8 bytes, little-endian) and b"SOLNOPKG".
  make-package.py FOLDER VERSION OUT              plain package file OUT, and latest.json beside it
                                                  (the manifest the update server stand-in serves)
  make-package.py FOLDER VERSION OUT INSTALLER    OUT = a copy of INSTALLER carrying the package
"""
import hashlib, io, json, os, struct, sys, zipfile

folder, version, out = sys.argv[1:4]
files, data = {}, io.BytesIO()
with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as package:
    for root, _, names in os.walk(folder):
        for name in sorted(names):
            path = os.path.join(root, name)
            relative = os.path.relpath(path, folder).replace(os.sep, "/")
            with open(path, "rb") as f:
                files[relative] = hashlib.sha256(f.read()).hexdigest().upper()
            package.write(path, relative)
    package.writestr("package.json", json.dumps({"Version": version, "Files": files}))
body = data.getvalue() + struct.pack("<q", len(data.getvalue())) + b"SOLNOPKG"
with open(out, "wb") as f:
    if len(sys.argv) > 4:
        with open(sys.argv[4], "rb") as installer:
            f.write(installer.read())
    f.write(body)
if len(sys.argv) == 4:
    manifest = {"version": version, "size": len(body), "sha256": hashlib.sha256(body).hexdigest(),
                "package": os.path.basename(out)}
    with open(os.path.join(os.path.dirname(os.path.abspath(out)), "latest.json"), "w") as f:
        json.dump(manifest, f)

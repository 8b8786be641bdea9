#!/usr/bin/env python3
# Stand-in for the updater's release server, for trying the updater on this machine.
# Usage: release_server.py RELEASE_FOLDER PORT
# Writes RELEASE_FOLDER/updater_manifest.bin the way Program.DeserializeManifest reads it, then
# serves RELEASE_FOLDER over HTTP on 127.0.0.1:PORT.
import functools, hashlib, http.server, os, sys

MANIFEST = 'updater_manifest.bin'

def encode_7bit(n):
    out = bytearray()
    while n >= 0x80:
        out.append(n & 0x7F | 0x80)
        n >>= 7
    out.append(n)
    return bytes(out)

def write_manifest(folder):
    paths = sorted(os.path.relpath(os.path.join(d, f), folder).replace(os.sep, '/')
                   for d, _, files in os.walk(folder) for f in files)
    paths = [p for p in paths if p != MANIFEST]
    data = encode_7bit(len(paths))
    for path in paths:
        name = path.encode('utf-8')
        with open(os.path.join(folder, path), 'rb') as f:
            data += encode_7bit(len(name)) + name + hashlib.sha512(f.read()).digest()
    with open(os.path.join(folder, MANIFEST), 'wb') as f:
        f.write(data)

if __name__ == '__main__':
    folder, port = sys.argv[1], int(sys.argv[2])
    write_manifest(folder)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    http.server.ThreadingHTTPServer(('127.0.0.1', port), handler).serve_forever()

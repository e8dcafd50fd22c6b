#!/usr/bin/env python3
# Stand-in for the real release server (update feed); for local tests only.
# Serves a signed update manifest and the installer it describes, on 127.0.0.1.
#
# Usage:
#   python3 stubs/release_server.py --port 8765 --installer path/to/Setup.exe --version 1.2.0 \
#       [--channel stable|local-demo] [--key stubs/update-private-key.pem] [--notes TEXT]
#
# Feed URL to put in release-channel.json (printed on start):
#   http://127.0.0.1:<port>/<channel>/manifest.json
# The installer is served beside it: http://127.0.0.1:<port>/<channel>/<installer name>.
#
# Manifest = {"Payload": base64(payload JSON bytes), "Signature": base64(sig)}
# sig = RSA PKCS#1 v1.5 over SHA-256 of the payload bytes (openssl dgst -sha256 -sign).
# Python 3 standard library plus the openssl command line only.

import argparse
import base64
import hashlib
import json
import os
import re
import signal
import subprocess
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
PRODUCT = "FCM-HarnessDesigner"
CHUNK = 1 << 16


def file_digest(path):
    # Size and lowercase hex SHA-256 of the installer file.
    h = hashlib.sha256()
    size = 0
    with open(path, "rb") as f:
        while True:
            block = f.read(CHUNK)
            if not block:
                break
            h.update(block)
            size += len(block)
    return size, h.hexdigest()


def sign(payload, key):
    # PKCS#1 v1.5 SHA-256 signature of the exact payload bytes.
    result = subprocess.run(
        ["openssl", "dgst", "-sha256", "-sign", key, "-binary"],
        input=payload, stdout=subprocess.PIPE, stderr=subprocess.PIPE, check=False)
    if result.returncode != 0 or not result.stdout:
        raise SystemExit("openssl signing failed: " + result.stderr.decode(errors="replace").strip())
    return result.stdout


def installer_name(path, version):
    # The program needs a name ending in .exe; keep it URL-safe.
    name = os.path.basename(path)
    if re.fullmatch(r"[A-Za-z0-9._-]+\.exe", name, re.IGNORECASE):
        return name
    return "FCM-HarnessDesigner-Setup-" + version + ".exe"


def build_manifest(args):
    size, sha = file_digest(args.installer)
    if size <= 0:
        raise SystemExit("installer file is empty: " + args.installer)
    name = args.installer_name or installer_name(args.installer, args.version)
    payload = {
        "Schema": 1,
        "Product": PRODUCT,
        "Channel": args.channel,
        "Version": args.version,
        "Installer": name,
        "Sha256": sha,
        "Size": size,
        "Notes": args.notes,
    }
    # Compact UTF-8 JSON; these exact bytes are signed and base64-encoded.
    payload_bytes = json.dumps(payload, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
    envelope = {
        "Payload": base64.b64encode(payload_bytes).decode("ascii"),
        "Signature": base64.b64encode(sign(payload_bytes, args.key)).decode("ascii"),
    }
    return name, size, json.dumps(envelope).encode("utf-8")


def make_handler(manifest_path, manifest, installer_path, installer_file, installer_size, quiet):
    class Handler(BaseHTTPRequestHandler):
        server_version = "FcmReleaseStandIn/1.0"

        def log_message(self, fmt, *a):
            if not quiet:
                sys.stderr.write("release_server: " + (fmt % a) + "\n")

        def _route(self, send_body):
            path = self.path.split("?", 1)[0]
            if path == manifest_path:
                self.send_response(200)
                self.send_header("Content-Type", "application/json; charset=utf-8")
                self.send_header("Content-Length", str(len(manifest)))
                self.send_header("Cache-Control", "no-store")
                self.end_headers()
                if send_body:
                    self.wfile.write(manifest)
            elif path == installer_path:
                self.send_response(200)
                self.send_header("Content-Type", "application/octet-stream")
                self.send_header("Content-Length", str(installer_size))
                self.end_headers()
                if send_body:
                    with open(installer_file, "rb") as f:
                        while True:
                            block = f.read(CHUNK)
                            if not block:
                                break
                            try:
                                self.wfile.write(block)
                            except (BrokenPipeError, ConnectionResetError):
                                return
            else:
                body = b"not found\n"
                self.send_response(404)
                self.send_header("Content-Type", "text/plain")
                self.send_header("Content-Length", str(len(body)))
                self.end_headers()
                if send_body:
                    self.wfile.write(body)

        def do_GET(self):
            self._route(True)

        def do_HEAD(self):
            self._route(False)

    return Handler


def main():
    p = argparse.ArgumentParser(description="Stand-in release server (loopback only).")
    p.add_argument("--port", type=int, default=8765, help="0 picks a free port")
    p.add_argument("--installer", required=True, help="installer file to serve")
    p.add_argument("--version", required=True, help="release version, e.g. 1.2.0")
    p.add_argument("--channel", default="stable", choices=["stable", "local-demo"])
    p.add_argument("--key", default=os.path.join(HERE, "update-private-key.pem"),
                   help="RSA private key PEM")
    p.add_argument("--notes", default="Versione di prova servita dal server sostitutivo.")
    p.add_argument("--installer-name", default=None, help="name in the manifest (must end in .exe)")
    p.add_argument("--quiet", action="store_true", help="no request log")
    args = p.parse_args()

    if not os.path.isfile(args.installer):
        raise SystemExit("installer not found: " + args.installer)
    if not os.path.isfile(args.key):
        raise SystemExit("private key not found: " + args.key)
    # Three parts, or four when the fourth is 0, as the program's manifest check accepts.
    if not re.fullmatch(r"\d+\.\d+\.\d+(\.0)?", args.version):
        raise SystemExit("version must be N.N.N or N.N.N.0")
    if args.installer_name is not None and not re.fullmatch(r"[A-Za-z0-9._-]+\.exe", args.installer_name, re.IGNORECASE):
        raise SystemExit("--installer-name must be a plain file name ending in .exe")

    name, size, manifest = build_manifest(args)
    manifest_path = "/" + args.channel + "/manifest.json"
    installer_path = "/" + args.channel + "/" + name

    handler = make_handler(manifest_path, manifest, installer_path, os.path.abspath(args.installer), size, args.quiet)
    ThreadingHTTPServer.daemon_threads = True
    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    port = httpd.server_address[1]

    # shutdown() must run off the serving thread, or it would wait for itself.
    def stop(signum, frame):
        threading.Thread(target=httpd.shutdown, daemon=True).start()

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)

    print("FeedUrl: http://127.0.0.1:%d%s" % (port, manifest_path), flush=True)
    print("Installer: http://127.0.0.1:%d%s (%d bytes)" % (port, installer_path, size), flush=True)
    try:
        httpd.serve_forever(poll_interval=0.2)
    finally:
        httpd.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())

# Stand-in for the vendor's download API (outside server): serves version info for one installer
# file and the file itself, with its SHA-256 computed when served. It also answers requests sent
# to it as an HTTP proxy for another host, so the installer's proxy routes can be tried.
# Usage: python3 download_api.py <ApiBaseUrl> <installer file>
import hashlib, json, os, sys
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse

base = urlparse(sys.argv[1])
installer = sys.argv[2]
file_path = "/files/" + os.path.basename(installer)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(installer, "rb") as f:
            data = f.read()
        checksum = hashlib.sha256(data).hexdigest()
        path = urlparse(self.path).path  # a proxied request names the whole URL
        if path == "/api/v1/updater/download/full-installer/windows":
            body = json.dumps({"Version": "1.0.%d" % len(data), "Download": sys.argv[1] + file_path,
                               "Checksum": checksum}).encode()
            self.answer(body, "application/json", {})
        elif path == file_path:
            self.answer(data, "application/octet-stream", {"x-amz-meta-checksum": checksum})
        else:
            self.send_error(404)

    def answer(self, body, kind, headers):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer((base.hostname, base.port), Handler).serve_forever()

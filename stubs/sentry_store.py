# Stand-in for the error reporting endpoint (Sentry store API, outside server): HTTPS on the host and
# port of the DSN, checks the X-Sentry-Auth key against the DSN's and keeps each event body as one
# line of <events file>. Usage: python3 sentry_store.py <SentryDsn> <cert.pem> <key.pem> <events file>
import json, re, ssl, sys, uuid
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse

dsn = urlparse(sys.argv[1])
project = dsn.path.strip("/")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        key = re.search(r"sentry_key=([^,\s]+)", self.headers.get("X-Sentry-Auth", ""))
        if self.path != "/api/%s/store/" % project:
            return self.send_error(404)
        if not key or key.group(1) != dsn.username:
            return self.send_error(401)
        event = json.loads(body)
        event_id = event.get("event_id") or uuid.uuid4().hex
        with open(sys.argv[4], "a") as f:
            f.write(json.dumps(event) + "\n")
        answer = json.dumps({"id": event_id}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


server = ThreadingHTTPServer((dsn.hostname, dsn.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the subscription server of the account site: an HTTPS server on 127.0.0.1 that
serves feeds/<token>.json for the link https://localhost:PORT/<token> (mono checks the name, not
an IP, against the certificate) and 404 for an unknown token. At start it makes a throwaway CA and
a certificate for localhost, and registers the CA with mono's trust store of the current user
(cert-sync --user), so the client keeps its normal certificate validation.

    python3 stubs/feed_server.py [--port 8443] [--feeds stubs/feeds] [--exit-with-stdin]
"""
import argparse, http.server, os, re, shutil, ssl, subprocess, sys, tempfile, threading

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8443, help="0 picks a free port")
parser.add_argument("--feeds", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "feeds"))
parser.add_argument("--exit-with-stdin", action="store_true", help="stop when standard input closes (tests)")
args = parser.parse_args()

work = tempfile.mkdtemp(prefix="lansavel-feeds-")
def openssl(*words):
    subprocess.run(["openssl"] + list(words), cwd=work, check=True, capture_output=True)
openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=Lansavel test CA",
        "-keyout", "ca.key", "-out", "ca.pem")
openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost", "-keyout", "server.key", "-out", "server.csr")
with open(os.path.join(work, "san.ext"), "w") as ext:
    ext.write("subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n")
openssl("x509", "-req", "-in", "server.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial", "-days", "2",
        "-extfile", "san.ext", "-out", "server.pem")
subprocess.run(["cert-sync", "--quiet", "--user", os.path.join(work, "ca.pem")], check=True, capture_output=True)

class Feeds(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        token = self.path.strip("/")
        path = os.path.join(args.feeds, token + ".json")
        if not re.fullmatch(r"[A-Za-z0-9_-]+", token) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *values):
        sys.stderr.write("feed_server: " + (format % values) + "\n")

server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Feeds)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(work, "server.pem"), os.path.join(work, "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
shutil.rmtree(work)
if args.exit_with_stdin:
    threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
print("ready https://localhost:%d/" % server.server_address[1], flush=True)
server.serve_forever()

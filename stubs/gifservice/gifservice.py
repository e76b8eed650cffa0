#!/usr/bin/env python3
"""Stand-in for the vendor's web service (www.gifservice.example), reached as an HTTP proxy: the program's
fixed addresses come here because http_proxy points at it. Settings, from the environment:
GIFSERVICE_PORT (8090), GIFSERVICE_MARKERS (ALROLOR1; the words that /myoindex.php holds),
GIFSERVICE_ACCOUNT (demo:demo; user:password that login2 and upload2 accept),
GIFSERVICE_UPLOADS (uploads; the folder that keeps uploaded GIFs)."""
import http.server, os, urllib.parse

PORT = int(os.environ.get("GIFSERVICE_PORT", "8090"))
MARKERS = os.environ.get("GIFSERVICE_MARKERS", "ALROLOR1")
ACCOUNT = os.environ.get("GIFSERVICE_ACCOUNT", "demo:demo").split(":", 1)
UPLOADS = os.environ.get("GIFSERVICE_UPLOADS", "uploads")


class Service(http.server.BaseHTTPRequestHandler):
    def answer(self, text, kind="text/plain"):
        body = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass

    def route(self, body=None):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        signed_in = [query.get("username"), query.get("password")] == ACCOUNT
        if url.path == "/myoindex.php" and "pcode" not in query:
            return self.answer("<html><body>" + MARKERS + "</body></html>", "text/html")
        if url.path in ("/myoindex.php", "/myoindex2.php"):
            return self.answer("<html><body>banner " + url.path + "</body></html>", "text/html")
        if url.path.startswith("/social-galleries/index.php/login2"):
            return self.answer("success" if signed_in else "failed")
        if url.path.startswith("/social-galleries/index.php/signup"):
            return self.answer("<html><body>Sign up</body></html>", "text/html")
        if url.path.startswith("/social-galleries/index.php/upload2") and body is not None:
            if not signed_in:
                return self.answer("refused")
            name = "%s-%s.gif" % (ACCOUNT[0], query.get("number", "0"))
            os.makedirs(UPLOADS, exist_ok=True)
            with open(os.path.join(UPLOADS, name), "wb") as f:
                f.write(body)
            return self.answer("http://www.gifservice.example/uploads/" + name)
        self.send_error(404)

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route(self.rfile.read(int(self.headers.get("Content-Length", 0))))


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Service).serve_forever()

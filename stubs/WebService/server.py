#!/usr/bin/env python3
"""Stand-in for the generic REST web service that APIClient talks to (Settings.WebSrvc, HTTP Basic auth).

It keeps the JSON body posted to a path and returns it on a GET of the same path; a POST is answered with an
empty object encoded as a JSON string, as the client reads it. A GET answers the body (a top-level array of
row objects, or the object {"<version field>": "...", "<table>": [rows]} as it was posted); a path that
was never posted answers []. With --user/--password a request without those Basic credentials gets 401.

Start: python3 stubs/WebService/server.py PORT [--user U --password P]   (listens on 127.0.0.1)
"""
import base64, json, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

store, lock = {}, threading.Lock()
auth = None


class Handler(BaseHTTPRequestHandler):
    def _authorized(self):
        if auth is None:
            return True
        if self.headers.get("Authorization", "") == "Basic " + base64.b64encode(auth.encode()).decode():
            return True
        self.send_response(401)
        self.send_header("WWW-Authenticate", 'Basic realm="stand-in"')
        self.end_headers()
        return False

    def _answer(self, code, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self._authorized():
            with lock:
                self._answer(200, store.get(self.path.rstrip("/"), []))

    def do_POST(self):
        if not self._authorized():
            return
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0) or 0))
        try:
            body = json.loads(raw.decode("utf-8") or "null")
        except ValueError as e:
            self._answer(400, {"error": str(e)})
            return
        with lock:
            store[self.path.rstrip("/")] = body
        self._answer(200, json.dumps({}))  # the client reads the answer as a JSON-encoded object

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    args = sys.argv[1:]
    port = int(args[0])
    if "--user" in args:
        auth = args[args.index("--user") + 1] + ":" + args[args.index("--password") + 1]
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

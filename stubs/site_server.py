#!/usr/bin/env python3
"""Stand-in for the vendor's web site (Online.cs heartbeat and feedback, OptionalPack.cs download),
for running symeria on a machine without it; not used on Windows. Point the program at it with
`server=http://127.0.0.1:<port>` in settings.ini.

  python3 stubs/site_server.py <port> <data folder>      (listens on 127.0.0.1 only)

POST /api/client/v1/heartbeat   JSON body appended to <data>/heartbeats.jsonl; answers {"ok":true}
POST /faq/feedback              form (title, body, contact, product, page, kind, website) appended to
                                <data>/feedback.jsonl; redirects 302 to /faq?sent=1, or ?err=empty
                                (no title or body), or ?err=ratelimit (past 5 an hour from one address)
GET  /static/downloads/<file>   <data>/downloads/<file>, 404 when absent
"""
import json, os, sys, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = "."
LOCK = threading.Lock()
SENT = {}              # address -> times of the feedback stored from it in the last hour
PER_HOUR = 5


def append(name, record):
    with LOCK, open(os.path.join(DATA, name), "a", encoding="utf-8") as f:
        f.write(json.dumps(record, ensure_ascii=False) + "\n")


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"     # so .NET's "Expect: 100-continue" gets its answer

    def reply(self, code, body=b"", ctype="text/plain; charset=utf-8", headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == "/api/client/v1/heartbeat":
            try:
                record = json.loads(self.body().decode("utf-8"))
                if not isinstance(record, dict):
                    raise ValueError("not an object")
            except ValueError as e:
                return self.reply(400, json.dumps({"ok": False, "error": str(e)}).encode(), "application/json")
            record["received"] = time.strftime("%Y-%m-%d %H:%M:%S")
            record["address"] = self.client_address[0]
            record["user_agent"] = self.headers.get("User-Agent", "")
            append("heartbeats.jsonl", record)
            return self.reply(200, json.dumps({"ok": True}, separators=(",", ":")).encode(), "application/json")
        if path == "/faq/feedback":
            form = {k: v[0] for k, v in urllib.parse.parse_qs(self.body().decode("utf-8", "replace"), keep_blank_values=True).items()}
            return self.redirect("/faq?" + self.feedback(form))
        self.reply(404, b"not found")

    def feedback(self, form):
        title, text = form.get("title", "").strip(), form.get("body", "").strip()
        if not title or not text:
            return "err=empty"
        addr, now = self.client_address[0], time.time()
        with LOCK:
            recent = [t for t in SENT.get(addr, []) if now - t < 3600]
            if len(recent) >= PER_HOUR:
                SENT[addr] = recent
                return "err=ratelimit"
            SENT[addr] = recent + [now]
        record = {k: form.get(k, "") for k in ("title", "body", "contact", "product", "page", "kind")}
        record.update(received=time.strftime("%Y-%m-%d %H:%M:%S"), address=addr, user_agent=self.headers.get("User-Agent", ""))
        append("feedback.jsonl", record)
        return "sent=1"

    def redirect(self, location):
        self.reply(302, b"", headers=[("Location", location)])

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        prefix = "/static/downloads/"
        name = path[len(prefix):] if path.startswith(prefix) else ""
        file = os.path.join(DATA, "downloads", name)
        if not name or "/" in name or name.startswith(".") or not os.path.isfile(file):
            return self.reply(404, b"not found")
        with open(file, "rb") as f:
            data = f.read()
        self.reply(200, data, "application/octet-stream")


def main():
    global DATA
    if len(sys.argv) != 3:
        sys.exit("usage: site_server.py <port> <data folder>")
    DATA = os.path.abspath(sys.argv[2])
    os.makedirs(os.path.join(DATA, "downloads"), exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Site)
    print("site stand-in on http://127.0.0.1:%d, data in %s" % (server.server_port, DATA), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

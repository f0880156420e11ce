#!/usr/bin/env python3
"""Stand-in for Wiki.js (the GraphQL API that the Manuals panel's WikijsConnection uses).

Pages are kept as Markdown files in a folder: the file's path below the folder (without .md) is the page path,
its first "# " line the title, its second non-empty line the description. It answers POST /graphql for the
queries pages.list, pages.search, pages.singleByPath and pages.single. With --token, a request without
"Authorization: Bearer <token>" gets an error.

Start: python3 stubs/WikiJs/server.py PORT --pages DIR [--token T] [--locale ru]    (listens on 127.0.0.1)
"""
import datetime, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

pages_dir, token, locale = "pages", None, "ru"


def load_pages():
    pages = []
    for root, _, files in os.walk(pages_dir):
        for name in sorted(files):
            if not name.endswith(".md"):
                continue
            full = os.path.join(root, name)
            with open(full, encoding="utf-8") as f:
                content = f.read()
            lines = [l.strip() for l in content.splitlines() if l.strip()]
            title = next((l[2:].strip() for l in lines if l.startswith("# ")), name[:-3])
            stamp = datetime.datetime.utcfromtimestamp(os.path.getmtime(full)).isoformat() + "Z"
            pages.append({"path": os.path.relpath(full, pages_dir)[:-3].replace(os.sep, "/"), "title": title,
                          "description": lines[1] if len(lines) > 1 else "", "locale": locale,
                          "createdAt": stamp, "updatedAt": stamp, "content": content})
    pages.sort(key=lambda p: p["path"])
    for i, page in enumerate(pages, 1):
        page["id"] = i
    return pages


def brief(page, keys):
    return {k: page[k] for k in keys}


def answer(query, variables):
    pages = load_pages()
    if "singleByPath" in query:
        found = next((p for p in pages if p["path"] == variables.get("path", "").strip("/")), None)
        return {"pages": {"singleByPath": found}}
    if "single(" in query:
        found = next((p for p in pages if p["id"] == int(variables.get("id", 0))), None)
        return {"pages": {"single": found}}
    if "search(" in query:
        words = (variables.get("query") or "").lower().split()
        hits = [brief(p, ("id", "title", "path", "description", "locale")) for p in pages
                if words and all(w in (p["title"] + " " + p["content"]).lower() for w in words)]
        return {"pages": {"search": {"results": hits, "suggestions": [], "totalHits": len(hits)}}}
    if "list(" in query:
        return {"pages": {"list": [brief(p, ("id", "path", "title", "description", "locale", "updatedAt"))
                                   for p in sorted(pages, key=lambda p: p["title"])]}}
    raise ValueError("unsupported query")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0) or 0)).decode("utf-8"))
        if token is not None and self.headers.get("Authorization", "") != "Bearer " + token:
            body = {"errors": [{"message": "Forbidden"}]}
        else:
            try:
                body = {"data": answer(request.get("query", ""), request.get("variables") or {})}
            except (ValueError, TypeError) as e:
                body = {"errors": [{"message": str(e)}]}
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    args = sys.argv[1:]
    if "--pages" in args:
        pages_dir = args[args.index("--pages") + 1]
    if "--token" in args:
        token = args[args.index("--token") + 1]
    if "--locale" in args:
        locale = args[args.index("--locale") + 1]
    ThreadingHTTPServer(("127.0.0.1", int(args[0])), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the Python web service that RestAPIWebPy talks to (Settings.WebSrvcPython).

POST /newtask/<program>   body {"PyData": "...", "PySels": "...", "PyAxisElem": "...", "PyPrgText": "..."}
    runs python3 on <programs folder>/<program>.py (or on PyPrgText when the program is MSH_PRGTEXT) with the
    arguments: <program> <in-file> <out-file>; the in-file holds the posted body, the program writes its answer
    ({"Status": int, "Error": str, "Result": {...}, ...}) to the out-file. Answers {"TaskID": "<id>"}.
GET /gettaskresult/<id>   the task's answer once it has ended ({"Status": 0, "Error": "running"} before).
GET /<any other>/<id>     streams the task's standard output while it runs (the progress call).
GET /                     200 (the client's login check). With --user/--password, Basic auth is required.

Start: python3 stubs/PyWebService/server.py PORT [--programs DIR] [--user U --password P]   (127.0.0.1)
"""
import base64, json, os, subprocess, sys, tempfile, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

programs = os.path.join(os.path.dirname(os.path.abspath(__file__)), "programs")
auth = None
tasks, lock = {}, threading.Lock()


def run_task(task_id, program, body):
    folder = tempfile.mkdtemp(prefix="pyweb_")
    in_file, out_file = os.path.join(folder, "in.json"), os.path.join(folder, "out.json")
    with open(in_file, "w", encoding="utf-8") as f:
        json.dump(body, f, ensure_ascii=False)
    if program == "MSH_PRGTEXT":
        script = os.path.join(folder, "prgtext.py")
        with open(script, "w", encoding="utf-8") as f:
            f.write(body.get("PyPrgText") or "")
    else:
        script = os.path.join(programs, os.path.basename(program) + ".py")
    task = tasks[task_id]
    if not os.path.isfile(script):
        task.update(result={"Status": -4, "Error": "no program " + program}, done=True)
        return
    proc = subprocess.Popen([sys.executable, script, program, in_file, out_file], stdout=subprocess.PIPE,
                            stderr=subprocess.PIPE, text=True, cwd=folder)
    for line in proc.stdout:
        task["output"].append(line)
    err = proc.stderr.read()
    proc.wait()
    try:
        with open(out_file, encoding="utf-8") as f:
            result = json.load(f)
    except (OSError, ValueError):
        result = {"Status": -3, "Error": err or "the program wrote no result"}
    task.update(result=result, done=True)


class Handler(BaseHTTPRequestHandler):
    def _authorized(self):
        if auth is None or self.headers.get("Authorization", "") == "Basic " + base64.b64encode(auth.encode()).decode():
            return True
        self.send_response(401)
        self.end_headers()
        return False

    def _answer(self, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if not self._authorized():
            return
        parts = [p for p in self.path.split("/") if p]
        task = tasks.get(parts[-1]) if parts else None
        if not parts:
            self._answer({})
        elif task is None:
            self.send_response(404)
            self.end_headers()
        elif parts[0] == "gettaskresult":
            self._answer(task["result"] if task["done"] else {"Status": 0, "Error": "running"})
        else:
            self.send_response(200)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.end_headers()
            sent = 0
            while True:
                done = task["done"]
                lines = task["output"][sent:]
                sent += len(lines)
                if lines:
                    self.wfile.write("".join(lines).encode("utf-8"))
                    self.wfile.flush()
                if done:
                    break
                time.sleep(0.1)
            self.close_connection = True

    def do_POST(self):
        if not self._authorized():
            return
        parts = [p for p in self.path.split("/") if p]
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0) or 0)).decode("utf-8") or "{}")
        task_id = uuid.uuid4().hex
        with lock:
            tasks[task_id] = {"output": [], "done": False, "result": None}
        threading.Thread(target=run_task, args=(task_id, parts[-1] if len(parts) > 1 else "MSH_PRGTEXT", body),
                         daemon=True).start()
        self._answer({"TaskID": task_id})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    args = sys.argv[1:]
    if "--programs" in args:
        programs = os.path.abspath(args[args.index("--programs") + 1])
    if "--user" in args:
        auth = args[args.index("--user") + 1] + ":" + args[args.index("--password") + 1]
    ThreadingHTTPServer(("127.0.0.1", int(args[0])), Handler).serve_forever()

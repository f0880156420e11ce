#!/usr/bin/env python3
"""Stand-in for the LLM server (an OpenAI-style chat completions endpoint) that AIClient talks to.

No model can be had here, so it answers from the request itself:
- when the last user message names one of the offered tools followed by a JSON object, it returns that
  tool call (finish_reason "tool_calls");
- when the last message is a tool result, it answers with that result quoted;
- otherwise it quotes the last user message back.
"stream": true gets server-sent events (data: {...} chunks, then data: [DONE]).

Start: python3 stubs/LLM/server.py PORT    (listens on 127.0.0.1; POST .../chat/completions)
Profile: BaseUrl http://127.0.0.1:PORT, ApiUrl chat/completions, any model name, no key variable.
"""
import json, re, sys, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def text_of(message):
    content = message.get("content")
    if isinstance(content, list):
        return "".join(part.get("text", "") for part in content if isinstance(part, dict))
    return content or ""


def reply(request):
    messages = request.get("messages") or []
    last = messages[-1] if messages else {}
    if last.get("role") == "tool":
        return {"role": "assistant", "content": "Tool result: " + text_of(last)}, "stop"
    user = next((text_of(m) for m in reversed(messages) if m.get("role") == "user"), "")
    for tool in request.get("tools") or []:
        name = (tool.get("function") or {}).get("name")
        match = name and re.search(re.escape(name) + r"\s*(\{.*\})", user, re.S)
        if match:
            try:
                arguments = json.dumps(json.loads(match.group(1)), ensure_ascii=False)
            except ValueError:
                continue
            call = {"id": "call_" + uuid.uuid4().hex[:12], "type": "function",
                    "function": {"name": name, "arguments": arguments}}
            return {"role": "assistant", "content": None, "tool_calls": [call]}, "tool_calls"
    return {"role": "assistant", "content": "You said: " + user}, "stop"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        if not self.path.rstrip("/").endswith("chat/completions"):
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0) or 0)).decode("utf-8"))
        message, finish = reply(request)
        base = {"id": "chatcmpl-" + uuid.uuid4().hex[:12], "created": int(time.time()),
                "model": request.get("model", "stand-in")}
        prompt = sum(len(text_of(m)) for m in request.get("messages") or []) // 4
        completion = len(message.get("content") or "") // 4
        usage = {"prompt_tokens": prompt, "completion_tokens": completion, "total_tokens": prompt + completion}
        if request.get("stream"):
            self.send_response(200)
            self.send_header("Content-Type", "text/event-stream")
            self.send_header("Connection", "close")
            self.end_headers()
            delta = dict(message)
            if delta.get("tool_calls"):
                delta["tool_calls"] = [dict(call, index=i) for i, call in enumerate(delta["tool_calls"])]
            chunks = [dict(base, object="chat.completion.chunk", choices=[{"index": 0, "delta": delta, "finish_reason": None}]),
                      dict(base, object="chat.completion.chunk", choices=[{"index": 0, "delta": {}, "finish_reason": finish}], usage=usage)]
            for chunk in chunks:
                self.wfile.write(("data: " + json.dumps(chunk, ensure_ascii=False) + "\n\n").encode("utf-8"))
            self.wfile.write(b"data: [DONE]\n\n")
            self.close_connection = True
            return
        body = dict(base, object="chat.completion", usage=usage,
                    choices=[{"index": 0, "message": message, "finish_reason": finish}])
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

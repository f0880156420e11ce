#!/usr/bin/env python3
"""The LLM stand-in (stubs/LLM/server.py) for the AI job tests, with the answers a test scripts: a request whose
system prompt contains a key of the JSON object in ANSWERS (when that file exists) is answered with that key's
value as the assistant's JSON text (a value {"tool_call": NAME, "arguments": {...}} as that tool call); any other
request as the stand-in answers it.

Start: python3 llm_script.py PORT ANSWERS
"""
import importlib.util, json, os, sys

spec = importlib.util.spec_from_file_location(
    "standin", os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "stubs", "LLM", "server.py"))
standin = importlib.util.module_from_spec(spec)
spec.loader.exec_module(standin)
answers_file = sys.argv[2]
quoting = standin.reply


def reply(request):
    messages = request.get("messages") or []
    system = "".join(standin.text_of(m) for m in messages if m.get("role") == "system")
    if os.path.exists(answers_file) and messages and messages[-1].get("role") != "tool":
        with open(answers_file, encoding="utf-8") as f:
            for key, answer in json.load(f).items():
                if key in system and "tool_call" in answer:
                    call = {"id": "call_1", "type": "function", "function": {"name": answer["tool_call"], "arguments": json.dumps(answer["arguments"], ensure_ascii=False)}}
                    return {"role": "assistant", "content": None, "tool_calls": [call]}, "tool_calls"
                if key in system:
                    return {"role": "assistant", "content": json.dumps(answer, ensure_ascii=False)}, "stop"
    return quoting(request)


standin.reply = reply
standin.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), standin.Handler).serve_forever()

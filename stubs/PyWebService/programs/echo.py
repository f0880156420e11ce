"""Example program for the Python web service stand-in: returns the posted measure data as the result."""
import json, sys

_, in_file, out_file = sys.argv[1:4]
with open(in_file, encoding="utf-8") as f:
    body = json.load(f)
print("echo: read", len(body.get("PyData") or ""), "characters of data")
with open(out_file, "w", encoding="utf-8") as f:
    json.dump({"Status": 1, "Error": "", "Objective": 0, "TimeSolved": 0, "Result": json.loads(body.get("PyData") or "{}")}, f)

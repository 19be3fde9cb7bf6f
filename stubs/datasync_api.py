#!/usr/bin/env python3
"""Stand-in for the BrariVo data-sync web API, which can't be had here.

Serves on loopback only:
  POST /api/datasync/synckeys  {companyId, secretKey}
       -> 200 with the company's map of local folder name -> sync key, when the pair is in
          datasync-companies.json beside this file; else 401.
  POST /api/datasync/status    {CompanyId, Version, ManufacturersSyncKeys}
       -> appends the posted JSON as one line to the status file and answers 200.
Usage: datasync_api.py [port] [status-file]   (defaults: 5080, .run/datasync-status.jsonl at the repo root)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
STATUS_FILE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "..", ".run", "datasync-status.jsonl")


def load_companies():
    with open(os.path.join(HERE, "datasync-companies.json"), encoding="utf-8") as f:
        return json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            posted = json.loads(body or b"{}")
        except ValueError:
            return self.answer(400, {"error": "body is not JSON"})
        if self.path.rstrip("/") == "/api/datasync/synckeys":
            for company in load_companies():
                if company["companyId"] == str(posted.get("companyId")) and company["secretKey"] == posted.get("secretKey"):
                    return self.answer(200, company["syncKeys"])
            return self.answer(401, {"error": "unknown company or secret key"})
        if self.path.rstrip("/") == "/api/datasync/status":
            os.makedirs(os.path.dirname(os.path.abspath(STATUS_FILE)), exist_ok=True)
            with open(STATUS_FILE, "a", encoding="utf-8") as f:
                f.write(json.dumps(posted) + "\n")
            return self.answer(200, {})
        self.answer(404, {"error": "no such endpoint"})

    def answer(self, code, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()

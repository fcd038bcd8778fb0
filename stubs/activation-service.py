#!/usr/bin/env python3
# Stand-in for the pelvoDex USA activation service that tallaVex posts unlock codes to.
# It cannot issue signed activations, so it refuses every code.
# Usage: python3 stubs/activation-service.py PORT   (listens on 127.0.0.1)
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            code, status = req["code"], 200
            reply = {"status": "refused", "message": "The unlock code %s was not accepted." % code}
        except (ValueError, KeyError, TypeError):
            status, reply = 400, {"message": "The request is not an activation request."}
        body = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

#!/usr/bin/env python3
# Stand-in for the diagnostics service that receives AffordProjekte's crash reports. It serves
# HTTPS on 127.0.0.1:443 and records each accepted event as one line in the record file:
# version, event_id, mode, occurred_at. Usage: diagnose.py CERT KEY RECORD
import http.server, json, re, ssl, sys

cert, key, record = sys.argv[1:4]
PATH = re.compile(r"/api/diagnose/affordprojekte/windows/(\d+\.\d+\.\d+)")
FIELDS = {"event_id", "kind", "mode", "occurred_at"}

def valid(event):
  return (isinstance(event, dict) and set(event) == FIELDS and
    re.fullmatch(r"[0-9a-f]{32}", str(event["event_id"])) is not None and
    event["kind"] == "unhandled" and event["mode"] in ("test", "incident") and
    type(event["occurred_at"]) is int and event["occurred_at"] >= 0)

class Handler(http.server.BaseHTTPRequestHandler):
  def do_POST(self):
    body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
    path = PATH.fullmatch(self.path)
    try: event = json.loads(body)
    except ValueError: event = None
    if path is None: status = 404
    elif not valid(event): status = 400
    else:
      status = 204
      with open(record, "a") as out:
        out.write("%s %s %s %d\n" % (path.group(1), event["event_id"], event["mode"],
          event["occurred_at"]))
    self.send_response(status); self.send_header("Content-Length", "0"); self.end_headers()

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

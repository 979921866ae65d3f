#!/usr/bin/env python3
# Stand-in for the remote web services the plug-in (002_DataWarehouse, PlugIn_SE_Library.cs) calls:
# the prematch/stats API, the system-diagnostics API (both HTTPS) and the licence API (plain HTTP).
# Used because those hosts cannot be reached from this machine; setup_hosts.sh points their names
# at 127.0.0.1 and makes the programs trust this server's certificate.
#
# HTTPS (default 443):
#   GET  /stream/prematch/{key}  -> <prematch-dir>/<key>.json (the "data" object) wrapped in
#                                  {"response":{"meta":{...},"data":...}}; none -> meta.code 400
#   GET  /test/internet          -> {"check":"true"}
#   GET  /test/time              -> {"check":"MM/dd/yyyy HH:mm:ss"} (server clock, UTC)
#   GET  /test/downloadspeed     -> 2 MiB of fresh random ASCII
#   POST /test/uploadspeed       -> reads the multipart upload, answers its size
#   POST /volleyball/results     -> appends the posted JSON to <results-dir>/diagnostics.jsonl
# HTTP (default 80):
#   GET  /api/license/{licenseCode}/{machineId} -> always a refusal (no licenseData)
import argparse
import base64
import datetime
import email.parser
import email.policy
import json
import os
import re
import ssl
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
KEY_RE = re.compile(r"^[A-Za-z0-9_.-]+$")
DOWNLOAD_SIZE = 2 * 1024 * 1024
results_lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "RemoteServicesStandIn/1.0"

    def setup(self):
        if self.server.context:
            self.request = self.server.context.wrap_socket(self.request, server_side=True)
        super().setup()

    def log_message(self, fmt, *args):
        print("%s %s %s" % (self.server.name, self.address_string(), fmt % args), flush=True)

    def send_body(self, status, body, ctype="application/json; charset=utf-8"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body)
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            parts = []
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return b"".join(parts)
                parts.append(self.rfile.read(size))
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self):
        path = urllib.parse.urlsplit(self.path).path
        return [urllib.parse.unquote(p) for p in path.split("/") if p]

    def do_GET(self):
        seg = self.route()
        if self.server.name == "http":
            if len(seg) == 4 and seg[:2] == ["api", "license"]:
                return self.licence(seg[2], seg[3])
        elif len(seg) == 3 and seg[:2] == ["stream", "prematch"]:
            return self.prematch(seg[2])
        elif seg == ["test", "internet"]:
            return self.send_body(200, {"check": "true"})
        elif seg == ["test", "time"]:
            now = datetime.datetime.now(datetime.timezone.utc)
            return self.send_body(200, {"check": now.strftime("%m/%d/%Y %H:%M:%S")})
        elif seg == ["test", "downloadspeed"]:
            data = base64.b64encode(os.urandom(DOWNLOAD_SIZE * 3 // 4))
            return self.send_body(200, data, "application/octet-stream")
        self.send_body(404, {"message": "Not found"})

    def do_POST(self):
        seg = self.route()
        body = self.read_body()
        if self.server.name == "https":
            if seg == ["test", "uploadspeed"]:
                return self.upload(body)
            if seg == ["volleyball", "results"]:
                return self.results(body)
        self.send_body(404, {"message": "Not found"})

    def prematch(self, key):
        started = time.time()
        meta = {"version": 1, "request": self.path, "limit": 1}
        doc = None
        if KEY_RE.match(key):
            fname = os.path.join(self.server.args.prematch_dir, key + ".json")
            if os.path.isfile(fname):
                with open(fname, encoding="utf-8-sig") as f:
                    doc = json.load(f)
        if doc is None:
            meta.update(code=400, status="error", count=0, time=int(started))
            return self.send_body(400, {"response": {"meta": meta, "data": None}})
        meta.update(code=200, status="success", count=1, time=int(started))
        self.send_body(200, {"response": {"meta": meta, "data": doc}})

    def upload(self, body):
        ctype = self.headers.get("Content-Type", "")
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + ctype.encode("latin-1") + b"\r\n\r\n" + body)
        files = {}
        if msg.is_multipart():
            for part in msg.iter_parts():
                name = part.get_param("name", header="content-disposition")
                files[name] = len(part.get_payload(decode=True) or b"")
        if "file" not in files:
            return self.send_body(400, {"message": "No file part in upload", "bytes": len(body)})
        self.send_body(200, {"message": "Upload received", "bytes": files["file"]})

    def results(self, body):
        try:
            doc = json.loads(body.decode("utf-8-sig"))
        except ValueError:
            return self.send_body(400, {"message": "Body is not JSON"})
        record = {"received": datetime.datetime.now(datetime.timezone.utc).isoformat(), "result": doc}
        os.makedirs(self.server.args.results_dir, exist_ok=True)
        with results_lock, open(os.path.join(self.server.args.results_dir, "diagnostics.jsonl"), "a",
                                encoding="utf-8") as f:
            f.write(json.dumps(record) + "\n")
        self.send_body(200, {"message": "Diagnostic results stored"})

    def licence(self, licence_code, machine_id):
        self.send_body(403, {"response": {"status": "error", "data": None, "error": "403",
                                          "errormessage": "Licence %s not valid for machine %s"
                                                          % (licence_code, machine_id)}})


def serve(name, port, args, context=None):
    srv = ThreadingHTTPServer((args.bind, port), Handler)
    srv.daemon_threads = True
    srv.name, srv.args, srv.context = name, args, context
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    print("%s listening on %s:%d" % (name, args.bind, port), flush=True)


def main():
    p = argparse.ArgumentParser(description="Stand-in for the plug-in's remote web services")
    p.add_argument("--prematch-dir", required=True, help="folder holding <key>.json prematch documents")
    p.add_argument("--results-dir", required=True, help="folder where posted diagnostics are appended")
    p.add_argument("--bind", default="127.0.0.1")
    p.add_argument("--https-port", type=int, default=443)
    p.add_argument("--http-port", type=int, default=80)
    p.add_argument("--cert", default=os.path.join(HERE, "server.crt"))
    p.add_argument("--key", default=os.path.join(HERE, "server.key"))
    args = p.parse_args()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    serve("https", args.https_port, args, ctx)
    serve("http", args.http_port, args)
    threading.Event().wait()


if __name__ == "__main__":
    main()

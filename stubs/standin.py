#!/usr/bin/env python3
"""Stand-in for the servers ZALRAZO talks to, for local runs and tests (README: "Stand-ins").

It is not the real target systems, robot webhook or Consul agent; it answers their HTTP calls:
- token service: GET .../Oauth/GetToken and .../Oauth/GetRpcToken?apikey=K -> {"resultCode":0,"token":...}
- open APIs: any other POST or GET is kept and answered {"resultCode":0,"msg":"ok",...};
  a path holding "/reject" is answered {"resultCode":5,"msg":"rejected"}
- robot webhook: a path holding "/robot" is kept and answered {"errcode":0,"errmsg":"ok"}
- Consul agent: /v1/kv/<key> (GET, ?keys, ?recurse, PUT, DELETE), /v1/agent/service/register,
  /v1/agent/service/deregister/<id>, /v1/agent/services
- GET /_kept shows every request kept (method, path, query, headers, body); DELETE /_kept forgets them.
Usage: python3 stubs/standin.py [port]   (default 20040, bound to 127.0.0.1)
"""
import base64
import json
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

LOCK = threading.Lock()
KEPT = []
KV = {}
SERVICES = {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        url = urlsplit(self.path)
        path = unquote(url.path)
        query = parse_qs(url.query, keep_blank_values=True)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        if path.startswith("/v1/"):
            return self.consul(path, query, body)
        if path == "/_kept":
            with LOCK:
                if self.command == "DELETE":
                    KEPT.clear()
                    return self.reply(200, [])
                return self.reply(200, list(KEPT))
        if path.endswith("/Oauth/GetToken") or path.endswith("/Oauth/GetRpcToken"):
            apikey = (query.get("apikey") or [""])[0]
            if not apikey:
                return self.reply(200, {"resultCode": 1, "msg": "apikey is required"})
            return self.reply(200, {"resultCode": 0, "msg": "ok", "token": "token-" + apikey,
                                    "ttid": apikey, "domain": "127.0.0.1"})
        with LOCK:
            KEPT.append({"method": self.command, "path": path, "query": url.query,
                         "headers": {k: v for k, v in self.headers.items()},
                         "body": body.decode("utf-8", "replace")})
        if "/robot" in path:
            return self.reply(200, {"errcode": 0, "errmsg": "ok"})
        if "/reject" in path:
            return self.reply(200, {"resultCode": 5, "msg": "rejected", "transactionId": str(uuid.uuid4())})
        if "xml" in (self.headers.get("Content-Type") or "") or "SOAPAction" in self.headers:
            return self.reply(200, b"<Response><resultCode>0</resultCode><msg>ok</msg></Response>",
                              "text/xml;charset=utf-8")
        return self.reply(200, {"resultCode": 0, "msg": "ok", "transactionId": str(uuid.uuid4()),
                                "data": len(KEPT)})

    def consul(self, path, query, body):
        if path.startswith("/v1/agent/service/register"):
            reg = json.loads(body or b"{}")
            with LOCK:
                SERVICES[reg.get("ID") or reg.get("Name")] = reg
            return self.reply(200, b"", "text/plain")
        if path.startswith("/v1/agent/service/deregister/"):
            with LOCK:
                SERVICES.pop(path.rsplit("/", 1)[-1], None)
            return self.reply(200, b"", "text/plain")
        if path == "/v1/agent/services":
            with LOCK:
                return self.reply(200, {k: v for k, v in SERVICES.items()})
        if not path.startswith("/v1/kv/"):
            return self.reply(404, b"", "text/plain")
        key = path[len("/v1/kv/"):]
        with LOCK:
            if self.command == "PUT":
                if "cas" in query and query["cas"][0] == "0" and key in KV:
                    return self.reply(200, False)
                KV[key] = body
                return self.reply(200, True)
            if self.command == "DELETE":
                for k in [k for k in KV if k == key or ("recurse" in query and k.startswith(key))]:
                    del KV[k]
                return self.reply(200, True)
            if "keys" in query:
                keys = sorted(k for k in KV if k.startswith(key))
                return self.reply(200, keys) if keys else self.reply(404, b"", "text/plain")
            if "recurse" in query:
                pairs = [pair(k, KV[k]) for k in sorted(KV) if k.startswith(key)]
                return self.reply(200, pairs) if pairs else self.reply(404, b"", "text/plain")
            if key in KV:
                return self.reply(200, [pair(key, KV[key])])
        return self.reply(404, b"", "text/plain")

    do_GET = do_POST = do_PUT = do_DELETE = handle_any


def pair(key, value):
    return {"Key": key, "Value": base64.b64encode(value).decode("ascii") if value else None,
            "Flags": 0, "CreateIndex": 1, "ModifyIndex": 1, "LockIndex": 0}


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 20040
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

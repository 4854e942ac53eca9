#!/usr/bin/env python3
"""Stand-in for the device application: a small JSON-RPC 2.0 server over TCP.

Usage: python3 stubs/device_app.py ADDRESS PORT   (port 0 takes a free one)
It prints "listening on ADDRESS:PORT" once it listens. For each connection it reads one request,
writes one response in one piece, and closes:
- "echo": result is params.data;
- "print", "setting", "supervision", "cmd": result "OK";
- with params that is not an object: error -32602; any other method: error -32601;
  text that is not JSON: error -32700.
"""
import json
import socket
import socketserver
import sys

METHODS = ("echo", "print", "setting", "supervision", "cmd")


def error(code, message):
    return {"error": {"code": code, "message": message}}


def answer(text):
    try:
        request = json.loads(text)
    except ValueError:
        return dict(error(-32700, "Parse error"), jsonrpc="2.0", id=None)
    if not isinstance(request, dict):
        request = {}
    method, params = request.get("method"), request.get("params")
    if method not in METHODS:
        response = error(-32601, "Method not found")
    elif not isinstance(params, dict):
        response = error(-32602, "Invalid params")
    else:
        response = {"result": params.get("data") if method == "echo" else "OK"}
    return dict(response, jsonrpc="2.0", id=request.get("id"))


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        # The client keeps the connection open for the answer, so the request ends where its
        # text parses as JSON, or where no more bytes come.
        data = b""
        self.request.settimeout(5)
        while True:
            try:
                chunk = self.request.recv(4096)
            except socket.timeout:
                break
            if not chunk:
                break
            data += chunk
            try:
                json.loads(data.decode("utf-8"))
                break
            except ValueError:
                self.request.settimeout(0.2)
        response = answer(data.decode("utf-8", "replace"))
        self.request.sendall(json.dumps(response, sort_keys=True).encode("utf-8"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    with Server((sys.argv[1], int(sys.argv[2])), Handler) as server:
        print("listening on %s:%d" % server.server_address, flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()

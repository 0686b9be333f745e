#!/usr/bin/env python3
"""Stand-in for native-host/update_host.py, the native host that the RenraRexNative service keeps
alive; the application server it starts is not rebuilt here.

python update_host.py --data <instance folder>
Reads the port from <data>/native.json, reports its progress in <data>/service-status.json, serves
HTTP on 127.0.0.1 at that port (/installation-ready for the launcher, / for the browser) and exits
when <data>/stop.request appears.
"""
import argparse
import json
import os
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CHECKS = ("database", "redis", "backend", "worker", "automations", "recovery", "web")


class Host:
    def __init__(self, data):
        self.data = data
        self.state = "starting"

    def report(self, state, message, progress):
        self.state = state
        path = os.path.join(self.data, "service-status.json")
        record = {"state": state, "message": message, "progress": progress, "phase_started_at": time.time()}
        with open(path + ".tmp", "w", encoding="utf-8") as file:
            json.dump(record, file, ensure_ascii=False)
        os.replace(path + ".tmp", path)


def handler(host):
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/installation-ready":
                ready = host.state == "ready"
                body = json.dumps({"state": host.state, "updated_at": time.time(), "checks": {name: ready for name in CHECKS}})
                self.answer(200, "application/json", body)
            elif self.path == "/":
                self.answer(200, "text/html; charset=utf-8", "<!doctype html><meta charset=utf-8><title>RenraRex</title><h1>RenraRex</h1><p>Le serveur local est démarré.</p>")
            else:
                self.answer(404, "text/plain; charset=utf-8", "Introuvable")

        def answer(self, status, kind, body):
            payload = body.encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(payload)))
            self.send_header("Cache-Control", "no-store")
            self.end_headers()
            self.wfile.write(payload)

        def log_message(self, *args):
            pass

    return Handler


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    data = parser.parse_args().data
    stop = os.path.join(data, "stop.request")
    host = Host(data)
    host.report("starting", "Lecture de la configuration…", 10)
    try:
        with open(os.path.join(data, "native.json"), encoding="utf-8") as file:
            port = int(json.load(file)["port"])
    except (OSError, ValueError, KeyError, TypeError):
        host.report("error", "RenraRex n’est pas configuré sur ce PC (native.json).", 0)
        return 1
    host.report("starting", "Démarrage du serveur local…", 50)
    try:
        server = ThreadingHTTPServer(("127.0.0.1", port), handler(host))
    except OSError as error:
        host.report("error", "Le port %d n’est pas disponible : %s" % (port, error.strerror), 0)
        return 1
    threading.Thread(target=server.serve_forever, daemon=True).start()
    host.report("ready", "RenraRex est prêt.", 100)
    while not os.path.exists(stop):
        time.sleep(0.5)
    server.shutdown()
    host.report("stopped", "RenraRex est arrêté.", 0)
    return 0


if __name__ == "__main__":
    sys.exit(main())

#!/usr/bin/env python3
# Stand-in for the maker's licence server (Licenciamento.Url(), read from api-url.txt in the
# data folder): it only listens on 127.0.0.1 and answers EVERY request (activation, check,
# renewal by Pix, themes, "desfez") with a refusal: HTTP 403 and an unsigned JSON body. It holds
# no key and signs nothing, so the program's own signature check decides what the user sees.
# usage: python3 stubs/licencas.py PORT
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

RECUSA = json.dumps({"ok": False, "resultado": "recusado", "erro": "servidor de licencas de teste: tudo recusado"}).encode("utf-8")

class Recusa(BaseHTTPRequestHandler):
    def _recusar(self):
        n = int(self.headers.get("Content-Length") or 0)
        if n > 0:
            self.rfile.read(n)
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(RECUSA)))
        self.end_headers()
        self.wfile.write(RECUSA)

    do_POST = do_GET = do_PUT = _recusar

    def log_message(self, *a):
        pass

if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Recusa).serve_forever()

#!/usr/bin/env python3
# Sustituto del servidor de licencias (el real no se puede tener): un http.server en 127.0.0.1,
# puerto dado en la línea de órdenes, que rechaza toda petición con 403 y el cuerpo de error que
# lee LicenseService (ApiErrorResponse: ok, error, codigo). No firma nada: no tiene ninguna clave.
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

RECHAZO = json.dumps({
    "ok": False,
    "error": "Este equipo no tiene una licencia válida (servidor de pruebas).",
    "codigo": "sin_licencia",
}).encode("utf-8")


class Rechazo(BaseHTTPRequestHandler):
    def _responder(self):
        largo = int(self.headers.get("Content-Length") or 0)
        if largo:
            self.rfile.read(largo)
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(RECHAZO)))
        self.end_headers()
        self.wfile.write(RECHAZO)

    do_GET = do_POST = do_PUT = do_DELETE = _responder

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Rechazo).serve_forever()

#!/usr/bin/env python3
"""Licence server stand-in for DisplayOS (not the real server): it holds no key and issues no token
or grant, so it answers each route LicenseService calls with a refusal and a `msg` the program shows.

    python3 stubs/license-server/server.py          # port from DISPLAYOS_LICENSE_PORT, default 8766
    DISPLAYOS_LICENSE_SERVER=http://127.0.0.1:8766  # what the program and the tests point at
"""
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {
    '/v1/ativar': (403, 'Este código de ativação não foi reconhecido.'),
    '/v1/renovar': (403, 'Esta licença não foi reconhecida pelo servidor.'),
    '/v1/autorizar': (403, 'Esta licença não foi reconhecida pelo servidor.'),
    '/v1/explicar': (403, 'Esta licença não foi reconhecida pelo servidor.'),
    '/v1/versao': (404, 'Nenhuma versão disponível.'),
}


class Refuse(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get('Content-Length') or 0)
        if length:
            self.rfile.read(length)
        status, msg = REFUSALS.get(self.path.split('?')[0], (404, 'Rota desconhecida.'))
        body = json.dumps({'msg': msg}).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    port = int(os.environ.get('DISPLAYOS_LICENSE_PORT', '8766'))
    print(f'Servidor de licença (stand-in) em http://127.0.0.1:{port}', flush=True)
    ThreadingHTTPServer(('127.0.0.1', port), Refuse).serve_forever()

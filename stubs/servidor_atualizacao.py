#!/usr/bin/env python3
"""Stand-in for the maker's update server, on 127.0.0.1. It answers the query
conteudo?assunto=conexaoremotarota with the address of its downloads (approta:), under the host name
that the program asks for, and serves the files of a folder (the downloads) with their Last-Modified.
It takes the requests that WebClient sends it as a proxy (http_proxy): an https address comes as a
CONNECT, whose tunnel ends here in TLS with the certificate given. Like the server it stands for, it
serves nothing over plain http.
Usage: python3 servidor_atualizacao.py PORT FOLDER CERTIFICATE KEY"""
import functools
import http.server
import ssl
import sys
import urllib.parse


class Atendente(http.server.SimpleHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = contexto.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb', buffering=0)
        self.close_connection = False

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket):
            self.send_error(403, 'https only')
            return
        endereco = urllib.parse.urlsplit(self.path)
        if endereco.path == '/conteudo' and 'assunto=conexaoremotarota' in endereco.query:
            corpo = ('approta:https://%s;' % self.headers['Host']).encode()
            self.send_response(200)
            self.send_header('Content-Type', 'text/plain')
            self.send_header('Content-Length', str(len(corpo)))
            self.end_headers()
            self.wfile.write(corpo)
            return
        # the folder names of a Windows path may reach here with backslashes
        self.path = urllib.parse.unquote(endereco.path).replace('\\', '/')
        super().do_GET()


if __name__ == '__main__':
    porta, pasta = int(sys.argv[1]), sys.argv[2]
    contexto = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    contexto.load_cert_chain(sys.argv[3], sys.argv[4])
    http.server.ThreadingHTTPServer(('127.0.0.1', porta), functools.partial(Atendente, directory=pasta)).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the maker's update server, on 127.0.0.1. It answers the query
conteudo?assunto=conexaoremotarota with its own address (approta:) and serves the files of a folder
(the downloads) with their Last-Modified. It also takes the requests that WebClient sends it as a
proxy (http_proxy), whose request line carries the whole address.
Usage: python3 servidor_atualizacao.py PORT FOLDER"""
import functools
import http.server
import sys
import urllib.parse


class Atendente(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        endereco = urllib.parse.urlsplit(self.path)
        if endereco.path == '/conteudo' and 'assunto=conexaoremotarota' in endereco.query:
            corpo = ('approta:http://127.0.0.1:%d;' % self.server.server_port).encode()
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
    http.server.ThreadingHTTPServer(('127.0.0.1', porta), functools.partial(Atendente, directory=pasta)).serve_forever()

#!/usr/bin/env python3
# Stand-in for the game's web server (play.gameportal.example and gameportal.example), which
# cannot be reached from these machines. It serves the files of the folder it is given over HTTPS
# on 127.0.0.1 port 443 with the certificate and key it is given, query strings ignored. It has no
# answers of its own: what it serves is the folder's files (see README).
import argparse
import functools
import http.server
import ssl

parser = argparse.ArgumentParser(description='Serve a folder as the game site over HTTPS on 127.0.0.1:443.')
parser.add_argument('folder')
parser.add_argument('--cert', required=True)
parser.add_argument('--key', required=True)
args = parser.parse_args()

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder)
server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()

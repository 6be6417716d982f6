#!/usr/bin/env python3
"""Stand-in for the AIP web site, which cannot be reached from here.

Serves a folder (default: site/ beside this script) on 127.0.0.1, to plain requests
(GET /pdf/x.pdf) and to proxy-form requests (GET http://host/pdf/x.pdf) alike, so WebClient
reaches it through http_proxy or WebRequest.DefaultWebProxy. The empty path is the home page,
index.html; a path with a query is served from the file named by the path, '_' and the query
(NavWalk.aspx?a=b is NavWalk.aspx_a=b). A missing file is a 404.
Usage: aip_site.py PORT [FOLDER]. Port 0 takes a free one; the port in use is printed first.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "site")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        name = url.path.lstrip("/") or "index.html"
        if url.query:
            name += "_" + url.query
        path = os.path.join(FOLDER, name)
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/pdf" if name.endswith(".pdf") else "text/html")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()

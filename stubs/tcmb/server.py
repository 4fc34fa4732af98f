# Stand-in for the Central Bank of Turkey's (TCMB) daily exchange-rate server
# (https://www.tcmb.gov.tr/kurlar). Serves <data>/YYYYMM/DDMMYYYY.xml files as the bank lays
# them out; a day without a file (weekend, holiday) answers 404 like the bank.
# Usage: python3 server.py <port> [data folder]   (listens on 127.0.0.1 only)
import functools, os, sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
data = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
server = ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=data))
print(f"TCMB stand-in on http://127.0.0.1:{port}/ serving {data}", flush=True)
server.serve_forever()

# Stand-in for the mail account's SMTP submission server (e.g. smtp.gmail.com:587) that
# MailSender talks to through MailKit: EHLO, STARTTLS, AUTH PLAIN/LOGIN, MAIL, RCPT, DATA, RSET,
# NOOP, QUIT. AUTH is offered only after STARTTLS and MAIL needs AUTH, like a real submission
# server. Each accepted message is written as <folder>/<n>.eml (n = 1, 2, ...), the raw message
# as the client sent it, with X-Envelope-From/-To lines in front.
# Usage: python3 server.py [--port N] [--folder DIR] [--certs DIR] [--user U --password P]
#   --port 0 picks a free port; the first line printed is "listening 127.0.0.1 <port>".
#   --certs holds server.crt/server.key made by make-ca.sh (default: certs/ beside this file).
#   Without --user/--password any login is accepted; with them others get 535 5.7.8.
import argparse, base64, os, socketserver, ssl, sys, threading

here = os.path.dirname(os.path.abspath(__file__))
ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=2587)
ap.add_argument("--folder", default=os.path.join(here, "mail"))
ap.add_argument("--certs", default=os.path.join(here, "certs"))
ap.add_argument("--user")
ap.add_argument("--password")
args = ap.parse_args()
os.makedirs(args.folder, exist_ok=True)

tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(args.certs, "server.crt"), os.path.join(args.certs, "server.key"))
save_lock = threading.Lock()


def save(sender, rcpts, data):
    with save_lock:
        nums = [int(f[:-4]) for f in os.listdir(args.folder) if f.endswith(".eml") and f[:-4].isdigit()]
        n = max(nums, default=0) + 1
        path = os.path.join(args.folder, f"{n}.eml")
        head = f"X-Envelope-From: <{sender}>\r\nX-Envelope-To: " + ", ".join(f"<{r}>" for r in rcpts) + "\r\n"
        # Written under another name, then renamed, so a reader never sees half a message.
        with open(path + ".part", "wb") as f:
            f.write(head.encode() + data)
        os.replace(path + ".part", path)


def addr(arg):
    # "FROM:<a@b> SIZE=12" -> "a@b"
    value = arg.split(":", 1)[1].strip() if ":" in arg else ""
    return value.split(">")[0].lstrip("<").strip()


class Session(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def readline(self):
        line = self.rfile.readline(65536)
        if not line:
            raise EOFError
        return line.rstrip(b"\r\n").decode("utf-8", "replace")

    def starttls(self):
        self.request = tls.wrap_socket(self.request, server_side=True)
        self.rfile = self.request.makefile("rb")
        self.wfile = self.request.makefile("wb")

    def check_login(self, user, password):
        if args.user is None and args.password is None:
            return bool(user)
        return user == args.user and password == args.password

    def handle(self):
        secure = authed = False
        sender, rcpts = None, []
        self.send("220 localhost ESMTP stand-in")
        try:
            while True:
                line = self.readline()
                verb, _, arg = line.partition(" ")
                verb = verb.upper()
                if verb in ("EHLO", "HELO"):
                    sender, rcpts = None, []
                    if verb == "HELO":
                        self.send("250 localhost")
                        continue
                    ext = ["SIZE 10485760", "8BITMIME", "SMTPUTF8"]
                    ext += ["AUTH PLAIN LOGIN"] if secure else ["STARTTLS"]
                    self.send("250-localhost")
                    for i, e in enumerate(ext):
                        self.send(("250 " if i == len(ext) - 1 else "250-") + e)
                elif verb == "STARTTLS":
                    if secure:
                        self.send("503 5.5.1 TLS already active")
                        continue
                    self.send("220 2.0.0 Ready to start TLS")
                    self.starttls()
                    secure, authed, sender, rcpts = True, False, None, []
                elif verb == "AUTH":
                    if not secure:
                        self.send("538 5.7.11 Encryption required for requested authentication mechanism")
                        continue
                    mech, _, initial = arg.partition(" ")
                    mech = mech.upper()
                    try:
                        if mech == "PLAIN":
                            if not initial:
                                self.send("334 ")
                                initial = self.readline()
                            _, user, password = base64.b64decode(initial).decode().split("\0")
                        elif mech == "LOGIN":
                            if initial:
                                user = base64.b64decode(initial).decode()
                            else:
                                self.send("334 VXNlcm5hbWU6")
                                user = base64.b64decode(self.readline()).decode()
                            self.send("334 UGFzc3dvcmQ6")
                            password = base64.b64decode(self.readline()).decode()
                        else:
                            self.send("504 5.5.4 Unrecognized authentication type")
                            continue
                    except (ValueError, UnicodeDecodeError):
                        self.send("501 5.5.2 Cannot decode response")
                        continue
                    if self.check_login(user, password):
                        authed = True
                        self.send("235 2.7.0 Authentication successful")
                    else:
                        self.send("535 5.7.8 Username and Password not accepted")
                elif verb == "MAIL":
                    if not authed:
                        self.send("530 5.7.0 Authentication required")
                        continue
                    sender, rcpts = addr(arg), []
                    self.send("250 2.1.0 OK")
                elif verb == "RCPT":
                    if sender is None:
                        self.send("503 5.5.1 MAIL first")
                        continue
                    rcpts.append(addr(arg))
                    self.send("250 2.1.5 OK")
                elif verb == "DATA":
                    if not rcpts:
                        self.send("503 5.5.1 RCPT first")
                        continue
                    self.send("354 Go ahead")
                    data = bytearray()
                    while True:
                        raw = self.rfile.readline(1 << 20)
                        if not raw:
                            raise EOFError
                        if raw in (b".\r\n", b".\n"):
                            break
                        # Dot-stuffing: a leading ".." stands for one ".".
                        data += raw[1:] if raw.startswith(b"..") else raw
                    save(sender, rcpts, bytes(data))
                    sender, rcpts = None, []
                    self.send("250 2.0.0 OK queued")
                elif verb == "RSET":
                    sender, rcpts = None, []
                    self.send("250 2.0.0 OK")
                elif verb == "NOOP":
                    self.send("250 2.0.0 OK")
                elif verb == "QUIT":
                    self.send("221 2.0.0 Bye")
                    return
                else:
                    self.send("502 5.5.2 Command not recognized")
        except (EOFError, ConnectionError, ssl.SSLError, OSError):
            return


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


server = Server(("127.0.0.1", args.port), Session)
print(f"listening 127.0.0.1 {server.server_address[1]}", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass

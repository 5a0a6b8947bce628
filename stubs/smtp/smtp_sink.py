#!/usr/bin/env python3
# Stand-in for the SMTP server: Mono's SmtpClient ignores the pickup-directory setting, so mail
# goes over SMTP to this small server on 127.0.0.1, which saves each message it accepts as an
# .eml file in the folder it is given. Usage: smtp_sink.py FOLDER [PORT]
import os
import socketserver
import sys
import time

FOLDER = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 2525


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 localhost ESMTP")
        while True:
            line = self.rfile.readline()
            if not line:
                return
            command = line.decode("utf-8", "replace").strip().upper()
            if command.startswith("DATA"):
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    data = self.rfile.readline()
                    if not data or data in (b".\r\n", b".\n"):
                        break
                    lines.append(data[1:] if data.startswith(b"..") else data)
                os.makedirs(FOLDER, exist_ok=True)
                name = os.path.join(FOLDER, "%d-%d.eml" % (time.time_ns(), os.getpid()))
                with open(name + ".tmp", "wb") as message:
                    message.write(b"".join(lines))
                os.replace(name + ".tmp", name)
                self.reply("250 OK")
            elif command.startswith("QUIT"):
                self.reply("221 Bye")
                return
            elif command.startswith(("EHLO", "HELO", "MAIL", "RCPT", "RSET", "NOOP")):
                self.reply("250 OK")
            else:
                self.reply("502 Command not implemented")


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Session) as server:
    server.serve_forever()

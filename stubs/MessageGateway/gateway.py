#!/usr/bin/env python3
"""Stand-in for the mail and message gateways NotificationDispatchService sends through: an SMTP
server (settings email_provider=smtp, smtp_host=127.0.0.1, smtp_port=<smtp port>) and the WhatsApp
gateway API of the "clickmebd" provider (whatsapp_provider=clickmebd,
whatsapp_api_host=127.0.0.1:<http port>). Nothing is delivered: every message received is kept in
memory with the id it was given, and GET /messages on the HTTP port lists them.
Start: python3 stubs/MessageGateway/gateway.py --smtp-port 2525 --http-port 18090
"""
import argparse
import json
import socketserver
import threading
from email import message_from_bytes, policy
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

messages = []
lock = threading.Lock()


def keep(entry):
    with lock:
        entry["id"] = f"msg-{len(messages) + 1}"
        messages.append(entry)
        return entry["id"]


class Smtp(socketserver.StreamRequestHandler):
    """Plain SMTP (no TLS, no AUTH offered): HELO/EHLO, MAIL, RCPT, DATA, RSET, NOOP, QUIT."""

    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 127.0.0.1 stand-in SMTP ready")
        sender, rcpts = None, []
        while True:
            line = self.rfile.readline()
            if not line:
                return
            cmd = line.decode(errors="replace").strip()
            verb = cmd[:4].upper()
            if verb in ("HELO", "EHLO"):
                self.reply("250 127.0.0.1")
            elif verb == "MAIL":
                sender, rcpts = cmd.split(":", 1)[1].strip().strip("<>"), []
                self.reply("250 OK")
            elif verb == "RCPT":
                rcpts.append(cmd.split(":", 1)[1].strip().strip("<>"))
                self.reply("250 OK")
            elif verb == "DATA":
                if not rcpts:
                    self.reply("503 RCPT first")
                    continue
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                data = b""
                while True:
                    chunk = self.rfile.readline()
                    if chunk in (b".\r\n", b".\n", b""):
                        break
                    data += chunk[1:] if chunk.startswith(b"..") else chunk
                msg = message_from_bytes(data, policy=policy.default)
                body = msg.get_body(("plain", "html"))
                mid = keep({"channel": "email", "from": sender, "to": rcpts, "subject": str(msg["subject"] or ""),
                            "body": body.get_content() if body else ""})
                self.reply(f"250 OK queued as {mid}")
                sender, rcpts = None, []
            elif verb == "RSET":
                sender, rcpts = None, []
                self.reply("250 OK")
            elif verb == "NOOP":
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


class Api(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def send(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.rstrip("/") == "/messages":
            with lock:
                return self.send(200, list(messages))
        self.send(404, {"error": "not found"})

    def do_POST(self):
        """POST /{instance}/send with a bearer key and {"phoneNumber", "type": "text", "message": {"text"}}."""
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        parts = [p for p in self.path.split("/") if p]
        if len(parts) != 2 or parts[1] != "send":
            return self.send(404, {"error": "not found"})
        if not self.headers.get("Authorization", "").startswith("Bearer ") or len(self.headers["Authorization"]) <= 7:
            return self.send(401, {"error": "missing api key"})
        try:
            body = json.loads(raw or b"{}")
            to, text = str(body["phoneNumber"]), body["message"]["text"]
        except (ValueError, KeyError, TypeError):
            return self.send(400, {"error": "phoneNumber and message.text are required"})
        if not to.isdigit():
            return self.send(400, {"error": "invalid phoneNumber"})
        mid = keep({"channel": "whatsapp", "instance": parts[0], "to": [to], "body": text})
        self.send(200, {"messages": [{"id": mid}]})


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--smtp-port", type=int, default=2525)
    ap.add_argument("--http-port", type=int, default=18090)
    a = ap.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    smtp = socketserver.ThreadingTCPServer(("127.0.0.1", a.smtp_port), Smtp)
    smtp.daemon_threads = True
    threading.Thread(target=smtp.serve_forever, daemon=True).start()
    api = ThreadingHTTPServer(("127.0.0.1", a.http_port), Api)
    print(f"message gateway stand-in: SMTP 127.0.0.1:{smtp.server_address[1]}, HTTP 127.0.0.1:{api.server_port}", flush=True)
    api.serve_forever()


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""Stand-in for an attendance terminal (face/card/fingerprint reader) that speaks the ISAPI HTTP
calls HikvisionIsapiAdapter makes. It is not the device: it keeps users, cards, faces, fingerprints
and the access-event log in memory, answers each call from that state, and pushes new events on the
alert stream. HTTP Digest authentication is checked against the --user/--password it was started with.

Besides ISAPI it serves a few control calls a test (or a person) uses to act at the terminal:
  POST /stub/punch    {"employeeNo": "12", "minor": 75, "time": "2026-01-05T07:58:00"}  a person verifies
  POST /stub/present  {"kind": "face"|"card"|"finger", "data": "<base64 jpeg | card number>"}
                      something held to the reader for the next capture
  GET  /stub/state    users, cards, faces, fingerprints and events
Start: python3 stubs/AttendanceDevice/device.py --port 18080 --user admin --password secret
"""
import argparse
import base64
import datetime as dt
import hashlib
import json
import os
import re
import secrets
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

REALM = "attendance-terminal"


class Terminal:
    """The terminal's memory."""

    def __init__(self, serial, model, name):
        self.lock = threading.Condition()
        self.serial, self.model, self.name = serial, model, name
        self.clock_offset = dt.timedelta()          # device wall clock minus host clock
        self.utc_offset = dt.datetime.now().astimezone().utcoffset()
        self.users = {}                              # employeeNo -> user dict
        self.cards = {}                              # cardNo -> employeeNo
        self.faces = {}                              # employeeNo -> jpeg bytes
        self.fingers = {}                            # employeeNo -> {fingerNo: template}
        self.events = []                             # access-event log
        self.presented = []                          # things held to the reader, oldest first
        self.nonces = set()

    def now(self):
        return dt.datetime.now() + self.clock_offset

    def add_event(self, employee_no, minor, when=None, major=5):
        with self.lock:
            user = self.users.get(employee_no) if employee_no else None
            ev = {
                "major": major, "minor": minor,
                "time": self.stamp(when or self.now()),
                "serialNo": len(self.events) + 1,
                "currentVerifyMode": {75: "face", 1: "card", 38: "fingerPrint"}.get(minor, "cardOrFaceOrFp"),
                "attendanceStatus": "undefined",
                "cardReaderNo": 1,
            }
            if user:
                ev["employeeNoString"] = employee_no
                ev["name"] = user["name"]
                card = next((c for c, e in self.cards.items() if e == employee_no), None)
                if card:
                    ev["cardNo"] = card
            self.events.append(ev)
            self.lock.notify_all()
            return ev

    def stamp(self, wall):
        off = self.utc_offset
        sign = "-" if off < dt.timedelta() else "+"
        off = abs(off)
        return wall.strftime("%Y-%m-%dT%H:%M:%S") + f"{sign}{off.seconds // 3600:02d}:{off.seconds % 3600 // 60:02d}"

    def take_presented(self, kind, wait_seconds):
        """The oldest thing of this kind held to the reader, waiting for one to come."""
        end = time.time() + wait_seconds
        with self.lock:
            while True:
                for i, (k, data) in enumerate(self.presented):
                    if k == kind:
                        del self.presented[i]
                        return data
                left = end - time.time()
                if left <= 0:
                    return None
                self.lock.wait(left)


def parse_time(text):
    """ISAPI times carry an offset; the terminal compares wall times."""
    return dt.datetime.fromisoformat(text.replace("Z", "+00:00")).replace(tzinfo=None)


def status_json(code=1, sub="ok", text="OK", http=200):
    return http, {"statusCode": code, "statusString": text, "subStatusCode": sub}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    terminal: Terminal = None
    user = password = ""

    def log_message(self, fmt, *args):
        pass

    # ── plumbing ──
    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def send(self, status, payload, ctype="application/json"):
        data = payload if isinstance(payload, bytes) else (
            json.dumps(payload).encode() if not isinstance(payload, str) else payload.encode())
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def xml(self, status, text):
        self.send(status, '<?xml version="1.0" encoding="UTF-8"?>' + text, "application/xml")

    def authorised(self):
        """HTTP Digest (qop=auth) against the configured account."""
        header = self.headers.get("Authorization", "")
        if header.startswith("Digest "):
            fields = dict(re.findall(r'(\w+)="?([^",]*)"?', header[7:]))
            if fields.get("nonce") in self.terminal.nonces and fields.get("username") == self.user:
                ha1 = hashlib.md5(f"{self.user}:{REALM}:{self.password}".encode()).hexdigest()
                ha2 = hashlib.md5(f"{self.command}:{fields.get('uri', '')}".encode()).hexdigest()
                if "qop" in fields:
                    expect = hashlib.md5(f"{ha1}:{fields['nonce']}:{fields.get('nc', '')}:{fields.get('cnonce', '')}:{fields['qop']}:{ha2}".encode()).hexdigest()
                else:
                    expect = hashlib.md5(f"{ha1}:{fields['nonce']}:{ha2}".encode()).hexdigest()
                if fields.get("response") == expect:
                    return True
        nonce = secrets.token_hex(16)
        self.terminal.nonces.add(nonce)
        self.body()
        data = b'<?xml version="1.0" encoding="UTF-8"?><userCheck><statusValue>401</statusValue><statusString>Unauthorized</statusString></userCheck>'
        self.send_response(401)
        self.send_header("WWW-Authenticate", f'Digest qop="auth", realm="{REALM}", nonce="{nonce}", stale="FALSE"')
        self.send_header("Content-Type", "application/xml")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        return False

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def route(self, method):
        path = urlsplit(self.path).path
        if path.startswith("/stub/"):
            return self.control(method, path)
        if not self.authorised():
            return
        handler = {
            ("GET", "/ISAPI/System/deviceInfo"): self.device_info,
            ("GET", "/ISAPI/System/time"): self.get_time,
            ("PUT", "/ISAPI/System/time"): self.set_time,
            ("POST", "/ISAPI/AccessControl/AcsEvent"): self.search_events,
            ("GET", "/ISAPI/AccessControl/AcsEvent/StreamingChannel"): self.stream,
            ("GET", "/ISAPI/AccessControl/UserInfo/capabilities"): self.user_caps,
            ("POST", "/ISAPI/AccessControl/UserInfo/Search"): self.search_users,
            ("POST", "/ISAPI/AccessControl/UserInfo/Record"): self.add_user,
            ("PUT", "/ISAPI/AccessControl/UserInfo/Modify"): self.modify_user,
            ("PUT", "/ISAPI/AccessControl/UserInfo/Delete"): self.delete_users,
            ("PUT", "/ISAPI/AccessControl/CardInfo/Delete"): self.delete_cards,
            ("POST", "/ISAPI/AccessControl/CardInfo/Record"): self.add_card,
            ("PUT", "/ISAPI/Intelligent/FDLib/FDSearch/Delete"): self.delete_faces,
            ("POST", "/ISAPI/Intelligent/FDLib/FaceDataRecord"): self.add_face,
            ("POST", "/ISAPI/AccessControl/CaptureFingerPrint"): self.capture_finger,
            ("PUT", "/ISAPI/AccessControl/FingerPrint/SetUp"): self.store_finger,
            ("POST", "/ISAPI/AccessControl/CaptureFaceData"): self.capture_face,
            ("GET", "/ISAPI/AccessControl/CardReaderCtrl/2"): self.capture_card,
            ("POST", "/ISAPI/AccessControl/CardReaderCtrl/2"): self.capture_card,
        }.get((method, path))
        if handler is None:
            self.body()
            return self.send(404, {"statusCode": 4, "statusString": "Invalid Operation", "subStatusCode": "notSupport"})
        handler()

    def reply(self, result):
        status, payload = result
        self.send(status, payload)

    # ── identity and clock ──
    def device_info(self):
        t = self.terminal
        self.xml(200, f"<DeviceInfo><deviceName>{t.name}</deviceName><deviceID>{t.serial[-8:]}</deviceID>"
                      f"<model>{t.model}</model><serialNumber>{t.serial}</serialNumber><macAddress>02:00:00:00:00:01</macAddress>"
                      f"<firmwareVersion>V1.0.0</firmwareVersion><firmwareReleasedDate>build 260101</firmwareReleasedDate>"
                      f"<deviceType>ACS</deviceType></DeviceInfo>")

    def get_time(self):
        t = self.terminal
        self.xml(200, f"<Time><timeMode>manual</timeMode><localTime>{t.stamp(t.now())}</localTime><timeZone>CST</timeZone></Time>")

    def set_time(self):
        text = self.body().decode()
        m = re.search(r"<localTime>([^<]+)</localTime>", text)
        if not m:
            return self.xml(400, "<ResponseStatus><statusCode>6</statusCode><subStatusCode>badXmlContent</subStatusCode></ResponseStatus>")
        self.terminal.clock_offset = parse_time(m.group(1)) - dt.datetime.now()
        self.xml(200, "<ResponseStatus><statusCode>1</statusCode><statusString>OK</statusString></ResponseStatus>")

    # ── event log ──
    def search_events(self):
        cond = json.loads(self.body() or b"{}").get("AcsEventCond", {})
        start, end = parse_time(cond["startTime"]), parse_time(cond["endTime"])
        major, minor = int(cond.get("major", 0)), int(cond.get("minor", 0))
        with self.terminal.lock:
            found = [e for e in self.terminal.events
                     if start <= parse_time(e["time"]) <= end
                     and (major == 0 or e["major"] == major) and (minor == 0 or e["minor"] == minor)]
        pos, size = int(cond.get("searchResultPosition", 0)), int(cond.get("maxResults", 30))
        page = found[pos:pos + size]
        more = pos + len(page) < len(found)
        self.send(200, {"AcsEvent": {"searchID": cond.get("searchID"), "responseStatusStrg": "MORE" if more else "OK",
                                     "numOfMatches": len(page), "totalMatches": len(found), "InfoList": page}})

    def stream(self):
        """Long multipart response: a JSON heartbeat part now and then, an XML part per new event."""
        t = self.terminal
        self.send_response(200)
        self.send_header("Content-Type", "multipart/mixed; boundary=MIME_boundary")
        self.send_header("Connection", "close")
        self.end_headers()
        seen = len(t.events)

        def part(ctype, data):
            # Each part is closed by the next boundary at once, so a reader sees it without waiting.
            self.wfile.write(b"Content-Type: " + ctype.encode() + b"\r\nContent-Length: " + str(len(data)).encode() +
                             b"\r\n\r\n" + data + b"\r\n--MIME_boundary\r\n")
            self.wfile.flush()
        try:
            self.wfile.write(b"--MIME_boundary\r\n")
            part("application/json", json.dumps({"ipAddress": "127.0.0.1", "eventType": "heartBeat"}).encode())
            while True:
                with t.lock:
                    t.lock.wait(20)
                    fresh = t.events[seen:]
                    seen = len(t.events)
                if not fresh:
                    part("application/json", json.dumps({"eventType": "heartBeat", "dateTime": t.stamp(t.now())}).encode())
                for ev in fresh:
                    part("application/xml", (f"<EventNotificationAlert><eventType>AcsEvent</eventType><dateTime>{ev['time']}</dateTime>"
                                             f"<AcsEvent><major>{ev['major']}</major><minor>{ev['minor']}</minor>"
                                             f"<employeeNoString>{ev.get('employeeNoString', '')}</employeeNoString></AcsEvent>"
                                             f"</EventNotificationAlert>").encode())
        except (BrokenPipeError, ConnectionResetError, OSError):
            return

    # ── users ──
    def user_caps(self):
        self.send(200, {"UserInfo": {"maxRecordNum": 3000, "name": {"minLen": 1, "maxLen": 32}}})

    def user_view(self, u):
        no = u["employeeNo"]
        return {"employeeNo": no, "name": u["name"], "userType": u["userType"], "Valid": u["Valid"],
                "numOfCard": sum(1 for e in self.terminal.cards.values() if e == no),
                "numOfFace": 1 if no in self.terminal.faces else 0,
                "numOfFingerPrint": len(self.terminal.fingers.get(no, {}))}

    def search_users(self):
        cond = json.loads(self.body() or b"{}").get("UserInfoSearchCond", {})
        with self.terminal.lock:
            users = [self.user_view(u) for u in self.terminal.users.values()]
        pos, size = int(cond.get("searchResultPosition", 0)), int(cond.get("maxResults", 30))
        page = users[pos:pos + size]
        more = pos + len(page) < len(users)
        self.send(200, {"UserInfoSearch": {"searchID": cond.get("searchID"), "responseStatusStrg": "MORE" if more else "OK",
                                           "numOfMatches": len(page), "totalMatches": len(users), "UserInfo": page}})

    def save_user(self, modify):
        info = json.loads(self.body() or b"{}").get("UserInfo", {})
        no = str(info.get("employeeNo", "")).strip()
        if not no:
            return self.reply(status_json(6, "badParameters", "Invalid Content", 400))
        with self.terminal.lock:
            exists = no in self.terminal.users
            if exists and not modify:
                return self.reply(status_json(6, "employeeNoAlreadyExist", "Invalid Content", 400))
            if modify and not exists:
                return self.reply(status_json(6, "employeeNoNotExist", "Invalid Content", 400))
            self.terminal.users[no] = {"employeeNo": no, "name": info.get("name", ""), "userType": info.get("userType", "normal"),
                                       "Valid": info.get("Valid", {"enable": True})}
        self.reply(status_json())

    def add_user(self):
        self.save_user(False)

    def modify_user(self):
        self.save_user(True)

    def delete_users(self):
        cond = json.loads(self.body() or b"{}").get("UserInfoDelCond", {})
        nos = [str(e.get("employeeNo")) for e in cond.get("EmployeeNoList", [])]
        with self.terminal.lock:
            if not any(n in self.terminal.users for n in nos):
                return self.reply(status_json(6, "employeeNoNotExist", "Invalid Content", 400))
            for n in nos:
                self.terminal.users.pop(n, None)
                self.terminal.faces.pop(n, None)
                self.terminal.fingers.pop(n, None)
                for c in [c for c, e in self.terminal.cards.items() if e == n]:
                    del self.terminal.cards[c]
        self.reply(status_json())

    # ── cards ──
    def delete_cards(self):
        cond = json.loads(self.body() or b"{}").get("CardInfoDelCond", {})
        nos = {str(e.get("employeeNo")) for e in cond.get("EmployeeNoList", [])}
        with self.terminal.lock:
            for c in [c for c, e in self.terminal.cards.items() if e in nos]:
                del self.terminal.cards[c]
        self.reply(status_json())

    def add_card(self):
        info = json.loads(self.body() or b"{}").get("CardInfo", {})
        no, card = str(info.get("employeeNo", "")), str(info.get("cardNo", "")).strip()
        with self.terminal.lock:
            if no not in self.terminal.users:
                return self.reply(status_json(6, "employeeNoNotExist", "Invalid Content", 400))
            if card in self.terminal.cards and self.terminal.cards[card] != no:
                return self.reply(status_json(6, "cardNoAlreadyExist", "Invalid Content", 400))
            self.terminal.cards[card] = no
        self.reply(status_json())

    # ── faces ──
    def delete_faces(self):
        body = json.loads(self.body() or b"{}")
        with self.terminal.lock:
            for rec in body.get("FaceDataRecord", []):
                self.terminal.faces.pop(str(rec.get("employeeNo")), None)
        self.reply(status_json())

    def add_face(self):
        ctype = self.headers.get("Content-Type", "")
        m = re.search(r"boundary=([^;]+)", ctype)
        raw = self.body()
        if not m:
            return self.reply(status_json(6, "badParameters", "Invalid Content", 400))
        meta, image = {}, None
        for chunk in raw.split(b"--" + m.group(1).strip('"').encode())[1:]:
            if chunk.startswith(b"--"):
                break
            head, _, data = chunk.partition(b"\r\n\r\n")
            data = data[:-2] if data.endswith(b"\r\n") else data
            if b"image/jpeg" in head:
                image = data
            elif b"json" in head:
                meta = json.loads(data or b"{}")
        no = str(meta.get("customHumanID") or meta.get("FPID") or "")
        with self.terminal.lock:
            if no not in self.terminal.users:
                return self.reply(status_json(6, "employeeNoNotExist", "Invalid Content", 400))
            if not image or image[:2] != b"\xff\xd8":
                return self.reply(status_json(6, "faceImageError", "Invalid Content", 400))
            self.terminal.faces[no] = image
        self.reply(status_json())

    # ── captures (something must be held to the reader) ──
    def capture_finger(self):
        text = self.body().decode()
        finger = int((re.search(r"<fingerNo>(\d+)</fingerNo>", text) or [0, 1])[1])
        data = self.terminal.take_presented("finger", 30)
        if data is None:
            return self.reply(status_json(6, "captureTimeout", "Invalid Content", 400))
        self.send(200, {"CaptureFingerPrint": {"fingerNo": finger, "fingerData": base64.b64encode(data.encode()).decode()}})

    def store_finger(self):
        cfg = json.loads(self.body() or b"{}").get("FingerPrintCfg", {})
        no = str(cfg.get("employeeNo", ""))
        with self.terminal.lock:
            if no not in self.terminal.users:
                return self.reply(status_json(6, "employeeNoNotExist", "Invalid Content", 400))
            self.terminal.fingers.setdefault(no, {})[int(cfg.get("fingerPrintID", 1))] = cfg.get("fingerData", "")
        self.reply(status_json())

    def capture_face(self):
        self.body()
        data = self.terminal.take_presented("face", 30)
        if data is None:
            return self.reply(status_json(6, "captureTimeout", "Invalid Content", 400))
        self.send(200, base64.b64decode(data), "image/jpeg")

    def capture_card(self):
        self.body()
        card = self.terminal.take_presented("card", 30)
        if card is None:
            return self.reply(status_json(6, "captureTimeout", "Invalid Content", 400))
        self.send(200, {"CardReaderCtrl": {"cardNo": card}})

    # ── control calls ──
    def control(self, method, path):
        t = self.terminal
        if method == "GET" and path == "/stub/state":
            with t.lock:
                return self.send(200, {"users": [self.user_view(u) for u in t.users.values()],
                                       "cards": t.cards, "faces": sorted(t.faces), "fingers": {k: sorted(v) for k, v in t.fingers.items()},
                                       "events": t.events, "clock": t.stamp(t.now())})
        body = json.loads(self.body() or b"{}")
        if method == "POST" and path == "/stub/punch":
            no = str(body.get("employeeNo", ""))
            known = no in t.users
            when = parse_time(body["time"]) if body.get("time") else None
            # A known face is verified (minor 75 by default); an unknown one is a failed verification (76).
            ev = t.add_event(no if known else None, int(body.get("minor", 75)) if known else 76, when)
            return self.send(200, ev)
        if method == "POST" and path == "/stub/present":
            with t.lock:
                t.presented.append((body["kind"], body["data"]))
                t.lock.notify_all()
            return self.send(200, {"presented": body["kind"]})
        self.send(404, {"error": "unknown control call"})


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=18080)
    ap.add_argument("--user", default="admin")
    ap.add_argument("--password", default="stand-in")
    ap.add_argument("--serial", default="DS-K1T0000STANDIN")
    ap.add_argument("--model", default="DS-K1T-STANDIN")
    ap.add_argument("--name", default="Attendance terminal")
    ap.add_argument("--clock-offset", type=int, default=0, help="seconds the terminal clock runs ahead")
    a = ap.parse_args()
    Handler.terminal = Terminal(a.serial, a.model, a.name)
    Handler.terminal.clock_offset = dt.timedelta(seconds=a.clock_offset)
    Handler.user, Handler.password = a.user, a.password
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    print(f"attendance terminal stand-in on 127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

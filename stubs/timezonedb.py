#!/usr/bin/env python3
"""Stand-in for the api.timezonedb.com time service, which can't be reached here.
Listens on 127.0.0.1:8081 (the program reaches it as its http_proxy) and answers each GET,
whatever the key, with JSON whose "timestamp" is the current Unix time plus the UTC offset
of the requested zone, as the real service does."""
import json, time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from zoneinfo import ZoneInfo


class TimeZone(BaseHTTPRequestHandler):
    def do_GET(self):
        zone = parse_qs(urlsplit(self.path).query).get("zone", ["UTC"])[0]
        now = time.time()
        offset = datetime.fromtimestamp(now, ZoneInfo(zone)).utcoffset().total_seconds()
        body = json.dumps({"status": "OK", "zoneName": zone, "timestamp": int(now + offset)}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", 8081), TimeZone).serve_forever()

#!/usr/bin/env python3
"""Stands in for the SMS gateway the product posts its text messages to (SendSMS, setting sms_gateway_url).
On 127.0.0.1:$SMS_PORT (18090): POST /send with form fields to, message (user, platform) appends the message as one
JSON line to $BACKEND_RUN/sms-gateway/messages.jsonl and answers "OK"; GET /messages answers that file, so a test can
read the code it was sent. Nothing is delivered to a phone."""
import json, os, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

strFolder = os.path.join(os.environ.get('BACKEND_RUN', '.run'), 'sms-gateway')
strFile = os.path.join(strFolder, 'messages.jsonl')


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        strBody = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        objMessage = {k: v[0] for k, v in urllib.parse.parse_qs(strBody).items()}
        if self.path != '/send' or not objMessage.get('to') or not objMessage.get('message'):
            return self.fnReply(400, 'POST /send with to and message')
        with open(strFile, 'a', encoding='utf-8') as f:
            f.write(json.dumps(objMessage) + '\n')
        self.fnReply(200, 'OK')

    def do_GET(self):
        if self.path != '/messages':
            return self.fnReply(404, 'GET /messages')
        self.fnReply(200, open(strFile, encoding='utf-8').read() if os.path.exists(strFile) else '')

    def fnReply(self, nCode, strText):
        bData = strText.encode('utf-8')
        self.send_response(nCode)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(bData)))
        self.end_headers()
        self.wfile.write(bData)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    os.makedirs(strFolder, exist_ok=True)
    ThreadingHTTPServer(('127.0.0.1', int(os.environ.get('SMS_PORT', '18090'))), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for a legacy Authenticode timestamp server, for SignerTimeStamp on Linux.

Usage: timestamp_server.py PORT TSA_CERT TSA_KEY
Listens on 127.0.0.1:PORT and prints "listening" once it is ready. When TSA_CERT does not exist,
a self-signed TSA certificate and key are made there first with the openssl command.
"""
import base64
import os
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, HTTPServer

# DER contents of OID 1.3.6.1.4.1.311.3.2.1, the Authenticode timestamp request.
TIMESTAMP_REQUEST_OID = bytes([0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x03, 0x02, 0x01])


def read_element(data, position, expected_tag):
    """Reads the DER element at position; returns where its contents start and end."""
    if data[position] != expected_tag:
        raise ValueError("unexpected tag")
    length = data[position + 1]
    position += 2
    if length & 0x80:
        count = length & 0x7F
        length = int.from_bytes(data[position:position + count], "big")
        position += count
    if position + length > len(data):
        raise ValueError("element runs past the end")
    return position, position + length


def request_signature(request):
    """SEQ{OID, SEQ{content type, [0]{OCTET STRING}}}: returns the octets, the signature."""
    start, _ = read_element(request, 0, 0x30)
    oid_start, oid_end = read_element(request, start, 0x06)
    if request[oid_start:oid_end] != TIMESTAMP_REQUEST_OID:
        raise ValueError("not an Authenticode timestamp request")
    blob_start, _ = read_element(request, oid_end, 0x30)
    _, type_end = read_element(request, blob_start, 0x06)
    content_start, _ = read_element(request, type_end, 0xA0)
    signature_start, signature_end = read_element(request, content_start, 0x04)
    return request[signature_start:signature_end]


class TimestampHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            signature = request_signature(base64.b64decode(body))
        except (ValueError, IndexError):
            self.send_error(400)
            return
        with tempfile.NamedTemporaryFile() as content:
            content.write(signature)
            content.flush()
            signed = subprocess.run(
                ["openssl", "cms", "-sign", "-binary", "-nodetach", "-nosmimecap", "-outform", "DER",
                 "-signer", self.server.certificate, "-inkey", self.server.key, "-in", content.name],
                capture_output=True, check=True).stdout
        reply = base64.encodebytes(signed)
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, format, *args):
        pass


def main():
    port, certificate, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    if not os.path.exists(certificate):
        subprocess.run(
            ["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=Test TSA",
             "-addext", "extendedKeyUsage=critical,timeStamping", "-keyout", key, "-out", certificate],
            capture_output=True, check=True)
    server = HTTPServer(("127.0.0.1", port), TimestampHandler)
    server.certificate, server.key = certificate, key
    print("listening", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

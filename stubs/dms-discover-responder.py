#!/usr/bin/env python3
"""Stand-in for the DMS server's discovery answer, not the real server.

A small UDP responder written from DmsDiscoverClient (its request layout and its reply parser).
It answers every valid DISCOVER request (magic, version, message type 0x0001) with a DISCOVER
response that echoes the request's seq_no and carries the server name, version and five ports
given here; anything else is ignored. Address reuse lets several run on one port side by side.
"""
import argparse
import socket
import struct
import uuid

SENDER_TYPE_SERVER = 0x0001

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("port", type=int, nargs="?", default=8579)
parser.add_argument("--name", default="DMS-Server")
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--ports", type=int, nargs=5, default=[8080, 8443, 8579, 427, 8090],
                    metavar=("HTTP", "TLS", "UDP", "SLP", "CLIENT"))
parser.add_argument("--uuid", type=uuid.UUID, default=uuid.uuid4())
parser.add_argument("--context", type=int, nargs=2, metavar=("MANDANT", "USERID"),
                    help="adds the context to the header (39 bytes)")
args = parser.parse_args()

tlvs = [(0x0200, args.name.encode()), (0x0201, args.version.encode())]
tlvs += [(0x0210 + i, struct.pack(">H", port)) for i, port in enumerate(args.ports)]
body = b"".join(struct.pack(">HH", tag, len(value)) + value for tag, value in tlvs)
ctx = b"" if args.context is None else struct.pack(">BI", *args.context)

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
sock.bind(("", args.port))
print(f"{args.name} wartet auf DISCOVER an Port {args.port}", flush=True)

while True:
    data, sender = sock.recvfrom(65535)
    if len(data) < 34 or data[:3] != b"\xc3\x30\x01" or data[4:6] != b"\x00\x01":
        continue
    seq_no = data[8:12]
    header = b"\xc3\x30\x01" + bytes([34 + len(ctx)])
    header += struct.pack(">HH", 0x8001, 0x8000 | (0x0001 if ctx else 0)) + seq_no
    header += struct.pack(">HHH", len(body), len(tlvs), SENDER_TYPE_SERVER)
    # .NET's Guid(byte[]) reads the first three fields little-endian.
    header += args.uuid.bytes_le + ctx
    sock.sendto(header + body, sender)

#!/usr/bin/env python3
"""Stand-in for a serial base (a Trigno Lite or a Trigno Link), for tests on a machine without the hardware.

Usage: serialbase.py lite|link
It opens a pseudo-terminal, prints the terminal's path on the first line of its output and serves it until its
standard input closes. The library finds it when the environment variable SOLMELIX_SERIAL_PORTS names the path
(the RJCP.SerialPortStream replacement lists it as a "USB Serial Device").

It speaks the framing of TrignoLiteSerialComm: 0x3C, [code][len][payload], then a CRC16-CCITT (initial 0xFFFF,
big-endian) over code, len and payload. Codes come from the Lite and Link tables of TrignoTypes; a reply carries
the request code plus one, an unknown request gets ERROR (0xFF). Both keep 512 blank flash segments of 32 bytes.

Lite: it answers like the USB base station (stubs/basestation) with the Lite codes: two sensors of type 14 paired
in slots 0 and 1 (sids 0x010200 + slot), serial F1 00 05, firmware 01 00. After a start (0xC0) it sends one
WIRELESS_SENSOR_DATA [fn(2)][0][slot][60] per paired slot every 13.5 ms, frame numbers from 1: sensor information
while bit 0 of the global sensor configuration (0x86) is set, otherwise 30 big-endian words, word k of frame fn
being 32768 + 100 * (((fn * 30 + k) % 200) - 100).

Link: while a search is on it reports its sensors of the searched types every 100 ms (ANT: heart-rate strap 0x1234,
bike power 0x3456 reported as type 17; BLE: speed and cadence, a left insole, a heart-rate strap that never sends
its connection result, and a right insole that never sends a command result). After a start (0xC0) it counts frames of 13.5 ms from 0 and sends, every 4th
frame, one data packet per selected sensor, the n-th (n from 0) holding:
- ANT heart rate: page [0x04, 0, 0, 0, 0, 0, 0, 60 + n % 100];
- ANT bike power: page [0x12, events n, n, 120, crank period 1024n (16-bit LE), torque 320n (16-bit LE)], so from the
  second page on: cadence 120 rpm, angular velocity 4 pi rad/s, torque 10 Nm, power 40 pi W;
- BLE speed and cadence: [0x03][wheel revolutions n, 32-bit LE][0, 0][crank revolutions 2n, 16-bit LE][0, 0];
- BLE insole: one frame [length, 16-bit BE][0x62 0 0 0 0x10 timestamp 1000 + 54n (ms)][0x22 16 pressures n + i (varints)]
  [0x2A three floats ACC n + i][0x32 three floats GYRO -n - i][0x40 GRF 500 + n][0x4A floats COP X n / 2, Y -n / 4],
  each frame split over two consecutive packets, in turn in halves, after its first byte and after its length.
"""
import os
import select
import struct
import sys
import time
import tty

FRAME = 0.0135
# ANT: (type searched for, number, type reported); BLE: (type, address)
ANT_SENSORS = [(120, 0x1234, 120), (11, 0x3456, 17)]
BLE_SENSORS = [(8, bytes([0x00, 0x11, 0x22, 0x33, 0x44, 0x55])), (10, bytes([0x00, 0x11, 0x22, 0x33, 0x44, 0x66])),
               (5, bytes([0x00, 0x11, 0x22, 0x33, 0x44, 0x77])), (11, bytes([0x00, 0x11, 0x22, 0x33, 0x44, 0x88]))]


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def varint(value):
    out = bytearray()
    while True:
        out.append((value & 0x7F) | (0x80 if value > 0x7F else 0))
        value >>= 7
        if not value:
            return bytes(out)


def insole_frame(n):
    pressure = b"".join(varint(n + i) for i in range(16))
    body = bytes([0x62, 0, 0, 0, 0x10]) + varint(1000 + 54 * n) + bytes([0x22, len(pressure)]) + pressure
    body += bytes([0x2A, 12]) + struct.pack("<3f", *(n + i for i in range(3)))
    body += bytes([0x32, 12]) + struct.pack("<3f", *(-n - i for i in range(3)))
    body += bytes([0x40]) + varint(500 + n) + bytes([0x4A, 8]) + struct.pack("<2f", n / 2, -n / 4)
    return struct.pack(">H", len(body)) + body


# Lite registers: (get code, set code, name, first byte, length)
LITE_REGISTERS = [(0xA2, 0x82, "frequency", 0, 4), (0xA8, 0x84, "dongle", 0, 4), (0xAA, 0x86, "global", 0, 1),
                  (0xAC, 0x88, "individual", 0, 32), (0xAE, 0x8A, "individual", 32, 32)]
LITE_REGISTERS += [(0x38 + 2 * i, 0x30 + 2 * i, "assignments", 24 * i, 24) for i in range(4)]


class SerialBase:
    def __init__(self, kind):
        self.kind = kind
        self.regs = {"frequency": bytearray([2, 15, 52, 74]), "dongle": bytearray(4), "global": bytearray(1),
                     "individual": bytearray(64), "assignments": bytearray(96)}
        self.paired = {}
        for slot in range(2):
            self.pair(slot, 0x010200 + slot)
        self.out = bytearray()
        self.flash = bytearray(b"\xff" * 512 * 32)
        self.link_config = 0
        self.channel_map = bytes([0, 255, 31, 252, 0])
        self.search = None
        self.next_report = 0.0
        self.ant = set()
        self.ble = set()
        self.start = None
        self.frames = 0
        self.counts = {}
        self.held = {}

    def send(self, code, payload=b""):
        body = bytes([code, len(payload)]) + bytes(payload)
        self.out += b"\x3c" + body + struct.pack(">H", crc16(body))

    def pair(self, slot, sid):
        self.paired[slot] = sid
        self.regs["assignments"][slot * 3:slot * 3 + 3] = sid.to_bytes(3, "big")

    def handle(self, code, p):
        reply = code + 1
        if code in (0xCC, 0xCA, 0xD2) or (self.kind == "lite" and code in (0xC8, 0x22)):
            self.send(reply)
        elif code == 0xC0 or code == 0xC4:
            self.start, self.frames, self.counts, self.held = (time.monotonic() if code == 0xC0 else None), 0, {}, {}
            self.out.clear()
            self.send(reply, bytes(2 if self.kind == "lite" else 0))
        elif self.kind == "lite":
            self.handle_lite(code, p)
        else:
            self.handle_link(code, p)

    def handle_lite(self, code, p):
        for get, put, name, first, length in LITE_REGISTERS:
            if code in (get, put):
                if code == put:
                    self.regs[name][first:first + length] = p[:length]
                self.send(code + 1, self.regs[name][first:first + length])
                return
        if code == 0xA4:
            self.send(0xA5, [1, 0])
        elif code == 0xA6:
            self.send(0xA7, [0xF1, 0x00, 0x05])
        elif code == 0x20:
            slot = p[0] if p else 32
            self.send(0x21, [0 if slot < 32 else 2])
            if slot < 32:
                self.pair(slot, 0x020000 + slot)
                self.send(0x25, bytes([slot]) + self.paired[slot].to_bytes(3, "big") + bytes([0x40, 0x44, 14]))
        else:
            self.handle_flash(code, p)

    def handle_link(self, code, p):
        reply = code + 1
        if code == 0xA6:
            self.send(reply, [self.link_config])
        elif code == 0x82:
            self.link_config = p[0]
            self.send(reply, p)
        elif code == 0x24:
            self.send(reply, [0x12, 0x34, 0x56])
        elif code == 0xA2:
            self.send(reply, [1, 2, 3, 4, 5, 6])
        elif code == 0xA8:
            self.send(reply, bytes(45))
        elif code == 0xAA:
            self.send(reply, bytes(56))
        elif code == 0x80:
            self.channel_map = bytes(p)
            self.send(reply, p)
        elif code == 0xB0:
            self.send(reply, self.channel_map)
        elif code == 0x20:
            self.send(reply, p)
        elif code == 0x8A or code == 0x8C:
            (self.ant.add if code == 0x8A else self.ant.discard)(p[1] << 8 | p[2])
            self.send(reply, p)
        elif code == 0x84 or code == 0x8E:
            self.search = ("ant" if code == 0x84 else "ble", set(p[1:]))
            self.next_report = 0.0
            self.send(reply, p[:2])
        elif code == 0x86 or code == 0x90:
            self.search = None
            self.send(reply)
        elif code == 0x94:
            self.send(reply, p)
            if p[7] != 5:
                self.ble.add(bytes(p[1:7]))
                self.send(0x9B, bytes([0]) + bytes(p[1:7]))
        elif code == 0x96:
            self.ble.discard(bytes(p[:6]))
            self.send(reply, p)
        elif code == 0x9C:
            self.send(reply, p)
            if bytes(p[1:7]) != BLE_SENSORS[3][1]:
                self.send(0x9F, bytes([0]) + bytes(p[1:7]))
        else:
            self.handle_flash(code, p)

    def handle_flash(self, code, p):
        reply = code + 1
        if code == 0x40:
            seg = (p[0] << 8 | p[1]) % 512
            self.send(reply, bytes(p[:2]) + self.flash[seg * 32:seg * 32 + 32])
        elif code == 0x42:
            seg = (p[0] << 8 | p[1]) % 512
            self.flash[seg * 32:seg * 32 + 32] = p[2:34]
            self.send(reply, p)
            self.send(0x4F, [0])
        elif code == 0x44:
            self.flash = bytearray(b"\xff" * 512 * 32)
            self.send(reply)
            self.send(0x4F, [0])
        else:
            self.send(0xFF, [0])

    def tick(self, now):
        if self.search and now >= self.next_report:
            self.next_report = now + 0.1
            kind, types = self.search
            if kind == "ant":
                for t, sn, reported in ANT_SENSORS:
                    if t in types and sn not in self.ant:
                        self.send(0x89, [sn >> 8, sn & 0xFF, reported, 60])
            else:
                for t, mac in BLE_SENSORS:
                    if t in types and mac not in self.ble:
                        self.send(0x93, mac + bytes([t, 60, 0, 0, 1]))
        while self.start is not None and self.frames * FRAME <= now - self.start:
            if self.kind == "lite":
                self.stream_lite(self.frames + 1)
            elif self.frames % 4 == 0:
                self.stream(self.frames & 0xFFFF)
            self.frames += 1

    def count(self, key):
        n = self.counts.get(key, 0)
        self.counts[key] = n + 1
        return n

    def stream_lite(self, fn):
        for slot, sid in sorted(self.paired.items()):
            data = bytearray(60)
            if self.regs["global"][0] & 1:
                data[0:6] = sid.to_bytes(3, "big") + bytes([1, slot + 1, 14])
                data[6:8] = (4000).to_bytes(2, "big")
                data[11], data[15] = 7, 60
            else:
                for k in range(30):
                    data[2 * k:2 * k + 2] = (32768 + 100 * ((fn * 30 + k) % 200 - 100)).to_bytes(2, "big")
            self.send(0x01, bytes([(fn >> 8) & 0xFF, fn & 0xFF, 0, slot]) + data)

    def stream(self, fn):
        head = bytes([fn >> 8, fn & 0xFF, 0, 0])
        for t, sn, reported in ANT_SENSORS:
            if sn in self.ant:
                n = self.count(sn)
                if t == 120:
                    page = bytes([0x04, 0, 0, 0, 0, 0, 0, 60 + n % 100])
                else:
                    page = bytes([0x12, n & 0xFF, n & 0xFF, 120]) + struct.pack("<HH", (1024 * n) & 0xFFFF, (320 * n) & 0xFFFF)
                self.send(0x01, head + bytes([sn >> 8, sn & 0xFF, reported]) + page)
        for t, mac in BLE_SENSORS:
            if mac not in self.ble:
                continue
            n = self.count(mac)
            if t == 8:
                payload = bytes([0x03]) + struct.pack("<IHHH", n, 0, (2 * n) & 0xFFFF, 0)
            else:
                frame = insole_frame(n)
                cut = (len(frame) // 2, 1, 2)[n % 3]
                payload = self.held.get(mac, b"") + frame[:cut]
                self.held[mac] = frame[cut:]
            self.send(0x03, head + mac + bytes([t]) + payload)


def main():
    base = SerialBase(sys.argv[1] if len(sys.argv) > 1 else "link")
    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    print(os.ttyname(slave), flush=True)
    received = bytearray()
    while True:
        readable, _, _ = select.select([master, sys.stdin], [], [], 0.002)
        if sys.stdin in readable and not os.read(sys.stdin.fileno(), 1024):
            return
        if master in readable:
            received += os.read(master, 4096)
        while True:
            start = received.find(0x3C)
            del received[:start if start >= 0 else len(received)]
            if len(received) < 3 or len(received) < 5 + received[2]:
                break
            end = 5 + received[2]
            body = bytes(received[1:end - 2])
            if crc16(body) != int.from_bytes(received[end - 2:end], "big"):
                del received[:1]
                continue
            del received[:end]
            base.handle(body[0], body[2:])
        base.tick(time.monotonic())
        if base.out:
            try:
                del base.out[:os.write(master, base.out)]
            except BlockingIOError:
                pass


if __name__ == "__main__":
    main()

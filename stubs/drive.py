"""Stand-in for the spindle drive: answers the plug-in's frames on a pseudo-terminal linked at
the path given, and prints each frame it gets as one line of hex."""
import os
import pty
import sys
import time
import tty


def crc(data):
    value = 0xFFFF
    for byte in data:
        value ^= byte
        for _ in range(8):
            value = (value >> 1) ^ 0xA001 if value & 1 else value >> 1
    return bytes([value & 0xFF, value >> 8])


def answer(frame, drive):
    addr, function, data = frame[0], frame[1], frame[3:-2]
    if function == 1:
        body = [3, data[0], 0, 0]
    elif function == 3:
        drive["state"] = data[0]
        body = [1, data[0]]
    elif function == 4:
        current = drive["freq"] // 100 if drive["state"] in (0x01, 0x11) else 0
        body = [3, data[0], current >> 8, current & 0xFF]
    elif function == 5:
        drive["freq"] = data[0] << 8 | data[1]
        body = [2, data[0], data[1]]
    else:
        return b""
    reply = bytes([addr, function] + body)
    return reply + crc(reply)


def main(path):
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), path)
    drive = {"state": 0x08, "freq": 0}
    pending = b""
    while True:
        pending += os.read(master, 256)
        while len(pending) >= 3 and len(pending) >= 5 + pending[2]:
            size = 5 + pending[2]
            frame, pending = pending[:size], pending[size:]
            print(frame.hex(), flush=True)
            if crc(frame[:-2]) == frame[-2:]:
                # Hands each reply on in two pieces, as a serial link may.
                reply = answer(frame, drive)
                os.write(master, reply[:3])
                time.sleep(0.02)
                os.write(master, reply[3:])
            else:
                pending = b""


main(sys.argv[1])

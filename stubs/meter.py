#!/usr/bin/env python3
"""STAND-IN, not the real thing: a wideband meter on a serial port, for machines without one.

Writes a meter's frames, as the program's decoders read them, into a pseudo-terminal, for an
air/fuel ratio that moves over time (12.2 to 17.2 AFR and back every 20 s). With --aux the
Innovate kind also carries the oil gauge's two aux words ahead of the wideband, as an MTX-D
chained before an LC-2 sends them (oil pressure 20-80 psi, oil temperature 190-230 F).

  socat -d -d pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link=/tmp/meter0 &
  python3 stubs/meter.py innovate /tmp/meter0 --aux

Kinds: innovate (MTS, 19200), aem (text lines, 9600), zeitronix (9600), apsx (9600). The
program listens at the kind's speed; a pty carries the bytes whatever the speed.
"""
import math
import os
import sys
import time


def aux(count):
    return bytes([(count >> 7) & 0x3F, count & 0x7F])


def innovate(afr, t, with_aux):
    lam = max(0, min(8191, round(afr / 14.7 * 1000 - 500)))
    lc1 = bytes([0x42 | ((147 >> 7) & 1), 147 & 0x7F, (lam >> 7) & 0x3F, lam & 0x7F])
    body = b""
    if with_aux:
        psi = 50 + 30 * math.sin(t / 4)                 # counts over 0-100 psi
        temp = 210 + 20 * math.sin(t / 30)              # counts over 0-300 F
        body = aux(round(psi / 100 * 1023)) + aux(round(temp / 300 * 1023))
    body += lc1
    n = len(body) // 2
    return bytes([0xA2 | 0x10 | ((n >> 7) & 1), 0x80 | (n & 0x7F)]) + body


def frame(kind, afr, t, with_aux):
    if kind == "innovate":
        return innovate(afr, t, with_aux), 0.082
    if kind == "aem":
        return ("%.1f\r\n" % afr).encode(), 0.1
    if kind == "zeitronix":
        return bytes([0, 1, 2, round(afr * 10), 0xE8, 3, 0x10, 0x27, 100, 0, 0x32, 0x80, 0, 0]), 0.05
    if kind == "apsx":
        return bytes([round(afr * 10)]), 0.05
    sys.exit("meter.py: no stand-in for the kind " + kind)


def main():
    if len(sys.argv) < 3:
        sys.exit(__doc__)
    kind, path, with_aux = sys.argv[1], sys.argv[2], "--aux" in sys.argv
    fd = os.open(path, os.O_WRONLY | os.O_NOCTTY)
    start = time.monotonic()
    while True:
        t = time.monotonic() - start
        afr = 14.7 + 2.5 * math.sin(t * math.pi / 10)
        data, period = frame(kind, afr, t, with_aux)
        try:
            os.write(fd, data)
        except BlockingIOError:
            pass
        time.sleep(period)


if __name__ == "__main__":
    main()

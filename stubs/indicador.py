#!/usr/bin/env python3
"""Stand-in for a weighing indicator on a serial line (a device, not rebuilt here).

Makes a pseudo-terminal, links its terminal side at the path given (the value of porta in
appAlbetor.xml) and sends the frame given every 0.2 s until stopped. It knows no protocol: the
frame is the caller's text, with \\xNN, \\r and \\n escapes for the bytes that are not printable.

    python3 stubs/indicador.py /tmp/ttyBalanca 'D012340\\r'
"""
import os
import pty
import signal
import sys
import termios
import time
import tty

caminho = sys.argv[1]
quadro = sys.argv[2].encode("latin-1").decode("unicode_escape").encode("latin-1")

mestre, terminal = pty.openpty()
tty.setraw(terminal)
if os.path.lexists(caminho):
    os.remove(caminho)
os.symlink(os.ttyname(terminal), caminho)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))

try:
    while True:
        # drops the frame that was not read, so the reader always starts on a frame
        termios.tcflush(terminal, termios.TCIFLUSH)
        os.write(mestre, quadro)
        time.sleep(0.2)
finally:
    os.remove(caminho)

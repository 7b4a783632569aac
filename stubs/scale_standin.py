#!/usr/bin/env python3
"""Stand-in for a weighbridge scale (behind a serial-to-Ethernet converter): plays frames from a
file over TCP on 127.0.0.1. It does no parsing of its own.

Frames file: one frame per line, written exactly as the scale sends it, with escapes such as
\\x02, \\r or \\n for control bytes. Lines starting with # are skipped.

  python3 stubs/scale_standin.py PORT FRAMES            # one frame in answer to each command line
  python3 stubs/scale_standin.py PORT FRAMES --every MS  # one frame every MS milliseconds
"""
import codecs, itertools, socket, sys, threading, time


def load_frames(path):
    with open(path, encoding="utf-8") as f:
        lines = [l.rstrip("\n") for l in f if l.strip() and not l.startswith("#")]
    return [codecs.decode(l, "unicode_escape").encode("latin-1") for l in lines]


def serve(conn, frames, every_ms):
    frames = itertools.cycle(frames)
    if every_ms is not None:
        def push():
            try:
                while True:
                    conn.sendall(next(frames))
                    time.sleep(every_ms / 1000)
            except OSError:
                pass
        threading.Thread(target=push, daemon=True).start()
    pending = b""
    while True:
        data = conn.recv(4096)
        if not data:
            return
        print("received:", repr(data), flush=True)
        if every_ms is not None:
            continue
        pending += data
        # Each CR or LF ends a command line; each command line gets the next frame.
        while True:
            ends = [i for i in (pending.find(b"\r"), pending.find(b"\n")) if i >= 0]
            if not ends:
                break
            line, pending = pending[:min(ends)], pending[min(ends) + 1:]
            if line:
                conn.sendall(next(frames))


def main():
    args = sys.argv[1:]
    if len(args) not in (2, 4) or (len(args) == 4 and args[2] != "--every"):
        sys.exit(__doc__)
    port, frames = int(args[0]), load_frames(args[1])
    every_ms = int(args[3]) if len(args) == 4 else None
    server = socket.create_server(("127.0.0.1", port))
    print("scale stand-in listening on 127.0.0.1:%d with %d frame(s)" % (port, len(frames)), flush=True)
    while True:
        conn, peer = server.accept()
        print("connected:", peer, flush=True)
        threading.Thread(target=lambda c=conn: (serve(c, frames, every_ms), c.close()), daemon=True).start()


if __name__ == "__main__":
    main()

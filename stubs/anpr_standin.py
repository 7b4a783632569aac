#!/usr/bin/env python3
"""Stand-in for the OpenALPR and Plate Recognizer cloud services: one local HTTP server with
  POST /v2/recognize          (OpenALPR: multipart "image" and "secret_key")
  POST /v1/plate-reader/      (Plate Recognizer: multipart "upload", header "Authorization: Token ...")
The plate, its confidence and its box come from Debian's tesseract reading the uploaded image
as a single text line. A request without a key or token is refused.

  python3 stubs/anpr_standin.py [PORT]        (default 8080, on 127.0.0.1)
"""
import email.parser, json, os, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def read_plate(image):
    """Returns (plate, confidence 0-100, (left, top, right, bottom)) or None."""
    with tempfile.NamedTemporaryFile(suffix=".img", delete=False) as f:
        f.write(image)
    try:
        tsv = subprocess.run(["tesseract", f.name, "stdout", "--psm", "7", "tsv"],
                             capture_output=True, text=True).stdout
    finally:
        os.unlink(f.name)
    words = []
    for row in tsv.splitlines()[1:]:
        cols = row.split("\t")
        if len(cols) == 12 and cols[0] == "5" and cols[11].strip():
            left, top, width, height = map(int, cols[6:10])
            words.append((cols[11], float(cols[10]), left, top, left + width, top + height))
    plate = "".join(ch for w in words for ch in w[0] if ch.isalnum()).upper()
    if not plate:
        return None
    box = (min(w[2] for w in words), min(w[3] for w in words), max(w[4] for w in words), max(w[5] for w in words))
    return plate, sum(w[1] for w in words) / len(words), box


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def form(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n"
        message = email.parser.BytesParser().parsebytes(head + body)
        fields = {}
        for part in message.get_payload() if message.is_multipart() else []:
            fields[part.get_param("name", header="content-disposition")] = part.get_payload(decode=True)
        return fields

    def do_POST(self):
        fields = self.form()
        if self.path.startswith("/v2/recognize"):
            if not fields.get("secret_key") or "image" not in fields:
                return self.answer(401, {"error": "secret_key and image are required"})
            found = read_plate(fields["image"])
            results = []
            if found:
                plate, confidence, (l, t, r, b) = found
                corners = [{"x": l, "y": t}, {"x": r, "y": t}, {"x": r, "y": b}, {"x": l, "y": b}]
                results.append({"plate": plate, "confidence": round(confidence, 2), "coordinates": corners})
            return self.answer(200, {"results": results})
        if self.path.startswith("/v1/plate-reader"):
            token = self.headers.get("Authorization", "")
            if not token.startswith("Token ") or not token[6:].strip():
                return self.answer(403, {"detail": "Authentication credentials were not provided."})
            if "upload" not in fields:
                return self.answer(400, {"upload": ["This field is required."]})
            found = read_plate(fields["upload"])
            results = []
            if found:
                plate, confidence, (l, t, r, b) = found
                results.append({"plate": plate.lower(), "score": round(confidence / 100, 3),
                                "box": {"xmin": l, "ymin": t, "xmax": r, "ymax": b}})
            camera = fields.get("camera_id")
            return self.answer(201, {"camera_id": camera.decode() if camera else None, "results": results})
        self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    print("ANPR stand-in listening on http://127.0.0.1:%d" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the SOLBELOR launcher's signed HTTPS release and content feed (not the real service).

  feed.py build FILES_DIR FEED_DIR --version V   sign a release of every file under FILES_DIR
  feed.py content SLIDES_JSON IMAGES_DIR FEED_DIR sign the launcher's news slides and their images
  feed.py serve FEED_DIR [--port 8443]            HTTPS on 127.0.0.1; POST /reports appends to reports.log
  feed.py trust                                   trust the stand-in's TLS certificate (system and Mono)

Envelopes are what UpdateEngine.VerifyEnvelope reads: the payload's JSON bytes in base64 and an
RSA PKCS#1 v1.5 signature over their SHA-256, made with key.pem by the openssl command.
"""
import argparse, base64, datetime, hashlib, http.server, json, os, shutil, ssl, subprocess, sys, uuid
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
TRUST = os.path.join(HERE, "..", "..", "src", "UpdateTrust.json")
KEY, CERT, TLS_KEY = (os.path.join(HERE, name) for name in ("key.pem", "tls-cert.pem", "tls-key.pem"))


def trust():
    with open(TRUST, encoding="utf-8-sig") as source:
        return json.load(source)


def sign(value):
    payload = json.dumps(value, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=payload, capture_output=True, check=True).stdout
    return json.dumps({"algorithm": "RSA-SHA256", "payload": base64.b64encode(payload).decode(),
                       "signature": base64.b64encode(signature).decode()}).encode()


def payload(path):
    with open(path, "rb") as envelope:
        return json.loads(base64.b64decode(json.load(envelope)["payload"]))


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as output:
        output.write(data)


def publish(full, relative, channel_dir):
    """Copies a file to objects/<sha256> and returns its UpdateFile entry."""
    with open(full, "rb") as source:
        data = source.read()
    digest = hashlib.sha256(data).hexdigest()
    write(os.path.join(channel_dir, "objects", digest), data)
    return {"path": relative, "bytes": len(data), "sha256": digest, "object_path": "objects/" + digest}


def build(args):
    identity = trust()
    channel_dir = os.path.join(args.feed, identity["channel"])
    latest = os.path.join(channel_dir, "latest")
    pointer = payload(latest) if os.path.exists(latest) else {"sequence": 0}
    sequence = pointer["sequence"] + 1
    # Each path's hashes in earlier releases, so the launcher takes those files as known sources.
    earlier = {}
    if "release_id" in pointer:
        for entry in payload(os.path.join(channel_dir, "releases", pointer["release_id"] + ".json"))["files"]:
            earlier[entry["path"]] = entry.get("previous_sha256", []) + [entry["sha256"]]
    files = []
    for folder, _, names in os.walk(args.files):
        for name in names:
            full = os.path.join(folder, name)
            entry = publish(full, os.path.relpath(full, args.files).replace(os.sep, "/"), channel_dir)
            previous = [digest for digest in dict.fromkeys(earlier.get(entry["path"], [])) if digest != entry["sha256"]][-256:]
            if previous:
                entry["previous_sha256"] = previous
            files.append(entry)
    files.sort(key=lambda entry: entry["path"])
    release = str(uuid.uuid4())
    manifest = sign({"schema_version": 1, "channel": identity["channel"], "profile_id": identity["profile_id"],
                     "release_id": release, "sequence": sequence, "game_version": args.version,
                     "min_launcher_version": "0.5.0", "notes": "", "patch_title": "Stand-in release " + args.version,
                     "files": files, "removals": [],
                     "path_policy": {"schema_version": 1, "allow": [], "exact": [entry["path"] for entry in files]}})
    write(os.path.join(channel_dir, "releases", release + ".json"), manifest)
    expires = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(days=30)
    write(latest, sign({"schema_version": 1, "channel": identity["channel"], "profile_id": identity["profile_id"],
                        "sequence": sequence, "release_id": release, "manifest_sha256": hashlib.sha256(manifest).hexdigest(),
                        "expires_at": expires.strftime("%Y-%m-%dT%H:%M:%SZ")}))
    print("release %s sequence %d with %d files" % (release, sequence, len(files)))


def content(args):
    identity = trust()
    channel_dir = os.path.join(args.feed, identity["channel"])
    with open(args.slides, encoding="utf-8-sig") as source:
        slides = json.load(source)
    images = [publish(os.path.join(args.images, name), name, channel_dir) for name in sorted(os.listdir(args.images))]
    write(os.path.join(channel_dir, "content.json"), sign({"schema_version": 1, "channel": identity["channel"],
          "profile_id": identity["profile_id"], "slides": slides, "images": images}))
    print("content with %d slides and %d images" % (len(slides), len(images)))


class Feed(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body, headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/dns-query":
            # The stand-in's own DNS-over-HTTPS answer: every name is this machine.
            return self.reply(200, json.dumps({"Status": 0, "Answer": [{"type": 1, "data": "127.0.0.1"}]}).encode(),
                              [("Content-Type", "application/dns-json")])
        root = os.path.realpath(self.server.feed)
        full = os.path.realpath(os.path.join(root, url.path.lstrip("/")))
        if not full.startswith(root + os.sep) or not os.path.isfile(full):
            return self.reply(404, b"")
        with open(full, "rb") as source:
            data = source.read()
        ranged = self.headers.get("Range", "")
        if ranged.startswith("bytes=") and ranged.endswith("-") and ranged[6:-1].isdigit() and int(ranged[6:-1]) < len(data):
            start = int(ranged[6:-1])
            return self.reply(206, data[start:], [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))])
        self.reply(200, data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if urlsplit(self.path).path != "/reports":
            return self.reply(404, b"")
        with open(os.path.join(self.server.feed, "reports.log"), "ab") as log:
            log.write(body.replace(b"\r", b" ").replace(b"\n", b" ") + b"\n")
        self.reply(200, b"")

    def log_message(self, format, *args):
        sys.stderr.write("feed: " + format % args + "\n")


def serve(args):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Feed)
    server.feed = os.path.abspath(args.feed)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, TLS_KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s on https://127.0.0.1:%d/" % (server.feed, args.port), flush=True)
    server.serve_forever()


def trust_certificate(args):
    with open(CERT) as source:
        text = source.read()
    write("/usr/local/share/ca-certificates/solbelor-feed-stand-in.crt", text[text.index("-----BEGIN"):].encode())
    subprocess.run(["update-ca-certificates"], check=True)
    subprocess.run(["cert-sync", "/etc/ssl/certs/ca-certificates.crt"], check=True)


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    commands = parser.add_subparsers(dest="command", required=True)
    command = commands.add_parser("build"); command.add_argument("files"); command.add_argument("feed"); command.add_argument("--version", required=True)
    command.set_defaults(run=build)
    command = commands.add_parser("content"); command.add_argument("slides"); command.add_argument("images"); command.add_argument("feed")
    command.set_defaults(run=content)
    command = commands.add_parser("serve"); command.add_argument("feed"); command.add_argument("--port", type=int, default=8443)
    command.set_defaults(run=serve)
    commands.add_parser("trust").set_defaults(run=trust_certificate)
    args = parser.parse_args()
    args.run(args)


if __name__ == "__main__":
    main()

# Stand-in for the BRATETO firmware package server (the /api/firmwareversions endpoints the configurator calls).
import argparse, datetime, io, json, os, re, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def version_key(name):
    return tuple(int(n) for n in re.findall(r"\d+", name))


def load_packages(folder, host):
    """Each vX.Y.dat whose first line is "<build> <dd-mm-yyyy> vX.Y"; the newest first."""
    found = []
    for file in os.listdir(folder):
        name, ext = os.path.splitext(file)
        if ext != ".dat":
            continue
        with open(os.path.join(folder, file), encoding="utf-8") as f:
            first, rest = f.readline().strip(), f.read().strip()
        tokens = first.split()
        dates = [t for t in tokens if re.fullmatch(r"\d{2}-\d{2}-\d{4}", t)]
        if name not in [t for t in tokens if t.startswith("v")] or not dates:
            print(f"skipping {file}: first line {first!r} does not name {name} and a date", flush=True)
            continue
        found.append({"file": file, "versionName": name,
                      "releaseDate": datetime.datetime.strptime(dates[0], "%d-%m-%Y").isoformat(), "changelog": rest})
    found.sort(key=lambda p: version_key(p["versionName"]))
    packages = []
    for number, p in enumerate(found, start=1):  # ids follow the version order
        packages.append({"firmwareVersionId": number, "versionName": p["versionName"],
                         "downloadUrl": f"http://{host}/api/firmwareversions/download/{number}",
                         "currentVersion": number == len(found), "releaseDate": p["releaseDate"],
                         "releaseType": "stable", "changelog": p["changelog"], "file": p["file"]})
    return packages[::-1]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        packages = load_packages(self.server.folder, self.headers.get("Host", f"127.0.0.1:{self.server.server_port}"))
        public = [{k: v for k, v in p.items() if k != "file"} for p in packages]
        path = self.path.split("?")[0]
        if path == "/api/firmwareversions/versions":
            return self.send(200, "application/json", json.dumps(public).encode())
        if path in ("/api/firmwareversions", "/api/firmwareversions/"):
            if not public:
                return self.send(404, "text/plain", b"no packages\n")
            return self.send(200, "application/json", json.dumps(public[0]).encode())
        match = re.fullmatch(r"/api/firmwareversions/download/(\d+)", path)
        package = next((p for p in packages if match and p["firmwareVersionId"] == int(match.group(1))), None)
        if package:
            buffer = io.BytesIO()
            with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
                archive.write(os.path.join(self.server.folder, package["file"]), package["file"])
            return self.send(200, "application/zip", buffer.getvalue(), package["versionName"] + ".zip")
        self.send(404, "text/plain", b"not found\n")

    def send(self, status, content_type, body, filename=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        if filename:
            self.send_header("Content-Disposition", f'attachment; filename="{filename}"')
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        print(f"{self.address_string()} {format % args}", flush=True)


def main():
    parser = argparse.ArgumentParser(description="firmware package server stand-in")
    parser.add_argument("--port", type=int, default=5081)
    parser.add_argument("--packages", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "packages"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.folder = args.packages
    print(f"firmware server on http://127.0.0.1:{args.port}/api/ (packages {args.packages})", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

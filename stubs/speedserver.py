# Stand-in for the speed-test server (Apple-style /config, /small, /large, /upload) on loopback.
# Usage: python3 stubs/speedserver.py [port]   (default 8765)
# Point the app at it with PURRGE_APP_SPEEDTEST_CONFIG=http://127.0.0.1:<port>/config
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LARGE = 50 * 1000 * 1000          # bytes sent by /large
CHUNK = os.urandom(1024 * 1024)   # reused random buffer
QUIET = (BrokenPipeError, ConnectionResetError, ConnectionAbortedError, TimeoutError)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive; every reply carries Content-Length
    timeout = 60                    # drop idle keep-alive connections after a minute

    def log_message(self, *a):
        pass

    def head(self, code, length, ctype="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(length))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()

    def small(self, code, body, ctype="text/plain; charset=utf-8"):
        data = body.encode("utf-8")
        self.head(code, len(data), ctype)
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/config":
            base = f"http://127.0.0.1:{self.server.server_address[1]}"
            cfg = {"urls": {"small_https_download_url": base + "/small",
                            "large_https_download_url": base + "/large",
                            "https_upload_url": base + "/upload"},
                   "test_endpoint": "127.0.0.1"}
            self.small(200, json.dumps(cfg), "application/json")
        elif path == "/small":
            self.small(200, "ok")
        elif path == "/large":
            self.head(200, LARGE)
            left = LARGE
            try:
                while left > 0:
                    n = min(left, len(CHUNK))
                    self.wfile.write(CHUNK[:n] if n < len(CHUNK) else CHUNK)
                    left -= n
            except QUIET:
                self.close_connection = True  # client stopped reading; end quietly
        else:
            self.small(404, "not found")

    def do_POST(self):
        if self.path.split("?")[0] != "/upload":
            self.drain()
            return self.small(404, "not found")
        got = self.drain()
        self.small(200, f"received {got}")

    def drain(self):
        # Read and discard the request body (Content-Length, or chunked as a fallback).
        got = 0
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return got
                got += len(self.rfile.read(size))
                self.rfile.readline()
        left = int(self.headers.get("Content-Length") or 0)
        while left > 0:
            buf = self.rfile.read(min(left, 65536))
            if not buf:
                self.close_connection = True
                break
            got += len(buf)
            left -= len(buf)
        return got


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        # Client aborts are normal during a speed test; report anything else briefly.
        err = sys.exc_info()[1]
        if not isinstance(err, QUIET):
            sys.stderr.write(f"speedserver: {type(err).__name__}: {err}\n")


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    srv = Server(("127.0.0.1", port), Handler)
    print(f"测速服务器已启动：http://127.0.0.1:{port}/config", flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    srv.server_close()


if __name__ == "__main__":
    main()

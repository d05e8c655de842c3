#!/usr/bin/env python3
"""Stand-in for GitHub's releases, for the update tests: it is not GitHub.

An HTTP proxy on 127.0.0.1 that answers CONNECT to api.github.com:443 and github.com:443 (and refuses any other host),
then speaks TLS with a self-signed certificate for both names, made at start with the openssl command. Over TLS it serves
  GET /repos/{owner}/{repo}/releases                    the folders DIR/{owner}/{repo}/{tag}/ as a JSON array of releases
  GET /{owner}/{repo}/releases/download/{tag}/{name}    that file's bytes
and 404 for anything else. An optional release.json in a tag's folder sets draft and prerelease; it is no asset.

    python3 stubs/github-releases.py --port P --releases DIR

prints one line when ready: `ready port <port> certificate <path>` (port 0 takes a free one).
"""
import argparse, hashlib, http.server, json, os, socketserver, ssl, subprocess, tempfile, urllib.parse

HOSTS = ("api.github.com", "github.com")


def releases(root, owner, repo):
    folder = os.path.join(root, owner, repo)
    result = []
    for tag in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        release = {"tag_name": tag, "draft": False, "prerelease": False, "assets": []}
        for name in sorted(os.listdir(os.path.join(folder, tag))):
            path = os.path.join(folder, tag, name)
            if name == "release.json":
                with open(path) as source:
                    release.update({key: value for key, value in json.load(source).items() if key in ("draft", "prerelease")})
                continue
            with open(path, "rb") as source:
                data = source.read()
            release["assets"].append({"name": name, "size": len(data), "digest": "sha256:" + hashlib.sha256(data).hexdigest(),
                                      "browser_download_url": "https://github.com/%s/%s/releases/download/%s/%s" % (owner, repo, tag, name)})
        result.append(release)
    return json.dumps(result).encode()


class GitHub(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __init__(self, host, *arguments):
        self.host = host
        super().__init__(*arguments)

    def do_GET(self):
        parts = [urllib.parse.unquote(part) for part in urllib.parse.urlsplit(self.path).path.split("/")[1:]]
        body, kind = None, "application/json"
        if self.host == "api.github.com" and len(parts) == 4 and parts[0] == "repos" and parts[3] == "releases":
            body = releases(self.server.releases, parts[1], parts[2])
        elif self.host == "github.com" and len(parts) == 6 and parts[2:4] == ["releases", "download"] and "release.json" != parts[5] \
                and all(part not in ("", ".", "..") for part in parts):
            path = os.path.join(self.server.releases, parts[0], parts[1], parts[4], parts[5])
            if os.path.isfile(path):
                with open(path, "rb") as source:
                    body, kind = source.read(), "application/octet-stream"
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host not in HOSTS or port != "443":
            self.send_error(403, "Only GitHub is served here")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        with self.server.tls.wrap_socket(self.connection, server_side=True) as tls:
            GitHub(host, tls, self.client_address, self.server)
        self.close_connection = True


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True


def main():
    arguments = argparse.ArgumentParser()
    arguments.add_argument("--port", type=int, required=True)
    arguments.add_argument("--releases", required=True)
    options = arguments.parse_args()
    folder = tempfile.mkdtemp(prefix="github-releases-")
    certificate, key = os.path.join(folder, "certificate.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=api.github.com",
                    "-addext", "subjectAltName=DNS:api.github.com,DNS:github.com", "-keyout", key, "-out", certificate],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    server = Server(("127.0.0.1", options.port), Proxy)
    server.releases = os.path.abspath(options.releases)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(certificate, key)
    print("ready port %d certificate %s" % (server.server_address[1], certificate), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

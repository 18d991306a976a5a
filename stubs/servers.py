#!/usr/bin/env python3
"""Stand-ins for the maker's servers, written from SelbeVel's callers (not the real services).

  servers.py license [--port N]              licence server stand-in: refuses every key (404 on /check and /bind)
  servers.py report  [--port N] --dir D      report server replacement: stores each posted ZIP as D/<n>.zip, answers {"id": "<n>"}
  servers.py update  [--port N] --dir D      update server replacement: D/<channel>/<version>.zip are the packages;
                                             GET <base>/<channel>/latest names the newest, the engineer-key check refuses
  servers.py release [--port N] --dir D      mgu-install release site: serves D/SHA256SUMS and D/mgu-install-windows-x64.exe.gz,
                                             made at start from stubs/mgu-install

Each listens on 127.0.0.1 and prints "port N" first (port 0 picks a free one).
"""
import argparse, gzip, hashlib, json, os, pathlib, shutil, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = pathlib.Path(__file__).resolve().parent


def version_key(v):
    return tuple(int(x) if x.isdigit() else 0 for x in v.split('.'))


class Handler(BaseHTTPRequestHandler):
    kind = ''
    dir = None

    def log_message(self, fmt, *args):
        sys.stderr.write('%s: %s\n' % (self.kind, fmt % args))

    def answer(self, code, body=None, data=None, ctype='application/json'):
        data = data if data is not None else (json.dumps(body).encode() if body is not None else b'')
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_POST(self):
        data = self.body()
        if self.kind == 'license':
            return self.answer(404, {'error': 'unknown key'})
        if self.kind == 'report':
            if not self.headers.get('X-SelbeVel-Token'):
                return self.answer(401, {'error': 'no token'})
            n = len(list(self.dir.glob('*.zip'))) + 1
            (self.dir / ('%d.zip' % n)).write_bytes(data)
            return self.answer(200, {'id': str(n)})
        if self.kind == 'update' and self.path.endswith('/engineer'):
            return self.answer(403, {'valid': False})
        self.answer(404, {'error': 'not here'})

    def do_GET(self):
        parts = [p for p in self.path.split('?')[0].split('/') if p]
        if self.kind == 'update' and len(parts) >= 2:
            channel, name = parts[-2], parts[-1]
            folder = self.dir / channel
            if name == 'latest':
                zips = sorted(folder.glob('*.zip'), key=lambda p: version_key(p.stem)) if folder.is_dir() else []
                if not zips:
                    return self.answer(404, {'error': 'no versions'})
                z = zips[-1]
                return self.answer(200, {'version': z.stem, 'url': '%s/%s' % (channel, z.name),
                                         'sha256': hashlib.sha256(z.read_bytes()).hexdigest()})
            f = folder / name
        elif self.kind == 'release' and parts:
            f = self.dir / parts[-1]
        else:
            return self.answer(404, {'error': 'not here'})
        if not f.is_file():
            return self.answer(404, {'error': 'no such file'})
        self.answer(200, data=f.read_bytes(), ctype='application/octet-stream')


def make_release(d):
    """The release as the maker publishes it: the engine gzipped, and its sum."""
    d.mkdir(parents=True, exist_ok=True)
    gz = d / 'mgu-install-windows-x64.exe.gz'
    with open(HERE / 'mgu-install', 'rb') as src, gzip.open(gz, 'wb') as dst:
        shutil.copyfileobj(src, dst)
    (d / 'SHA256SUMS').write_text('%s  %s\n' % (hashlib.sha256(gz.read_bytes()).hexdigest(), gz.name))


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument('kind', choices=['license', 'report', 'update', 'release'])
    ap.add_argument('--port', type=int, default=0)
    ap.add_argument('--dir')
    a = ap.parse_args()
    Handler.kind = a.kind
    if a.kind != 'license':
        Handler.dir = pathlib.Path(a.dir or HERE / ('.' + a.kind))
        Handler.dir.mkdir(parents=True, exist_ok=True)
    if a.kind == 'release':
        make_release(Handler.dir)
    srv = ThreadingHTTPServer(('127.0.0.1', a.port), Handler)
    print('port', srv.server_address[1], flush=True)
    srv.serve_forever()


if __name__ == '__main__':
    main()

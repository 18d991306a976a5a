#!/usr/bin/env python3
"""Car stand-in (a device, not a rebuild): the ENET gateway of one car described in car.json,
written from SelbeVel's callers (Car, Diag, CodingBackup, CodingRestore, CodingService).

  car.py [--host 127.0.0.1] [--car car.json] [--port 6801]

UDP 6811: answers the vehicle identification probe (HSFZ control 0x0011) with the VIN.
TCP 6801: HSFZ diagnostic frames (tester F4): acknowledges each (0x0002), then answers UDS:
  22 F190 VIN, 22 F101 SVK (with its fingerprint), 22 172A head-unit IP, 22 <voltage DID>, 22 3000-3FFF coding blocks
  (absent DIDs: 7F 22 31), 19 02 DTCs, 10 03 session, 27 01/02 security access with the key bundled
  with the program (data/security.key: HMAC-SHA256(key, seed) cut to the seed's length),
  2E writes (after unlocking; "response pending" first), which change the car's coding in memory
  (and, with --hu-dir, give the head-unit stand-in its coding back).
Units that are not in car.json stay silent. Prints "port N" when it listens.
"""
import argparse, hashlib, hmac, json, os, pathlib, socket, socketserver, struct, threading

HERE = pathlib.Path(__file__).resolve().parent
KEY = bytes.fromhex((HERE.parent / '002_SelbeVelCore' / 'data' / 'security.key').read_text().strip())
CLASSES = {'HWEL': 1, 'HWAP': 2, 'HWFR': 3, 'CAFD': 5, 'BTLD': 6, 'SWFL': 8, 'SWFF': 9}
car = {}
hu_dir = None
lock = threading.Lock()


def frame(control, payload):
    return struct.pack('>IH', len(payload), control) + payload


def svk(ecu):
    """SVK as a real unit sends it: header, fingerprint (long on 63, short on the others), entries."""
    rows = car['ecus'][ecu]['svk']
    out = bytes([1, 0]) + struct.pack('>H', len(rows)) + bytes.fromhex('261015')  # programmed 2026-10-15 (BCD)
    if ecu == '63':
        out += bytes([0x81]) + bytes.fromhex('00F4') + bytes([0x12]) + bytes.fromhex('0001E240') + struct.pack('>H', 5210)
    else:
        out += bytes([0x01])
    for name, ident, ver in rows:
        out += bytes([CLASSES[name]]) + bytes.fromhex(ident) + bytes(int(x) for x in ver.split('_'))
    return out


def answer(ecu, uds, conn):
    """UDS answer of unit `ecu` (hex string) to `uds`, or None (silent)."""
    unit = car['ecus'].get(ecu)
    if unit is None or not uds:
        return None
    sid = uds[0]
    if sid == 0x22 and len(uds) >= 3:
        did = uds[1:3].hex().upper()
        data = None
        if did == 'F190':
            data = car['vin'].encode()
        elif did == 'F101':
            data = svk(ecu)
        elif did == '172A' and ecu == '63':
            data = socket.inet_aton(car['hu_ip']) + bytes(4)
        elif did == car['voltage']['did'] and ecu == car['voltage']['ecu']:
            data = struct.pack('>H', car['voltage']['raw'])
        elif did in unit.get('coding', {}):
            with lock:
                data = bytes.fromhex(unit['coding'][did])
        return bytes([0x62]) + uds[1:3] + data if data is not None else bytes([0x7F, 0x22, 0x31])
    if sid == 0x19 and len(uds) >= 2:
        out = bytes([0x59, uds[1], 0xFF])
        for code in unit.get('dtc', []):
            out += bytes.fromhex(code) + bytes([0x2F])
        return out
    if sid == 0x10 and len(uds) >= 2:
        conn['session'] = uds[1]
        return bytes([0x50, uds[1], 0x00, 0x32, 0x01, 0xF4])
    if sid == 0x27 and len(uds) >= 2:
        if conn.get('session') != 0x03:
            return bytes([0x7F, 0x27, 0x7F])
        if uds[1] == 0x01:
            conn['seed'] = os.urandom(4)
            return bytes([0x67, 0x01]) + conn['seed']
        if uds[1] == 0x02 and 'seed' in conn:
            want = hmac.new(KEY, conn.pop('seed'), hashlib.sha256).digest()[:4]
            conn['unlocked'] = hmac.compare_digest(want, uds[2:])
            return bytes([0x67, 0x02]) if conn['unlocked'] else bytes([0x7F, 0x27, 0x35])
        return bytes([0x7F, 0x27, 0x24])
    if sid == 0x2E and len(uds) >= 4:
        did = uds[1:3].hex().upper()
        if not conn.get('unlocked'):
            return bytes([0x7F, 0x2E, 0x33])
        if not 0x3000 <= int(did, 16) <= 0x3FFF or did not in unit.get('coding', {}):
            return bytes([0x7F, 0x2E, 0x31])
        with lock:
            unit['coding'][did] = uds[3:].hex().upper()
        if ecu == '63' and hu_dir:
            (hu_dir / 'coding-missing').unlink(missing_ok=True)  # 63 — это головное устройство
        return bytes([0x6E]) + uds[1:3]
    return bytes([0x7F, sid, 0x11])


class Diag(socketserver.BaseRequestHandler):
    def handle(self):
        s, conn, buf = self.request, {}, b''
        s.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        while True:
            chunk = s.recv(65536)
            if not chunk:
                return
            buf += chunk
            while len(buf) >= 6:
                n, control = struct.unpack('>IH', buf[:6])
                if len(buf) < 6 + n:
                    break
                payload, buf = buf[6:6 + n], buf[6 + n:]
                if control != 0x0001 or len(payload) < 2:
                    continue
                src, tgt, uds = payload[0], payload[1], payload[2:]
                s.sendall(frame(0x0002, bytes([src, tgt]) + uds[:5]))
                a = answer('%02X' % tgt, uds, conn)
                if a is None:
                    continue
                if uds[0] == 0x2E:
                    s.sendall(frame(0x0001, bytes([tgt, src, 0x7F, 0x2E, 0x78])))
                s.sendall(frame(0x0001, bytes([tgt, src]) + a))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def discovery(u):
    reply = frame(0x0011, ('DIAGADR10BMWMAC%sBMWVIN%s' % (car['mac'], car['vin'])).encode())
    while True:
        data, peer = u.recvfrom(4096)
        if len(data) >= 6 and struct.unpack('>H', data[4:6])[0] == 0x0011:
            u.sendto(reply, peer)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument('--host', default='127.0.0.1')
    ap.add_argument('--port', type=int, default=6801)
    ap.add_argument('--car', default=str(HERE / 'car.json'))
    ap.add_argument('--hu-dir', help='state folder of the head-unit stand-in: coding unit 63 gives it its coding back')
    a = ap.parse_args()
    global hu_dir
    hu_dir = pathlib.Path(a.hu_dir) if a.hu_dir else None
    car.update(json.loads(pathlib.Path(a.car).read_text()))
    srv = Server((a.host, a.port), Diag)
    u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    u.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    u.bind((a.host, 6811))
    threading.Thread(target=discovery, args=(u,), daemon=True).start()
    print('port', srv.server_address[1], flush=True)
    srv.serve_forever()


if __name__ == '__main__':
    main()

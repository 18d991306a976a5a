#!/usr/bin/env python3
"""Head-unit stand-in (a device, not a rebuild), written from SelbeVel's callers (HeadUnit, Apps, mgu-install).

  headunit.py --dir D --key PUB [--port N]    starts Debian's OpenSSH server on 127.0.0.1:N (0: a free port)
                                              with its own config and host key in D, PUB authorised; prints "port N"
  headunit.py shell D                         what every SSH command runs (sshd's ForceCommand): "msys-updater"
                                              is the head unit's updater, anything else runs in /bin/sh

The updater reads one JSON request on stdin and answers JSON; its state lives in D/state.json:
installed components, Wi-Fi radio, saved and visible networks, uplink, the mounted snapshot, the restart.
D/coding-missing marks a head unit without its coding (the car stand-in removes it when unit 63 is coded).
"""
import json, os, pathlib, socket, subprocess, sys, time

HERE = pathlib.Path(__file__).resolve().parent

DEFAULT = {
    'installed': [], 'mounted': None, 'rebooting_until': 0, 'reboot_seconds': 3,
    'preferred': 'auto', 'wifi': {'enabled': False, 'ssid': '', 'saved': {}},
    'air': [{'ssid': 'Phone', 'psk': 'secret123', 'signal': -48}, {'ssid': 'Cafe', 'psk': '', 'signal': -70}],
}


def load(d):
    f = d / 'state.json'
    return json.loads(f.read_text()) if f.exists() else json.loads(json.dumps(DEFAULT))


def save(d, st):
    (d / 'state.json').write_text(json.dumps(st, indent=1))


def status(st):
    w = st['wifi']
    nets = [{'ssid': a['ssid'], 'signal': a['signal'], 'secure': bool(a['psk']), 'saved': a['ssid'] in w['saved'],
             'current': a['ssid'] == w['ssid']} for a in st['air']] if w['enabled'] else []
    online = w['enabled'] and w['ssid'] != ''
    return {
        'installed': st['installed'], 'mounted': st['mounted'],
        'uplink': {
            'state': 'online' if online else 'offline', 'preferred': st['preferred'], 'error': '',
            'device': {'kind': 'wifi', 'name': 'wlan0'} if online else None,
            'wifi': {'enabled': w['enabled'], 'ssid': w['ssid'], 'ip': '192.0.2.20' if online else '',
                     'signal': next((a['signal'] for a in st['air'] if a['ssid'] == w['ssid']), None) if online else None,
                     'scanning': False, 'error': '', 'backend': 'wpa_supplicant', 'networks': nets,
                     'saved': sorted(w['saved'])},
        },
    }


def updater(d, req):
    st = load(d)
    if time.time() < st['rebooting_until']:
        return {'error': 'головное устройство перезагружается'}
    op, w = req.get('op'), st['wifi']
    if op == 'status':
        return status(st)
    if op == 'install':
        if (d / 'coding-missing').exists():
            return {'error': 'кодирование головного устройства отсутствует', 'code': 'coding-missing'}
        version = req.get('version') or '1.0.0'
        st['installed'] = [c for c in st['installed'] if c['id'] != req['id']] + [{'id': req['id'], 'version': version}]
    elif op == 'uninstall':
        if not any(c['id'] == req.get('id') for c in st['installed']):
            return {'error': 'не установлено: %s' % req.get('id')}
        st['installed'] = [c for c in st['installed'] if c['id'] != req['id']]
    elif op == 'reboot':
        st['rebooting_until'] = time.time() + st['reboot_seconds']
    elif op == 'wifi-enable':
        w['enabled'] = bool(req.get('on'))
        if not w['enabled']:
            w['ssid'] = ''
    elif op == 'wifi-scan':
        if not w['enabled']:
            return {'error': 'Wi-Fi выключен'}
    elif op == 'wifi-connect':
        net = next((a for a in st['air'] if a['ssid'] == req.get('ssid')), None)
        psk = req.get('psk') or w['saved'].get(req.get('ssid'), '')
        if not w['enabled'] or net is None:
            return {'error': 'сеть не видна: %s' % req.get('ssid')}
        if net['psk'] and psk != net['psk']:
            return {'error': 'неверный пароль'}
        w['ssid'], w['saved'][net['ssid']] = net['ssid'], psk
    elif op == 'wifi-forget':
        w['saved'].pop(req.get('ssid'), None)
        if w['ssid'] == req.get('ssid'):
            w['ssid'] = ''
    elif op == 'uplink-prefer':
        if req.get('kind') not in ('auto', 'wifi', 'usb'):
            return {'error': 'неизвестный выход: %s' % req.get('kind')}
        st['preferred'] = req['kind']
    elif op == 'mount':
        if not (pathlib.Path(req.get('dir', '')) / 'msys-snapshot.json').is_file():
            return {'error': 'снимка нет: %s' % req.get('dir')}
        st['mounted'] = req['dir']
    else:
        return {'error': 'неизвестная операция: %s' % op}
    save(d, st)
    return dict(status(st), ok=True)


def shell(d):
    cmd = os.environ.get('SSH_ORIGINAL_COMMAND', '')
    if cmd == 'msys-updater':
        print(json.dumps(updater(d, json.loads(sys.stdin.read() or '{}')), ensure_ascii=False))
        return 0
    return subprocess.call(['/bin/sh', '-c', cmd])


def start(d, key, port):
    d.mkdir(parents=True, exist_ok=True)
    pathlib.Path('/run/sshd').mkdir(exist_ok=True)
    host = d / 'host_ed25519'
    if not host.exists():
        subprocess.run(['ssh-keygen', '-q', '-t', 'ed25519', '-N', '', '-f', str(host)], check=True)
    (d / 'authorized_keys').write_text(pathlib.Path(key).read_text())
    if port == 0:
        s = socket.socket()
        s.bind(('127.0.0.1', 0))
        port = s.getsockname()[1]
        s.close()
    (d / 'sshd_config').write_text('\n'.join([
        'Port %d' % port, 'ListenAddress 127.0.0.1', 'HostKey %s' % host, 'PidFile %s' % (d / 'sshd.pid'),
        'AuthorizedKeysFile %s' % (d / 'authorized_keys'), 'PermitRootLogin prohibit-password',
        'PasswordAuthentication no', 'KbdInteractiveAuthentication no', 'UsePAM no', 'StrictModes no',
        'ForceCommand %s %s shell %s' % (sys.executable, HERE / 'headunit.py', d), '']))
    p = subprocess.Popen(['/usr/sbin/sshd', '-D', '-e', '-f', str(d / 'sshd_config')], stderr=open(d / 'sshd.log', 'w'))
    for _ in range(100):  # порт называется, когда sshd уже слушает
        try:
            socket.create_connection(('127.0.0.1', port), 0.1).close()
            break
        except OSError:
            time.sleep(0.05)
    print('port', port, flush=True)
    try:
        p.wait()
    finally:
        p.terminate()


if __name__ == '__main__':
    if len(sys.argv) == 3 and sys.argv[1] == 'shell':
        sys.exit(shell(pathlib.Path(sys.argv[2])))
    import argparse
    ap = argparse.ArgumentParser()
    ap.add_argument('--dir', required=True)
    ap.add_argument('--key', required=True)
    ap.add_argument('--port', type=int, default=0)
    a = ap.parse_args()
    start(pathlib.Path(a.dir).resolve(), a.key, a.port)

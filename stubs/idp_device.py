#!/usr/bin/python3
"""Stand-in for IDP network devices, for the tests and the example (no real device is needed).

Simulates one or more devices, each on its own loopback address (127.0.0.x). Each device answers
the IDP requests of the library's client (UDP) and the XTPro register requests (XML over TCP,
port 843) on a register table it keeps. One socket bound to the broadcast address takes the
requests sent to every device; each device also has a socket on its own address.

Usage: idp_device.py [--port P] [--broadcast ADDR] [--config FILE.json] [DEVICE ...]
  DEVICE is key=value pairs joined by commas, for example
    ip=127.0.0.11,mac=02:00:00:00:00:11,product=0x3011,name=DEV1,user=admin,password=secret
  Keys: ip mac product device_id serial hardware_id compat name status info user password
        mask gateway dhcp fw (major.minor.build.custom) bl (major.minor.build) fw_ids (id1.id2)
        nat_idp nat_data: ports of a device behind NAT; such a device does not hear the local
        broadcast and is reached only on these ports (IDP on nat_idp, XTPro on nat_data or 843).
  Values cannot hold commas there; the JSON config, a list of objects with the same keys, can.
Prints "ready" once every socket is bound, then runs until killed.

IDP packets (multi-byte numbers little-endian, IP addresses in network order, text ASCII):
  request:  version(1) opcode(1) transaction(2) target MAC(6, zeros = any device) payload
  response: version(1) opcode|0x80(1) transaction(2) device MAC(6) return code(1) payload
"""
import json, socket, socketserver, struct, sys, threading, time
import xml.etree.ElementTree as ET

VERSION, IDP_PORT, XTPRO_PORT, REBOOT_SECONDS = 1, 4097, 843, 3
DISCOVER, REBOOT, AUTH, DEV_INFO, NET_SETTINGS, PORT_STATS = range(1, 7)
SUCCESS, NEED_AUTH, INVALID_REQUEST = 0, 1, 2
OPT_DEV_INFO, OPT_COMPAT = 1, 2
HEADER = struct.Struct('<BBH6s')
ANY_MAC = bytes(6)


def text(value, size='B'):
    data = (value or '').encode('ascii')
    return struct.pack('<' + size, len(data)) + data


def read_text(body, pos):
    return body[pos + 1:pos + 1 + body[pos]].decode('ascii'), pos + 1 + body[pos]


class Device:
    def __init__(self, spec):
        get = lambda key, default=None: spec.get(key, default)
        self.ip = get('ip')
        self.mac = bytes.fromhex(get('mac').replace(':', '').replace('-', ''))
        self.product = int(str(get('product', 0x3011)), 0)
        self.device_id = get('device_id', self.mac.hex().upper()).encode('ascii')
        self.serial = get('serial', self.device_id.decode()).encode('ascii')
        self.hardware_id = get('hardware_id', 'HW1').encode('ascii')
        self.compat = int(str(get('compat', self.product)), 0)
        self.name, self.info = get('name', 'IDPDEV'), get('info', 'Stand-in IDP device')
        self.status = int(str(get('status', 8)), 0)
        self.user, self.password = get('user'), get('password', '')
        self.net = [str(get('dhcp', '0')) in ('1', 'true', 'True'), self.ip,
                    get('mask', '255.0.0.0'), get('gateway', '127.0.0.1')]
        self.fw = [int(x) for x in str(get('fw', '1.2.3.0')).split('.')]
        self.bl = [int(x) for x in str(get('bl', '1.0.0')).split('.')]
        self.fw_ids = [int(x) for x in str(get('fw_ids', '1.2')).split('.')]
        self.nat_idp, self.nat_data = int(get('nat_idp', 0)), int(get('nat_data', 0))
        self.registers = [0] * 0x10000
        self.lock = threading.Lock()
        self.rx = self.tx = self.err = 0
        self.authenticated = set()
        self.down_until = 0

    def handle(self, data, client):
        """Returns the reply to one IDP packet, or None when the device stays silent."""
        with self.lock:
            if time.time() < self.down_until:
                return None
            self.rx += len(data)
            if len(data) < HEADER.size or data[0] != VERSION:
                self.err += 1
                return None
            _, op, tid, target = HEADER.unpack_from(data)
            if target != self.mac and not (op == DISCOVER and target == ANY_MAC):
                return None
            body = data[HEADER.size:]
            try:
                rc, payload = self.request(op, body, client)
            except (IndexError, struct.error, UnicodeDecodeError, OSError):
                self.err += 1
                rc, payload = INVALID_REQUEST, b''
            reply = HEADER.pack(VERSION, op | 0x80, tid, self.mac) + bytes([rc]) + payload
            self.tx += len(reply)
            if op == REBOOT and rc == SUCCESS:
                self.down_until, self.authenticated = time.time() + REBOOT_SECONDS, set()
            return reply

    def request(self, op, body, client):
        if op == DISCOVER:
            dhcp, ip, mask, gateway = self.net
            reply = bytes([body[0], dhcp]) + b''.join(socket.inet_aton(a) for a in (ip, mask, gateway))
            if body[0] == OPT_COMPAT:
                return SUCCESS, reply + struct.pack('<I', self.compat)
            return SUCCESS, reply + struct.pack('<IIB', self.product, self.compat, self.status) + \
                bytes(self.fw_ids + self.fw + self.bl) + b''.join(
                    bytes([len(v)]) + v for v in (self.device_id, self.serial, self.hardware_id)) + text(self.name)
        if op == AUTH:
            user, pos = read_text(body, 0)
            password, _ = read_text(body, pos)
            if self.user is None or (user, password) == (self.user, self.password):
                self.authenticated.add(client)
                return SUCCESS, b''
            return NEED_AUTH, b''
        if self.user is not None and client not in self.authenticated:
            return NEED_AUTH, b''
        if op == REBOOT:
            return SUCCESS, b''
        if op == DEV_INFO:
            return SUCCESS, text(self.info, 'H')
        if op == NET_SETTINGS:
            self.net = [body[0] != 0] + [socket.inet_ntoa(body[i:i + 4]) for i in (1, 5, 9)]
            return SUCCESS, b''
        if op == PORT_STATS:
            if body[0] != 0:
                return INVALID_REQUEST, b''
            return SUCCESS, struct.pack('<III', self.tx, self.rx, self.err)
        return INVALID_REQUEST, b''

    def xtpro(self, data):
        """Answers one XTPro request (XML text) on the register table."""
        try:
            req = ET.fromstring(data)[0]
            ref, length = int(req.find('ref').text, 16), int(req.find('len').text, 16)
            if req.tag not in ('read_db', 'write_db') or ref + length > len(self.registers):
                raise ValueError(req.tag)
        except (ET.ParseError, IndexError, AttributeError, TypeError, ValueError):
            return '<xresp><error>invalid</error></xresp>'
        with self.lock:
            if req.tag == 'write_db':
                for i, val in enumerate(req.findall('val')[:length]):
                    self.registers[ref + i] = int(val.text, 16) & 0xFFFF
            vals = ''.join('<val>%X</val>' % v for v in self.registers[ref:ref + length]) if req.tag == 'read_db' else ''
        return '<xresp><error>none</error><%s><ref>%X</ref><len>%X</len>%s</%s></xresp>' % (
            req.tag, ref, length, vals, req.tag)


def udp_socket(address, port, reuse=False):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    if reuse:
        sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind((address, port))
    return sock


def serve_udp(sock, devices, reply_socket):
    while True:
        data, client = sock.recvfrom(2048)
        for device in devices:
            reply = device.handle(data, client[0])
            if reply is not None:
                reply_socket(device).sendto(reply, client)


def serve_xtpro(device, port):
    class Handler(socketserver.BaseRequestHandler):
        def handle(self):
            pending = b''
            while True:
                data = self.request.recv(4096)
                if not data:
                    return
                pending += data
                while b'\0' in pending:
                    message, pending = pending.split(b'\0', 1)
                    self.request.sendall(device.xtpro(message.decode('ascii')).encode('ascii') + b'\0')

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    return socketserver.ThreadingTCPServer((device.ip, port), Handler)


def main(argv):
    port, broadcast, specs = IDP_PORT, '127.255.255.255', []
    args = iter(argv)
    for arg in args:
        if arg == '--port':
            port = int(next(args))
        elif arg == '--broadcast':
            broadcast = next(args)
        elif arg == '--config':
            with open(next(args)) as config:
                specs += json.load(config)
        else:
            specs.append(dict(item.split('=', 1) for item in arg.split(',')))
    devices = [Device(spec) for spec in specs]
    local = [d for d in devices if not d.nat_idp]
    unicast = {d: udp_socket(d.ip, d.nat_idp or port) for d in devices}
    servers = [serve_xtpro(d, d.nat_data or XTPRO_PORT) for d in devices]
    jobs = [(s, [d], lambda _, s=s: s) for d, s in unicast.items()]
    if local:
        jobs.append((udp_socket(broadcast, port, True), local, unicast.get))
    for job in jobs:
        threading.Thread(target=serve_udp, args=job, daemon=True).start()
    for server in servers:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print('ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main(sys.argv[1:])

#!/usr/bin/env python3
"""Stand-in camera: this machine has no Rayfin, so this plays one for the tests and the example.

    python3 camera.py FOLDER [--vfat] [--no-teensy]

It lays FOLDER out as the camera's file system, answers Debian's adb as a device on
127.0.0.1:5555 (the services shell:, exec:, sync: and reboot:) and accepts connections on
127.0.0.1:8888, the camera's control port. Each shell command runs with sh -c inside bubblewrap,
with FOLDER's system, data, cache and mnt at /system, /data, /cache and /mnt over a read-only /usr.
The camera's hardware is plain files in FOLDER/hw, seen as /hw: the SD card's file system (card,
ext4 unless --vfat; /system/bin/mkfs formats it), the reboots with their reason (reboots) and the
Teensy (the folder teensy, missing with --no-teensy; update_firmware.py flashes teensy/firmware.hex).
"""
import base64, os, shutil, socket, struct, subprocess, sys, threading, zipfile

CARD = '/mnt/media_rw/0123-4567'
MAX_DATA = 256 * 1024
CHUNK = 4096

SCRIPTS = {
    'system/bin/reboot': '#!/bin/sh\necho "reboot${1:+ $1}" >> /hw/reboots\n',
    'system/bin/mount': '#!/bin/sh\necho "/dev/block/vold/public:179,65 on %s type $(cat /hw/card) (rw)"\n' % CARD,
    'system/bin/mkfs': '#!/bin/sh\n# mkfs -t TYPE DEVICE: empties the card\nrm -rf %s/* && echo "$2" > /hw/card\n' % CARD,
    'system/privatra/python/update_firmware.py': '''#!/usr/bin/env python3
import os, shutil, sys
if not os.path.isdir('/hw/teensy'):
    print('could not detect teensy in bootloader mode')
    sys.exit(1)
shutil.copyfile(sys.argv[1], '/hw/teensy/firmware.hex')
print('Teensy flashed with ' + sys.argv[1])
''',
}


def lay_out(root, card, teensy):
    for folder in ('system/priv-app', 'system/bin', 'system/etc/security', 'system/privatra/bin',
                   'system/privatra/python', 'system/privatra/files', 'cache/recovery',
                   'data/local/tmp', 'mnt' + CARD[4:], 'hw'):
        os.makedirs(os.path.join(root, folder), exist_ok=True)
    for path, text in SCRIPTS.items():
        with open(os.path.join(root, path), 'w') as f:
            f.write(text)
        os.chmod(os.path.join(root, path), 0o755)
    shutil.copy('/bin/busybox', os.path.join(root, 'system/privatra/bin/busybox'))
    certs = os.path.join(root, 'system/etc/security/otacerts.zip')
    if not os.path.exists(certs):
        with zipfile.ZipFile(certs, 'w') as z:
            key = base64.encodebytes(os.urandom(600)).decode()
            z.writestr('testkey.x509.pem', '-----BEGIN CERTIFICATE-----\n%s-----END CERTIFICATE-----\n' % key)
    with open(os.path.join(root, 'hw/card'), 'w') as f:
        f.write(card + '\n')
    if teensy:
        os.makedirs(os.path.join(root, 'hw/teensy'), exist_ok=True)
    else:
        shutil.rmtree(os.path.join(root, 'hw/teensy'), ignore_errors=True)


def sandbox(root, command):
    binds = []
    for folder in ('system', 'data', 'cache', 'mnt', 'hw'):
        binds += ['--bind', os.path.join(root, folder), '/' + folder]
    return ['bwrap', '--ro-bind', '/usr', '/usr', '--symlink', 'usr/bin', '/bin', '--symlink', 'usr/lib', '/lib',
            '--symlink', 'usr/lib64', '/lib64', '--proc', '/proc', '--dev', '/dev', '--tmpfs', '/tmp'] + binds + [
            '--chdir', '/', '--cap-drop', 'ALL', '--setenv', 'PATH', '/system/bin:/usr/bin:/usr/sbin',
            'sh', '-c', command]


def packet(command, arg0, arg1, data=b''):
    code = struct.unpack('<I', command)[0]
    return struct.pack('<6I', code, arg0, arg1, len(data), sum(data) & 0xffffffff, code ^ 0xffffffff) + data


class Inbox:
    """What the host wrote to a stream, read back in pieces of a given size."""

    def __init__(self):
        self.data, self.closed, self.ready = bytearray(), False, threading.Condition()

    def feed(self, data):
        with self.ready:
            self.data += data
            self.ready.notify()

    def close(self):
        with self.ready:
            self.closed = True
            self.ready.notify()

    def read(self, size):
        with self.ready:
            self.ready.wait_for(lambda: len(self.data) >= size or self.closed)
            if len(self.data) < size:
                raise EOFError
            piece = bytes(self.data[:size])
            del self.data[:size]
            return piece


class Stream:
    def __init__(self, transport, local, remote):
        self.transport, self.local, self.remote = transport, local, remote
        self.acked, self.inbox, self.closed = threading.Event(), Inbox(), False

    def write(self, data):
        for i in range(0, len(data), CHUNK):
            if self.closed:
                return
            self.acked.clear()
            self.transport.send(b'WRTE', self.local, self.remote, data[i:i + CHUNK])
            self.acked.wait()

    def run(self, service):
        try:
            kind, _, argument = service.partition(':')
            if kind in ('shell', 'exec'):
                self.shell(argument)
            elif kind == 'sync':
                self.sync()
            elif kind == 'reboot':
                with open(os.path.join(self.transport.root, 'hw/reboots'), 'a') as f:
                    f.write(('reboot ' + argument).strip() + '\n')
        except (EOFError, OSError):
            pass
        finally:
            if not self.closed:
                self.transport.send(b'CLSE', self.local, self.remote)

    def shell(self, command):
        process = subprocess.Popen(sandbox(self.transport.root, command), stdin=subprocess.DEVNULL,
                                   stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
        for data in iter(lambda: process.stdout.read1(CHUNK), b''):
            self.write(data)
        process.wait()

    def path(self, device_path):
        return os.path.join(self.transport.root, os.path.normpath('/' + device_path).lstrip('/'))

    def sync(self):
        while True:
            request, size = struct.unpack('<4sI', self.inbox.read(8))
            if request == b'QUIT':
                return
            argument = self.inbox.read(size).decode()
            if request == b'STAT':
                try:
                    st = os.stat(self.path(argument))
                    self.write(struct.pack('<4s3I', b'STAT', st.st_mode, st.st_size & 0xffffffff, int(st.st_mtime)))
                except OSError:
                    self.write(struct.pack('<4s3I', b'STAT', 0, 0, 0))
            elif request == b'SEND':
                self.write(self.receive(*argument.rsplit(',', 1)))
            else:
                return

    def receive(self, device_path, mode):
        data = bytearray()
        while True:
            kind, size = struct.unpack('<4sI', self.inbox.read(8))
            if kind != b'DATA':
                break
            data += self.inbox.read(size)
        try:
            target = self.path(device_path)
            os.makedirs(os.path.dirname(target), exist_ok=True)
            with open(target, 'wb') as f:
                f.write(data)
            os.chmod(target, int(mode) & 0o7777)
            return struct.pack('<4sI', b'OKAY', 0)
        except OSError as e:
            message = str(e).encode()
            return struct.pack('<4sI', b'FAIL', len(message)) + message


class Transport:
    """One adb connection, carrying many streams."""

    def __init__(self, sock, root):
        self.sock, self.root, self.lock, self.streams = sock, root, threading.Lock(), {}

    def send(self, command, arg0, arg1, data=b''):
        with self.lock:
            self.sock.sendall(packet(command, arg0, arg1, data))

    def recv(self, size):
        data = b''
        while len(data) < size:
            piece = self.sock.recv(size - len(data))
            if not piece:
                raise EOFError
            data += piece
        return data

    def serve(self):
        try:
            while True:
                command, arg0, arg1, size, _, _ = struct.unpack('<4s5I', self.recv(24))
                data = self.recv(size)
                stream = self.streams.get(arg1)
                if command == b'CNXN':
                    self.send(b'CNXN', 0x01000001, MAX_DATA, b'device::ro.product.name=rayfin;features=')
                elif command == b'OPEN':
                    stream = Stream(self, len(self.streams) + 1, arg0)
                    self.streams[stream.local] = stream
                    self.send(b'OKAY', stream.local, arg0)
                    threading.Thread(target=stream.run, args=(data.rstrip(b'\0').decode(),), daemon=True).start()
                elif stream and command == b'OKAY':
                    stream.acked.set()
                elif stream and command == b'WRTE':
                    self.send(b'OKAY', stream.local, arg0)
                    stream.inbox.feed(data)
                elif stream and command == b'CLSE':
                    stream.closed = True
                    stream.acked.set()
                    stream.inbox.close()
        except (EOFError, OSError):
            pass
        finally:
            self.sock.close()
            for stream in self.streams.values():
                stream.closed = True
                stream.acked.set()
                stream.inbox.close()


def accept(server, handle):
    while True:
        connection, _ = server.accept()
        threading.Thread(target=handle, args=(connection,), daemon=True).start()


def hold(connection):
    with connection:
        while connection.recv(CHUNK):
            pass


def main():
    root = os.path.abspath(sys.argv[1])
    lay_out(root, 'vfat' if '--vfat' in sys.argv else 'ext4', '--no-teensy' not in sys.argv)
    adb = socket.create_server(('127.0.0.1', 5555))
    control = socket.create_server(('127.0.0.1', 8888))
    threading.Thread(target=accept, args=(control, hold), daemon=True).start()
    print('camera ready', flush=True)
    accept(adb, lambda connection: Transport(connection, root).serve())


if __name__ == '__main__':
    main()

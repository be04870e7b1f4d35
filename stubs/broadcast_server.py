#!/usr/bin/env python3
"""Stand-in for the market-data broadcast server that the vendor's client library talks to.

It serves quote updates from a data file, one line each: a time (ISO 8601, UTC when no zone
is given, or Unix seconds), a topic, and NAME=value fields whose names and types come from
the SDK's etc/field_map.txt. A topic exists when it has lines. Files for request_file come
from a folder. The wire protocol is tab-separated text lines (see stubs/toolkit/toolkit.c):
  client: <id> AUTH|HELLO|LOGIN|SUB|UNSUB|RECOVER|FILE|HB <args...>
  server: R <id> OK [payload] | R <id> ERR <code> <description>
          M <source> <topic> <fid>:<type>:<value>...   E SNAPSHOT_COMPLETE|RECOVERY_COMPLETE <topic>   HB
"""
import argparse
import datetime
import os
import secrets
import shlex
import socket
import socketserver
import sys
import threading
import time

E_INVAL, E_NOT_FOUND = 2, 3
TYPES = {'RAW': 0, 'CHAR': 1, 'INT': 2, 'FLOAT': 4, 'DOUBLE': 5, 'STRING': 6, 'BUFFER': 14, 'INT64': 19, 'EPOCH_NSEC': 22}
SEQ_FID, GENESIS_FID = 1, 1409
MODES = {0, 1, 2}
HERE = os.path.dirname(os.path.abspath(__file__))


def parse_time(text):
    try:
        return float(text)
    except ValueError:
        moment = datetime.datetime.fromisoformat(text.replace('Z', '+00:00'))
        if moment.tzinfo is None:
            moment = moment.replace(tzinfo=datetime.timezone.utc)
        return moment.timestamp()


def load_fields(path):
    fields = {}
    with open(path) as f:
        for line in f:
            parts = line.split()
            if len(parts) >= 3:
                fields[parts[0]] = (int(parts[1]), TYPES[parts[2]])
    return fields


def encode_value(kind, text):
    if kind == TYPES['EPOCH_NSEC'] and not text.isdigit():
        return str(int(parse_time(text) * 1_000_000_000))
    return text.replace('\t', ' ').replace('\n', ' ')


def load_data(path, fields):
    """Returns {topic: [(time, {fid: (type, value)})]} in file order."""
    topics = {}
    with open(path) as f:
        for number, line in enumerate(f, 1):
            words = shlex.split(line, comments=True)
            if not words:
                continue
            if len(words) < 3:
                sys.exit(f'{path}:{number}: a line needs a time, a topic and fields')
            values = {}
            for word in words[2:]:
                name, _, text = word.partition('=')
                if name not in fields:
                    sys.exit(f'{path}:{number}: unknown field {name}')
                fid, kind = fields[name]
                values[fid] = (kind, encode_value(kind, text))
            topics.setdefault(words[1], []).append((parse_time(words[0]), values))
    return topics


class Handler(socketserver.StreamRequestHandler):
    def setup(self):
        super().setup()
        self.write_lock = threading.Lock()
        self.logged_in = False
        self.hello = False
        self.streams = {}

    def send(self, *parts):
        line = '\t'.join(str(p) for p in parts) + '\n'
        with self.write_lock:
            self.wfile.write(line.encode())
            self.wfile.flush()

    def send_message(self, source, topic, values):
        values = dict(values)
        values[GENESIS_FID] = (TYPES['INT64'], str(time.time_ns()))
        self.send('M', source, topic, *(f'{fid}:{kind}:{value}' for fid, (kind, value) in values.items()))

    def handle(self):
        try:
            for raw in self.rfile:
                parts = raw.decode(errors='replace').rstrip('\r\n').split('\t')
                if len(parts) < 2:
                    continue
                if parts[1] == 'HB':
                    self.send('HB')
                    continue
                answer = getattr(self, 'do_' + parts[1], None)
                result = answer(*parts[2:]) if answer else (E_INVAL, f'Unknown request {parts[1]}')
                if isinstance(result, tuple):
                    self.send('R', parts[0], 'ERR', *result)
                else:
                    self.send('R', parts[0], 'OK', *([result] if result else []))
                    after = getattr(self, 'after_' + parts[1], None)
                    if after:
                        after(*parts[2:])
        except (OSError, ValueError, TypeError):
            pass
        finally:
            for stop in self.streams.values():
                stop.set()

    def do_AUTH(self, user='', serial='', device='', key='', counter=''):
        if not user or not key:
            return (E_INVAL, 'A user and a key are required')
        token = secrets.token_hex(16)
        self.server.tokens.add(token)
        return token

    def do_HELLO(self, token=''):
        if token not in self.server.tokens:
            return (E_INVAL, 'Unknown session token: authenticate first')
        self.hello = True

    def do_LOGIN(self):
        if not self.hello:
            return (E_INVAL, 'Not connected')
        self.logged_in = True

    def check_topic(self, topic, mode):
        if not self.logged_in:
            return (E_INVAL, 'Not logged in')
        if topic not in self.server.topics:
            return (E_NOT_FOUND, f'Unknown topic {topic}')
        if not mode.lstrip('-').isdigit() or int(mode) not in MODES:
            return (E_INVAL, f'Unknown data mode {mode}')
        return None

    def do_SUB(self, topic='', snapshot='0', mode='0'):
        return self.check_topic(topic, mode)

    def after_SUB(self, topic, snapshot='0', mode='0'):
        if topic in self.streams:
            return
        stop = self.streams[topic] = threading.Event()
        lines = self.server.topics[topic]
        if snapshot == '1':
            image = {}
            for _, values in lines:
                image.update(values)
            self.send_message(0, topic, image)
            self.send('E', 'SNAPSHOT_COMPLETE', topic)
        threading.Thread(target=self.stream, args=(topic, lines, stop), daemon=True).start()

    def stream(self, topic, lines, stop):
        try:
            while not stop.is_set():
                for _, values in lines:
                    if stop.wait(self.server.interval):
                        return
                    self.send_message(0, topic, values)
        except (OSError, ValueError):
            stop.set()

    def do_UNSUB(self, topic=''):
        stop = self.streams.pop(topic, None)
        if stop is None:
            return (E_NOT_FOUND, f'Not subscribed to {topic}')
        stop.set()

    def do_RECOVER(self, topic='', begin='0', end='0', mode='0'):
        return self.check_topic(topic, mode)

    def after_RECOVER(self, topic, begin, end, mode='0'):
        for moment, values in self.server.topics[topic]:
            if float(begin) <= moment <= float(end):
                self.send_message(1, topic, values)
        self.send('E', 'RECOVERY_COMPLETE', topic)

    def do_FILE(self, name=''):
        if not self.logged_in:
            return (E_INVAL, 'Not logged in')
        if name not in os.listdir(self.server.files):
            return (E_NOT_FOUND, f'Unknown file {name}')
        with open(os.path.join(self.server.files, name), 'rb') as f:
            return f.read().hex()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--host', default='127.0.0.1')
    parser.add_argument('--port', type=int, default=7001, help='0 picks a free port')
    parser.add_argument('--data', default=os.path.join(HERE, 'data', 'quotes.txt'))
    parser.add_argument('--fields', default=os.path.join(HERE, '..', '003_sdks', 'etc', 'field_map.txt'))
    parser.add_argument('--files', default=os.path.join(HERE, 'data', 'files'))
    parser.add_argument('--interval', type=float, default=0.2, help='seconds between the lines of a topic')
    args = parser.parse_args()
    server = Server((args.host, args.port), Handler)
    server.topics = load_data(args.data, load_fields(args.fields))
    server.tokens = set()
    server.files = args.files
    server.interval = args.interval
    print(f'Broadcast server stand-in listening on {args.host}:{server.server_address[1]}', flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()

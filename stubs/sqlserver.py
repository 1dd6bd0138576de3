#!/usr/bin/env python3
# Stand-in for SQL Server, for runs and tests here: Mono SqlClient's TDS 7.4, a statement a line, a
# SQLite file a database. Usage: python3 stubs/sqlserver.py PORT DATAFOLDER (PORT 0: any; prints it)
import os, re, shutil, socketserver, sqlite3, struct, sys

COLLATION, TEXT = b'\x09\x04\xd0\x00\x34', r"N'((?:[^']|'')*)'"
ucs = lambda text: text.encode('utf-16-le')
bvarchar = lambda text: bytes([len(text)]) + ucs(text)
token = lambda kind, body: struct.pack('<BH', kind, len(body)) + body
done = lambda status, count=0: struct.pack('<BHHQ', 0xFD, status, 0xC1, count)
path = lambda db: os.path.join(sys.argv[2], db + '.db')


def error(number, severity, message):
    return token(0xAA, struct.pack('<iBBH', number, 1, severity, len(message)) + ucs(message) + b'\x00\x00\x01\x00\x00\x00')


def existing(db):
    if not os.path.exists(path(db)):
        raise sqlite3.Error(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % db)
    return path(db)


class Session(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            data, first = b'', None
            while first is None or not status & 1:
                head = self.rfile.read(8)
                if len(head) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', head[:4])
                first = status if first is None else first
                data += self.rfile.read(length - 8)
            if first & 8:  # a pooled connection's reset
                self.db = self.login_db
            reply = b'\xff' if kind == 0x12 else self.login(data) if kind == 0x10 else self.batch(kind, data[struct.unpack('<I', data[:4])[0]:])
            for start in range(0, len(reply), 4000):
                chunk = reply[start:start + 4000]
                self.wfile.write(struct.pack('>BBHHBB', 4, start + 4000 >= len(reply), len(chunk) + 8, 0, 1, 0) + chunk)

    def login(self, data):
        offset, length = struct.unpack('<HH', data[68:72])
        db = data[offset:offset + 2 * length].decode('utf-16-le') or 'master'
        if not os.path.exists(path(db)):
            return error(18456, 14, 'Cannot open database "%s" requested by the login. The login failed.' % db) + done(2)
        self.db = self.login_db = db
        return (token(0xE3, b'\x07\x05' + COLLATION + b'\x00') + token(0xE3, b'\x01' + bvarchar(db) + b'\x00')
                + token(0xAD, b'\x01\x74\x00\x00\x04' + bvarchar('sqlserver') + b'\x0b\x00\x00\x00') + done(0))

    def batch(self, kind, data):
        sql, values = kind == 1 and data.decode('utf-16-le'), {}
        if kind == 3:  # sp_executesql by its number: the statement, the parameter list, then the values
            at, strings = 6, []
            while at < len(data):
                name, at = data[at + 1:at + 1 + 2 * data[at]].decode('utf-16-le'), at + 2 + 2 * data[at]
                if data[at] == 0xE7:  # NVARCHAR
                    size, at = struct.unpack_from('<H', data, at + 8)[0], at + 10
                else:  # NTEXT
                    size, at = struct.unpack_from('<i', data, at + 10)[0], at + 14
                strings.append((name[1:], data[at:at + size].decode('utf-16-le')))
                at += size
            sql, values = strings[0][1], dict(strings[2:])
        reply = b''
        try:
            for line in filter(None, map(str.strip, sql.splitlines())):
                reply += self.run(line, values)
            return reply + done(0)
        except (sqlite3.Error, OSError) as e:
            number, message = e.args if len(e.args) == 2 else (50000, str(e))
            return reply + error(number, 16, message) + done(2)

    def run(self, line, values):
        statement = re.match(r"(CREATE DATABASE|USE|BACKUP DATABASE|BACKUP LOG) \[((?:[^\]]|\]\])*)\](?: TO +DISK = %s)?" % TEXT, line, re.I)
        shrink = re.match(r"DBCC SHRINKFILE \(" + TEXT, line, re.I)
        if statement:
            verb, db = statement.group(1).upper(), statement.group(2).replace(']]', ']')
            if verb == 'CREATE DATABASE':
                sqlite3.connect(path(db)).close()
            elif verb == 'USE':
                existing(db)
                old, self.db = self.db, db
                return token(0xE3, b'\x01' + bvarchar(db) + bvarchar(old)) + done(1)
            else:  # the stand-in keeps no log of its own, so a log backup is a copy too
                shutil.copyfile(existing(db), statement.group(3).replace("''", "'"))
        elif shrink and shrink.group(1).replace("''", "'") != self.db + '_Log':
            raise sqlite3.Error(8985, "Could not locate file '%s' for database '%s'." % (shrink.group(1), self.db))
        elif not shrink:
            cursor = sqlite3.connect(path(self.db), isolation_level=None).execute(line, values)
            if cursor.description:
                reply = struct.pack('<BH', 0x81, len(cursor.description))
                for column in cursor.description:
                    reply += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + bvarchar(column[0])
                rows = cursor.fetchall()
                for row in rows:
                    reply += b'\xd1' + b''.join(b'\xff\xff' if v is None else struct.pack('<H', len(ucs(str(v)))) + ucs(str(v)) for v in row)
                return reply + done(0x11, len(rows))
        return done(1)


if __name__ == '__main__':
    sqlite3.connect(path('master')).close()
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Session)
    print(server.server_address[1], flush=True)
    server.serve_forever()

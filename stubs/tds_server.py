#!/usr/bin/env python3
"""SQL Server stand-in for this project's tests and example, not SQL Server itself: a small TDS 7.4
server that keeps each database as the SQLite file <data folder>/<name>.db. It serves SQL logins,
SQL batches, SqlBulkCopy and transaction-manager requests as System.Data.SqlClient sends them;
integrated (Windows) authentication is not served.
Usage: python3 stubs/tds_server.py <port> <data folder> <login> <password>"""
import os
import re
import socketserver
import sqlite3
import struct
import sys

COLLATION = b'\x09\x04\xd0\x00\x34'
TRANSACTION = b'\x01\x00\x00\x00\x00\x00\x00\x00'
FIXED = {'int': (b'\x26\x04', '<i'), 'bigint': (b'\x26\x08', '<q'), 'float': (b'\x6d\x08', '<d')}
VARIABLE = {'nvarchar': b'\xe7\x40\x1f' + COLLATION, 'varbinary': b'\xa5\x40\x1f'}


def us_varchar(text):
    data = text.encode('utf-16le')
    return struct.pack('<H', len(data) // 2) + data


def b_varchar(text):
    data = text.encode('utf-16le')
    return bytes([len(data) // 2]) + data


def done(status=0, count=None):
    return b'\xfd' + struct.pack('<HHQ', status | (0 if count is None else 0x10), 0, count or 0)


def error(message, number=50000, severity=16):
    body = struct.pack('<iBB', number, 1, severity) + us_varchar(message) + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body + done(2)


def envchange(kind, new=b'', old=b''):
    body = bytes([kind, len(new)]) + new + bytes([len(old)]) + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def result_set(columns, rows):
    """COLMETADATA, one ROW token a row and DONE, for columns given as (name, kind)."""
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, kind in columns:
        out += struct.pack('<IH', 0, 9) + (FIXED[kind][0] if kind in FIXED else VARIABLE[kind]) + b_varchar(name)
    for row in rows:
        out += b'\xd1'
        for (name, kind), value in zip(columns, row):
            if kind in FIXED:
                out += b'\x00' if value is None else FIXED[kind][0][1:] + struct.pack(FIXED[kind][1], value)
            elif value is None:
                out += b'\xff\xff'
            else:
                data = value if kind == 'varbinary' else str(value).encode('utf-16le')
                out += struct.pack('<H', len(data)) + data
    return out + done(count=len(rows))


def kind_of(values):
    """A SELECT's column type, taken from its values as SQLite gives no declared type for them."""
    values = [value for value in values if value is not None]
    if values and all(isinstance(value, int) for value in values):
        return 'int' if all(-2 ** 31 <= value < 2 ** 31 for value in values) else 'bigint'
    if values and all(isinstance(value, (int, float)) for value in values):
        return 'float'
    return 'nvarchar'


def declared_kind(declared):
    declared = declared.upper()
    if 'INT' in declared:
        return 'bigint' if 'BIGINT' in declared else 'int'
    return 'float' if re.search('FLOA|REAL|DOUB', declared) else 'nvarchar'


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return
            kind, status, length = struct.unpack('>BBH', header[:4])
            data = self.rfile.read(length - 8)
            while not status & 1:
                status, length = struct.unpack('>xBH', self.rfile.read(8)[:4])
                data += self.rfile.read(length - 8)
            if kind == 0x12:
                self.send(b'\x01\x00\x06\x00\x01\xff\x02')
            elif kind == 0x10:
                if not self.login(data):
                    return
            else:
                try:
                    self.send(self.answer(kind, data))
                except Exception as e:
                    self.send(error(str(e)))

    def send(self, data):
        for start in range(0, len(data), 4088):
            chunk = data[start:start + 4088]
            last = start + 4088 >= len(data)
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (start // 4088 + 1) & 255, 0) + chunk)

    def login(self, data):
        def field(index):
            offset, length = struct.unpack_from('<HH', data, 36 + 4 * index)
            return data[offset:offset + 2 * length]
        user = field(1).decode('utf-16le')
        password = bytes((((b ^ 0xa5) >> 4) | ((b ^ 0xa5) << 4)) & 0xff for b in field(2)).decode('utf-16le')
        if (user, password) != (LOGIN, PASSWORD):
            self.send(error("Login failed for user '%s'." % user, 18456, 14))
            return False
        self.database = field(8).decode('utf-16le')
        self.db = sqlite3.connect(os.path.join(DATA, self.database + '.db'), isolation_level=None, check_same_thread=False)
        for name, ext in map(os.path.splitext, sorted(os.listdir(DATA))):
            if '.db' == ext and name != self.database:
                self.db.execute('ATTACH ? AS ?', (os.path.join(DATA, name + ext), name))
        ack = b'\x01\x74\x00\x00\x04' + b_varchar('stub') + b'\x0f\x00\x00\x01'
        self.send(envchange(7, COLLATION) + b'\xad' + struct.pack('<H', len(ack)) + ack + done())
        return True

    def translate(self, sql):
        """Drops the dbo schema and names the login's own database main, as SQLite does."""
        sql = re.sub(r'(\[dbo\]|\bdbo)\.', '', sql, flags=re.I)
        return re.sub(re.escape('[%s].' % self.database), 'main.', sql, flags=re.I)

    def answer(self, kind, data):
        if 0x06 == kind:
            return done(0x20)
        if 0x07 == kind:
            return self.bulk_load(data)
        data = data[struct.unpack_from('<I', data)[0]:]
        if 0x0e == kind:
            sql, change = {5: ('BEGIN', envchange(8, TRANSACTION)), 7: ('COMMIT', envchange(9, b'', TRANSACTION)),
                           8: ('ROLLBACK', envchange(10, b'', TRANSACTION))}[struct.unpack_from('<H', data)[0]]
            if 'ROLLBACK' != sql or self.db.in_transaction:
                self.db.execute(sql)
            return change + done()
        text = data.decode('utf-16le')
        probe = re.match(r'select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF', text)
        if probe:
            return self.probe(probe.group(1))
        insert_bulk = re.match(r'insert bulk (.+?) \(', text)
        if insert_bulk:
            self.bulk_table = self.translate(insert_bulk.group(1))
            return done()
        cursor = self.db.execute(self.translate(text))
        if cursor.description:
            rows = cursor.fetchall()
            return result_set([(column[0], kind_of([row[i] for row in rows])) for i, column in enumerate(cursor.description)], rows)
        return done(count=max(cursor.rowcount, 0))

    def probe(self, table):
        """SqlBulkCopy's look at the destination: @@trancount, its columns, their collations."""
        schema, _, name = self.translate(table).rpartition('.')
        columns = [(column, declared_kind(declared)) for column, declared in self.db.execute(
            'SELECT name, type FROM pragma_table_info(?, ?)', (name.strip('[]'), schema.strip('[]') or 'main'))]
        if not columns:
            raise LookupError("Invalid object name '%s'." % table)
        collations = [(i + 1, column, None, None) for i, (column, _) in enumerate(columns)]
        return (result_set([('', 'int')], [(int(self.db.in_transaction),)]) + result_set(columns, [])
                + result_set([('colid', 'int'), ('name', 'nvarchar'), ('tds_collation', 'varbinary'), ('collation_name', 'nvarchar')], collations))

    def bulk_load(self, data):
        """Reads the bulk-load message's COLMETADATA and ROW tokens and inserts the rows."""
        count, = struct.unpack_from('<H', data, 1)
        position, columns, rows = 3, [], []
        for _ in range(count):
            kind = data[position + 6]
            position += 8 if kind in (0x26, 0x6d) else 14 if 0xe7 == kind else 9
            length = 2 * data[position]
            columns.append((kind, data[position + 1:position + 1 + length].decode('utf-16le')))
            position += 1 + length
        while 0xd1 == data[position]:
            position += 1
            row = []
            for kind, _ in columns:
                if kind in (0x26, 0x6d):
                    length = data[position]
                    value = struct.unpack_from('<d' if 0x6d == kind else '<i' if 4 == length else '<q', data, position + 1) if length else (None,)
                    row.append(value[0])
                    position += 1 + length
                else:
                    length, = struct.unpack_from('<H', data, position)
                    value = None if 0xffff == length else data[position + 2:position + 2 + length]
                    row.append(value.decode('utf-16le') if value is not None and 0xe7 == kind else value)
                    position += 2 + (0 if value is None else length)
            rows.append(row)
        self.db.execute('SAVEPOINT bulk')
        try:
            self.db.executemany('INSERT INTO %s (%s) VALUES (%s)' % (self.bulk_table, ', '.join('[%s]' % name for _, name in columns),
                                                                   ', '.join('?' * len(columns))), rows)
        except Exception:
            self.db.execute('ROLLBACK TO bulk')
            raise
        finally:
            self.db.execute('RELEASE bulk')
        return done(count=len(rows))


if __name__ == '__main__':
    DATA, LOGIN, PASSWORD = sys.argv[2:5]
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Connection).serve_forever()

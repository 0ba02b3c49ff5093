# Stand-in for the customer's SQL Server holding the NEOE database, which can't be had here.
# A TDS listener on 127.0.0.1 that runs the SQL it receives on SQLite, with only what the service's
# System.Data.SqlClient sends: PRELOGIN, LOGIN7, SQL batches, sp_executesql with nvarchar parameters,
# and begin/commit/rollback. Python 3 standard library only.
#   python3 stubs/sql_server.py PORT DATABASE_FILE PASSWORD
# DATABASE_FILE is made from stubs/neoe.sql when it doesn't exist.
import os, socketserver, sqlite3, struct, sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def done(status=0, count=0):
    return b"\xfd" + struct.pack("<HHQ", status, 0, count)


def envchange(kind, new, old):
    body = bytes([kind, len(new)]) + new + bytes([len(old)]) + old
    return b"\xe3" + struct.pack("<H", len(body)) + body


def error(number, cls, message):
    body = struct.pack("<iBB", number, 1, cls) + us_varchar(message) + b_varchar("NEOE") + b_varchar("") + struct.pack("<i", 1)
    return b"\xaa" + struct.pack("<H", len(body)) + body


def result_set(cursor):
    columns = [c[0] for c in cursor.description]
    out = b"\x81" + struct.pack("<H", len(columns))
    for name in columns:
        out += struct.pack("<IH", 0, 1) + b"\xe7" + struct.pack("<H", 8000) + COLLATION + b_varchar(name)
    rows = cursor.fetchall()
    for row in rows:
        out += b"\xd1"
        for value in row:
            if value is None:
                out += b"\xff\xff"
            else:
                data = str(value).encode("utf-16-le")[:8000]
                out += struct.pack("<H", len(data)) + data
    return out, len(rows)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def nvarchar(self):
        max_length = self.unpack("<H")
        self.take(5)  # collation
        if max_length != 0xFFFF:
            length = self.unpack("<H")
            return None if length == 0xFFFF else self.take(length).decode("utf-16-le")
        if self.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
            return None
        chunks = []
        while True:
            length = self.unpack("<I")
            if length == 0:
                return b"".join(chunks).decode("utf-16-le")
            chunks.append(self.take(length))


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        kind, payload = None, b""
        while True:
            header = self.read(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            payload += self.read(length - 8)
            if status & 0x01:
                return kind, payload

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data):
        size = 4096 - 8
        for i in range(0, len(data), size):
            part = data[i:i + size]
            last = i + size >= len(data)
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        self.db = None
        while True:
            kind, payload = self.receive()
            if kind is None:
                break
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                if not self.login(payload):
                    break
            else:
                payload = payload[struct.unpack("<I", payload[:4])[0]:]  # ALL_HEADERS
                if kind == 0x01:
                    self.send(self.run(payload.decode("utf-16-le"), {}))
                elif kind == 0x03:
                    self.send(self.rpc(Reader(payload)))
                elif kind == 0x0E:
                    self.send(self.transaction(struct.unpack("<H", payload[:2])[0]))
        if self.db:
            self.db.close()

    def prelogin(self):
        options = [(0x00, bytes([9, 0, 0, 0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00")]
        offset, head, data = 5 * len(options) + 1, b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(data), len(value))
            data += value
        return head + b"\xff" + data

    def login(self, payload):
        offset, length = struct.unpack("<HH", payload[44:48])
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in payload[offset:offset + 2 * length])
        if password.decode("utf-16-le") != self.server.password:
            self.send(error(18456, 14, "Login failed for user.") + done(DONE_ERROR))
            return False
        self.db = sqlite3.connect(self.server.database, isolation_level=None)
        ack = b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("SQL stand-in") + bytes([9, 0, 0, 0])
        self.send(envchange(7, COLLATION, b"") + b"\xad" + struct.pack("<H", len(ack)) + ack + done())
        return True

    def rpc(self, reader):
        if reader.unpack("<H") == 0xFFFF:
            reader.take(2)  # procedure id: sp_executesql
        reader.take(2)  # option flags
        values = []
        while reader.pos < len(reader.data):
            name = reader.take(reader.unpack("<B") * 2).decode("utf-16-le")
            reader.take(2)  # status, type: nvarchar
            values.append((name, reader.nvarchar()))
        return self.run(values[0][1], {name[1:]: value for name, value in values[2:]})

    def run(self, sql, parameters):
        statement = ""
        try:
            for char in sql + ";":
                statement += char
                if char == ";" and sqlite3.complete_statement(statement):
                    cursor = self.db.execute(statement.rstrip(";"), parameters)
                    statement = ""
            if statement.strip():  # an incomplete statement: SQLite says what is wrong with it
                cursor = self.db.execute(statement[:-1], parameters)
            if cursor.description:
                rows, count = result_set(cursor)
                return rows + done(DONE_COUNT, count)
            if cursor.rowcount >= 0:
                return done(DONE_COUNT, cursor.rowcount)
            return done()
        except sqlite3.Error as e:
            return error(50000, 16, str(e)) + done(DONE_ERROR)

    def transaction(self, request):
        self.db.execute({5: "BEGIN", 7: "COMMIT", 8: "ROLLBACK"}[request])
        if request == 5:
            self.server.transactions += 1
            self.transaction_id = struct.pack("<Q", self.server.transactions)
            return envchange(8, self.transaction_id, b"") + done()
        return envchange(9 if request == 7 else 10, b"", self.transaction_id) + done()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Handler)
    server.database, server.password, server.transactions = sys.argv[2], sys.argv[3], 0
    if not os.path.exists(server.database):
        with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "neoe.sql")) as f:
            sqlite3.connect(server.database).executescript(f.read())
    server.serve_forever()

# Stand-in for the upgrade server (ServerApi.CertifyServerInfo) and for the ERP's assembly host (UADMIN2),
# which can't be had here. Python 3 standard library only; listens on 127.0.0.1.
#   python3 stubs/upgrade_server.py PORT FOLDER
# Serves the files under FOLDER/<upgradeModule>/<EXTENSION_NAME>/<MODULE_NAME>/<FILE_NAME>.
# Every request is printed as one line on standard output.
import json, os, sys, urllib.parse
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

COLUMNS = ["CUSTOMER_NAME", "EXTENSION_NAME", "MODULE_NAME", "FILE_NAME", "FILE_LAST_WRITE_TIME", "SORT_SEQ"]
TYPES = ["System.String"] * 5 + ["System.Int32"]


def upgrade_list(folder, upgrade_module, customer):
    rows, top = [], os.path.join(folder, upgrade_module)
    for extension in sorted(os.listdir(top)) if os.path.isdir(top) else []:
        for module in sorted(os.listdir(os.path.join(top, extension))):
            for seq, name in enumerate(sorted(os.listdir(os.path.join(top, extension, module))), 1):
                mtime = int(os.path.getmtime(os.path.join(top, extension, module, name)))
                stamp = datetime.fromtimestamp(mtime, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
                rows.append(dict(zip(COLUMNS, [customer, extension, module, name, stamp, seq])))
    return {"dataColumns": COLUMNS, "dataColumnType": TYPES, "dataTable": rows}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        print("GET " + self.path, flush=True)
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        path = url.path.rstrip("/")
        if path == "/api/UpgradeList":
            body = json.dumps(upgrade_list(self.server.folder, query["upgradeModule"], query["customerName"]))
            self.answer(200, body.encode(), "application/json")
        elif path == "/api/UpgradeFileDownload":
            file = os.path.join(self.server.folder, query["folderName"], query["extensionName"],
                                query["moduleName"], query["fileName"])
            if os.path.isfile(file):
                with open(file, "rb") as f:
                    self.answer(200, f.read(), "application/octet-stream")
            else:
                self.answer(404, b"not found", "text/plain")
        elif path == "/UADMIN2/UAsmRegProcess.aspx" and query.get("Type") == "UpgradeBrowser2":
            self.answer(200, b"OK", "text/plain")
        else:
            self.answer(404, b"not found", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("latin-1")
        print("POST " + self.path + " " + body, flush=True)
        if self.path.rstrip("/") == "/api/UpgradeFileComplete":
            self.answer(200, b"true", "text/plain")
        else:
            self.answer(404, b"not found", "text/plain")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.folder = sys.argv[2]
    server.serve_forever()

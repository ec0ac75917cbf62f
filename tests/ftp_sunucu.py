"""Test FTP/FTPS server on 127.0.0.1: python3 ftp_sunucu.py PORT ROOT [CERT_PEM USER PASSWORD]."""
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, root = int(sys.argv[1]), sys.argv[2]
yetki = DummyAuthorizer()
if len(sys.argv) > 3:
    handler = TLS_FTPHandler
    handler.certfile = sys.argv[3]
    handler.tls_control_required = handler.tls_data_required = True
    yetki.add_user(sys.argv[4], sys.argv[5], root, perm="elradfmwMT")
else:
    handler = FTPHandler
    yetki.add_anonymous(root, perm="elradfmwMT")
handler.authorizer = yetki
handler.passive_ports = range(30000, 30100)
FTPServer(("127.0.0.1", port), handler).serve_forever()

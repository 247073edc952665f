"""FTPS test server for the Quatezo tests (pyftpdlib with TLS, 127.0.0.1 only).

usage: ftps_server.py ROOT CERTFILE [--implicit] [--require-tls] [--client-ca CAFILE]
                      [--passive-ports P1,P2,...] [--no-mlst]
Prints "PORT <n>" once listening; user "test", password "secret".
"""
import sys
from OpenSSL import SSL
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, certfile = sys.argv[1], sys.argv[2]
args = sys.argv[3:]


class Handler(TLS_FTPHandler):
    """Adds CCC (clear command channel): both sides exchange close_notify, then plain text."""

    proto_cmds = TLS_FTPHandler.proto_cmds.copy()
    proto_cmds["CCC"] = dict(perm=None, auth=True, arg=False, help="Syntax: CCC (clear command channel).")

    def ftp_CCC(self, line):
        conn = self.socket
        if not isinstance(conn, SSL.Connection):
            self.respond("533 Command channel is not protected.")
            return
        self.respond("200 Command channel cleared.")
        conn.setblocking(True)
        conn.shutdown()
        try:
            conn.recv(1)
        except SSL.ZeroReturnError:
            pass
        plain = conn._socket
        plain.setblocking(False)
        self.socket = plain
        self._ssl_requested = self._ssl_established = False


class ImplicitTLSHandler(Handler):
    """TLS starts on connect; the welcome follows the handshake."""

    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        if not getattr(self, "_welcomed", False):
            self._welcomed = True
            Handler.handle(self)

    def ftp_AUTH(self, line):
        self.respond("503 Implicit TLS is already in use.")


handler = ImplicitTLSHandler if "--implicit" in args else Handler
context = SSL.Context(SSL.TLS_SERVER_METHOD)
context.use_certificate_chain_file(certfile)
context.use_privatekey_file(certfile)
if "--client-ca" in args:
    context.load_verify_locations(args[args.index("--client-ca") + 1])
    context.set_verify(SSL.VERIFY_PEER | SSL.VERIFY_FAIL_IF_NO_PEER_CERT, lambda *a: a[-1])
handler.ssl_context = context
handler.tls_control_required = "--require-tls" in args
handler.tls_data_required = "--require-tls" in args
authorizer = DummyAuthorizer()
authorizer.add_user("test", "secret", root, perm="elradfmwMT")
handler.authorizer = authorizer
if "--passive-ports" in args:
    handler.passive_ports = [int(p) for p in args[args.index("--passive-ports") + 1].split(",")]
if "--no-mlst" in args:
    for command in ("MLST", "MLSD"):
        del handler.proto_cmds[command]
server = FTPServer(("127.0.0.1", 0), handler)
print("PORT %d" % server.address[1], flush=True)
server.serve_forever()

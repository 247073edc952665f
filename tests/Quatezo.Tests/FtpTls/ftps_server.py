"""FTPS test server for the Quatezo tests (pyftpdlib with TLS, 127.0.0.1 only).

usage: ftps_server.py ROOT CERTFILE [--implicit] [--require-tls] [--client-ca CAFILE]
Prints "PORT <n>" once listening; user "test", password "secret".
"""
import sys
from OpenSSL import SSL
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, certfile = sys.argv[1], sys.argv[2]
args = sys.argv[3:]


class ImplicitTLSHandler(TLS_FTPHandler):
    """TLS starts on connect; the welcome follows the handshake."""

    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        if not getattr(self, "_welcomed", False):
            self._welcomed = True
            TLS_FTPHandler.handle(self)

    def ftp_AUTH(self, line):
        self.respond("503 Implicit TLS is already in use.")


handler = ImplicitTLSHandler if "--implicit" in args else TLS_FTPHandler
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
handler.passive_ports = None
server = FTPServer(("127.0.0.1", 0), handler)
print("PORT %d" % server.address[1], flush=True)
server.serve_forever()

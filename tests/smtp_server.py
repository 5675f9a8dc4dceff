#!/usr/bin/env python3
"""SMTP server on 127.0.0.1 for QuickMailer's tests (aiosmtpd): smtp_server.py PORT MODE FOLDER,
MODE plain, starttls or ssl, with a self-signed certificate and the login user/secret. Each message
is saved in FOLDER as N.eml, after a line that tells whether TLS and AUTH were used and whether the
password stood among a running process's arguments."""
import glob
import os
import ssl
import subprocess
import sys

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

port, mode, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3]
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=localhost",
                "-keyout", key, "-out", cert], check=True, capture_output=True)
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(cert, key)


def listed():
    found = False
    for path in glob.glob("/proc/[0-9]*/cmdline"):
        try:
            with open(path, "rb") as f:
                found |= b"secret" in f.read().split(b"\0")
        except OSError:
            pass
    return found


class Handler:
    count = 0

    async def handle_DATA(self, server, session, envelope):
        Handler.count += 1
        with open(os.path.join(folder, "%d.eml" % Handler.count), "wb") as f:
            f.write(b"X-Test: tls=%s auth=%s listed=%s\r\n" % (str(session.ssl is not None).encode(), str(bool(session.authenticated)).encode(),
                                                                str(listed()).encode()))
            f.write(envelope.original_content)
        return "250 OK"


def authenticate(server, session, envelope, mechanism, auth_data):
    # handled=False: a failed login gets aiosmtpd's 535 answer.
    return AuthResult(success=isinstance(auth_data, LoginPassword) and auth_data.login == b"user" and auth_data.password == b"secret",
                      handled=False)


options = dict(hostname="127.0.0.1", port=port, authenticator=authenticate, auth_require_tls=False)
if mode == "ssl":
    options["ssl_context"] = context
elif mode == "starttls":
    options["tls_context"] = context
controller = Controller(Handler(), **options)
controller.start()
print("ready", flush=True)
sys.stdin.read()
controller.stop()

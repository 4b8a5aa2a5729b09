#!/usr/bin/python3
"""Stand-in mail server for the pick list robot's report mail.

Receives mail on a loopback port with STARTTLS and AUTH (one user and password) and keeps each
message in a Maildir. Run it with Debian's python3 and python3-aiosmtpd:
    /usr/bin/python3 stubs/mail/mailserver.py --port 2525 --maildir /tmp/robotmail --user robot --password secret
The TLS key and certificate are made with openssl in --certdir when missing. Prints "ready" when it listens.
"""
import argparse
import os
import ssl
import subprocess
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=2525)
    parser.add_argument("--maildir", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--certdir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "tls"))
    args = parser.parse_args()

    key, cert = os.path.join(args.certdir, "key.pem"), os.path.join(args.certdir, "cert.pem")
    if not os.path.exists(cert):
        os.makedirs(args.certdir, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                        "-days", "365", "-subj", "/CN=localhost",
                        "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1"], check=True, capture_output=True)

    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.set_ciphers("DEFAULT:@SECLEVEL=0")
    context.minimum_version = ssl.TLSVersion.TLSv1
    context.load_cert_chain(cert, key)

    def authenticator(server, session, envelope, mechanism, auth_data):
        return AuthResult(success=auth_data.login == args.user.encode() and auth_data.password == args.password.encode())

    controller = Controller(Mailbox(args.maildir), hostname="127.0.0.1", port=args.port, tls_context=context,
                            require_starttls=True, authenticator=authenticator, auth_require_tls=True)
    controller.start()
    print("ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()

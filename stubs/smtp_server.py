#!/usr/bin/python3
"""Stand-in for Gmail's submission server, smtp.gmail.com port 587.

Debian's python3-aiosmtpd on this machine: STARTTLS with the certificate it is given, AUTH that
accepts only the account and app password it was started with, and every message it receives
written as an .eml file into a folder. start.sh runs it.
"""
import argparse
import pathlib
import signal
import ssl
import time
import uuid

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class SaveToFolder:
    def __init__(self, folder):
        self.folder = folder

    async def handle_DATA(self, server, session, envelope):
        name = time.strftime("%Y%m%d-%H%M%S-") + uuid.uuid4().hex[:8] + ".eml"
        (self.folder / name).write_bytes(envelope.original_content or envelope.content)
        return "250 2.0.0 OK " + name


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=587)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--mail-folder", required=True)
    options = parser.parse_args()

    folder = pathlib.Path(options.mail_folder)
    folder.mkdir(parents=True, exist_ok=True)
    tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    tls.load_cert_chain(options.cert, options.key)
    # OpenSSL's default security level refuses the signature algorithms Mono's TLS client offers.
    tls.set_ciphers("DEFAULT:@SECLEVEL=0")

    def authenticate(server, session, envelope, mechanism, auth_data):
        accepted = (isinstance(auth_data, LoginPassword)
                    and auth_data.login.decode() == options.user
                    and auth_data.password.decode() == options.password)
        return AuthResult(success=accepted, handled=False)

    controller = Controller(SaveToFolder(folder), hostname=options.host, port=options.port,
                            server_hostname="smtp.gmail.com", tls_context=tls, require_starttls=True,
                            authenticator=authenticate, auth_required=True, auth_require_tls=True)
    controller.start()
    print(f"SMTP stand-in on {options.host}:{options.port}, mail to {folder}", flush=True)
    signal.pause()


if __name__ == "__main__":
    main()

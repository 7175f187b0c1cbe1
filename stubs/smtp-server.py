#!/usr/bin/env python3
"""Stand-in for the mail server VellaVia sends through (Mailer, 003_VellaVia/src/Mailer.cs), which always logs in.

On 127.0.0.1, it takes a login only with the user and password given here and refuses any other (535), and
writes each mail it is given, as received (with its attachments), as a .eml file into FOLDER. It offers no
TLS, so leave Settings -> Email's SSL/TLS unticked. Debian's python3-aiosmtpd does the SMTP work; run it with
Debian's Python, which has that package.

Run:  /usr/bin/python3 stubs/smtp-server.py 2525 USER PASSWORD FOLDER
then set Settings -> Email to server 127.0.0.1, port 2525, that user and password.
"""
import logging
import os
import sys
import threading
import warnings
from datetime import datetime

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class Handler:
    def __init__(self, folder):
        self.folder = folder

    async def handle_DATA(self, server, session, envelope):
        name = datetime.now().strftime("%Y%m%d-%H%M%S-%f") + ".eml"
        with open(os.path.join(self.folder, name), "wb") as f:
            f.write(envelope.original_content)
        print("Mail from", envelope.mail_from, "to", ", ".join(envelope.rcpt_tos), "->", name, flush=True)
        return "250 Message accepted for delivery"


def main():
    if len(sys.argv) != 5:
        sys.exit("usage: smtp-server.py PORT USER PASSWORD FOLDER")
    port, user, password, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(folder, exist_ok=True)
    warnings.simplefilter("ignore")                            # aiosmtpd's warnings about login without TLS, meant here
    logging.getLogger("mail.log").setLevel(logging.ERROR)

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = isinstance(auth_data, LoginPassword) and auth_data.login == user.encode() and auth_data.password == password.encode()
        print("Login", "accepted" if ok else "refused", "(" + mechanism + ")", flush=True)
        return AuthResult(success=ok, handled=False)

    controller = Controller(Handler(folder), hostname="127.0.0.1", port=port, authenticator=authenticator,
                            auth_required=True, auth_require_tls=False)
    controller.start()
    print(f"SMTP stand-in on 127.0.0.1:{port}, writing mail into {folder}", flush=True)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        controller.stop()


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
"""SMTP servers of the tests (Debian's aiosmtpd), on 127.0.0.1; the messages go to a Maildir.
Port 25 takes mail as it comes. Port 587 asks for STARTTLS with the certificate given (TLS 1.0 let
in: Mono's SmtpClient offers no newer version) and, once in TLS, for a login with the password given.
Usage: python3 servidor_smtp.py MAILDIR CERTIFICATE KEY PASSWORD"""
import asyncio
import ssl
import sys

from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult


def autenticar(servidor, sessao, envelope, mecanismo, dados):
    return AuthResult(success=dados.password == senha.encode())


async def atender():
    laco = asyncio.get_running_loop()
    await laco.create_server(lambda: SMTP(Mailbox(caixa)), '127.0.0.1', 25)
    await laco.create_server(lambda: SMTP(Mailbox(caixa), tls_context=contexto, require_starttls=True, authenticator=autenticar, timeout=10), '127.0.0.1', 587)
    await asyncio.Future()


if __name__ == '__main__':
    caixa, certificado, chave, senha = sys.argv[1:5]
    contexto = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    contexto.minimum_version = ssl.TLSVersion.TLSv1
    contexto.set_ciphers('DEFAULT:@SECLEVEL=0')
    contexto.load_cert_chain(certificado, chave)
    asyncio.run(atender())

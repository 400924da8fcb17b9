#!/bin/bash
# Builds everything, starts what the tests use (Xvfb, the SMTP server, the SQL Server stand-in)
# and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Projeto.slnx
tmp=$(mktemp -d)
pids=()
trap 'kill ${pids[@]} 2>/dev/null; rm -rf "$tmp"' EXIT
Xvfb :91 -screen 0 1024x768x24 -nolisten tcp & pids+=($!)
export DISPLAY=:91
mkdir -p "$tmp"/caixa/{tmp,new,cur}
for porta in 25 587; do
    /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$porta -c aiosmtpd.handlers.Mailbox "$tmp/caixa" & pids+=($!)
done
# ContatoEMailEnviar names its SMTP host: point that name at this machine
grep -q ' mail.garvetra.example' /etc/hosts || echo '127.0.0.1 mail.garvetra.example' >> /etc/hosts
dotnet stubs/SqlServidor/bin/Debug/net10.0/SqlServidor.dll 1433 "$tmp/bancos" & pids+=($!)
export TESTE_CAIXA_POSTAL="$tmp/caixa"
sleep 3
dotnet test Projeto.slnx --no-build

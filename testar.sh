#!/bin/bash
# Builds everything, starts what the tests use (Xvfb, the SMTP servers, the SQL Server stand-in)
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
# the certificate of the SMTP and update servers; Mono trusts it from the user store under XDG_CONFIG_HOME
openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 2 -subj /CN=mail.garvetra.example \
    -addext subjectAltName=DNS:mail.garvetra.example,DNS:www.updates.example -keyout "$tmp/chave.pem" -out "$tmp/certificado.pem" 2>/dev/null
export XDG_CONFIG_HOME="$tmp/config" TESTE_CERTIFICADO="$tmp/certificado.pem" TESTE_CHAVE="$tmp/chave.pem"
cert-sync --quiet --user "$tmp/certificado.pem"
mkdir -p "$tmp"/caixa/{tmp,new,cur}
# the password is the ContatoEMailSenha of testes/App.config
/usr/bin/python3 testes/servidor_smtp.py "$tmp/caixa" "$tmp/certificado.pem" "$tmp/chave.pem" senha-de-teste & pids+=($!)
# ContatoEMailEnviar names its SMTP host: point that name at this machine
grep -q ' mail.garvetra.example' /etc/hosts || echo '127.0.0.1 mail.garvetra.example' >> /etc/hosts
dotnet stubs/SqlServidor/bin/Debug/net10.0/SqlServidor.dll 1433 "$tmp/bancos" & pids+=($!)
export TESTE_CAIXA_POSTAL="$tmp/caixa"
sleep 3
dotnet test Projeto.slnx --no-build

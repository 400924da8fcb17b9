#!/bin/bash
# Starts the example from its install folder as Instalacao names it: "$SYSTEMDRIVE\Vipsoft\Exemplo".
# Under Mono that folder's path must be, as text, that name (backslashes included, so it is one
# folder beside $SYSTEMDRIVE), its files named as the program asks for them ("recursos\pagina.html"),
# and MONO_IOMAP unset (it would rewrite the program's own path with slashes): then Instalar takes
# the update path and the main form is shown. Mono starts the downloaded copy by its path written
# with slashes, which the link "$SYSTEMDRIVE/Vipsoft/Exemplo/Download" leads to the download folder.
set -e
origem="$(cd "$(dirname "$0")" && pwd)/bin/Debug/net48"
export SYSTEMDRIVE="${SYSTEMDRIVE:-/tmp/exemplo}"
pasta="$SYSTEMDRIVE\\Vipsoft\\Exemplo"
mkdir -p "$pasta" "$SYSTEMDRIVE/Vipsoft/Exemplo"
ln -sfn "$pasta\\Download" "$SYSTEMDRIVE/Vipsoft/Exemplo/Download"
for arquivo in "$origem"/*; do [ -f "$arquivo" ] && cp "$arquivo" "$pasta/"; done
for arquivo in "$origem"/recursos/*; do cp "$arquivo" "$pasta/recursos\\$(basename "$arquivo")"; done
unset MONO_IOMAP
exec mono "$pasta/exemplo.exe"

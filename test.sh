#!/bin/bash
# Instal·la el que necessiten els tests (ffmpeg de Debian, paquets npm de stubs/), compila i executa tots els tests.
set -e
cd "$(dirname "$0")"
if ! command -v ffmpeg > /dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ffmpeg sqlite3 > /dev/null
fi
npm --prefix stubs ci --no-audit --no-fund
dotnet test tests/ODB.Tests

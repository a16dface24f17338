#!/bin/bash
# Arrenca ODB amb els substituts de stubs/: SQL Server (TDS sobre SQLite), PLC (OPC UA i TCP), Axxon i Azurite.
# Carpeta de treball: run/ (ODB.xml, L10n.csv, logs/, odb.db, videos/). Ctrl+C atura ODB i els substituts.
set -e
cd "$(dirname "$0")"
if ! command -v ffmpeg > /dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ffmpeg sqlite3 > /dev/null
fi
[ -d stubs/node_modules ] || npm --prefix stubs ci --no-audit --no-fund
dotnet build src/ODB.csproj -v q -nologo
dotnet build stubs/SqlServer/SqlServer.csproj -v q -nologo
mkdir -p run/logs run/azurite run/videos/axxon run/videos/desti run/videos/temporal
cp -n src/ODB.xml src/L10n.csv run/
export PATH="$PWD/stubs:$PATH"   # ffmpeg.exe

trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port 14330 --db run/odb.db --schema src/ODB.sql > run/logs/sqlserver.log 2>&1 &
node stubs/plc/plc.js --config run/ODB.xml --cmd-port 4850 > run/logs/plc.log 2>&1 &
node stubs/axxon/axxon.js --port 8088 --root run/videos/axxon --user odb --password odb > run/logs/axxon.log 2>&1 &
stubs/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location run/azurite --silent \
    --skipApiVersionCheck --disableTelemetry > run/logs/azurite.log 2>&1 &
sleep 3
cd run
dotnet ../src/bin/Debug/net10.0/ODB.dll

#!/bin/sh
# Starts the broadcast server stand-in on 127.0.0.1:$PORT (default 7001) with the sample data,
# then BroadcastCli (with its arguments) from its build folder, where etc/field_map.txt is,
# with the native stand-ins on LD_LIBRARY_PATH; the server stops when BroadcastCli ends.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-7001}
make -s -C "$here"
dotnet build -v q -nologo "$here/../002_BroadcastCli/BroadcastCli.csproj" >/dev/null
python3 "$here/broadcast_server.py" --port "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT INT TERM
until python3 -c "import socket; socket.create_connection(('127.0.0.1', $port)).close()" 2>/dev/null; do sleep 0.1; done
cd "$here/../002_BroadcastCli/bin/Debug/net10.0"
LD_LIBRARY_PATH="$here/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" dotnet BroadcastCli.dll "$@"

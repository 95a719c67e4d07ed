#!/usr/bin/env bash
# Starts the client the way a user would, on the display in $DISPLAY: the stand-in account server
# on 127.0.0.1 and 127.0.0.2 first, the client from its own output folder, and the server is
# stopped when the client ends. Run stubs/setup.sh once before.
set -uo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
export ALWAYSHOME_SERVER_IPS=${ALWAYSHOME_SERVER_IPS:-127.0.0.1,127.0.0.2}
export ALWAYSHOME_HOST=${ALWAYSHOME_HOST:-127.0.0.1}
export MONO_IOMAP=all
export PATH="$top/stubs/bin:$PATH"
export LD_PRELOAD="$top/stubs/shell/libshell.so"

dotnet "$top/stubs/server/bin/AccountServer.dll" --ips "$ALWAYSHOME_SERVER_IPS" --certificate "$top/stubs/server/bin/AlwaysHome.pfx" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 2
cd "$top/bin" && ./AlwaysHome AlwaysHome.exe

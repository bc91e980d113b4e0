#!/usr/bin/env bash
# Starts Gamers Translate with this machine's stand-ins: the Fennovex stand-in server on
# 127.0.0.1 (port FENNOVEX_STANDIN_PORT, default 5080), FENNOVEX_BASE_URL pointed at it and the
# browser stand-in (xdg-open) first on PATH.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${FENNOVEX_STANDIN_PORT:-5080}"

dotnet build "$here/FennovexStandIn" --nologo -v quiet >&2
dotnet build "$here/../Translumo.App" --nologo -v quiet >&2
dotnet run --no-build --project "$here/FennovexStandIn" -- "http://127.0.0.1:$port" >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until curl --silent --noproxy '*' --output /dev/null "http://127.0.0.1:$port/account"; do
    sleep 0.2
done

PATH="$here:$PATH" FENNOVEX_BASE_URL="http://127.0.0.1:$port" \
    dotnet run --no-build --project "$here/../Translumo.App"

#!/usr/bin/env bash
# Starts the saber stand-in, the firmware package server and the UI host, then prints the URL.
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d /tmp/brateto.XXXXXX)
export SERIAL_PORTS="$work/saber"
export BRATETO_FIRMWARE_API="http://127.0.0.1:5081/api/"

dotnet build stubs/Host -v quiet -nologo -clp:ErrorsOnly
python3 stubs/saber/saber.py --link "$SERIAL_PORTS" --card "$work/card" &
saber=$!
python3 stubs/firmware/server.py --port 5081 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT

echo "Saber stand-in: pid $saber on $SERIAL_PORTS (kill it to unplug the saber; card in $work/card)"
echo "BRATETO configurator: http://127.0.0.1:5080"
dotnet run --no-build --project stubs/Host

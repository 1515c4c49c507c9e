#!/usr/bin/env bash
# Starts PrintRelay here with its stand-ins: the CUPS printer, the Run key of Mono's registry,
# the relay server stub on https://127.0.0.1 (each IMAGE given becomes a job) and explorer.exe on PATH.
# Usage: bash stubs/start.sh [IMAGE...]   (needs an X display in DISPLAY)
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
app=$root/src/bin/Debug/net48/PrintRelay.exe
stub=$root/stubs/RelayStub/bin/Debug/net48/RelayStub.exe
[ -f "$app" ] || dotnet build "$root/src"
[ -f "$stub" ] || dotnet build "$root/stubs/RelayStub"

bash "$root/stubs/printer.sh"
bash "$root/stubs/tls.sh"
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run

port=${RELAY_PORT:-8765}
key=pr_$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')
mono "$stub" "$port" "$key" "$@" &
relay=$!
trap 'kill $relay 2>/dev/null || true' EXIT
sleep 1
echo "伺服器: https://127.0.0.1:$port"
echo "列印端金鑰: $key"

PATH="$root/stubs:$PATH" mono "$app"

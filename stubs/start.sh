#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the stand-in server on 127.0.0.1:8765 with the account
# demo / demo-password and one release (1.1.0), then the launcher; the server stops when it closes.
# Its sessions and device bindings stay in stubs/AuthServer/bin/state.json.
set -eu
cd "$(dirname "$0")/.."
bash stubs/setup.sh
dotnet build -v q src >/dev/null
dotnet build -v q stubs/AuthServer >/dev/null
releases=$(mktemp -d)
cp src/bin/Debug/net48/Launcher.exe "$releases/1.1.0.exe"
log=$(mktemp)
mono stubs/AuthServer/bin/Debug/net48/AuthServer.exe 8765 "$releases" stubs/AuthServer/bin/state.json "demo:demo-password::Welcome to the stand-in server." >"$log" &
server=$!
trap 'kill $server; rm -rf "$releases" "$log"' EXIT
# The launcher checks for updates at once, so it starts once the server listens.
until grep -q listening "$log"; do kill -0 $server; sleep 0.2; done
cat "$log"
export PLUM_AUTH_ORIGIN=http://127.0.0.1:8765/ PLUM_AUTH_ALLOW_LOOPBACK_HTTP=1
if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/Launcher.exe; else xvfb-run -a mono src/bin/Debug/net48/Launcher.exe; fi

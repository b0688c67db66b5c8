#!/usr/bin/env bash
# Starts the client: builds it, starts the server stand-in on this machine (folder farm/, or $FARM_DIR),
# and runs TelteBex.exe under Xvfb with out/ (cmd.exe, 7z.exe) first on PATH.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelteBex.slnx -nologo -v q
mono out/FarmServer.exe 18080 "${FARM_DIR:-farm}" &
server=$!
trap 'kill $server' EXIT
PATH="$PWD/out:$PATH" xvfb-run -a mono out/TelteBex.exe

#!/usr/bin/env bash
# Starts the client: builds it, starts the server stand-in on this machine (folder farm/, or $FARM_DIR),
# and runs TelteBex.exe in out/ under Xvfb, with out/ (cmd.exe, ReadSoftWare) first on PATH.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TelteBex.slnx -nologo -v q
mono out/FarmServer.exe 18080 "${FARM_DIR:-farm}" &
server=$!
trap 'kill $server' EXIT
cd out
PATH="$PWD:$PATH" xvfb-run -a mono TelteBex.exe

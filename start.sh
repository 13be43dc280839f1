#!/usr/bin/env bash
# Starts the launcher with its stand-ins, passing on its arguments: none, --configure, belvetra://community or a belvetra://join?… link.
set -euo pipefail
cd "$(dirname "$(readlink -f "$0")")"
stubs/setup.sh
dotnet build src -c Release -nologo -v q
# The launcher deploys itself and restarts the deployed copy; wait for it so that xvfb-run keeps the display.
run='mono src/bin/Release/net48/Belvetra.Launcher.exe "$@"; sleep 2; while pgrep -f "[B]elvetra/Launcher/Belvetra.Launcher.exe" >/dev/null; do sleep 1; done'
if [ -n "${DISPLAY:-}" ]; then bash -c "$run" start "$@"; else xvfb-run -a bash -c "$run" start "$@"; fi

#!/usr/bin/env bash
# Start command off Windows: sets up the host, builds, gives the program a display with a system tray
# (Xvfb and trayer) when there is none, and runs EvvaNo.exe under Mono.
set -e
cd "$(dirname "$0")/.."
bash stubs/host.sh
dotnet build src/EvvaNo.csproj
if [ -z "${DISPLAY:-}" ]; then
    trap 'kill $(jobs -p) 2>/dev/null' EXIT
    export DISPLAY=:65
    Xvfb "$DISPLAY" -screen 0 1024x768x24 -nolisten tcp &
    for i in $(seq 50); do [ -S /tmp/.X11-unix/X65 ] && break; sleep 0.2; done
    trayer --edge top --align right --widthtype request --height 24 &
fi
mono src/bin/Debug/net48/EvvaNo.exe

#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono, with a display (Xvfb when
# DISPLAY is unset) and the MQTT broker on 127.0.0.1:1883 (started when nothing listens there).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/Display.Tests.csproj
cc -shared -fPIC -o stubs/portaserial.so stubs/portaserial.c -ldl

# what this script starts, to stop when it ends
iniciados=()
trap 'kill "${iniciados[@]}" 2> /dev/null || true' EXIT

if ! (echo > /dev/tcp/127.0.0.1/1883) 2>/dev/null; then
    mosquitto &
    iniciados+=($!)
    for _ in $(seq 50); do
        (echo > /dev/tcp/127.0.0.1/1883) 2>/dev/null && break
        sleep 0.1
    done
fi

if [ -z "${DISPLAY:-}" ]; then
    # Xvfb writes the number of the display it took once it accepts clients
    tela=$(mktemp)
    Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp 3> "$tela" 2> /dev/null &
    iniciados+=($!)
    for _ in $(seq 100); do
        [ -s "$tela" ] && break
        sleep 0.1
    done
    export DISPLAY=":$(cat "$tela")"
fi

cd tests/bin/Debug/net48
LD_PRELOAD="$OLDPWD/stubs/portaserial.so" mono \
    "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    Display.Tests.dll -noshadow

#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono, with a display (Xvfb when
# DISPLAY is unset) and the MQTT broker on 127.0.0.1:1883 (started when nothing listens there).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/Display.Tests.csproj
cc -shared -fPIC -o stubs/portaserial.so stubs/portaserial.c -ldl

if ! (echo > /dev/tcp/127.0.0.1/1883) 2>/dev/null; then
    mosquitto &
    broker=$!
    trap 'kill $broker' EXIT
    for _ in $(seq 50); do
        (echo > /dev/tcp/127.0.0.1/1883) 2>/dev/null && break
        sleep 0.1
    done
fi

tela=()
[ -n "${DISPLAY:-}" ] || tela=(xvfb-run -a -s "-screen 0 1024x768x24")

cd tests/bin/Debug/net48
LD_PRELOAD="$OLDPWD/stubs/portaserial.so" "${tela[@]}" mono \
    "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    Display.Tests.dll -noshadow

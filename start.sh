#!/usr/bin/env bash
# Builds the program and starts it from its output folder, where appAlbetor.xml and log.txt are.
# stubs/portaserial.so lets Mono open the pseudo-terminal of stubs/indicador.py as a serial port.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Display.csproj
cc -shared -fPIC -o stubs/portaserial.so stubs/portaserial.c -ldl

cd bin/Debug/net48
LD_PRELOAD="$OLDPWD/stubs/portaserial.so" exec mono Display.exe

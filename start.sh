#!/usr/bin/env bash
# Builds Game Auto and starts it under Mono on the current X display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/GameAuto.csproj -v q -nologo
exec mono src/bin/Debug/net48/GameAuto.exe "$@"

#!/usr/bin/env bash
# Starts Game Auto with its stand-ins on the current X display: the service stand-in as its
# licence and calibration library service on https://localhost:7443 (stopped again when Game Auto
# exits), the stand-in game (unless it already runs), and stubs/bin, the browser's stand-in, first
# on PATH. Game Auto is built with the native user32/iphlpapi stand-ins beside it.
set -euo pipefail
cd "$(dirname "$0")"
port=7443
if [ ! -f .certs/localhost.crt ]; then
    mkdir -p .certs
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 365 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout .certs/localhost.key -out .certs/localhost.crt 2> /dev/null
fi
# Mono reads its own certificate store, not the system's.
cert-sync --user .certs/localhost.crt > /dev/null
dotnet build stubs/ServiceStandIn -v q -nologo
dotnet stubs/ServiceStandIn/bin/Debug/net10.0/ServiceStandIn.dll \
    --port "$port" --cert .certs/localhost.crt --key .certs/localhost.key &
service=$!
trap 'kill "$service" 2> /dev/null' EXIT
# See stubs/bin/xdg-open: the address SystemExternalActivationPageLauncher opens, as a path.
mkdir -p "stubs/bin/https:/product-site.example"
ln -sf ../../xdg-open "stubs/bin/https:/product-site.example/activate"
dotnet build src/GameAuto.csproj -v q -nologo -p:GameAutoActivationBaseUrl=https://localhost:$port
dotnet build stubs/StandInGame/StandInGame.csproj -v q -nologo
game=stubs/StandInGame/bin/Debug/net48
if ! { [ -f "$game/game.pid" ] && kill -0 "$(cat "$game/game.pid")" 2>/dev/null; }; then
    # Run through a copy of the Mono runtime named after the game, so the process list shows it so.
    cp "$(command -v mono)" "$game/StandInGame"
    "$game/StandInGame" "$game/StandInGame.exe" --server "localhost:$port" > "$game/game.log" 2>&1 &
    echo $! > "$game/game.pid"
    echo "StandInGame started (pid $!); its input log: $game/game.log"
    for _ in $(seq 50); do grep -q started "$game/game.log" && break; sleep 0.2; done
fi
PATH="$PWD/stubs/bin:$PATH" mono src/bin/Debug/net48/GameAuto.exe "$@"

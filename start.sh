#!/usr/bin/env bash
# Builds Game Auto (with the native user32/iphlpapi stand-ins) and the stand-in game, starts the
# game unless it already runs, then Game Auto, on the current X display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/GameAuto.csproj -v q -nologo
dotnet build stubs/StandInGame/StandInGame.csproj -v q -nologo
game=stubs/StandInGame/bin/Debug/net48
if ! { [ -f "$game/game.pid" ] && kill -0 "$(cat "$game/game.pid")" 2>/dev/null; }; then
  # Run through a copy of the Mono runtime named after the game, so the process list shows it so.
  cp "$(command -v mono)" "$game/StandInGame"
  "$game/StandInGame" "$game/StandInGame.exe" > "$game/game.log" 2>&1 &
  echo $! > "$game/game.pid"
  echo "StandInGame started (pid $!); its input log: $game/game.log"
  for _ in $(seq 50); do grep -q started "$game/game.log" && break; sleep 0.2; done
fi
exec mono src/bin/Debug/net48/GameAuto.exe "$@"

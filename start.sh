#!/usr/bin/env bash
# Builds Game Auto and starts it under Mono on the current X display, with the service stand-in
# as its licence service on https://localhost:7443 (stopped again when Game Auto exits) and
# stubs/bin, the browser's stand-in, first on PATH.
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
PATH="$PWD/stubs/bin:$PATH" mono src/bin/Debug/net48/GameAuto.exe "$@"

#!/usr/bin/env bash
# Starts the program together with the stand-in sign-in provider (stubs/AuthProvider) on this
# machine. The provider approves every sign-in; PELRIZA_AUTH_BROWSER (default: curl following the
# redirect) stands for the browser that opens the sign-in page.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PELRIZA_STUB_AUTH_PORT:-5151}
dotnet build stubs/AuthProvider/AuthProvider.csproj -nologo -v q >/dev/null
dotnet stubs/AuthProvider/bin/Debug/net10.0/AuthProvider.dll "$port" &
provider=$!
trap 'kill $provider 2>/dev/null' EXIT
export PELRIZA_AUTH_AUTHORITY=${PELRIZA_AUTH_AUTHORITY:-http://127.0.0.1:$port}
export PELRIZA_AUTH_CLIENT_ID=${PELRIZA_AUTH_CLIENT_ID:-pelriza}
export PELRIZA_AUTH_BROWSER=${PELRIZA_AUTH_BROWSER:-curl -s -L -o /dev/null}
dotnet run --project src/PelriZa.App/PelriZa.App.csproj

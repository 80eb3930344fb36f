#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono with a virtual display when none is set.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/PrileRix.Tests.csproj -nologo -v q
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe | head -1)"
export APPDATA="$(mktemp -d)"
# The local hosts (hosts/start.sh) stand in for every server: DNS, the Microsoft sign-in and the browser.
export PRILERIX_DNS="${PRILERIX_DNS:-127.0.0.1}" PRILERIX_LOGIN_MS="${PRILERIX_LOGIN_MS:-http://127.0.0.1:8765}"
export PATH="$PWD/stubs/bin:$PATH" PRILERIX_BROWSER_LOG="$APPDATA/browser.log"
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/bin/Debug/net48/PrileRix.Tests.dll "$@"
fi
exec mono "$runner" tests/bin/Debug/net48/PrileRix.Tests.dll "$@"

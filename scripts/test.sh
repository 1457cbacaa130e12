#!/usr/bin/env bash
# Builds everything for Windows (build-win.sh) and runs tests/PPTBridge.Tests under Xvfb against the Wine build.
# Extra arguments go to dotnet test (e.g. --filter Name~Ping).
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
"$root/scripts/build-win.sh"
base="${PPTBRIDGE_OUT:-$root/.out}"
export PPTBRIDGE_WIN_DIR="$base/win" WINEPREFIX="$base/wineprefix" WINEDEBUG=-all
wineserver="$(command -v wineserver || echo /usr/lib/wine/wineserver)"
trap '"$wineserver" -k 2>/dev/null || true' EXIT
xvfb-run -a dotnet test "$root/tests/PPTBridge.Tests" "$@"

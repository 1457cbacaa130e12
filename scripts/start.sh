#!/usr/bin/env bash
# Starts the bridge the way its host does, under Wine and Xvfb: JSON-RPC lines typed here go to the bridge
# (start with hello), its lines come back here. Ctrl-D ends it. Extra arguments go to Host.exe (e.g. --pipe NAME).
# A terminal is not handed to Wine, stdin and stdout pass through cat: on a terminal Wine puts its own console in
# between (Enter is then \r, EOF is Ctrl-Z, long lines are wrapped at 80 columns); through pipes the lines pass
# unchanged and Ctrl-D is EOF.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
[ -f "$root/.out/win/Host.exe" ] || "$root/scripts/build-win.sh"
export WINEPREFIX="$root/.out/wineprefix" WINEDEBUG=-all
wine="$(command -v wine64 || echo /usr/lib/wine/wine64)"
wineserver="$(command -v wineserver || echo /usr/lib/wine/wineserver)"
feeder=
if [ -t 0 ]; then exec < <(exec cat); feeder=$!; fi
trap '[ -z "$feeder" ] || kill "$feeder" 2>/dev/null; "$wineserver" -k 2>/dev/null || true' EXIT
xvfb-run -a "$wine" "$root/.out/win/Host.exe" "$@" | cat

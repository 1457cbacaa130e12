#!/usr/bin/env bash
# Publishes the bridge, the host stand-in and the PowerPoint stand-in for Windows into .out/win/ and prepares the
# Wine prefix .out/wineprefix/ with POWERPNT.exe registered as the COM server of ProgID PowerPoint.Application.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
case "$(uname -m)" in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
base="${PPTBRIDGE_OUT:-$root/.out}"   # another folder keeps a second build apart
out="$base/win"
export WINEPREFIX="$base/wineprefix" WINEDEBUG=-all
wine="$(command -v wine64 || echo /usr/lib/wine/wine64)"
wineserver="$(command -v wineserver || echo /usr/lib/wine/wineserver)"

# One runtime for all three, so the shared runtime files they drop into .out/win/ are identical.
for project in src/PPTBridge.csproj stubs/Host/Host.csproj stubs/PowerPoint/POWERPNT.csproj; do
  dotnet publish "$root/$project" -c Release -r "$rid" --self-contained -o "$out" -nologo -v quiet
done

clsid="$(grep -ho 'Clsid *=[^"]*"[0-9A-Fa-f-]\{36\}"' "$root"/stubs/PowerPoint/*.cs | head -1 | grep -o '[0-9A-Fa-f-]\{36\}' || true)"
[ -n "$clsid" ] || { echo "build-win.sh: no Clsid = \"...\" constant in stubs/PowerPoint/*.cs" >&2; exit 1; }

if [ ! -f "$WINEPREFIX/system.reg" ]; then
  echo "Creating Wine prefix $WINEPREFIX"
  mkdir -p "$WINEPREFIX"
  # No Mono/Gecko install prompts: the .NET programs are self-contained.
  WINEDLLOVERRIDES="mscoree,mshtml=" "$wine" wineboot -i
fi
powerpnt="Z:$(printf '%s' "$out/POWERPNT.exe" | tr / '\\')"
"$wine" reg add 'HKCR\PowerPoint.Application\CLSID' /ve /d "{$clsid}" /f >/dev/null
"$wine" reg add "HKCR\\CLSID\\{$clsid}\\LocalServer32" /ve /d "$powerpnt" /f >/dev/null
# Let the wineserver write the registry to disk and exit, so later runs (under Xvfb) start a fresh one.
"$wineserver" -w
echo "Built $rid into $out; PowerPoint.Application -> {$clsid} -> $powerpnt"

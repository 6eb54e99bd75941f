#!/usr/bin/env bash
# Starts the whole install here against the stand-ins: lays out and serves the download server
# (stubs/server.sh), seeds a scratch Mono registry with the CADs (stubs/seed.sh), puts what the
# package holds beside the program and in the temp folder, and opens the install dialog through
# examples/StartWithTempFolder. Extra arguments go to the program (/INSTALLDEBUGMODE=1, /qn ...).
set -euo pipefail
cd "$(dirname "$0")/.."
scratch="${SCRATCH:-/tmp/insmanager-run}"
temp="${INSTALL_TEMP:-/d/MSMRDINSTALLTEMP}"

dotnet build examples/StartWithTempFolder -nologo -v q
bin=examples/StartWithTempFolder/bin/Debug/net48
export MONO_IOMAP=all MONO_REGISTRY_PATH="$scratch/registry" TEMP="$scratch/temp"
mkdir -p "$TEMP"

stubs/server.sh layout "$scratch/server"
stubs/server.sh serve "$scratch/server" 8080 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT

stubs/seed.sh "$MONO_REGISTRY_PATH" alphacad
eval "$(stubs/seed.sh - betacad "$scratch/BetaCAD")"

# The package's ALBERIO folder beside the program (uninstallers) and its checklist in the temp
# folder, where the system check reads it before the connection test downloads it.
mkdir -p "$bin/ALBERIO" "$temp/ALBERIO"
cp -r "$scratch/server/ALBERIO/Uninstall" "$bin/ALBERIO/"
cp "$scratch/server/ALBERIO/chklist.txt" "$temp/ALBERIO/"
# A silent install does not download: the package must already be in the temp folder.
case " $* " in *" /qn "*) cp -r "$scratch/server/." "$temp/" ;; esac

if [ -n "${DISPLAY:-}" ]; then
    mono "$bin/StartWithTempFolder.exe" "$temp" "$@"
else
    xvfb-run -a mono "$bin/StartWithTempFolder.exe" "$temp" "$@"
fi

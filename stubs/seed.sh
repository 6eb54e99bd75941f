#!/usr/bin/env bash
# Stand-in for the CAD systems (host programs the product plugs into) and for an earlier install of
# an edition: puts into a scratch Mono registry (MONO_REGISTRY_PATH=REGDIR, HKEY_LOCAL_MACHINE under
# REGDIR/LocalMachine) the values that the cad and edition checks of src/TELSAREX_RD/info.xml read.
# It writes them with the setup stand-in (StubSetup.exe, built by server.sh), so the format is Mono's.
#
#   stubs/seed.sh REGDIR alphacad            AlphaCAD 2023 (AL: InstallDir) and 2024 (EQ: Edition=Professional)
#   stubs/seed.sh REGDIR alphacad2023|alphacad2024   one version only
#   stubs/seed.sh REGDIR old-alphacad [VER]  edition "Frames for AlphaCAD" installed at VER (default
#                                            1.1.0.0: below the config's 1.2.0.0, not below 1.1)
#   stubs/seed.sh REGDIR old-betacad [VER]   the same for "Frames for BetaCAD"
#   stubs/seed.sh REGDIR value KEY NAME VALUE [DWORD]   any value (KEY starts with HKEY_LOCAL_MACHINE\)
#   stubs/seed.sh - betacad DIR [VERSION]    BetaCAD is found by the ICADDIR variable, not the
#                                            registry: makes DIR/ETC/VERSION ("string=V8L2-1A" by
#                                            default) and prints  export ICADDIR='DIR'  for eval.
# Leaving a CAD out (no alphacad, no ICADDIR) makes its edition "not installed CAD".
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
SETUP="${STUB_BUILD_DIR:-/tmp/insmanager-stubs}/out/StubSetup.exe"
REGDIR="$1"; WHAT="$2"; shift 2

reg() {  # reg KEY NAME VALUE [DWORD]
    [ -f "$SETUP" ] || "$HERE/server.sh" build
    MONO_REGISTRY_PATH="$REGDIR" mono "$SETUP" "REGKEY=$1" "REGNAME=$2" "REGVALUE=$3" "REGTYPE=${4:-SZ}" >&2
}

case "$WHAT" in
    alphacad)     reg 'HKEY_LOCAL_MACHINE\SOFTWARE\AlphaSoft\AlphaCAD\2023' InstallDir 'C:\Program Files\AlphaSoft\AlphaCAD 2023'
                  reg 'HKEY_LOCAL_MACHINE\SOFTWARE\AlphaSoft\AlphaCAD\2024' Edition Professional ;;
    alphacad2023) reg 'HKEY_LOCAL_MACHINE\SOFTWARE\AlphaSoft\AlphaCAD\2023' InstallDir 'C:\Program Files\AlphaSoft\AlphaCAD 2023' ;;
    alphacad2024) reg 'HKEY_LOCAL_MACHINE\SOFTWARE\AlphaSoft\AlphaCAD\2024' Edition Professional ;;
    old-alphacad) reg 'HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\BraviTro Frames\AlphaCAD' Version "${1:-1.1.0.0}" ;;
    old-betacad)  reg 'HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\BraviTro Frames\BetaCAD' Version "${1:-1.1.0.0}" ;;
    value)        reg "$@" ;;
    betacad)      mkdir -p "$1/ETC"
                  printf 'product=BetaCAD\r\nstring=%s\r\n' "${2:-V8L2-1A}" > "$1/ETC/VERSION"
                  echo "export ICADDIR='$(cd "$1" && pwd)'" ;;
    *)            sed -n '2,20p' "$0" >&2; exit 2 ;;
esac

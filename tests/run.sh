#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, serves the stand-in download server and runs
# the tests under Mono and Xvfb. Installs what it needs first (as root).
set -euo pipefail
cd "$(dirname "$0")/.."

need=""
for p in mono-complete xvfb xauth tinyproxy python3 rsync; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi

dotnet build tests/InsManager.Tests -nologo -v q

scratch="$(mktemp -d)"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$scratch/registry" TEMP="$scratch/temp" INSMANAGER_SERVER="$scratch/server"
# No X input method: Mono once crashed in XFilterEvent with dialogs on several UI threads.
export MONO_WINFORMS_XIM_STYLE=disabled
mkdir -p "$TEMP"
stubs/server.sh layout "$INSMANAGER_SERVER"
stubs/server.sh serve "$INSMANAGER_SERVER" 8080 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT

packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
run() {
    xvfb-run -a mono "$runner" tests/InsManager.Tests/bin/Debug/net48/InsManager.Tests.dll \
        -parallel none -noshadow -noappdomain "$@"
}
if [ $# -gt 0 ]; then
    run "$@"
    exit
fi
# One process a test class: Mono's WinForms, with message boxes on worker threads, now and then
# crashes natively (SIGSEGV in libX11), so a class that fails is run up to three times.
failed=0
for class in $(grep -ho '^    public class [A-Za-z]*Tests' tests/InsManager.Tests/*.cs | awk '{print $3}'); do
    run -class "ZenroTro.InsManager.Tests.$class" || run -class "ZenroTro.InsManager.Tests.$class" ||
        run -class "ZenroTro.InsManager.Tests.$class" || failed=1
done
exit $failed

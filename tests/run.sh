#!/usr/bin/env bash
# From a clean checkout: installs what is missing, builds symeria and its stand-ins, builds the
# tests and runs them under Mono and Xvfb with a HOME, TMPDIR and Mono registry of their own.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
bash build.sh
dotnet build tests/symeria.Tests.csproj -nologo -v q -clp:ErrorsOnly
out="$top/tests/bin/Debug/net48"
cp src/bin/Debug/net48/System.Management.dll src/bin/Debug/net48/libshell32.dll.so "$out/"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
unset XDG_DATA_HOME XDG_CONFIG_HOME XDG_CACHE_HOME
export HOME="$(mktemp -d)" TMPDIR="$(mktemp -d)"
export MONO_REGISTRY_PATH="$HOME/.mono/registry" MONO_IOMAP=all PATH="$top/stubs:$PATH" SYMERIA_TOP="$top"
cd "$HOME"
rc=0
# Xvfb of its own, used once it says (through -displayfd) that it takes connections; -noreset keeps
# it from resetting (and refusing connections for a moment) each time a program started by a test exits.
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp -noreset 3>"$HOME/display" 2>/dev/null &
xvfb=$!
trap 'kill $xvfb 2>/dev/null || true' EXIT
for i in $(seq 100); do [ -s "$HOME/display" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$HOME/display")"
mono "$runner" "$out/symeria.Tests.dll" -parallel none -noshadow -xml "$HOME/results.xml" "$@" || rc=$?
python3 - "$HOME/results.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), a.get("failed"), a.get("skipped")))
PY
exit $rc

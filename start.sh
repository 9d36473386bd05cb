#!/usr/bin/env bash
# Starts symeria here (Linux, Mono): the window, or one command with `--cli <command>`.
# Every run gets a HOME, TMPDIR and Mono registry of its own (fresh folders, or SYMERIA_HOME /
# SYMERIA_TMP when given), so the cleaner only sees and deletes files there. The stand-ins of
# stubs/ are started on loopback: the site (settings.ini server=...), LibreHardwareMonitor's
# data.json on 127.0.0.1:8085, and schtasks.exe on PATH.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
exe="$top/src/bin/Debug/net48/symeria.exe"
[ -f "$exe" ] && [ -f "$top/src/bin/Debug/net48/System.Management.dll" ] || bash "$top/build.sh" >&2
unset XDG_DATA_HOME XDG_CONFIG_HOME XDG_CACHE_HOME
export HOME="${SYMERIA_HOME:-$(mktemp -d)}"
export TMPDIR="${SYMERIA_TMP:-$(mktemp -d)}"
export MONO_REGISTRY_PATH="$HOME/.mono/registry" MONO_IOMAP=all PATH="$top/stubs:$PATH"
site_port=${SYMERIA_SITE_PORT:-18080}
mkdir -p "$HOME/.local/share/symeria" "$HOME/site"
ini="$HOME/.local/share/symeria/settings.ini"
grep -q '^server=' "$ini" 2>/dev/null || echo "server=http://127.0.0.1:$site_port" >> "$ini"
pids=()
python3 "$top/stubs/site_server.py" "$site_port" "$HOME/site" >"$HOME/site/site.log" 2>&1 & pids+=($!)
python3 "$top/stubs/lhm_server.py" 8085 >"$HOME/site/lhm.log" 2>&1 & pids+=($!)
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
sleep 0.5
cd "$HOME"
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a mono "$exe" "$@"
else
  mono "$exe" "$@"
fi

#!/usr/bin/env bash
# Installs what this Linux machine lacks, then builds symeria.exe and the stand-ins of stubs/ beside it.
set -euo pipefail
cd "$(dirname "$0")"
need=""
command -v mono >/dev/null || need="$need mono-devel"
command -v xvfb-run >/dev/null || need="$need xvfb xauth"
command -v gcc >/dev/null || need="$need gcc"
command -v python3 >/dev/null || need="$need python3"
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need="$need libgdiplus"
fc-list 2>/dev/null | grep -i "WenQuanYi Micro Hei" >/dev/null || need="$need fonts-wqy-microhei"
if [ -n "$need" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build src/symeria.csproj -nologo -v q -clp:ErrorsOnly
bash stubs/build.sh src/bin/Debug/net48

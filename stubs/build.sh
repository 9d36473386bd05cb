#!/usr/bin/env bash
# Builds the stand-ins Mono loads from the exe's folder on Linux (not used on Windows):
# the WMI System.Management.dll (stubs/wmi) and libshell32.dll.so (stubs/shell32), and copies
# them next to symeria.exe. Run again at any time; it rebuilds and overwrites.
#   bash stubs/build.sh <folder of symeria.exe>
set -euo pipefail
dest=${1:?usage: build.sh <folder of symeria.exe>}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dest"
dotnet build "$here/wmi/wmi.csproj" -nologo -v q -clp:ErrorsOnly -c Release -o "$here/wmi/bin/out"
cp "$here/wmi/bin/out/System.Management.dll" "$dest/"
gcc -shared -fPIC -O2 -o "$dest/libshell32.dll.so" "$here/shell32/shell32.c"
echo "stand-ins in $dest: System.Management.dll libshell32.dll.so"

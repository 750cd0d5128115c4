#!/usr/bin/env bash
# Builds everything into out/: Loader.exe, the native start out/Loader (its folder is the
# program's folder, see README) and the user32 stand-in. "./build.sh test" then runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/Loader.csproj -c Release -nologo -v q
mkdir -p out
cp src/bin/Release/net48/Loader.exe src/bin/Release/net48/Loader.exe.config out/
gcc -shared -fPIC -O2 -o out/libuser32.dll.so stubs/user32.c
gcc -O2 -o out/Loader launcher/loader.c $(pkg-config --cflags --libs mono-2)
if [ "${1:-}" = "test" ]; then
  bash tests/run
fi

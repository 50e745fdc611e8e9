#!/usr/bin/env bash
# Builds the Windows API stand-in (stubs/), the library and its tests, then runs every test in the
# client network namespace against knxd (scripts/with-knxd.sh). Needs root, mono-complete, knxd,
# gcc and iproute2.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p stubs/build
gcc -shared -fPIC -O2 -Wall -o stubs/build/libsetupapi.so stubs/winapi.c
ln -sf libsetupapi.so stubs/build/libhid.so
ln -sf libsetupapi.so stubs/build/libkernel32.so
dotnet build tests/Cyteza.EibnetIp.Tests
export MONO_REGISTRY_PATH="$(mktemp -d)"
trap 'rm -rf "$MONO_REGISTRY_PATH"' EXIT
LD_LIBRARY_PATH="$PWD/stubs/build" scripts/with-knxd.sh dotnet test tests/Cyteza.EibnetIp.Tests --no-build

#!/usr/bin/env bash
# Builds the solution and the serial line's stand-in, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ShippingNETScale.slnx
gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
LD_PRELOAD="$PWD/stubs/modemlines.so" dotnet test ShippingNETScale.slnx --no-build

#!/usr/bin/env bash
# Builds the solution and runs its tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ShippingNETScale.slnx
dotnet test ShippingNETScale.slnx --no-build

#!/bin/sh
# Builds everything (outside the network namespace: restore needs the registry), then runs the tests inside it.
set -e
cd "$(dirname "$0")"
dotnet build VisionExchangeApp.slnx
./lan.sh dotnet test VisionExchangeApp.slnx --no-build

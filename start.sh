#!/bin/sh
# Builds the app and starts it on the stand-in host, inside the project's network namespace.
set -e
cd "$(dirname "$0")"
out=$(dotnet build -nologo -v q VisionExchangeApp.csproj) || { echo "$out"; exit 1; }
exec ./lan.sh dotnet bin/Debug/net10.0/VisionExchangeApp.dll

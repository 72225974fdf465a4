#!/bin/sh
# Builds and starts the Vision Exchange device stand-in inside the project's network namespace; options as in README.md.
set -e
cd "$(dirname "$0")"
out=$(dotnet build -nologo -v q stubs/Device/Device.csproj) || { echo "$out"; exit 1; }
exec ./lan.sh dotnet stubs/Device/bin/Debug/net10.0/Device.dll "$@"

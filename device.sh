#!/bin/sh
# Builds and starts the Vision Exchange device stand-in inside the project's network namespace; options as in README.md.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q -clp:ErrorsOnly stubs/Device/Device.csproj
exec ./lan.sh dotnet stubs/Device/bin/Debug/net10.0/Device.dll "$@"

#!/bin/sh
# Builds the app and starts it on the stand-in host, inside the project's network namespace.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q -clp:ErrorsOnly VisionExchangeApp.csproj
exec ./lan.sh dotnet bin/Debug/net10.0/VisionExchangeApp.dll

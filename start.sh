#!/bin/sh
# Starts the My Leviton cloud replacement on 127.0.0.1 (its log goes to cloud.log) and the example
# host against it; the cloud stops when the host quits. Usage: ./start.sh [port]
set -e
cd "$(dirname "$0")"
port="${1:-8085}"
dotnet build -v q --nologo stubs/LevitonCloud/LevitonCloud.csproj
dotnet build -v q --nologo example/Example.csproj
dotnet stubs/LevitonCloud/bin/Debug/net10.0/LevitonCloud.dll "$port" > cloud.log 2>&1 &
cloud=$!
trap 'kill $cloud 2>/dev/null' EXIT
LEVITON_API_URL="http://127.0.0.1:$port/api" dotnet example/bin/Debug/net10.0/Example.dll

#!/usr/bin/env bash
# Builds the example and the gateway stand-in, starts the stand-in on the port that K1TCP.ini
# names, runs the example and stops the stand-in afterwards.
set -euo pipefail
cd "$(dirname "$0")"
for project in ../stubs/gateway/Gateway.csproj Example.csproj; do
  out=$(dotnet build -nologo -v q "$project" 2>&1) || { echo "$out"; exit 1; }
done
port=$(sed -n 's/^Port1=//p' K1TCP.ini | head -n 1)
mono ../stubs/gateway/bin/Debug/net48/Gateway.exe "$port" &
gateway=$!
trap 'kill $gateway' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
  kill -0 $gateway
  sleep 0.1
done
mono bin/Debug/net48/Example.exe

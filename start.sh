#!/usr/bin/env bash
# Starts the settings program on this machine: builds it if needed, starts the stand-ins of
# stubs/ on 127.0.0.1, then runs the program with Mono (under xvfb-run where there is no display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Connector.sln -v quiet -nologo
app=src/HQ/Connector/Configuration/App/bin/Debug/net48/HQ.Connector.Configuration.App.exe
# The service manager's stand-in goes beside the program, where Mono loads it instead of its own.
cp stubs/System.ServiceProcess/bin/Debug/net48/System.ServiceProcess.dll "$(dirname "$app")/"

mono stubs/LoyaltyService/bin/Debug/net48/LoyaltyService.exe "${LOYALTY_PORT:-5100}" &
standins=$!
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe "${SQL_PORT:-14330}" &
standins="$standins $!"
trap 'kill $standins 2>/dev/null' EXIT

if [ -n "${DISPLAY:-}" ]; then
  mono "$app"
else
  xvfb-run -a mono "$app"
fi

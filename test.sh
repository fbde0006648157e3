#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests with Mono
# (under xvfb-run where there is no display, since the window's tests create it).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Connector.sln
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
tests=tests/HQ.Connector.Configuration.App.Tests/bin/Debug/net48/HQ.Connector.Configuration.App.Tests.dll
if [ -n "${DISPLAY:-}" ]; then
  mono "$runner" "$tests" -noshadow -parallel none
else
  xvfb-run -a mono "$runner" "$tests" -noshadow -parallel none
fi

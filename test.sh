#!/usr/bin/env bash
# Builds every part, then runs the tests under Mono (the window test in Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SSPConnector.slnx
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
MONO_IOMAP=all timeout 1200 xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/SSPConnector.Tests/bin/Debug/net48/SSPConnector.Tests.dll -noappdomain

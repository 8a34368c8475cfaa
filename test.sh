#!/usr/bin/env bash
# Builds everything and runs the tests under Mono in a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx -c Release
export MONO_IOMAP=all
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/Tests.dll -parallel none

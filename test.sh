#!/usr/bin/env bash
# Builds the agent, the stand-ins and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SelbeRia.slnx
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/SelbeRia.Tests/bin/Debug/net48/SelbeRia.Tests.dll

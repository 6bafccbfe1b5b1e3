#!/usr/bin/env bash
# Builds the client and the xunit tests, then runs them with the net48 console runner under mono,
# inside a virtual display (WinForms needs one).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/PriteTor.Tests/PriteTor.Tests.csproj -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/PriteTor.Tests/bin/Release/net48/PriteTor.Tests.dll -noshadow "$@"

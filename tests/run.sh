#!/bin/sh
# Builds NitroBuilder.exe, the Ghidra stand-in and the tests, then runs the tests under Mono
# (the window tests under Xvfb).
set -e
cd "$(dirname "$0")/.."
sh stubs/ghidra/build.sh
dotnet build src -c Release
dotnet build tests/NitroBuilder.Tests -c Release
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/NitroBuilder.Tests/bin/Release/net48/NitroBuilder.Tests.dll -parallel none "$@"

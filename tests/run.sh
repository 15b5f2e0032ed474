#!/bin/sh
# Builds the launcher and its tests, then runs them with xunit's console runner under Mono and Xvfb.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/GXLauncher.Tests.csproj -c Release -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net472*' -name xunit.console.exe | head -1)
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Release/net48/GXLauncher.Tests.dll -parallel none

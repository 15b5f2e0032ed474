#!/bin/sh
# Builds the launcher and its tests, lays out the stand-in engine packages, starts the stand-in for
# the release API and download hosts, then runs the tests with xunit's console runner under Mono
# and Xvfb, the launcher's HTTPS traffic going through that stand-in.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/GXLauncher.Tests.csproj -c Release -nologo -v q
stubs/engine/make-packages.sh stubs/out >/dev/null
IDLE=900 stubs/releases/setup.sh start "$PWD/stubs/out/releases" 8443
trap 'stubs/releases/setup.sh stop' EXIT
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net472*' -name xunit.console.exe | head -1)
GX_STUB_OUT="$PWD/stubs/out" http_proxy=http://127.0.0.1:8443 MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Release/net48/GXLauncher.Tests.dll -parallel none

#!/usr/bin/env bash
# Builds everything and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/SysaVo.Tests/SysaVo.Tests.csproj -nologo -v q
# The card: the akisp11 stand-in and a card folder of its own for this run.
make -s -C stubs/akisp11
gecici=$(mktemp -d)
stubs/akisp11/kart-yap.sh "$gecici/kart" 123456
export AKISP11_KART="$gecici/kart" LD_LIBRARY_PATH="$PWD/stubs/akisp11${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
trap 'rm -rf "$gecici"' EXIT
paketler=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
testler=(mono "$paketler/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/SysaVo.Tests/bin/Debug/net48/SysaVo.Tests.dll -appdomains denied)
# No display: the tests get a virtual one on a free display number.
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a -s "-screen 0 1280x800x24" "${testler[@]}"; else "${testler[@]}"; fi

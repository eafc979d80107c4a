#!/usr/bin/env bash
# Builds everything and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/SysaVo.Tests/SysaVo.Tests.csproj -nologo -v q
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:98
  Xvfb :98 -screen 0 1280x800x24 >/dev/null 2>&1 &
  trap "kill $!" EXIT
  sleep 1
fi
paketler=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mono "$paketler/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/SysaVo.Tests/bin/Debug/net48/SysaVo.Tests.dll -appdomains denied

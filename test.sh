#!/usr/bin/env bash
# Builds the whole solution and runs both parts' tests: the library's on the PostgreSQL server
# that NEWRRS_TEST_DB names, the login window's under Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build NewRRS.sln
dotnet test 001_LibNewRRS/tests/LibNewRRS.Tests --no-build

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    002_WinNewRRS/tests/WinNewRRS.Tests/bin/Debug/net48/WinNewRRS.Tests.dll

#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Lorlerex.sln -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" bin/Tests.dll -noshadow -parallel none "$@" | tee /tmp/lorlerex-tests.log
rc=${PIPESTATUS[0]}
set -e
line=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" /tmp/lorlerex-tests.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
exit $rc

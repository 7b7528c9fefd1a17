#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono, each test class in a process of its own (the
# service tests leave workers and stand-ins behind in the runner's process); prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Lorlerex.sln -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
classes=$(csharp -e 'foreach (var t in System.Reflection.Assembly.LoadFrom("bin/Tests.dll").GetTypes()) if (t.GetMethods().Any(m => m.GetCustomAttributesData().Any(d => d.AttributeType.Name == "FactAttribute" || d.AttributeType.Name == "TheoryAttribute"))) print(t.FullName);')
[ -n "$classes" ] || { echo "no test classes found in bin/Tests.dll"; exit 1; }
log=/tmp/lorlerex-tests.log; : > "$log"
passed=0; failed=0; skipped=0
for class in $classes; do
  mono "$runner" bin/Tests.dll -noshadow -parallel none -class "$class" "$@" > "$log.class" 2>&1 || true
  cat "$log.class" | tee -a "$log" | grep -E "\[FAIL\]|Total:" || true
  line=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$log.class" | tail -1)
  if [ -z "$line" ]; then echo "$class: the runner ended without a summary"; failed=$((failed + 1)); continue; fi
  read -r total errors fail skip <<<"$(sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' <<<"$line")"
  passed=$((passed + total - fail - skip)); failed=$((failed + fail + errors)); skipped=$((skipped + skip))
done
echo "$passed passed, $failed failed, $skipped skipped"
[ "$failed" -eq 0 ]

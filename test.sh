#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono, each test class in a runner process of its own
# (the service tests leave workers and stand-ins behind in the runner's process); prints "N passed, N failed".
# Results are read from the runner's TeamCity messages as they come, and a runner that hangs after its
# last test (Mono's AppDomain.Unload) is ended.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Lorlerex.sln -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
classes=$(csharp -e 'foreach (var t in System.Reflection.Assembly.LoadFrom("bin/Tests.dll").GetTypes()) if (t.GetMethods().Any(m => m.GetCustomAttributesData().Any(d => d.AttributeType.Name == "FactAttribute" || d.AttributeType.Name == "TheoryAttribute"))) print(t.FullName);')
[ -n "$classes" ] || { echo "no test classes found in bin/Tests.dll"; exit 1; }
log=/tmp/lorlerex-tests.log; : > "$log"
for class in $classes; do
  echo "== $class" | tee -a "$log"
  # Emptied here, not only by the runner's redirection: that runs in the background, and the check below
  # must not find the previous class's "testSuiteFinished" and end this runner 30 s in.
  : > "$log.class"
  mono "$runner" bin/Tests.dll -noshadow -parallel none -teamcity -class "$class" "$@" > "$log.class" 2>&1 &
  pid=$!; waited=0
  while kill -0 "$pid" 2>/dev/null && [ "$waited" -lt 1800 ]; do
    if grep -q "testSuiteFinished.*name='[^']*Tests.dll'" "$log.class"; then
      for i in $(seq 1 30); do kill -0 "$pid" 2>/dev/null || break; sleep 1; done
      break
    fi
    sleep 1; waited=$((waited + 1))
  done
  kill -9 "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true
  grep -q "testSuiteFinished.*name='[^']*Tests.dll'" "$log.class" ||
    echo "##teamcity[testFailed name='$class: the runner ended before its tests did']" >> "$log.class"
  cat "$log.class" >> "$log"
  grep -E "testFailed" "$log.class" | sed -E "s/.*name='([^']*)'( details='([^']{0,1500}))?.*/  FAIL \1\n    \3/; s/\|n/\n    /g" || true
done
python3 - "$log" <<'PY'
import re, sys
state = {}
for line in open(sys.argv[1], encoding="utf-8", errors="replace"):
    m = re.search(r"##teamcity\[(testStarted|testFinished|testFailed|testIgnored) .*?name='((?:[^'|]|\|.)*)'", line)
    if not m: continue
    kind, name = m.groups()
    if kind == "testStarted": state.setdefault(name, "hung")
    elif kind == "testFinished": state[name] = "passed" if state.get(name) in (None, "hung") else state[name]
    elif kind == "testFailed": state[name] = "failed"
    else: state[name] = "skipped"
count = lambda *k: sum(1 for v in state.values() if v in k)
for name, v in state.items():
    if v == "hung": print("  did not finish:", name)
print(f"{count('passed')} passed, {count('failed', 'hung')} failed, {count('skipped')} skipped")
sys.exit(1 if count('failed', 'hung') else 0)
PY

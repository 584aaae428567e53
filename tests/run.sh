#!/usr/bin/env bash
# Builds the program, its tests and the stand-in exchange server, starts the server on 127.0.0.1,
# runs the tests under Mono (in a virtual display when there is none) and prints "N passed,
# N failed". Exits non-zero when a build or any test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/StandIn/StandIn.csproj -c Release -nologo -v q || exit 1
dotnet build tests/CryptoArbitrageMonitor.Tests.csproj -c Release -nologo -v q || exit 1
dotnet stubs/StandIn/bin/Release/net10.0/StandIn.dll --port 18080 > tests/bin/standin.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null' EXIT
for _ in $(seq 50); do grep -q listening tests/bin/standin.log && break; sleep 0.2; done
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/bin/Release/net48
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
"${display[@]}" mono "$runner" "$out/CryptoArbitrageMonitor.Tests.dll" -noshadow -xml "$out/results.xml" "$@"
code=$?
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
errors=$(grep -o 'errors="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
echo "$(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
exit $code

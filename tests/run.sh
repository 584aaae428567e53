#!/usr/bin/env bash
# Builds the program and its tests, runs them under Mono (in a virtual display when there is none)
# and prints "N passed, N failed". Exits non-zero when the build or any test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/CryptoArbitrageMonitor.Tests.csproj -c Release -nologo -v q || exit 1
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/bin/Release/net48
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
"${display[@]}" mono "$runner" "$out/CryptoArbitrageMonitor.Tests.dll" -noshadow -xml "$out/results.xml"
code=$?
total=$(grep -o 'total="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
failed=$(grep -o 'failed="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
errors=$(grep -o 'errors="[0-9]*"' "$out/results.xml" | head -1 | grep -o '[0-9]*')
echo "$(( ${total:-0} - ${failed:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
exit $code

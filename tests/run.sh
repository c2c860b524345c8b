#!/usr/bin/env bash
# Builds HipEye2, the stand-ins in stubs/ and the tests, runs the tests under Mono (the WinForms
# ones under Xvfb) and ends with a line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."

dotnet build tests/HipEye2.Tests.csproj -c Release -nologo -v q || exit 1

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
output=$(mktemp)
xvfb-run -a mono "$runner" tests/bin/Release/net48/HipEye2.Tests.dll -noshadow | tee "$output"

summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$output" | tail -n 1)
rm -f "$output"
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then
	echo "0 passed, 1 failed"
	exit 1
fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$total" -gt 0 ] && [ "$((failed + errors))" -eq 0 ]

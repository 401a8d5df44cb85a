#!/usr/bin/env bash
# Builds every part of the solution (the native stand-ins of stubs/ too) and runs all tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build VendorDeviceManager.sln -c Release -nologo -v quiet || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mkdir -p tests/results
rm -f tests/results/results.xml
mono "$runner" tests/bin/Release/net48/VendorDeviceManager.Tests.dll -noshadow -xml tests/results/results.xml
status=$?
summary=$(grep -o '<assembly [^>]*>' tests/results/results.xml 2>/dev/null | head -n 1)
passed=$(echo "$summary" | sed -n 's/.* passed="\([0-9]*\)".*/\1/p')
failed=$(echo "$summary" | sed -n 's/.* failed="\([0-9]*\)".*/\1/p')
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
[ -n "$passed" ] && [ "$passed" -gt 0 ] || status=1
exit $status

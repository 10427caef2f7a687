#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono and Xvfb, then prints "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ZalvaTia.sln -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
output=$(mktemp)
xvfb-run -a mono "${packages%/}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" bin/Debug/ZalvaTia.Tests.dll -noshadow -parallel none | tee "$output"
status=${PIPESTATUS[0]}
summary=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$output" | tail -n 1)
read -r total errors failed skipped <<< "$(echo "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
echo "$(( ${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${errors:-0} + ${failed:-0} )) failed"
rm -f "$output"
[ -n "$summary" ] && exit "$status" || exit 1

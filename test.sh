#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, in Xvfb when there is no display.
# Ends with a line "N passed, N failed"; exits non-zero when a test fails.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build SsmsVirtualFolders.slnx -nologo -v quiet || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/bin/Debug/net48
run="mono $runner SsmsVirtualFolders.Tests.dll -noshadow -parallel none"
if [ -z "${DISPLAY:-}" ]; then run="xvfb-run -a -s \"-screen 0 1280x1024x24\" $run"; fi
eval "timeout 1800 $run" 2>&1 | tee /tmp/vsf-tests.log
status=${PIPESTATUS[0]}
summary=$(grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*" /tmp/vsf-tests.log | tail -1)
read -r total errors failed skipped <<< "$(echo "$summary" | grep -o "[0-9]\+" | tr '\n' ' ')"
# A run that ends without its summary (the runner crashed) counts as one failure.
[ -n "$summary" ] || errors=1
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ "$status" -eq 0 ] && [ -n "$summary" ]

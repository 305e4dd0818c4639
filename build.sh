#!/usr/bin/env bash
# ./build.sh builds everything; ./build.sh test also runs every test under Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/win32/libwin32.so stubs/win32/win32.c
dotnet build NationalInstruments.slnx -nologo -v quiet -clp:ErrorsOnly
[ "${1:-}" = test ] || exit 0
# The runner runs from the tests' own folder: Mono gives a new AppDomain the default domain's base folder, and the
# TestStand Utility launches applications in new domains.
mkdir -p tests/bin
cp "$HOME"/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/* tests/bin/
cp -r tests/*/bin/Debug/* tests/bin/
log=$(mktemp)
status=0
(cd tests/bin && xvfb-run -a mono xunit.console.exe *.Tests.dll -noshadow -noappdomain) 2>&1 | tee "$log" || status=$?
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$log" | tail -1)
rm -f "$log"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ -n "$summary" ] && [ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]

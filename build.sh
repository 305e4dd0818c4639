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
for output in tests/*/bin/Debug; do cp -r "$output"/. tests/bin/; done
log=$(mktemp)
status=0
(cd tests/bin && xvfb-run -a mono xunit.console.exe *.Tests.dll -noshadow -noappdomain) 2>&1 | tee "$log" || status=$?
# One summary line per test assembly: "Total: N, Errors: N, Failed: N, Skipped: N".
read -r total errors failed skipped < <(grep -oE 'Total: *[0-9]+, Errors: *[0-9]+, Failed: *[0-9]+, Skipped: *[0-9]+' "$log" |
  awk -F'[^0-9]+' '{ t += $2; e += $3; f += $4; s += $5; n++ } END { print (n ? t : -1), e + 0, f + 0, s + 0 }')
rm -f "$log"
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$total" -ge 0 ] && [ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]

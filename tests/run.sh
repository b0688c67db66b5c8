#!/usr/bin/env bash
# Builds everything into out/ and runs the tests there under Mono, windows under Xvfb.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build TelteBex.slnx -nologo -v q || exit 1
cd out
xvfb-run -a mono xunit.console.exe TelteBex.Tests.dll -noshadow -noappdomain -parallel none | tee test-output.txt
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' test-output.txt |
  while read -r total errors failed skipped; do
    echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
  done
exit "$status"

#!/usr/bin/env bash
# Builds the stand-ins, the program and the tests, then runs the tests under Mono (inside Xvfb when no display
# is set, and stopped after 25 minutes should it hang) and ends with one "N passed, N failed" line.
set -eu
cd "$(dirname "$0")/.."
bash stubs/build.sh
export LD_LIBRARY_PATH="$PWD/stubs/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$PWD/stubs/out" MONO_CONFIG="$PWD/stubs/out/mono.config"
dotnet build tests/ScreenRec.Tests.csproj -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
cmd=(timeout -k 10 1500 mono "$runner" tests/bin/Debug/net48/ScreenRec.Tests.dll -parallel none "$@")
[ -n "${DISPLAY:-}" ] || cmd=(xvfb-run -a -s "-screen 0 1280x720x24" "${cmd[@]}")
log=$(mktemp)
set +e
"${cmd[@]}" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1 |
  { read -r t e f s && echo "tests: $((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; }
rm -f "$log"
exit "$rc"

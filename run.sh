#!/usr/bin/env bash
# Starts ScreenRec here: builds the stand-ins and the program, puts the stand-ins on the library
# paths and runs the exe under Mono (inside Xvfb when no display is set). Arguments pass through:
#   bash run.sh                  the main window
#   bash run.sh --diag TITLE     capture diagnosis of the window whose title contains TITLE
#   bash run.sh --selfcheck      self-check report
set -eu
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/stubs/build.sh"
dotnet build "$here/src/ScreenRec.csproj" -nologo -v q >/dev/null
export LD_LIBRARY_PATH="$here/stubs/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$here/stubs/out" MONO_CONFIG="$here/stubs/out/mono.config"
cmd=(mono "$here/src/bin/Debug/net48/ScreenRec.exe" "$@")
[ -n "${DISPLAY:-}" ] || cmd=(xvfb-run -a -s "-screen 0 1280x720x24" "${cmd[@]}")
exec "${cmd[@]}"

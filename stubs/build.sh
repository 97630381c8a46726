#!/usr/bin/env bash
# Builds the stand-ins into stubs/out (ignored by git): the native libraries, the WinRT assembly and
# a Mono config (MONO_CONFIG) that maps each Windows DLL the program imports to its stand-in.
set -eu
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/libwin32stub.so win32.c -lX11 -lpthread
for n in user32 gdi32 kernel32 advapi32 winmm; do ln -sf libwin32stub.so "out/lib$n.so"; done
gcc -shared -fPIC -O2 -Wall -o out/libmfstub.so mf.c -lpthread
for n in mfplat mfreadwrite mf; do ln -sf libmfstub.so "out/lib$n.so"; done
gcc -shared -fPIC -O2 -Wall -o out/libole32.so audio.c
# Mono looks for lib<name>.dll.so, and its own config sends gdi32.dll to libgdiplus: map each DLL
# the program imports to its stand-in instead.
{ sed -e '/dll="gdi32/d' -e '/dll="i:kernel32.dll"/,/<\/dllmap>/d' -e '/<\/configuration>/d' /etc/mono/config
  for n in user32 gdi32 kernel32 advapi32 winmm mfplat mfreadwrite mf ole32; do echo "<dllmap dll=\"i:$n.dll\" target=\"lib$n.so\"/>"; done
  echo '</configuration>'; } > out/mono.config
mcs -nologo -target:library -out:out/Windows.dll Windows.cs

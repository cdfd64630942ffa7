#!/usr/bin/env bash
# Builds the SYVIREN app stand-in (app.c) as OUT/SYVIREN.exe with FileVersion VERSION (a.b.c.d).
# Usage: stubs/syviren-app/build.sh VERSION OUT
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$2"
x86_64-w64-mingw32-windres -DVERSION="\\\"$1\\\"" -DNUMBERS="${1//./,}" "$here/app.rc" -O coff -o "$2/app.res"
x86_64-w64-mingw32-gcc -O2 -s -mwindows -DVERSION="\"$1\"" "$here/app.c" "$2/app.res" -o "$2/SYVIREN.exe"
rm "$2/app.res"

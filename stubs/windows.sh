#!/usr/bin/env bash
# Stand-in for Windows: runs a Windows program under Wine 8 from Debian, in a Wine prefix of its
# own that reports Windows 10 build 19045 (see ../shared/HOST.md). The prefix is made once and
# reused. Usage:
#   stubs/windows.sh [--window] program.exe [arguments...]
#   stubs/windows.sh --wait     waits until every program of the prefix has ended
# --window runs the program as Windows 8.1 under xvfb-run, the only way Wine 8 opens a WinForms
# window (HOST.md). SOLNOBEX_WINEPREFIX picks another prefix folder.
set -e
export WINEPREFIX="${SOLNOBEX_WINEPREFIX:-$HOME/.solnobex-wine}" WINEDEBUG=-all WINEDLLOVERRIDES="winedbg.exe=d"
if [ ! -f "$WINEPREFIX/solnobex-ready" ]; then
  wineboot -i </dev/null >/dev/null 2>&1
  wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion' /v CurrentVersion /d 10.0 /f </dev/null >/dev/null 2>&1
  wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion' /v CurrentBuildNumber /d 19045 /f </dev/null >/dev/null 2>&1
  wine reg delete 'HKCU\Software\Wine' /v Version /f </dev/null >/dev/null 2>&1 || true
  wineserver -w
  touch "$WINEPREFIX/solnobex-ready"
fi
if [ "$1" = --wait ]; then exec wineserver -w; fi
if [ "$1" = --window ]; then
  shift
  # Uses the display that is set, else a new Xvfb one.
  if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s '-screen 0 1024x768x24' "$0" --window "$@"; fi
  app='HKCU\Software\Wine\AppDefaults\'"${1##*[\\/]}"
  wine reg add "$app" /v Version /d win81 /f </dev/null >/dev/null 2>&1
  # A Wine desktop started without a display keeps windows from opening: wait until it ends.
  wineserver -w
  status=0
  wine "$@" || status=$?
  # A relaunched copy (Uninstall.exe) still needs the display and the Windows 8.1 setting.
  wineserver -w
  wine reg delete "$app" /f </dev/null >/dev/null 2>&1 || true
  exit $status
fi
exec wine "$@"

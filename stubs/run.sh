#!/bin/bash
# Starts, when not running yet, what the program needs on this machine, then runs the command given:
# Xvfb on :99 (when no DISPLAY is set), timezonedb.py (the time service's stand-in) and CUPS with the
# queue "Office", whose device is the file $TMPDIR/Office.prn (the printer's stand-in).
here=$(cd "$(dirname "$0")" && pwd)
wait_for() { for i in $(seq 50); do "$@" && return; sleep 0.2; done; echo "run.sh: gave up waiting for: $*" >&2; exit 1; }

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  x_up() { python3 -c 'import socket; socket.socket(socket.AF_UNIX).connect("/tmp/.X11-unix/X99")' 2>/dev/null; }
  x_up || { Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & }
  wait_for x_up
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/8081) 2>/dev/null; then
  python3 "$here/timezonedb.py" >/dev/null 2>&1 &
  wait_for bash -c '(exec 3<>/dev/tcp/127.0.0.1/8081) 2>/dev/null'
fi

if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
  echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
  pkill -x cupsd && sleep 1
fi
pgrep -x cupsd >/dev/null || cupsd
wait_for bash -c "lpstat -r | grep -q 'scheduler is running'"
lpstat -p Office >/dev/null 2>&1 ||
  lpadmin -p Office -E -v "file:${TMPDIR:-/tmp}/Office.prn" -m lsb/usr/cupsfilters/Generic-PDF_Printer-PDF.ppd || exit 1

export http_proxy=http://127.0.0.1:8081 no_proxy=127.0.0.1,localhost
exec "$@"

#!/bin/bash
# Builds the serial-line shim, starts the drive stand-in at $DRIVE_PORT (its frames go to the
# terminal and to $DRIVE_LOG), runs the command given with the shim loaded, then stops the drive.
cd "$(dirname "$0")/.."
export DRIVE_PORT=${DRIVE_PORT:-/tmp/hyplugin-drive} DRIVE_LOG=${DRIVE_LOG:-/tmp/hyplugin-drive.log}
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl || exit 1
rm -f "$DRIVE_PORT"
python3 stubs/drive.py "$DRIVE_PORT" > >(tee "$DRIVE_LOG") &
drive=$!
while [ ! -e "$DRIVE_PORT" ] && kill -0 $drive; do sleep 0.1; done
LD_PRELOAD=$PWD/stubs/ptyshim.so "$@"
status=$?
kill $drive
exit $status

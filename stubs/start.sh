#!/usr/bin/env bash
# Runs a command with the module's stand-in up, and stops the stand-in when the command ends:
#   stubs/start.sh CMD...
# The console and probe listen on 127.0.0.1; the serial side answers on the pty that socat links
# at MTD_PORT (/dev/ttyUSB0), and CMD runs with the pty shim preloaded (stubs/preload.sh).
# MTD_ARGS passes name=value settings to the stand-in (see stubs/MtdDevice/Program.cs).
here=$(cd "$(dirname "$0")" && pwd)
device="$here/MtdDevice/bin/Debug/net48/MtdDevice.exe"
mono "$device" ${MTD_ARGS:-} &
console=$!
socat PTY,link="${MTD_PORT:-/dev/ttyUSB0}",raw,echo=0 EXEC:"mono $device serial${MTD_ARGS:+ $MTD_ARGS}" &
serial=$!
trap 'kill $console $serial 2>/dev/null' EXIT
sleep 1
"$here/preload.sh" "$@"

#!/usr/bin/env bash
# Runs a command with the module's stand-in up, and stops the stand-in when the command ends:
#   stubs/start.sh CMD...
# MTD_ARGS passes name=value settings to the stand-in (see stubs/MtdDevice/Program.cs).
here=$(cd "$(dirname "$0")" && pwd)
mono "$here/MtdDevice/bin/Debug/net48/MtdDevice.exe" ${MTD_ARGS:-} &
device=$!
trap 'kill $device 2>/dev/null' EXIT
sleep 1
"$@"

#!/usr/bin/env bash
# Runs its arguments with stubs/ptyserial.c preloaded, so that Mono's SerialPort opens a
# pseudo-terminal: stubs/preload.sh CMD... (builds the library with gcc when it is out of date).
here=$(cd "$(dirname "$0")" && pwd)
lib="$here/bin/libptyserial.so"
if [ ! "$lib" -nt "$here/ptyserial.c" ]; then
    mkdir -p "$here/bin"
    gcc -shared -fPIC -O2 -Wall -o "$lib" "$here/ptyserial.c" -ldl || exit 1
fi
LD_PRELOAD="$lib${LD_PRELOAD:+:$LD_PRELOAD}" exec "$@"

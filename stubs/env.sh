#!/usr/bin/env bash
# Runs COMMAND with the stand-ins of stubs/ in place (see README): builds them, puts stubs/bin first on
# PATH and LD_LIBRARY_PATH, starts the VPS stand-in, and at exit ends every process that the run started.
set -m
stubs=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -Wall -o "$stubs/bin/Runtime\\proRFL.dll.so" "$stubs/proRFL.c" || exit 1
export PRORFL_ENCODER="${PRORFL_ENCODER:-$stubs/encoder}"
export PATH="$stubs/bin:$PATH" LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

groups=()
trap 'kill -- "${groups[@]}" 2>/dev/null' EXIT
trap exit INT TERM
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! listening 5080; then
    "$stubs/vps" & groups+=(-$!)
    for i in {1..50}; do listening 5080 && break; sleep 0.1; done
fi
"$@" & groups+=(-$!)
wait $!

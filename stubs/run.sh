#!/usr/bin/env bash
# Runs a command with what the program needs from this folder: builds the kernel32 console stand-in
# (kernel32.c) and installs PowerShell (the NuGet dotnet tool, as pwsh.exe) once, then runs "$@"
# with the one LD_PRELOADed and the other on PATH.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ ! "$here/bin/libkernel32.so" -nt "$here/kernel32.c" ]; then
	mkdir -p "$here/bin"
	gcc -shared -fPIC -O2 -o "$here/bin/libkernel32.so" "$here/kernel32.c"
fi
if [ ! -x "$here/bin/pwsh" ]; then
	dotnet tool install --tool-path "$here/bin" PowerShell --version 7.6.10 >&2
fi
ln -sf pwsh "$here/bin/pwsh.exe"
export LD_PRELOAD="$here/bin/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}" PATH="$here/bin:$PATH"
exec "$@"

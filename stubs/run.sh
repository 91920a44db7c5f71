#!/usr/bin/env bash
# Runs a command with what the program needs from this folder: installs PowerShell (the NuGet
# dotnet tool, as pwsh.exe) once, then runs "$@" with it on PATH.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x "$here/bin/pwsh" ]; then
	dotnet tool install --tool-path "$here/bin" PowerShell --version 7.6.10 >&2
fi
ln -sf pwsh "$here/bin/pwsh.exe"
export PATH="$here/bin:$PATH"
exec "$@"

#!/usr/bin/env bash
# The start command: builds the launcher and runs it in run/, a fresh copy of stubs/site with
# the simulator and updater stand-ins running, and stubs/ on PATH for cmd.exe and notepad.exe.
# Ctrl+C ends it, and the stand-ins it started end with it.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -nologo -v q
pids=$(bash "$root/stubs/site.sh" "$root/run")
trap 'kill $pids 2>/dev/null' EXIT
cd "$root/run"
PATH="$root/stubs:$PATH" MONO_IOMAP=all mono "$root/src/bin/Debug/net48/SAT_Tools.exe"

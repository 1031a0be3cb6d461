#!/usr/bin/env bash
# Lays a fresh copy of stubs/site in the folder DIR and starts there the stand-ins for the
# simulator (process name Zallavik) and its updater (process name Launcher): copies of the
# system's sleep under those names, since Mono names a process after its executable file.
# A shell waits on each one, so that it is reaped as soon as it is closed and no process of
# that name is left behind. Prints their process ids. Used by start.sh and by the tests.
set -e
dir=${1:?usage: site.sh DIR}
rm -rf "$dir"
cp -a "$(dirname "$0")/site" "$dir"
for name in Launcher Zallavik; do
  cp "$(command -v sleep)" "$dir/Application/$name"
  ("$dir/Application/$name" infinity >/dev/null 2>&1 </dev/null & echo $!; exec >&-; wait) 2>/dev/null &
done

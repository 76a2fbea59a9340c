#!/usr/bin/env bash
# Stops the cloud server stand-in that start.sh ROOT started (its sshd and its job watcher).
root=${1:?usage: stop.sh ROOT}
for pid in "$root/etc/sshd.pid" "$root/etc/watcher.pid"; do
  [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null && rm -f "$pid"
done
true

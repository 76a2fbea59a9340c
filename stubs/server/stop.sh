#!/usr/bin/env bash
# Stops the cloud server stand-in that start.sh ROOT started (its sshd and its job watcher) and removes its account.
root=${1:?usage: stop.sh ROOT}
for pid in "$root/etc/sshd.pid" "$root/etc/watcher.pid"; do
  [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null && rm -f "$pid"
done
[ -f "$root/etc/account" ] && userdel "$(cat "$root/etc/account")" 2>/dev/null
true

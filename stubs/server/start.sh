#!/usr/bin/env bash
# Stand-in for the maker's cloud server (not rebuilt): Debian's OpenSSH server on a local port. Its account
# `oblevan` logs in without a password (the customers' credentials are checked by server.py, its login
# shell, against ROOT/accounts.txt); SFTP starts in ROOT, which holds home/data/<hash>/<timestamp>,
# home/jobfiles and outbox/. A job watcher runs the analyzer that each job file names (below ROOT); the
# analyzer's folder SOLVER is installed at ROOT/AS (solvers/2.1.0: the customer build's remoteSolverPath).
# Usage (as root): start.sh ROOT [PORT] [SOLVER [AS]]; stop.sh ROOT stops it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(realpath -m "${1:?usage: start.sh ROOT [PORT] [SOLVER [AS]]}")
port=${2:-2222}
solver=$(realpath -m "${3:-$here/../../Oblevan/bin/Debug/net48/Oblevan_Data/Solver}")
installed=$root/${4:-solvers/2.1.0}
# One account per server (the account's home and shell name its ROOT), so that servers on other ports don't meet.
account=oblevan${2:+$port}
mkdir -p "$root/home/data" "$root/home/jobfiles" "$root/outbox" "$root/etc" "$(dirname "$installed")"
ln -sfn "$solver" "$installed"
chmod 755 "$root"
touch "$root/accounts.txt"
# The account must reach its shell: a copy in ROOT, not in a folder it may not enter.
cp "$here/server.py" "$root/etc/server.py"
chmod 755 "$root/etc" "$root/etc/server.py"
id "$account" >/dev/null 2>&1 || useradd --system --no-create-home "$account"
usermod -d "$root" -s "$root/etc/server.py" "$account"
passwd -d "$account" >/dev/null
chown -R "$account" "$root/home" "$root/outbox" "$root/accounts.txt"
[ -f "$root/etc/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$root/etc/host_key"
cat > "$root/etc/sshd_config" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $root/etc/host_key
PidFile $root/etc/sshd.pid
AllowUsers $account
UsePAM no
PasswordAuthentication yes
PermitEmptyPasswords yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
Subsystem sftp internal-sftp -d $root
CONF
mkdir -p /run/sshd
/usr/sbin/sshd -f "$root/etc/sshd_config" -E "$root/etc/sshd.log"
nohup python3 "$root/etc/server.py" watch "$root" "$account" >>"$root/etc/watcher.log" 2>&1 &
echo $! > "$root/etc/watcher.pid"
echo "$account" > "$root/etc/account"
echo "$account@127.0.0.1:$port"

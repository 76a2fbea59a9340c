#!/usr/bin/env bash
# Stand-in setup for the password-reset mail (not part of the program): points HOST (default: the host name that
# ProductController.SendPasswordResetRequest names) at this machine with an /etc/hosts entry, makes a self-signed
# certificate for it that Mono trusts for the user running this (cert-sync --user: $HOME/.config/.mono), and
# starts smtp.py on port 587. The program must run with the same HOME. Messages land in ROOT/mail/.
# Usage (as root): start.sh ROOT [HOST]; stop.sh ROOT undoes it all.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(realpath -m "${1:?usage: start.sh ROOT [HOST]}")
host=${2:-smtp.office365.com}
mkdir -p "$root/mail"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
  -keyout "$root/key.pem" -out "$root/cert.pem" 2>/dev/null
cert-sync --quiet --user "$root/cert.pem"
echo "127.0.0.1 $host # oblevan-smtp $root" >> /etc/hosts
nohup /usr/bin/python3 "$here/smtp.py" "$root" 587 "$root/cert.pem" "$root/key.pem" >>"$root/smtp.log" 2>&1 &
echo $! > "$root/smtp.pid"
# Ready when the port answers.
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null && exit 0; sleep 0.1; done
echo "The mail stand-in did not start: $root/smtp.log" >&2; exit 1

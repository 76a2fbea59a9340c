#!/usr/bin/env bash
# Undoes start.sh ROOT: stops the mail stand-in, drops its /etc/hosts entry and its certificate from the user's
# Mono trust store (run with the same HOME as start.sh).
root=$(realpath -m "${1:?usage: stop.sh ROOT}")
[ -f "$root/smtp.pid" ] && kill "$(cat "$root/smtp.pid")" 2>/dev/null && rm -f "$root/smtp.pid"
hosts=$(grep -v "# oblevan-smtp $root\$" /etc/hosts)
echo "$hosts" > /etc/hosts
fingerprint=$(openssl x509 -in "$root/cert.pem" -noout -fingerprint)
for f in "$HOME"/.config/.mono/certs/Trust/* "$HOME"/.config/.mono/new-certs/Trust/*; do
  { openssl x509 -in "$f" -noout -fingerprint || openssl x509 -inform DER -in "$f" -noout -fingerprint; } 2>/dev/null | grep -qx "$fingerprint" && rm -f "$f"
done
true

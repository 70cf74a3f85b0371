#!/usr/bin/env bash
# Makes a self-signed certificate for localhost for the stand-in server (stubs/StandIn) and has this
# machine trust it (needs root). Does nothing when the certificate already exists and is trusted.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/.cert"
trusted=/usr/local/share/ca-certificates/pelvelia-stand-in.crt
if [ -s "$dir/localhost.crt" ] && cmp -s "$dir/localhost.crt" "$trusted"; then exit 0; fi
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
cp "$dir/localhost.crt" "$trusted"
update-ca-certificates >/dev/null

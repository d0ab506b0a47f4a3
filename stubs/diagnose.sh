#!/usr/bin/env bash
# Starts (or, with "stop", stops) the diagnostics stand-in stubs/diagnose.py. Setup, not code:
# a self-signed certificate for diagnose.example that Mono trusts, and /etc/hosts sending that
# name to this machine. Accepted events are recorded in /tmp/diagnose-example/events.
set -e
dir=/tmp/diagnose-example
[ -f $dir/pid ] && { kill "$(cat $dir/pid)" 2>/dev/null || true; rm -f $dir/pid; sleep 0.5; }
[ "$1" = stop ] && exit 0
mkdir -p $dir
crt=/usr/local/share/ca-certificates/diagnose-example.crt key=/etc/ssl/private/diagnose-example.key
if [ ! -f $crt ] || [ ! -f $key ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=diagnose.example \
    -addext subjectAltName=DNS:diagnose.example -keyout $key -out $crt 2>/dev/null
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
grep -q ' diagnose.example$' /etc/hosts || echo '127.0.0.1 diagnose.example' >> /etc/hosts
python3 "$(dirname "$0")/diagnose.py" $crt $key $dir/events >>$dir/log 2>&1 &
echo $! > $dir/pid
sleep 1; kill -0 "$(cat $dir/pid)"

#!/usr/bin/env bash
# Makes the self-signed certificate for localhost that the GARNODEXConns stand-in serves
# (certs/cert.pem, certs/key.pem beside this script) and adds it to the machine's trusted
# certificates, so TelviNix's own HttpClient accepts it. Needs root for the trust step.
# Idempotent.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
trusted=/usr/local/share/ca-certificates/garnodexconns-localhost.crt
command -v openssl >/dev/null || apt-get install -y -q openssl >/dev/null
command -v update-ca-certificates >/dev/null || apt-get install -y -q ca-certificates >/dev/null
mkdir -p "$dir"
if [ ! -f "$dir/cert.pem" ] || [ ! -f "$dir/key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
if ! cmp -s "$dir/cert.pem" "$trusted"; then
    cp "$dir/cert.pem" "$trusted"
    update-ca-certificates >/dev/null
fi

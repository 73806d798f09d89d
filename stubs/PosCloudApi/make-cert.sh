#!/bin/sh
# Stand-in for the cloud API's real certificate: makes a self-signed certificate for
# localhost/127.0.0.1 once and adds it to the machine's trusted store (needs root), so that the
# app's HTTPS handler, which trusts only that store, accepts the cloud stand-in. Run it again at
# will: an existing certificate is kept. The stand-in reads these paths, or POS_CLOUD_API_CERT and
# POS_CLOUD_API_KEY.
set -eu
CERT="${POS_CLOUD_API_CERT:-/usr/local/share/ca-certificates/posapi-localhost.crt}"
KEY="${POS_CLOUD_API_KEY:-/etc/ssl/private/posapi-localhost.key}"

if [ ! -s "$CERT" ] || [ ! -s "$KEY" ]; then
    mkdir -p "$(dirname "$CERT")" "$(dirname "$KEY")"
    openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
        -keyout "$KEY" -out "$CERT" -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
    chmod 600 "$KEY"
fi
update-ca-certificates >/dev/null

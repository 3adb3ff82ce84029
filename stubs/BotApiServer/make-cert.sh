#!/usr/bin/env bash
# Makes the Bot API stand-in's certificates in the folder given (default: ./certs): a CA (ca.pem), a
# server certificate for api.telegram.org signed by it, exported as server.pfx (no password, in the
# PKCS#12 format Mono reads), then trusts the CA for Mono under the current user's config folder.
set -euo pipefail
dir="${1:-certs}"
mkdir -p "$dir"
cd "$dir"
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Bot API stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.telegram.org" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:api.telegram.org\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.pem 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: \
    -inkey server.key -in server.pem -out server.pfx
fi
cert-sync --quiet --user ca.pem >/dev/null
echo "$(pwd)/server.pfx"

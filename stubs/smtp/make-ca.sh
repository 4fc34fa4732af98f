#!/usr/bin/env bash
# Part of the SMTP stand-in (server.py), which stands in for the mail account's SMTP server:
# makes a local certificate authority and a "localhost" server certificate signed by it, and
# installs the authority into the machine's trust store and Mono's, so MailKit's normal
# certificate check accepts the stand-in (the project's code keeps checks on).
# Usage (as root): bash make-ca.sh [certs folder]   (default: certs/ beside this script, git-ignored)
# Existing files in the folder are kept; the authority is (re)installed every run.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${1:-$here/certs}"
mkdir -p "$dir"
cd "$dir"

if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
    -keyout ca.key -out ca.crt -subj "/CN=DataEngineer SMTP stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f server.crt server.key
fi

if [ ! -s server.key ] || [ ! -s server.crt ]; then
  openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
    -extfile server.ext -out server.crt 2>/dev/null
  rm -f server.csr server.ext
fi

# Machine store (OpenSSL / python / curl) and Mono's store, which cert-sync fills from the bundle.
install -m 644 ca.crt /usr/local/share/ca-certificates/dataengineer-smtp-standin.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt
echo "CA installed; server certificate: $dir/server.crt"

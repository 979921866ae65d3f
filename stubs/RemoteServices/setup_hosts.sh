#!/usr/bin/env bash
# Setup for the stand-in of the plug-in's remote web services (remote_services.py beside this file),
# used because the real hosts cannot be reached here. Run as root. Idempotent:
#  - points every remote host name the plug-in uses (all modes, plus the stream host) at 127.0.0.1
#    in /etc/hosts;
#  - makes a self-signed certificate for those names (server.crt/server.key beside this file, not
#    committed) and installs it in the system CA store that OpenSSL, curl and .NET read.
set -euo pipefail
cd "$(dirname "$0")"

HOSTS=(
  license.test.statsvendor.example
  stream.ci.volleyball.statsvendor.example
  stats.ci.volleyball.statsvendor.example
  pmcapi.wh.statsvendor.example
  stream.volleyball.statsvendor.example
  license.test.stats-vendor.example
  stats.ci.volleyball.stats-vendor.example
  stream.ci.volleyball.stats-vendor.example
  license.stats-vendor.example
  stats.volleyball.stats-vendor.example
  stream.volleyball.stats-vendor.example
)
BEGIN="# BEGIN remote-services stand-in"
END="# END remote-services stand-in"
CA_FILE=/usr/local/share/ca-certificates/remote-services-stand-in.crt

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y ca-certificates openssl
fi

# /etc/hosts may be a bind mount: rewrite its content in place rather than replacing the file.
tmp=$(mktemp)
sed "/^$BEGIN\$/,/^$END\$/d" /etc/hosts > "$tmp"
{ echo "$BEGIN"; for h in "${HOSTS[@]}"; do echo "127.0.0.1 $h"; done; echo "$END"; } >> "$tmp"
cat "$tmp" > /etc/hosts
rm -f "$tmp"

san=$(printf 'DNS:%s,' "${HOSTS[@]}")
san=${san%,}
if [ ! -s server.crt ] || [ ! -s server.key ] \
   || ! openssl x509 -in server.crt -noout -ext subjectAltName | grep -q "${HOSTS[-1]}" \
   || ! openssl x509 -in server.crt -noout -checkend 86400 >/dev/null; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -sha256 \
    -keyout server.key -out server.crt -subj "/CN=remote-services-stand-in" \
    -addext "subjectAltName=$san" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth"
fi

if ! cmp -s server.crt "$CA_FILE"; then
  mkdir -p "$(dirname "$CA_FILE")"
  cp server.crt "$CA_FILE"
  update-ca-certificates >/dev/null
fi
echo "hosts: ${HOSTS[*]} -> 127.0.0.1; certificate trusted: $CA_FILE"

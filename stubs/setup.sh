#!/usr/bin/env bash
# Sets up the BELVETRA stand-ins: packages, local CA and certificate, hosts, the CS 1.6 and API stand-ins.
set -euo pipefail
cd "$(dirname "$(readlink -f "$0")")/.."
need=()
for p in mono-complete xvfb xauth ca-certificates-mono openssl xdg-utils imagemagick; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || need+=("$p")
done
if ((${#need[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

c=$PWD/stubs/.certs
if [ ! -s "$c/server.key" ] || [ ! -s "$c/server.crt" ]; then
  mkdir -p "$c"
  openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes -keyout "$c/ca.key" -out "$c/ca.crt" -subj "/CN=BELVETRA Stub CA" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -sha256 -nodes -keyout "$c/server.key" -out "$c/server.csr" -subj /CN=api.game-portal.example 2>/dev/null
  printf '%s\n' basicConstraints=critical,CA:FALSE keyUsage=critical,digitalSignature,keyEncipherment extendedKeyUsage=serverAuth \
    subjectAltName=DNS:api.game-portal.example,DNS:api.portal.example >"$c/server.ext"
  openssl x509 -req -in "$c/server.csr" -CA "$c/ca.crt" -CAkey "$c/ca.key" -CAcreateserial -sha256 -days 825 \
    -extfile "$c/server.ext" -out "$c/server.crt" 2>/dev/null
fi
t=/usr/local/share/ca-certificates/belvetra-stub-ca.crt
if ! cmp -s "$c/ca.crt" "$t"; then
  cp "$c/ca.crt" "$t"
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

h='127.0.0.1 api.game-portal.example api.portal.example'
grep -qxF "$h" /etc/hosts || echo "$h" >>/etc/hosts

dotnet build stubs/cstrike -c Release -nologo -v q
g="$HOME/Downloads/Counter-Strike 1.6"
mkdir -p "$g/cstrike"
cp stubs/cstrike/bin/Release/net48/hl.exe "$g/"
cp stubs/cstrike/liblist.gam "$g/cstrike/"

u=https://api.game-portal.example/api/v1/community/server
if ! curl -sf -o /dev/null "$u"; then
  dotnet build stubs/api -c Release -nologo -v q
  cd stubs/api
  ASPNETCORE_URLS=https://127.0.0.1:443 Kestrel__Certificates__Default__Path="$c/server.crt" \
    Kestrel__Certificates__Default__KeyPath="$c/server.key" \
    setsid nohup dotnet bin/Release/net10.0/BelvetraApi.dll >/tmp/belvetra-api.log 2>&1 </dev/null &
  for _ in $(seq 60); do curl -sf -o /dev/null "$u" && exit 0; sleep 1; done
  echo "No answer from $u; see /tmp/belvetra-api.log" >&2
  exit 1
fi

#!/usr/bin/env bash
# Starts the stand-in for the vendor's selector API on this machine, as root: it makes a self-signed
# certificate for both API host names, has Mono trust it, points both names at 127.0.0.1 in
# /etc/hosts and serves HTTPS on 127.0.0.1:443 until stopped. Options go on to the stand-in:
# --urls https://127.0.0.1:PORT for another port, --record FILE for where events are recorded
# (received.log in the current folder by default).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
# Each certificate gets a subject of its own: Mono looks a trusted certificate up by its subject,
# and one left trusted by another checkout under the same subject would shadow this one.
if [ ! -f "$here/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=API stand-in $(openssl rand -hex 8)" \
        -addext "subjectAltName=DNS:www.selector.example,DNS:staging.selector.example" \
        -keyout "$here/key.pem" -out "$here/cert.pem" 2>/dev/null
fi
cert-sync --user "$here/cert.pem" >/dev/null
for host in www.selector.example staging.selector.example; do
    grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
dotnet build "$here/SelectorApi.csproj" -nologo -v q -o "$here/out" >/dev/null
exec dotnet "$here/out/SelectorApi.dll" --urls https://127.0.0.1:443 \
    --Kestrel:Certificates:Default:Path="$here/cert.pem" --Kestrel:Certificates:Default:KeyPath="$here/key.pem" "$@"

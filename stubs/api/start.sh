#!/usr/bin/env bash
# Starts the stand-in for the vendor's selector API on this machine, as root: it makes a self-signed
# certificate for both API host names, has Mono trust it, points both names at 127.0.0.1 in
# /etc/hosts and serves HTTPS on 127.0.0.1:443 until stopped; --trust-only stops before serving.
# Other options go on to the stand-in: --urls https://127.0.0.1:PORT for another port, --record
# FILE for where events are recorded (received.log in the current folder by default).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -f "$here/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=selector.example \
        -addext "subjectAltName=DNS:www.selector.example,DNS:staging.selector.example" \
        -keyout "$here/key.pem" -out "$here/cert.pem" 2>/dev/null
fi
cert-sync --user "$here/cert.pem" >/dev/null
for host in www.selector.example staging.selector.example; do
    grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
[ "${1:-}" = --trust-only ] && exit 0
dotnet build "$here/SelectorApi.csproj" -nologo -v q -o "$here/out" >/dev/null
exec dotnet "$here/out/SelectorApi.dll" --urls https://127.0.0.1:443 \
    --Kestrel:Certificates:Default:Path="$here/cert.pem" --Kestrel:Certificates:Default:KeyPath="$here/key.pem" "$@"

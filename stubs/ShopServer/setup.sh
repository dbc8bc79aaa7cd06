#!/usr/bin/env bash
# Stands in for the shop's server (and its licence server, which always refuses): prepares this
# machine so the app's own URLs reach stubs/ShopServer on 127.0.0.1:443 over trusted HTTPS.
# Run as root; safe to run many times.
set -euo pipefail
NAMES="shop.example files.example updates.example notify.example"
DIR=/etc/alvirel-shop
TRUSTED=/usr/local/share/ca-certificates/alvirel-shop-ca.crt

# 1. openssl and the CA tools, only if missing
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update && apt-get install -y --no-install-recommends openssl ca-certificates
fi

# 2. the names -> 127.0.0.1 (only the ones not mapped yet)
missing=""
for n in $NAMES; do
    awk -v n="$n" '$1=="127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == n) f = 1 } END { exit !f }' /etc/hosts \
        || missing="$missing $n"
done
[ -z "$missing" ] || echo "127.0.0.1$missing" >> /etc/hosts

# 3. a local CA and a server certificate for the names (made once)
if [ ! -s "$DIR/server.crt" ] || [ ! -s "$DIR/server.key" ] || [ ! -s "$DIR/ca.crt" ]; then
    mkdir -p "$DIR" && cd "$DIR"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AlviRel Shop Stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout ca.key -out ca.crt
    openssl req -newkey rsa:2048 -nodes -subj "/CN=shop.example" -keyout server.key -out server.csr
    printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' \
        "$(echo $NAMES | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -sha256 \
        -extfile server.ext -out server.crt
    rm -f server.csr server.ext ca.srl
    chmod 600 ca.key server.key
fi

# 4. trust the CA (again, if the copy is gone or the store does not accept the server certificate)
if ! cmp -s "$DIR/ca.crt" "$TRUSTED" || ! openssl verify "$DIR/server.crt" >/dev/null 2>&1; then
    cp "$DIR/ca.crt" "$TRUSTED"
    update-ca-certificates >/dev/null
fi
openssl verify "$DIR/server.crt"

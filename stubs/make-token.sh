#!/usr/bin/env bash
# Token stand-in: a SoftHSM2 token (a real PKCS#11 module, Debian's softhsm2) in place of the
# smart-card token and its vendor driver. Writes DIR/softhsm2.conf and, when DIR holds no token
# yet, makes one with user PIN 1234: an RSA 2048 key and its certificate under CKA_ID 01, and a
# P-256 EC key and its certificate under CKA_ID 02, both issued by a test CA.
# Usage: make-token.sh DIR, then export SOFTHSM2_CONF=DIR/softhsm2.conf
set -euo pipefail
dir=$(mkdir -p "$1/tokens" && cd "$1" && pwd)
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
[ -z "$(ls -A "$dir/tokens")" ] || exit 0

label="E-Imza Test"
pin=1234
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
softhsm2-util --init-token --free --label "$label" --so-pin 123456 --pin "$pin" >/dev/null

openssl req -x509 -newkey rsa:2048 -nodes -keyout "$work/ca.key" -out "$work/ca.crt" -days 3650 \
    -subj "/C=TR/O=E-Imza Test/CN=E-Imza Test CA" 2>/dev/null

# name id cn serial genpkey-options...
add() {
    local name=$1 id=$2 cn=$3 serial=$4
    shift 4
    openssl genpkey "$@" -out "$work/$name.key" 2>/dev/null
    openssl req -new -key "$work/$name.key" -subj "/C=TR/serialNumber=$serial/CN=$cn" -out "$work/$name.csr"
    openssl x509 -req -in "$work/$name.csr" -CA "$work/ca.crt" -CAkey "$work/ca.key" -set_serial "0x$id$serial" \
        -days 3650 -outform DER -out "$work/$name.der" 2>/dev/null
    softhsm2-util --import "$work/$name.key" --token "$label" --label "$name" --id "$id" --pin "$pin" >/dev/null
    pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --token-label "$label" --login --pin "$pin" \
        --write-object "$work/$name.der" --type cert --id "$id" --label "$name" >/dev/null
}
add rsa 01 "Test Kullanici RSA" 11111111110 -algorithm RSA -pkeyopt rsa_keygen_bits:2048
add ec 02 "Test Kullanici EC" 22222222220 -algorithm EC -pkeyopt ec_paramgen_curve:P-256

#!/usr/bin/env bash
# Builds the CryptoAPI stand-in (advapi32_stub.c) into DIR/libadvapi32.dll.so;
# the test project calls it with its output folder.
set -euo pipefail
out=$(realpath "${1:-bin}")
cd "$(dirname "$0")"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libadvapi32.dll.so" advapi32_stub.c -lcrypto -lpthread

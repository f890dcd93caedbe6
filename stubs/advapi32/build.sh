#!/usr/bin/env bash
# Builds the CryptoAPI stand-in (advapi32_stub.c) into bin/libadvapi32.dll.so;
# the test project copies it next to the test binaries.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libadvapi32.dll.so advapi32_stub.c -lcrypto -lpthread

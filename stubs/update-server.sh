#!/usr/bin/env bash
# Stand-in for the launcher's update server (its real address is built into the launcher;
# QS_TEST_URL points the launcher here). Usage: update-server.sh DIR PORT
# Writes DIR/manifest.txt ("sha256 size path" for each file under DIR/files/), signs it with
# RSA/SHA-256 using a key made on the spot into DIR/manifest.sig (base64), and serves DIR on
# 127.0.0.1:PORT. Only the maker holds the key that matches the launcher's built-in one, so the
# launcher refuses this manifest.
set -euo pipefail
dir=$1 port=$2
cd "$dir/files"
find . -type f | sed 's|^\./||' | sort | while IFS= read -r f; do
  echo "$(sha256sum < "$f" | cut -c1-64) $(stat -c %s "$f") $f"
done > ../manifest.txt
cd ..
key=$(mktemp); trap 'rm -f "$key"' EXIT
openssl genrsa -out "$key" 2048 2>/dev/null
openssl dgst -sha256 -sign "$key" manifest.txt | base64 -w0 > manifest.sig
rm -f "$key"
exec python3 -m http.server --bind 127.0.0.1 "$port"

#!/usr/bin/env bash
# Builds the stand-ins for Windows' own libraries (win32.c) into stubs/lib.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/lib"
for name in user32 kernel32 crypt32; do
    gcc -shared -fPIC -O2 -o "$here/lib/lib$name.so" "$here/win32.c"
done
